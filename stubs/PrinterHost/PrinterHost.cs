// Stand-in for the printer's control program, which starts the consumable validation and PrinterStatusService
// and tells them what the printer does: it starts both with the settings of its App.config, then takes the
// control program's part as commands typed on standard input.
using System;
using System.Configuration;
using System.Runtime.InteropServices;
using Telrotia.Validation;
using TELROTIA.Validation.Servicies;

static class PrinterHost
{
    static string Setting(string key)
    {
        return ConfigurationManager.AppSettings[key];
    }

    // The tag memory the host hands in: the bytes of the hex string in a block of unmanaged memory
    static IntPtr Block(string hex)
    {
        byte[] bytes = new byte[Math.Max(hex.Length / 2, 256)];
        for (int i = 0; i < hex.Length / 2; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        IntPtr block = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, block, bytes.Length);
        return block;
    }

    static void Main()
    {
        Console.WriteLine("validation: " + TelrotiaValidationService.Initialize(Setting("PingHost"), Setting("LicenseId")));
        PrinterDataProvider dataProvider = new PrinterDataProvider();
        IPrinterService service = PrinterStatusService.TheService;
        service.Start(Setting("Serial"), int.Parse(Setting("WebPort")), Setting("MqttHost"), int.Parse(Setting("MqttPort")),
            int.Parse(Setting("MaxRefreshMs")), Setting("MonitorPath"), bool.Parse(Setting("DeleteOnEndDefault")), Setting("StatsFilePath"),
            Setting("MqttTagPrefix"), bool.Parse(Setting("CreatePdfReport")), bool.Parse(Setting("CreateXmlReport")), Setting("ReportPath"),
            Setting("RepositoryPath"), dataProvider);
        Console.WriteLine("started; commands: start <id>, end <id> <seconds>, log <text>, reset, " +
            "tag <name> <udi hex> <format hex> <validation+usage hex> <key>, cleartags, materials, files, quit");

        string line;
        while ((line = Console.ReadLine()) != null && line != "quit")
        {
            string[] args = line.Split(' ');
            try
            {
                switch (args[0])
                {
                    case "start": service.StartPrint(int.Parse(args[1])); break;
                    case "end": service.EndPrint(int.Parse(args[1]), TimeSpan.FromSeconds(double.Parse(args[2]))); break;
                    case "log": service.LogMessage(line.Substring(4)); break;
                    case "reset": service.ResetPrintMaterialQuantity(); break;
                    case "tag":
                        IntPtr[] blocks = { Block(args[2]), Block(args[3]), Block(args[4]) };
                        Console.WriteLine(TelrotiaValidationService.AddTag(args[1], blocks[0], blocks[1], blocks[2], args[5]));
                        Array.ForEach(blocks, Marshal.FreeHGlobal);
                        continue;
                    case "cleartags": Console.WriteLine(TelrotiaValidationService.ClearTags()); continue;
                    case "materials": Console.WriteLine(string.Join(";", dataProvider.GetMaterialNames())); continue;
                    case "files": Console.WriteLine(string.Join(";", dataProvider.GetPrintableFiles())); continue;
                    default: Console.WriteLine("unknown command"); continue;
                }
                Console.WriteLine("ok");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        service.Stop();
        TelrotiaValidationService.Stop();
    }
}

// Stand-in for the printer's control program, which starts PrinterStatusService and tells it what the
// printer does: it starts the service with the settings of its App.config, then takes the control
// program's part as commands typed on standard input.
using System;
using System.Configuration;
using TELROTIA.Validation.Servicies;

static class PrinterHost
{
    static string Setting(string key)
    {
        return ConfigurationManager.AppSettings[key];
    }

    static void Main()
    {
        IPrinterService service = PrinterStatusService.TheService;
        service.Start(Setting("Serial"), int.Parse(Setting("WebPort")), Setting("MqttHost"), int.Parse(Setting("MqttPort")),
            int.Parse(Setting("MaxRefreshMs")), Setting("MonitorPath"), bool.Parse(Setting("DeleteOnEndDefault")), Setting("StatsFilePath"),
            Setting("MqttTagPrefix"), bool.Parse(Setting("CreatePdfReport")), bool.Parse(Setting("CreateXmlReport")), Setting("ReportPath"),
            Setting("RepositoryPath"), null);
        Console.WriteLine("started; commands: start <id>, end <id> <seconds>, log <text>, reset, quit");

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
    }
}

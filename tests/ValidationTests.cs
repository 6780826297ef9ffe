using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;
using Telrotia.Validation;
using Telrotia.Validation.Servicies;
using TELROTIA.Validation.Servicies;
using Xunit;

namespace Telrotia.Tests
{
    // The consumable validation started in the test process through its entry class, once for the tests of the
    // collection; its ping host does not resolve, so its loop leaves the recorded operations alone
    public class Tracker : IDisposable
    {
        public static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(Tracker).Assembly.CodeBase).LocalPath);
        public static readonly string Database = Path.Combine(Bin, "Data", "tests.db");

        public Tracker()
        {
            if (Directory.Exists(Path.Combine(Bin, "Data"))) Directory.Delete(Path.Combine(Bin, "Data"), true);
            Directory.CreateDirectory(Path.Combine(Bin, "logs"));
            File.WriteAllText(Path.Combine(Bin, "logs", "dbgLog.txt"), "");
            Assert.Equal(TagException.ErrorCode.None, TelrotiaValidationService.Initialize("nohost.invalid", "2"));
            OfflineTracker.GetInstance().SetServerUrl("http://localhost:" + Helpers.FreePort() + "/");
        }

        public void Dispose()
        {
            TelrotiaValidationService.Stop();
        }
    }

    [CollectionDefinition("tracker")]
    public class TrackerCollection : ICollectionFixture<Tracker>
    {
    }

    [Collection("tracker")]
    public class TrackerTests
    {
        private const string Key = "operator-key-0001";
        private static readonly byte[] Udi = { 0xE0, 0x04, 0x01, 0x50, 0xAB, 0xCD, 0x12, 0x34 };
        private readonly OfflineTracker tracker = OfflineTracker.GetInstance();

        // The tag memory blocks handed to the entry class as the host hands them
        private static TagException.ErrorCode AddTag(string name, byte[] format, byte[] raw)
        {
            IntPtr[] blocks = new[] { Udi, format, raw }.Select(b => { IntPtr p = Marshal.AllocHGlobal(b.Length); Marshal.Copy(b, 0, p, b.Length); return p; }).ToArray();
            try
            {
                return TelrotiaValidationService.AddTag(name, blocks[0], blocks[1], blocks[2], Key);
            }
            finally
            {
                Array.ForEach(blocks, Marshal.FreeHGlobal);
            }
        }

        [Fact]
        public void AnAddedTagIsDecodedLoggedStoredAndLoadedAgain()
        {
            // the README's tag: type 2, a validation block of 44 bytes encrypted with the key, then the usage block
            byte[] raw = SoapHexBinary.Parse("00000024AB0AAF29B22F84C07F0B59060D6A22E7D23CF26189AE76427F1C691D4EA42CE7B9A6F8B71A96D078" +
                "000E0E6B0300000000A03B4400007A43").Value;
            TelrotiaValidationService.ClearTags();

            Assert.Equal(TagException.ErrorCode.None, AddTag("cart1", new byte[] { 2, 4, 44, 0 }, raw));
            TagData tag = TagData.tags.Single();
            Assert.Equal("cart1", tag.IdString);
            Assert.Equal("E0-04-01-50-AB-CD-12-34", tag.UdiString);
            Assert.Equal(new object[] { 2, 7, "PLA-01", 1000f, 500f, 50, new DateTime(2030, 1, 1), new DateTime(2026, 12, 1), Key, 750.5f, 250f, 0xFF0000, 0xFF00, 3 },
                new object[] { tag.ConsumableType, tag.ConsumableModel, tag.MaterialId, tag.MaximumMaterial1, tag.MaximumMaterial2, tag.MaximumUsage, tag.ExpirationDate,
                    tag.FirstUsageDate, tag.UserId, tag.CurrentMaterial1, tag.CurrentMaterial2, tag.MaterialColor1, tag.MaterialColor2, tag.CurrentUsage });
            Assert.Contains("[MATERIAL_ID]:PLA-01", File.ReadAllText(Path.Combine(Tracker.Bin, "logs", "dbgLog.txt")));

            Assert.Equal(TagException.ErrorCode.None, TelrotiaValidationService.ClearTags());
            Assert.Equal(0, TagData.GetTagCount());
            tracker.LoadConsumables();   // as at the next start
            Assert.Equal(750.5f, TagData.tags.Single(t => t.IdString == "cart1").CurrentMaterial1);
            // read again, it replaces the listed one
            Assert.Equal(TagException.ErrorCode.None, AddTag("cart1", new byte[] { 2, 4, 44, 0 }, raw));
            Assert.Single(TagData.tags, t => t.IdString == "cart1");

            // a tag of an unknown type gives an error code and is not stored
            Assert.Equal(TagException.ErrorCode.Unknown, AddTag("bad", new byte[] { 9, 4, 44, 0 }, raw));
            Assert.Empty(Helpers.Query(Tracker.Database, "select Id from Consumable where Id = 'bad'"));
        }

        [Fact]
        public void MaterialStockIsSetIncrementedForcedResetAndCached()
        {
            tracker.UpsertMaterial("M-A", 10, 5, true, true, false);
            tracker.UpsertMaterial("M-A", 2, 1, true, true, false);
            Assert.True(tracker.HasEnoughMaterial("M-A", 12, 6));
            Assert.False(tracker.HasEnoughMaterial("M-A", 12.5f, 6));
            Assert.False(tracker.HasEnoughMaterial("M-B", 0, 0));

            tracker.UpsertMaterial("M-A", -5, 0, true, false, false);
            tracker.UpsertMaterial("M-A", 1, 1, true, true, false);
            tracker.LoadMaterialsCache();
            Assert.Equal(new[] { -4f, 1f }, ValidationCache.Materials.Where(m => m.MaterialId == "M-A").Select(m => new[] { m.RemainingQuantity1, m.RemainingQuantity2 }).Single());

            // forced: a negative stock counts as none before the increment
            tracker.UpsertMaterial("M-A", 1, 1, true, true, true);
            tracker.LoadMaterialsCache();
            Assert.Equal(new[] { 1f, 2f }, ValidationCache.Materials.Where(m => m.MaterialId == "M-A").Select(m => new[] { m.RemainingQuantity1, m.RemainingQuantity2 }).Single());

            tracker.ResetMaterials(true);
            tracker.LoadMaterialsCache();
            Assert.All(ValidationCache.Materials, m => Assert.Equal(0, m.RemainingQuantity1 + m.RemainingQuantity2));

            tracker.SaveConsumableType(new Telrotia.Validation.ConsumableType { modelId = 7, modelName = "C7", modelType = "cartridge", materialName = "PLA" });
            tracker.SaveConsumableType(new Telrotia.Validation.ConsumableType { modelId = 7, modelName = "C7", modelType = "cartridge", materialName = "ABS" });
            tracker.LoadConsumableTypesCache();
            Assert.Equal("ABS", ValidationCache.ConsumableTypes.Single(c => c.modelId == 7).materialName);
        }

        [Fact]
        public void OfflineTimeRunsOutAfterTheAllowedMinutes()
        {
            tracker.SetOfflineMinutes(60);
            Assert.True(tracker.IsOffline());
            Assert.False(tracker.CheckOfflineElapsed(DateTime.Now.AddMinutes(-30)));
            Assert.True(tracker.CheckOfflineElapsed(DateTime.Now.AddMinutes(-90)));
            tracker.SetOfflineMinutes(-1);
            Assert.False(tracker.IsOffline());
        }

        [Fact]
        public void PrintableFilesAreTheFormsAndMaterialsNeedAnOperatorLicense()
        {
            Directory.SetCurrentDirectory(Helpers.TempDir());
            Directory.CreateDirectory("forms");
            File.WriteAllText(Path.Combine("forms", "a.xml"), "<form/>");
            File.WriteAllText(Path.Combine("forms", "b.txt"), "");
            PrinterDataProvider provider = new PrinterDataProvider();
            Assert.Equal(new[] { Path.Combine("forms", "a.xml") }, provider.GetPrintableFiles());
            Assert.Empty(provider.GetMaterialNames());
        }

        [Fact]
        public void ARecordedUpdatePrintReplaysThroughTheFactoryAndIsNotRecordedTwice()
        {
            UpdatePrint used = new UpdatePrint { usedQuantity1 = 12.5, usedQuantity2 = 0.25 };
            tracker.RecordOperation(used, typeof(UpdatePrint).FullName, used.serialize(), false);
            tracker.RecordOperation(used, typeof(UpdatePrint).FullName, used.serialize(), false);
            string data = Helpers.Query(Tracker.Database, "select data from Operation where className = 'Telrotia.Validation.UpdatePrint'").Single();

            UpdatePrint replayed = (UpdatePrint)TagValidationOperationFactory.Factory.createClass(typeof(UpdatePrint).FullName, data);
            Assert.Equal(new[] { 12.5, 0.25 }, new[] { replayed.usedQuantity1, replayed.usedQuantity2 });

            SendAnomalyMessage anomaly = new SendAnomalyMessage { anomalyType = 2, remoteLicenseID = "L1", description = "a; b" };
            SendAnomalyMessage back = (SendAnomalyMessage)TagValidationOperationFactory.Factory.createClass(anomaly.className(), anomaly.serialize());
            Assert.Equal(new object[] { 2, "L1", "a; b" }, new object[] { back.anomalyType, back.remoteLicenseID, back.description });
        }
    }

    public class ValidationTests
    {
        [Fact]
        public void TheUsageBlockOfAOneMaterialTagFollowsItsValidationBlock()
        {
            Tag tag = new Tag();
            GetUsageBlockData usage = new GetUsageBlockData { format = new byte[] { 1, 4, 44, 0 } };
            Assert.Equal(TagException.ErrorCode.NoError, usage.execute(ref tag));
            Assert.Equal(new[] { 15, 12 }, new[] { usage.address, usage.length });
        }

        [Fact]
        public void TeaEncryptorRefusesAShortKeyOrBadData()
        {
            Assert.Throws<ArgumentException>(() => new TeaEncryptor("short key"));
            Assert.Throws<ArgumentException>(() => new TeaEncryptor("0123456789abcdef").Decrypt(new byte[16]));
        }

        [Fact]
        public void TheTwoRequestFileParsersOfTheValidationPartReadTheirFormats()
        {
            string dir = Helpers.TempDir(), scheme = Path.Combine(dir, "a.xml"), procedures = Path.Combine(dir, "b.xml");
            File.WriteAllText(scheme, "<Request><Items><Scheme Name=\"part.stl\"/><Material Name=\"PLA\"/><Removal Name=\"true\"/></Items></Request>");
            File.WriteAllText(procedures, "<Request><Items><Procedures><Procedure><FileName>a.stl</FileName><Material>ABS</Material></Procedure>" +
                "<Procedure><FileName>b.stl</FileName><Material>PLA</Material></Procedure></Procedures></Items></Request>");

            PrintFileStatus single = new Telrotia.Validation.Servicies.TelrotiaPrintRequestFileParser().Parse(scheme).Single();
            Assert.Equal(new object[] { "part.stl", "PLA", true }, new object[] { single.FilePath, single.Material, single.DeleteOnEnd });
            List<PrintFileStatus> two = new Telrotia.Validation.Servicies.ExocadPrintRequestFileParser().Parse(procedures);
            Assert.Equal(new[] { "a.stl:ABS", "b.stl:PLA" }, two.Select(s => s.FilePath + ":" + s.Material));
        }

        // Signs as a device does, with a certificate and its private key, over the given parts
        private class DeviceSigner : SendSecurityFilter
        {
            private readonly X509Certificate2 certificate;
            private readonly SignatureOptions parts;

            public DeviceSigner(X509Certificate2 certificate, SignatureOptions parts) : base("", true)
            {
                this.certificate = certificate;
                this.parts = parts;
            }

            public override void SecureMessage(SoapEnvelope envelope, Security security)
            {
                X509SecurityToken token = new X509SecurityToken(certificate);
                security.Tokens.Add(token);
                security.Elements.Add(new MessageSignature(token) { SignatureOptions = parts });
            }
        }

        [Fact]
        public void SignatureValidationFilterTakesASignedAnswerAndRefusesOneWhoseSignatureLeavesTheBodyOut()
        {
            X509Certificate2 device = Helpers.Device(Helpers.TempDir());
            Func<SignatureOptions, SoapEnvelope> answer = parts =>
            {
                SoapEnvelope envelope = new SoapEnvelope();
                envelope.LoadXml("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Header><wsa:Action xmlns:wsa=\"" +
                    "http://schemas.xmlsoap.org/ws/2004/08/addressing\">notifyEvent</wsa:Action></soap:Header><soap:Body><notifyEventResponse " +
                    "xmlns=\"http://telrotia.zenridor.it/consumables\"><errorCode>0</errorCode></notifyEventResponse></soap:Body></soap:Envelope>");
                new DeviceSigner(device, parts).ProcessMessage(envelope);
                SoapEnvelope received = new SoapEnvelope();
                received.LoadXml(envelope.OuterXml);
                return received;
            };
            SignatureValidationFilter filter = new SignatureValidationFilter(new CertificateSigningAssertion());

            using (new Trusted(device))
            {
                SoapEnvelope good = answer(SignatureOptions.IncludeAddressing | SignatureOptions.IncludeTimestamp | SignatureOptions.IncludeSoapBody);
                Assert.Equal(SoapFilterResult.Continue, filter.ProcessMessage(good));
                Assert.Empty(good.Header.ChildNodes);
                Assert.Equal("The message is not signed with an X.509 certificate", Assert.Throws<SecurityFault>(() =>
                    filter.ProcessMessage(answer(SignatureOptions.IncludeAddressing | SignatureOptions.IncludeTimestamp))).Message);
            }
        }
    }

    // The validation started by the host program, in a folder of its own
    public class ValidationStartTests
    {
        private static Dictionary<string, string> Settings(int serverPort, string pingHost)
        {
            return new Dictionary<string, string> { { "WebPort", "0" }, { "MqttHost", "" }, { "PingHost", pingHost },
                { "ConsumablesServerUrl", "http://localhost:" + serverPort + "/" }, { "CertificateUrl", "http://localhost:" + serverPort + "/certificate" } };
        }

        private static string LogIn(string dir)
        {
            Directory.CreateDirectory(Path.Combine(dir, "logs"));
            File.WriteAllText(Path.Combine(dir, "logs", "dbgLog.txt"), "");
            return Path.Combine(dir, "logs", "dbgLog.txt");
        }

        [Fact]
        public void StartMakesTheDatabaseAndRecordsTheAnomaliesOfTheLicenseCounterAndTheClock()
        {
            Dictionary<string, string> settings = Settings(Helpers.FreePort(), "nohost.invalid");
            string dir, database;
            using (Program host = new Program("PrinterHost", settings))
            {
                host.Next(l => l.StartsWith("started"));
                Assert.True(host.Quit());
                dir = host.Dir;
                database = Path.Combine(dir, "Data", "validation.db");
                Assert.Equal(new[] { "3;;Add new operator license 1" }, Helpers.Query(database, "select data from Operation"));
            }

            // the clock was set back, and the license id does not follow the stored one
            Helpers.Query(database, "update TimeStamp set lastTime = '2099-01-01 00:00:00' where type = 1");
            settings["LicenseId"] = "9";
            using (Program host = new Program("PrinterHost", settings, dir))
            {
                host.Next(l => l.StartsWith("started"));
                Assert.True(host.Quit());
            }
            List<string> anomalies = Helpers.Query(database, "select data from Operation where done = 0");
            Assert.Contains("1;;New license ID 8 is not the increment of the last one 1", anomalies);
            Assert.Contains(anomalies, a => a.StartsWith("2;;") && a.EndsWith("Milliseconds elapsed"));
        }

        [Fact]
        public void ALongDebugLogIsCutBack()
        {
            string dir = Helpers.TempDir();
            string log = LogIn(dir);
            File.WriteAllLines(log, Enumerable.Range(0, 17000).Select(i => "line " + i));
            using (Program host = new Program("PrinterHost", Settings(Helpers.FreePort(), "localhost"), dir))
            {
                // the Logger deletes the log before it moves the cut copy in its place: a read in that moment is not cut back yet
                Assert.True(Helpers.WaitFor(() => { try { return File.ReadAllLines(log).Length < 17000; } catch (IOException) { return false; } }, 30000));
                Assert.True(host.Quit());
            }
            string[] lines = File.ReadAllLines(log);
            Assert.InRange(lines.Length, 8 * 1024, 8 * 1024 + 100);
            Assert.Equal("line 16999", lines.Last(l => l.StartsWith("line ")));
        }

        [Fact]
        public void TheAnomalyGoesSignedToTheServerWhoseUnsignedRefusalLeavesItPending()
        {
            string dir = Helpers.TempDir();
            X509Certificate2 device = Helpers.Device(dir);
            string log = LogIn(dir);
            int port = Helpers.FreePort();
            using (new Trusted(device))
            using (Program server = new Program("ConsumablesServer", new Dictionary<string, string> { { "Port", port.ToString() }, { "CertificateFile", Path.Combine(dir, "device.cer") } }))
            {
                server.Next(l => l.StartsWith("listening"));
                using (Program host = new Program("PrinterHost", Settings(port, "localhost"), dir))
                {
                    server.Next(l => l == "notifyEvent signed");
                    server.Next(l => l == "notifyEvent signed");
                    Assert.True(host.Quit());
                }
            }
            Assert.Contains("[SoapException]:The message is not signed with an X.509 certificate", File.ReadAllText(log));
            Assert.Equal(new[] { "0" }, Helpers.Query(Path.Combine(dir, "Data", "validation.db"), "select distinct done from Operation"));
        }

        [Fact]
        public void WithoutTheServerTheAnomalyStaysPending()
        {
            string dir = Helpers.TempDir();
            Helpers.Device(dir);
            string log = LogIn(dir);
            using (Program host = new Program("PrinterHost", Settings(Helpers.FreePort(), "localhost"), dir))
            {
                Assert.True(Helpers.WaitFor(() => File.ReadAllText(log).Contains("[WebException]"), 30000));
                Assert.True(host.Quit());
            }
            Assert.Equal(new[] { "0" }, Helpers.Query(Path.Combine(dir, "Data", "validation.db"), "select distinct done from Operation"));
        }
    }
}

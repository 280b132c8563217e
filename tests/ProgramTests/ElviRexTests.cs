using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ProgramTests
{
    [Collection("service")]
    public class ElviRexTests
    {
        private readonly ServiceFixture m_fixture;
        private static readonly object s_scanLock = new object();
        private static int s_scanExitCode;
        private static string s_scanOutputFile;
        private static string s_scanLog;

        public ElviRexTests(ServiceFixture fixture)
        {
            m_fixture = fixture;
        }

        private int RunElviRex(string arguments, string wmiData, string log)
        {
            string stdout;
            return ServiceFixture.RunProgram("ElviRex.exe", String.Format("/COMPUTER=. /LOG=\"{0}\" {1}", log, arguments), wmiData, out stdout);
        }

        // The device properties the service received from the computer with this CID
        private JObject Sent(string compID)
        {
            string line = m_fixture.Lines("RID 232").Last(l => l.Contains(String.Format("\"compID\":\"{0}\"", compID)));
            return JObject.Parse(line.Substring(line.IndexOf('{')));
        }

        // One scan, whose report, saved file and log the first three tests read
        private void Scan()
        {
            lock (s_scanLock)
            {
                if (s_scanOutputFile != null)
                    return;
                string outputFile = Path.GetTempFileName();
                s_scanLog = Path.GetTempFileName();
                s_scanExitCode = RunElviRex(String.Format("/HOST=http://127.0.0.1 /PORT={0} /CID=7 /REQK=secret /OUTPUT=\"{1}\"", m_fixture.Port, outputFile), "wmi.json", s_scanLog);
                s_scanOutputFile = outputFile;
            }
        }

        [Fact]
        public void ScanReportsTheComputerToTheService()
        {
            Scan();
            Assert.Equal(0, s_scanExitCode);
            JObject props = (JObject)Sent("7")["properties"];
            Assert.Equal("secret", (string)props["REQK"]);
            Assert.Equal(new[] { "CPU0", "CPU1" }, props["cpu_information"].Select(c => (string)c["device_id"]));
            Assert.Equal(new[] { "0" }, props["drive_information"].Select(d => (string)d["index"]));
            Assert.Equal(new[] { "C:" }, props["drive_space_information"].Select(d => (string)d["name"]));
            Assert.Equal("Maker", (string)props["system_information"]["manufacturer"]);
            Assert.Equal("SN-1", (string)props["system_information"]["serialNumber"]);
            Assert.Equal(3600, (long)props["system_information"]["uptime"]);
            Assert.Equal(new DateTime(2026, 12, 2), (DateTime)props["qfe_information"]["last_update_date"]);
            Assert.Equal(new DateTime(2026, 12, 1, 2, 0, 0), (DateTime)props["scheduled_task_information"][0]["last_run_time"]);
            Assert.False(String.IsNullOrEmpty((string)props["windows_updates"]["exception_message"]));
            Assert.Contains("GetWindowsUpdates Error", (string)props["log_entries"]);
        }

        [Fact]
        public void ScanSavesTheReportItSent()
        {
            Scan();
            Assert.True(JToken.DeepEquals(Sent("7"), JObject.Parse(File.ReadAllText(s_scanOutputFile))));
            Assert.Contains("\n    \"properties\" : {", File.ReadAllText(s_scanOutputFile));
        }

        [Fact]
        public void ScanLogsTheDataStringWithTheKeyMasked()
        {
            Scan();
            string log = File.ReadAllText(s_scanLog);
            Assert.Contains("**** Starting Data String for", log);
            Assert.Contains("\"REQK\" : \"********\"", log);
            Assert.DoesNotContain("secret", log);
        }

        [Fact]
        public void DefaultLogFileKeepsEarlierRuns()
        {
            // Without /LOG, the log goes to the first writable folder; under Mono the first is "\TEMP" in the working folder
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Directory.CreateDirectory(Path.Combine(dir, @"\TEMP"));
            string log = Path.Combine(dir, @"\TEMP\SystemDetails_Log.txt");
            File.WriteAllText(log, "a line of an earlier run\n");
            string stdout;
            Assert.Equal(1, ServiceFixture.RunProgram("ElviRex.exe", String.Format("/PORT={0} /COMPUTER=. /DOLOG", m_fixture.Port), "wmi.json", out stdout, dir));
            Assert.StartsWith("a line of an earlier run\n", File.ReadAllText(log));
            Assert.Contains("**** Starting ElviRex on", File.ReadAllText(log));
        }

        [Fact]
        public void AntivirusLogWithoutDefinitionLinesStillEndsTheProductCheck()
        {
            // The v10 product's service log, read by its UNC name (a plain file name here), holds no definition lines
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(dir, String.Format(@"\\{0}\\VIPRE Business\Logs\EnterpriseService.log", Environment.MachineName)), "service started\n");
            string log = Path.Combine(dir, "scan.log");
            string stdout;
            Assert.Equal(0, ServiceFixture.RunProgram("ElviRex.exe", String.Format("/HOST=http://127.0.0.1 /PORT={0} /COMPUTER=. /CID=11 /LOG=\"{1}\"", m_fixture.Port, log), "wmi.json", out stdout, dir));
            Assert.Contains("AV: ZENVIVIO Antivirus Business v10 ", File.ReadAllText(log));
        }

        [Theory]
        [InlineData("/PORT={0}", "wmi.json", 1)]                           // no /HOST
        [InlineData("/HOST=http://127.0.0.1", "wmi.json", 6)]               // no /PORT
        [InlineData("/HOST=http://127.0.0.1 /PORT={0}", null, 9)]          // WMI down
        public void ErrorsEndWithTheirExitCodes(string arguments, string wmiData, int exitCode)
        {
            Assert.Equal(exitCode, RunElviRex(String.Format(arguments, m_fixture.Port), wmiData, Path.GetTempFileName()));
        }

        [Fact]
        public void ReportGoesToHost2WhenHostDoesNotAnswer()
        {
            string log = Path.GetTempFileName();
            Assert.Equal(0, RunElviRex(String.Format("/HOST=http://127.0.0.2 /HOST2=http://127.0.0.1 /PORT={0} /CID=8", m_fixture.Port), "wmi.json", log));
            Assert.Equal("8", (string)Sent("8")["properties"]["compID"]);
            Assert.Contains("After 3 Tries", File.ReadAllText(log));
        }

        [Fact]
        public void CredDexIdFetchesTheRunAsCredentials()
        {
            string log = Path.GetTempFileName();
            // Impersonation is Windows code: here it fails, and the scan ends with EXIT_CODE_TOP_EXCEPTION
            Assert.Equal(2, RunElviRex(String.Format("/HOST=http://127.0.0.1 /PORT={0} /CREDDEXID=2001", m_fixture.Port), "wmi.json", log));
            Assert.Contains("RID 35: <DEXID>2001</DEXID>", m_fixture.Lines("RID 35"));
            Assert.Contains("Credentials passed from CREDDEXID: [DOMAIN:CORP; USER:scanuser]", File.ReadAllText(log));
        }
    }
}

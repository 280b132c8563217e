using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using ReqRespDNClient;
using Xunit;

namespace ProgramTests
{
    // CalriTor's requests, handed over the command block as the service does
    [Collection("service")]
    public class HelperTests
    {
        private readonly ServiceFixture m_fixture;

        public HelperTests(ServiceFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void CommandBlockLoopHandsBackReturnCodes()
        {
            m_fixture.WaitForHelperLog("Initial ping succeeded");
            uint key = m_fixture.Helper.Send("SETSSID|SESSID=abc");
            Assert.NotEqual(0u, key);
            uint retCode = 0xFFFFFFFF;
            for (int i = 0; i < 50 && retCode == 0xFFFFFFFF; i++)
            {
                retCode = m_fixture.Helper.Send(string.Format("RETCODE {0} |{1}", Process.GetCurrentProcess().Id, key));
            }
            Assert.Equal(0u, retCode);
            Assert.Equal(0xFFFFFFFEu, m_fixture.Helper.Send(string.Format("RETCODE {0} |{1}", Process.GetCurrentProcess().Id, key ^ 0x40000000)));
        }

        [Fact]
        public void UnknownCommandReturnsItsCode()
        {
            Assert.Equal(0xFFFFFFFCu, m_fixture.Helper.Run("NOSUCH|X=1"));
            m_fixture.WaitForHelperLog("Unrecognized command: NOSUCH");
        }

        [Fact]
        public void SessionIdsReachTheService()
        {
            Assert.Equal(0u, m_fixture.Helper.Run("SETSSID|SESSID=abc"));
            Assert.Equal(0u, m_fixture.Helper.Run("SETAPISSID|APISESSID=xyz"));
            Assert.Equal((uint)Request.rrCode.E_BAD_REQ_DATA, m_fixture.Helper.Run("PSHELL_MON|DEXID=7777"));
            Assert.Contains("RID 35 APP_SESSIONID=abc: <DEXID>7777</DEXID>", m_fixture.Lines("RID 35"));
            new CalriTor.PSMonScriptObj(false, "").GetServerList();
            Assert.Contains(m_fixture.Lines("API GET_SERVER_LIST"), l => l.StartsWith("API GET_SERVER_LIST APP_SESSIONID=xyz: "));
        }

        [Fact]
        public void SupportedPowerShellVersionsAreAMaskOfMajorVersions()
        {
            Assert.Equal(0u, m_fixture.Helper.Run("GET_SUPPORTED_POWERSHELL_VERS|"));
            Assert.Equal(0u, m_fixture.Helper.Run("GET_SUPPORTED_POWERSHELL_VERS"));     // the documented form, with no parameters
            try
            {
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine").SetValue("PowerShellVersion", "2.0");
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine").SetValue("PowerShellVersion", "5.1.17763.1");
                Assert.Equal(0x24u, m_fixture.Helper.Run("GET_SUPPORTED_POWERSHELL_VERS|"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\PowerShell", false);
            }
        }

        [Fact]
        public void PowerShellMonitorSendsItsResultBack()
        {
            Assert.Equal(0u, m_fixture.Helper.Run("PSHELL_MON|DEXID=1101"));
            m_fixture.WaitForHelperLog("Received script for monitor MID 51, CID 9");
            // The stand-in engine runs no script, so the result holds the monitor object's own state
            Assert.Equal("<STATUS>0</STATUS><DETAILS></DETAILS><FIREACTIONS>0</FIREACTIONS><RESULTCOUNT>0</RESULTCOUNT>",
                m_fixture.Service.Held[PAService.Service.Key("DEX", "1101")]);
        }

        [Fact]
        public void PowerShellActionRunsItsArchive()
        {
            Assert.Equal(0u, m_fixture.Helper.Run("PSHELL_ACT|DEXID=1102"));
            m_fixture.WaitForHelperLog("Received script for action from MID 52, CID 9");
        }

        [Theory]
        [InlineData("PSHELL_MON|DEXID=999")]
        [InlineData("PSHELL_ACT|DEXID=999")]
        public void ScriptWhoseArchiveIsMissingReturnsTheServiceCode(string request)
        {
            Assert.Equal((uint)Request.rrCode.E_BAD_REQ_DATA, m_fixture.Helper.Run(request));
        }

        [Fact]
        public void WaveThatCannotBeReadReturnsItsCode()
        {
            Assert.Equal(0x80000008u, m_fixture.Helper.Run("PLAYWAVE1|FILE=\"/no such dir/a b.wav\""));
            m_fixture.WaitForHelperLog("HandlePlayWaveRequest(1): /no such dir/a b.wav");
        }
    }
}

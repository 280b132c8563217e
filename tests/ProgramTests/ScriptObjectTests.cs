using System.Collections;
using System.Linq;
using System.Net.Security;
using CalriTor;
using PAService;
using ReqRespDNClient;
using Xunit;

namespace ProgramTests
{
    // The script objects as the handlers build them from the service's archives, and the calls scripts make through them
    [Collection("service")]
    public class ScriptObjectTests
    {
        private const string MonitorArchive = "<SCRIPT>s</SCRIPT><MONID>42</MONID><COMPUTER>WEB01</COMPUTER><MACHINEID>7</MACHINEID>" +
            "<USER>svc</USER><DOMAIN>CORP</DOMAIN><PASSWORD>pw</PASSWORD><MONTITLE>Disk C</MONTITLE><AC>1</AC>" +
            "<VARCOUNT>2</VARCOUNT><VAR0>C:</VAR0><VAR1>90</VAR1><VAR2>not counted</VAR2>";
        private const string ActionArchive = "<compID>7</compID><monID>5</monID><m_monitorID>42</m_monitorID><m_status>2</m_status><m_ackedTime>60</m_ackedTime>" +
            "<scriptRowCount>2</scriptRowCount><row><Item>C:</Item><CurrentValue>93</CurrentValue></row><row><Item>E:</Item></row>" +
            "<nvCount>2</nvCount><first>drives</first><second><v>C:</v><v>E:</v></second><first>empty</first><second></second><caller>Disk C</caller>";

        private readonly ServiceFixture m_fixture;
        private readonly PSMonScriptObj m_mon = new PSMonScriptObj(false, MonitorArchive);
        private readonly PSActScriptObj m_act = new PSActScriptObj(false, ActionArchive);

        public ScriptObjectTests(ServiceFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void ObjectsAreBuiltFromTheirArchives()
        {
            Assert.Equal(new[] { "C:", "90", "" }, new[] { m_mon.Var0, m_mon.Var1, m_mon.Var2 });
            Assert.Equal("svc", m_mon.TargetUsername);
            Assert.Null(m_mon.TargetCredentials);                   // AC bit 2 not given
            Assert.Equal("", m_mon.ComputerAlias);                  // missing entry: default

            Assert.Equal(42u, m_act.MonID);                         // m_monitorID is read after monID
            Assert.Equal(eMonitorStatus.msALERT, m_act.Status);
            Assert.Equal(new object[] { "C:", "E:" }, m_act.Item.Cast<object>());
            Assert.Equal(new object[] { "93" }, m_act.CurrentValue.Cast<object>());
            Assert.Equal(new[] { "C:", "E:" }, m_act.nameValues["drives"]);
            Assert.Empty(m_act.nameValues["empty"]);
            Assert.Equal("", m_act.AckedBy);
            Assert.Equal(new System.DateTime(1970, 1, 1, 0, 1, 0), m_act.AckedTime);
        }

        [Fact]
        public void ValuesAndStatsGoThroughTheService()
        {
            m_mon.StoreValue("last", "93");
            Assert.Equal("93", m_mon.GetValue("last"));
            uint cpu = m_mon.GetStatID("cpu");
            Assert.NotEqual(0u, cpu);
            Assert.Equal(cpu, m_mon.GetStatID("cpu"));
            Assert.NotEqual(cpu, m_mon.GetStatID("memory"));
            m_mon.RecordStat(cpu, 1.5f);
            Assert.Contains(m_fixture.Lines("RID 249"), l => l.EndsWith(string.Format("<STATID>{0}</STATID><VAL>1.5000000</VAL>", cpu)));
        }

        [Fact]
        public void CustomAndInventoryPropertiesGoThroughTheService()
        {
            m_act.SetComputerCustomPropByID(0, "Owner", "ops & dev");
            Assert.Equal("ops & dev", m_fixture.Service.Held[Service.Key("PROP", "7", "Owner")]);
            Assert.Equal("web team", m_mon.CustomProp("Owner"));
            Assert.Equal("web team", m_act.CustomProp("Owner"));
            Assert.Equal("499963170816", m_mon.InventoryValue(12));
            Assert.Equal("", m_act.InventoryValue(12, 8));
        }

        [Fact]
        public void MonitorStatusIsMappedSetAndRead()
        {
            m_mon.SetMonitorStatus(PSMonScriptObj.MonitorStatusCodes.msALERT_GREEN);
            Assert.Equal(1, m_mon.alertState);
            m_mon.SetMonitorStatus(PSMonScriptObj.MonitorStatusCodes.msERROR);
            Assert.Equal(18, m_mon.alertState);
            m_mon.SetMonitorStatus(PSMonScriptObj.MonitorStatusCodes.msDISABLED);
            Assert.Equal(2, m_mon.alertState);

            Assert.Equal(PSMonScriptObj.MonitorStatusCodes.msOK, m_mon.GetMonitorStatus("WEB01", "Disk C", 4));
            Assert.Contains(m_fixture.Lines("RID 202"), l => l.EndsWith(": <OC>WEB01</OC><OSGuess></OSGuess><MT>Disk C</MT><MTy type=\"eMonitorType\">4</MTy>"));
            Assert.Equal(PSMonScriptObj.MonitorStatusCodes.msUNKNOWN, m_mon.GetMonitorStatus("WEB01", "No such monitor", 0));

            m_act.ChangeMonitorStatus(0, PSActScriptObj.MonitorStatusCodes.msALERT, "full");
            Assert.Equal("2", m_fixture.Service.Held[Service.Key("MONSTAT", "42")]);
        }

        [Fact]
        public void ScriptRequestsReachTheService()
        {
            m_mon.RunMonitor(43);
            m_act.RunAction(3);
            m_mon.SendMail("ops@example.com", "mon@example.com", "Disk C", "full");
            m_act.ToLog("restarted <svc>");
            Assert.Contains(m_fixture.Lines("RID 1"), l => l.EndsWith(": <MonitorID>43</MonitorID>"));
            Assert.Contains(m_fixture.Lines("RID 383"), l => l.Contains("<TARGET_ACTION_ID>3</TARGET_ACTION_ID><TARGET_ACTION_VARIABLES><compID>7</compID>"));
            Assert.Contains(m_fixture.Lines("RID 252"), l => l.Contains("<TO>ops@example.com</TO>"));
            Assert.Contains(m_fixture.Lines("RID 350"), l => l.EndsWith("<MSG>ACTION_SCRIPT_LOG: restarted &lt;svc&gt;</MSG>"));
        }

        [Fact]
        public void CredentialsComeFromTheService()
        {
            string user, domain, password;
            Assert.True(m_mon.GetCredentials("WEB01", CredType.ctWINDOWS, out user, out domain, out password));
            Assert.Equal(new[] { "admin", "CORP", "adminpw" }, new[] { user, domain, password });
            Assert.Contains(m_fixture.Lines("RID 534"), l => l.Contains("<KEY>WEB01</KEY><CTYPE>ctWINDOWS</CTYPE><MID>42</MID>"));
            Assert.False(m_act.GetCredentials("NOBODY", CredType.ctSSH, out user, out domain, out password));

            Assert.Equal(@"CORP\admin", m_mon.GetCredentialsObj("WEB01", CredType.ctWINDOWS).UserName);
            Assert.Null(m_mon.GetCredentialsObj("NOPASS", CredType.ctOTHER));      // empty password
            Assert.Null(m_act.GetCredentialsObj("NOBODY", CredType.ctOTHER));
        }

        [Fact]
        public void CertificateWithErrorsIsRefused()
        {
            Assert.False(Request.ValidateServerCertificate(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.False(Request.ValidateServerCertificate(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }

        [Fact]
        public void ServerAndMonitorListsAndAcknowledgeUseTheApi()
        {
            Hashtable servers = m_mon.GetServerList();
            Assert.Equal(new[] { "7", "8" }, servers.Keys.Cast<string>().OrderBy(k => k));
            Assert.Equal("DB01", ((Hashtable)servers["8"])["name"]);
            Assert.Equal(new[] { "42" }, m_act.GetMonitorList().Keys.Cast<string>());
            string serverListKey = Service.Key("API", "GET_SERVER_LIST");
            string serverList = m_fixture.Service.Held[serverListKey];
            try
            {
                // A reply the list can't be built from shows as a failure entry, not as a shorter list
                m_fixture.Service.Held[serverListKey] = "<servers><server id=\"7\" name=\"WEB01\"/><server id=\"7\" name=\"WEB02\"/></servers>";
                Assert.Contains(m_act.GetServerList().Keys.Cast<string>(), k => k.StartsWith("Failed to read the API server list."));
            }
            finally
            {
                m_fixture.Service.Held[serverListKey] = serverList;
            }
            m_act.AcknowledgeAlert(99, 1, "ops");
            Assert.Contains(m_fixture.Lines("API ACK_ALERT"), l => l.EndsWith("?API=ACK_ALERT&ERRID=99&ACKALERTS=1&ACKBY=ops"));
        }
    }
}

/*
 * Gives PowerShell action scripts one object that holds the action's context and helper calls. The
 * constructor parses the variables archive XML through Serialize into private fields, script rows
 * and name/value lists, and read-only properties then hand those values out. Each helper method
 * builds a new Request and sends one XML-fragment payload under a fixed request ID, escaping
 * string arguments with SecurityElement.Escape. Failures are logged through Request.RecordErrMsg
 * and reach the script as null, false, a returned string, or nothing. Server and monitor lists and
 * alert acknowledgement go through APICalls, and several methods treat a zero or -1 ID as this
 * object's own computer or monitor ID.
 */
using Microsoft.PowerShell;
using ReqRespDNClient;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Threading;


namespace CalriTor
{
    public class PSActScriptObj
    {
        /// <summary>
        /// Asks for the credentials stored under a server name or key, tagged with this object's
        /// monitor ID. Returns null when either the send or its return code fails; otherwise
        /// returns a PSCredential built from the U, D and P values in the reply.
        /// </summary>
        public PSCredential GetCredentialsObj(string serverNameOrKey, CredType ct)
        {
            string username = "";
            string domain = "";
            string password = "";

            Request req = new Request();
            Request.rrCode rc = Request.rrCode.S_SUCCESS;

            if (bDebugging)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Requesting Creds for {0}, type={1}",
                    serverNameOrKey, ct.ToString()));
            }
            String data = "";
            // The key is escaped because it is placed inside an XML element. ct.ToString() sends
            // the enum member's name, not its number.
            if (!req.SendRequest(RID_GET_CREDENTIALS_OBJ_FOR_SCRIPT,
                String.Format("<KEY>{0}</KEY><CTYPE>{1}</CTYPE><MID>{2}</MID>",
                    SecurityElement.Escape(serverNameOrKey), ct.ToString(), monID), ref data, ref rc, true, "PSMonScriptObj"))
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Can't Retrieve Creds Obj RETURN CODE:{0}]", rc));
                return null;
            }
            // SendRequest can report a successful send while rc still carries an error, so both
            // checks are needed before the reply is read.
            if (rc != Request.rrCode.S_SUCCESS)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Can't Retrieve Creds Obj RETURN CODE:{0}]", rc));
                return null;
            }
            // Elements missing from the reply leave their values as the "" default.
            XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
            arch.SetXML(data);
            arch.ReadFromArchive("U", ref username, "");
            arch.ReadFromArchive("D", ref domain, "");
            arch.ReadFromArchive("P", ref password, "");

            // Domain and user are combined only when a domain came back; for example, domain "lab"
            // and user "svc" give "lab\svc".
            if (domain.Length != 0)
            {
                username = String.Format("{0}\\{1}", domain, username);
            }
            // PSCredential takes its password as a SecureString, so the plain string is copied
            // into one character by character.
            SecureString ss = new SecureString();

            foreach (char c in password)
            {
                ss.AppendChar(c);
            }
            return new PSCredential(username, ss);
        }

        /// <summary>
        /// Uses the same request layout as GetCredentialsObj, but under
        /// RID_GET_CREDENTIALS_FOR_SCRIPT, and returns the plain parts through the out parameters.
        /// All three outs are set to "" first, so they hold empty strings on both false returns.
        /// The D value is passed through as it is and not joined to the user name.
        /// </summary>
        public bool GetCredentials(string serverNameOrKey, CredType ct, out string username, out string domainOrInformation, out string password)
        {
            username = "";
            domainOrInformation = "";
            password = "";

            Request req = new Request();
            Request.rrCode rc = Request.rrCode.S_SUCCESS;

            if (bDebugging)
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Requesting Creds for {0}, type={1}",
                    serverNameOrKey, ct.ToString()));
            }
            String data = "";
            if (!req.SendRequest(RID_GET_CREDENTIALS_FOR_SCRIPT,
                String.Format("<KEY>{0}</KEY><CTYPE>{1}</CTYPE><MID>{2}</MID>",
                    SecurityElement.Escape(serverNameOrKey), ct.ToString(), monID), ref data, ref rc, true, "PSMonScriptObj"))
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Can't Retrieve Creds RETURN CODE:{0}]", rc));
                return false;
            }
            if (rc != Request.rrCode.S_SUCCESS)
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Can't Retrieve Creds RETURN CODE:{0}]", rc));
                return false;
            }
            XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
            arch.SetXML(data);
            arch.ReadFromArchive("U", ref username, "");
            arch.ReadFromArchive("D", ref domainOrInformation, "");
            arch.ReadFromArchive("P", ref password, "");
            return true;
        }

        /// <summary>
        /// Request IDs passed as the first argument of Request.SendRequest; each one picks the
        /// operation the service performs on the payload.
        /// </summary>
        private const int RID_RUN_MONITOR = 1;
        private const int RID_PING_HOST = 6;
        private const int RID_CLIENT_LOGIN = 30;
        private const int RID_SECURE_PING_HOST = 32;
        private const int RID_DATA_EXCHANGE_PUT = 34;
        private const int RID_DATA_EXCHANGE_GET = 35;
        private const int RID_GET_LONG_RUNNING_TXN_RESULT = 40;
        private const int RID_GET_MONITOR_STATUS = 202;
        private const int RID_SEND_DEVICE_PROPS = 232;
        private const int RID_PS_GETSTATID = 248;
        private const int RID_PS_RECORDSTAT = 249;
        private const int RID_PS_GETSCRIPTDATA = 250;
        private const int RID_PS_STORESCRIPTDATA = 251;
        private const int RID_SEND_EMAIL = 252;
        private const int RID_GET_CUSTOM_PROP = 278;
        private const int RID_SIMPLE_GET_PROP_FOR_SERVER = 318;
        private const int RID_SET_CUSTOM_PROP = 325;
        private const int RID_TO_LOG = 350;
        private const int RID_RUN_ACTION = 383;
        private const int RID_SET_MONITOR_STATUS = 412;
        private const int RID_GET_CREDENTIALS_FOR_SCRIPT = 534;
        private const int RID_GET_CREDENTIALS_OBJ_FOR_SCRIPT = 570;

        /// <summary>
        /// ChangeMonitorStatus casts these values to Int16 and sends them in its STAT element.
        /// </summary>
        public enum MonitorStatusCodes
        {
            msUNKNOWN = 0,
            msOK = 1,
            msALERT = 2,
            msERROR = 3,
            msDISABLED = 6,
            msALERT_GREEN = 17,
            msALERT_RED = 18
        }

        ///Public Properties/Methods For Action Script

        public MonitorStatusCodes msOK { get { return MonitorStatusCodes.msOK; } }
        /// <summary>
        /// Each property returns the matching enum member, so a script that holds only this object
        /// can pick a status to pass to ChangeMonitorStatus.
        /// </summary>
        public MonitorStatusCodes msALERT { get { return MonitorStatusCodes.msALERT; } }
        public MonitorStatusCodes msERROR { get { return MonitorStatusCodes.msERROR; } }
        public MonitorStatusCodes msUNKNOWN { get { return MonitorStatusCodes.msUNKNOWN; } }
        public MonitorStatusCodes msDISABLED { get { return MonitorStatusCodes.msDISABLED; } }
        public MonitorStatusCodes msALERT_GREEN { get { return MonitorStatusCodes.msALERT_GREEN; } }
        public MonitorStatusCodes msALERT_RED { get { return MonitorStatusCodes.msALERT_RED; } }

        /// <summary>
        /// These fields are set only by Serialize during construction; numeric ones are 0 and
        /// strings are "" when their element is missing from the archive.
        /// </summary>
        private uint compID;
        private uint monID;
        private string monitorTypeStr = "";
        private string monitorTitle = "";
        private string monitorCustomMessage = "";
        private string details = "";
        private int escalationStep;
        private string group = "";
        private string groupPath = "";
        private string machine = "";
        private string alias = "";
        private string machineIP = "";
        private string statusText = "";
        private uint secondsInError;
        private string inErrorStr = "";
        private long uniqueErrorID;
        private long ackedTime;
        private string ackedBy = "";
        private uint actionType;
        private string satelliteID = "";
        private string caller = "";

        /// <summary>
        /// Public and read from the skipImpersonate element, so code holding the object can read it
        /// after construction.
        /// </summary>
        public uint bSkipImpersonate;
        private bool bDebugging;
        /// <summary>
        /// The raw archive text is kept so that RunAction can forward it unchanged as the target
        /// action's variables.
        /// </summary>
        private string m_varsXML;
        /// <summary>
        /// The field is readonly but the list is not: Serialize clears and refills it, and
        /// scriptRows hands out this same instance.
        /// </summary>
        private readonly List<Dictionary<string, string>> m_internalScriptRows = new List<Dictionary<string, string>>();
        private ReqRespDNClient.eMonitorStatus status;
        /// <summary>
        /// Maps each name read in Serialize to its list of values. It is public and mutable, so
        /// callers read and change the live dictionary.
        /// </summary>
        public Dictionary<string, List<string>> nameValues = new Dictionary<string, List<string>>();

        /// <summary>
        /// Serialize runs before the log line so that the logged MID and CID are the parsed values
        /// rather than zero.
        /// </summary>
        public PSActScriptObj(bool bDeg, string varsArchiveXML)
        {
            bDebugging = bDeg;
            m_varsXML = varsArchiveXML;
            XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
            arch.SetXML(varsArchiveXML);
            Serialize(arch);
            Request.RecordErrMsg("HandlePowerShellScriptAction", String.Format("Received script for action from MID {0}, CID {1}", monID, compID));
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes a caller makes show up in the column
        /// properties.
        /// </summary>
        public List<Dictionary<string, string>> scriptRows
        {
            get { return m_internalScriptRows; }
        }

        /// <summary>
        /// Reads the archive in a fixed sequence of element names, each with its default.
        /// </summary>
        private void Serialize(XMLArchive arch)
        {
            arch.ReadFromArchive("compID", ref compID, 0);
            arch.ReadFromArchive("monID", ref monID, 0);

            arch.ReadFromArchive("m_monitorTypeStr", ref monitorTypeStr, "");
            // monID is read a second time under the m_monitorID name, after the monID element.
            arch.ReadFromArchive("m_monitorID", ref monID, 0);
            arch.ReadFromArchive("m_monitorTitle", ref monitorTitle, "");
            arch.ReadFromArchive("m_escalationStep", ref escalationStep, 0);
            arch.ReadFromArchive("m_monitorCustomMessage", ref monitorCustomMessage, "");
            arch.ReadFromArchive("m_resultDescription", ref details, "");

            // The status falls back to msUNKNOWN when m_status is missing.
            arch.ReadFromArchive("m_status", ref status, ReqRespDNClient.eMonitorStatus.msUNKNOWN);

            uint rowCount = 0;
            uint i = 0;
            // A missing or zero scriptRowCount leaves the list empty after Clear; otherwise the
            // row element is read once for each counted row.
            arch.ReadFromArchive("scriptRowCount", ref rowCount, 0);
            m_internalScriptRows.Clear();
            for (i = 0; i < rowCount; i++)
            {
                Dictionary<string, string> row = new Dictionary<string, string>();
                arch.ReadFromArchive("row", ref row);
                m_internalScriptRows.Add(row);
            }

            uint nvCount = 0;
            arch.ReadFromArchive("nvCount", ref nvCount, 0);
            nameValues.Clear();
            for (i = 0; i < nvCount; i++)
            {
                string key = "";
                arch.ReadFromArchive("first", ref key, "");
                List<string> vals = new List<string>();
                arch.ReadFromArchive("second", ref vals);
                // Assigned through the indexer, so if a key is repeated the later value list
                // replaces the earlier one instead of throwing.
                nameValues[key] = vals;
            }

            arch.ReadFromArchive("m_uniqueErrorID", ref uniqueErrorID, 0);
            arch.ReadFromArchive("m_ackedTime", ref ackedTime, 0);
            arch.ReadFromArchive("m_ackedBy", ref ackedBy, "");

            arch.ReadFromArchive("satID", ref satelliteID, "");
            arch.ReadFromArchive("group", ref group, "");
            arch.ReadFromArchive("groupPath", ref groupPath, "");
            arch.ReadFromArchive("machine", ref machine, "");
            arch.ReadFromArchive("alias", ref alias, "");
            arch.ReadFromArchive("machineIP", ref machineIP, "");
            arch.ReadFromArchive("statusText", ref statusText, "");
            arch.ReadFromArchive("secInError", ref secondsInError, 0);
            arch.ReadFromArchive("inErrorStr", ref inErrorStr, "");
            arch.ReadFromArchive("actType", ref actionType, 0);
            arch.ReadFromArchive("caller", ref caller, "");
            arch.ReadFromArchive("skipImpersonate", ref bSkipImpersonate, 0);
        }

        /// <summary>
        /// index is 1-based. With 3 rows, index 3 reads element 2 and index 4 returns "". A missing
        /// key also gives "".
        /// </summary>
        private string Retrieve_ScriptRows_Data(string keyName, int index)
        {
            string nameVal = "";
            Dictionary<string, string> tempDict = null;

            if (m_internalScriptRows.Count >= index)
            {
                tempDict = m_internalScriptRows[index - 1];

                if (tempDict.ContainsKey(keyName))
                {
                    tempDict.TryGetValue(keyName, out nameVal);
                }
            }
            return nameVal;
        }

        /// <summary>
        /// Collects keyName's value from each row that has it and skips rows that lack it, so array
        /// positions can differ from row positions. For example, rows {Item:a}, {}, {Item:c} give
        /// ["a","c"]. Returns an empty string array when no row has the key.
        /// </summary>
        private System.Array Retrieve_ScriptRows_Column(string keyName)
        {
            List<string> nameValList = new List<string>();
            string nameVal = "";
            

            foreach (Dictionary<string, string> d in m_internalScriptRows)
            {
                if (d.ContainsKey(keyName))
                {
                    nameVal = "";
                    d.TryGetValue(keyName, out nameVal);
                    nameValList.Add(nameVal);
                }
            }
            return nameValList.ToArray();
        }

        /// <summary>
        /// A computerID of 0 means this object's own computer. The property is sent with type C,
        /// and both name and value are escaped. Failure is only logged, since the method returns
        /// nothing.
        /// </summary>
        public void SetComputerCustomPropByID(int computerID, string propName, string propVal)
        {
            string data = "";
            Request.rrCode rc = Request.rrCode.S_SUCCESS;
            Request req = new Request();

            if (computerID == 0)
                computerID = (int)compID;

            if (bDebugging)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Setting Custom Value for CustomProp. [CID:{0}; NAME:{1}; DATA:{2}]", computerID, propName, data));
            }

            if (!req.SendRequest(RID_SET_CUSTOM_PROP, String.Format("<TYPE>C</TYPE><ID>{0}</ID><NAME>{1}</NAME><VAL>{2}</VAL>", computerID, SecurityElement.Escape(propName), SecurityElement.Escape(propVal)), ref data, ref rc, true, "PSActScriptObj"))
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Set Custom Value for CustomProp. [CID:{0}; NAME:{1}; VAL:{2}; RETURN CODE:{3}; DATA:{4}]", computerID, propName, propVal, rc, data));
            }
            else
            {
                if (bDebugging)
                {
                    Request.RecordErrMsg("PSMonScriptObj", String.Format("Received Custom Value for CustomProp. [CID:{0}; NAME:{1}; DATA:{2}]", computerID, propName, data));
                }
            }
        }

        /// <summary>
        /// A monitorID of 0 targets this object's own monitor. CALLERID is always this object's
        /// monID, even when a different monitor is changed, and caller and statusText are escaped.
        /// </summary>
        public void ChangeMonitorStatus(int monitorID, MonitorStatusCodes monStatus, string statusText)
        {
            string data = "";
            Request.rrCode rc = Request.rrCode.S_SUCCESS;
            Request req = new Request();

            if (monitorID == 0)
                monitorID = (int)monID;

            if (bDebugging)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Setting Status for Monitor. [MONID:{0}; STATUS:{1}; DATA:{2}]", monitorID, (System.Int16)monStatus, data));
            }

            if (!req.SendRequest(RID_SET_MONITOR_STATUS, String.Format("<MID>{0}</MID><STAT>{1}</STAT><DESC>{2}</DESC><CALLER>{3}</CALLER><CALLERID>{4}</CALLERID>", monitorID, (System.Int16)monStatus, SecurityElement.Escape(statusText), SecurityElement.Escape(caller), monID), ref data, ref rc, true, "PSActScriptObj"))
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Set Status for Monitor. [MONID:{0}; STATUS:{1}; STATUSTEXT:{2}; RETURN CODE:{3}; DATA:{4}]", monitorID, (System.Int16)monStatus, statusText, rc, data));
            }
            else
            {
                if (bDebugging)
                {
                    Request.RecordErrMsg("PSMonScriptObj", String.Format("Received Status for Monitor. [MONID:{0}; STATUS:{1}; DATA:{2}]", monitorID, (System.Int16)monStatus, data));
                }
            }
        }

        //Monitor Script Properties
        public uint CompID
        {
            get
            { return compID; }
        }

        public uint MonID
        {
            get
            { return monID; }
        }

        public string MonitorType
        {
            get
            { return monitorTypeStr; }
        }

        public string MonitorTitle
        {
            get
            { return monitorTitle; }
        }

        public string Details
        {
            get
            { return details; }
        }

        public int EscalationStep
        {
            get
            { return escalationStep; }
        }

        public string MonitorMsg
        {
            get
            { return monitorCustomMessage; }
        }

        /// <summary>
        /// Read from m_status and typed as the client library's eMonitorStatus, not the
        /// MonitorStatusCodes enum above.
        /// </summary>
        public ReqRespDNClient.eMonitorStatus Status
        {
            get
            { return status; }
        }

        //Monitor Script Methods
        public void RunAction(uint actionID)
        {
            // Sends the target action ID together with the original variables archive, unescaped,
            // as TARGET_ACTION_VARIABLES. Start and failure are logged even when debugging is off.
            Request req = new Request();
            Request.RecordErrMsg("PSActScriptObj", String.Format("Running action {0} from script", actionID));
            string data = "";
            Request.rrCode rc = Request.rrCode.S_SUCCESS;

            if (!req.SendRequest(RID_RUN_ACTION, String.Format("<TARGET_ACTION_ID>{0}</TARGET_ACTION_ID><TARGET_ACTION_VARIABLES>{1}</TARGET_ACTION_VARIABLES>", actionID, m_varsXML), ref data, ref rc, true, "PSActScriptObj"))
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Action {0} failed to run.  Return code: {1}", actionID, rc));
            }
        }

        public void RunMonitor(uint monitorID)
        {
            // Starting the monitor is logged every time. A failed send is only logged and is not
            // reported back to the script.
            Request req = new Request();
            Request.RecordErrMsg("PSActScriptObj", String.Format("Starting monitor {0} from script", monitorID));
            string data = "";
            Request.rrCode rc = Request.rrCode.S_SUCCESS;

            if (!req.SendRequest(RID_RUN_MONITOR, String.Format("<MonitorID>{0}</MonitorID>", monitorID), ref data, ref rc, true, "PSActScriptObj"))
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Monitor {0} failed to run.  Return code: {1}", monitorID, rc));
            }
        }

        /// <summary>
        /// All four arguments are escaped before being put into the payload. The outcome is
        /// reported only through the log.
        /// </summary>
        public void SendMail(string toAddress, string fromAddress, string emailSubject, string emailBody)
        {
            string data = "";
            Request.rrCode rc = Request.rrCode.S_SUCCESS;
            Request req = new Request();

            if (bDebugging)
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Sending Email [To: {0}; FROM: {1}]", toAddress, fromAddress));
            }

            if (!req.SendRequest(RID_SEND_EMAIL, String.Format("<TO>{0}</TO><FROM>{1}</FROM><SUBJECT>{2}</SUBJECT><BODY>{3}</BODY>", SecurityElement.Escape(toAddress), SecurityElement.Escape(fromAddress), SecurityElement.Escape(emailSubject), SecurityElement.Escape(emailBody)), ref data, ref rc, true, "PSActScriptObj"))
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Failed to Send Email from SendMail (act) [TO:{0}; FROM:{1}; RETURN CODE:{2}]", toAddress, fromAddress, rc.ToString()));
            }
            else
            {
                if (bDebugging)
                {
                    Request.RecordErrMsg("PSActScriptObj", String.Format("Sending Email Complete from SendMail (act) [TO:{0}; FROM:{1}; RETURN CODE:{2}]", toAddress, fromAddress, rc.ToString()));
                }
            }    
        }

        /// <summary>
        /// A computerID of 0, the default, falls back to this object's own computer. Returns data
        /// as SendRequest left it; the failure path does not reset it.
        /// </summary>
        public string InventoryValue(uint propertyID, uint computerID = 0)
        {
            string data = "";
            Request.rrCode rc = Request.rrCode.S_SUCCESS;
            Request req = new Request();

            if (computerID == 0)
                computerID = compID;

            if (bDebugging)
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Getting Inventory Value. [PropID:{0}; CompID:{1}]", propertyID, computerID));
            }

            if (!req.SendRequest(RID_SIMPLE_GET_PROP_FOR_SERVER, String.Format("<PID>{0}</PID><CID>{1}</CID>", propertyID, computerID), ref data, ref rc, true, "PSActScriptObj"))
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Failed to Get Inventory Value. [PropID:{0}; CompID:{1}; RETURN CODE:{2}; DATA:{3}]", propertyID, computerID, rc, data));
            }
            else
            {
                if (bDebugging)
                {
                    Request.RecordErrMsg("PSActScriptObj", String.Format("Received Inventory Value. [PropID:{0}; CompID:{1}; RETURN CODE:{2}; DATA:{3}]", propertyID, computerID, rc, data));
                }
            }
            return data;
        }

        //Script Row Methods

        public System.Array CurrentValue
        {
            get
            {
                // Each column property rebuilds its array from the rows on every read, so each
                // access repeats the scan and returns a new array.
                return Retrieve_ScriptRows_Column("CurrentValue");
            }
        }

        public System.Array Extra1
        {
            get
            {
                return Retrieve_ScriptRows_Column("Extra1");
            }
        }

        public System.Array Extra2
        {
            get
            {
                return Retrieve_ScriptRows_Column("Extra2");
            }
        }

        public System.Array Item
        {
            get
            {
                return Retrieve_ScriptRows_Column("Item");
            }
        }


        public System.Array ItemType
        {
            get
            {
                return Retrieve_ScriptRows_Column("ItemType");
            }
        }

        public System.Array LimitValue
        {
            get
            {
                return Retrieve_ScriptRows_Column("LimitValue");
            }
        }

        public System.Array State
        {
            get
            {
                return Retrieve_ScriptRows_Column("State");
            }
        }

        //Alert Properties

        public string Group
        {
            get
            { return group; }
        }

        public string GroupPath
        {
            get
            { return groupPath; }
        }

        public string Machine
        {
            get
            { return machine; }
        }

        public string MachineAlias
        {
            get
            { return alias; }
        }

        public string MachineIP
        {
            get
            { return machineIP; }
        }


        /// <summary>
        /// Returns the same compID field as CompID.
        /// </summary>
        public uint MachineID
        {
            get
            { return compID; }
        }

        public uint SecondsInError
        {
            get
            { return secondsInError; }
        }

        public string StatusText
        {
            get
            { return statusText; }
        }


        public string TimeInErrorStr
        {
            get
            { return inErrorStr; }
        }

        public long AlertID
        {
            get
            { return uniqueErrorID; }
        }

        /// <summary>
        /// Converts the stored seconds on every read; a missing m_ackedTime (0) gives the epoch
        /// itself.
        /// </summary>
        public DateTime AckedTime
        {
            get
            {
                return new Conversion().Time_tToDateTime(ackedTime);
            }
        }

        public string AckedBy
        {
            get
            { return ackedBy; }
        }

        public uint ActionType
        {
            get
            { return actionType; }
        }

        /// <summary>
        /// Returns the same actionType field as ActionType.
        /// </summary>
        public uint AlertType
        {
            get
            { return actionType; }
        }

        //Miscellaneous Properties

        public string CustomProp(string custPropName)
        {
            // Asks by monitor ID with object type 1. When monID is 0 it asks by satellite ID with
            // object type 8 instead; for example, satellite "S1" sends <OID>S1</OID><OT>8</OT>.
            // The log and the payload use the same choice.
            string data = "";
            Request.rrCode rc = Request.rrCode.S_SUCCESS;
            Request req = new Request();

            string requestStr = String.Format("MONID:{0}", monID);
            string sendStr = String.Format("<OID>{0}</OID><OT>1</OT><NAME>{1}</NAME>", monID, SecurityElement.Escape(custPropName));
            if (monID == 0)
            {
                requestStr = String.Format("SATID:{0}", satelliteID);
                sendStr = String.Format("<OID>{0}</OID><OT>8</OT><NAME>{1}</NAME>", SecurityElement.Escape(satelliteID), SecurityElement.Escape(custPropName));
            }

            if (bDebugging)
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Custom Prop Request {0}; CUSTPROPNAME:{1}]", requestStr, custPropName));
            }

            if (!req.SendRequest(RID_GET_CUSTOM_PROP, sendStr, ref data, ref rc, true, "PSActScriptObj"))
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Failed to Get Custom Value for CustomProp. [{0}; CUSTPROPNAME:{1}; RETURN CODE:{2}]", requestStr, custPropName, rc));
            }
            else
            {
                if (bDebugging)
                {
                    Request.RecordErrMsg("PSActScriptObj", String.Format("Custom Prop Request Complete [{0}; CUSTPROPNAME:{1}; RETURN CODE:{2}]", requestStr, custPropName, rc));
                }
            }
            return data;
        }

        public string ProdVer
        {
            // Reads the file version of the running assembly's file again on each access.
            get { return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.ToString(); }
        }

        /// <summary>
        /// The compID parameter hides the field of the same name; -1, the default, becomes
        /// MachineID converted to int. The result maps monitor IDs to attribute tables, or holds
        /// error keys with null values.
        /// </summary>
        public Hashtable GetMonitorList(int compID = -1)
        {
            Hashtable retval = new Hashtable();
            if (compID == -1)
                compID = Convert.ToInt32(MachineID);

            try
            {
                APICalls apiC = new APICalls();
                retval = apiC.CreateMonitorList(compID, this.machine);
            }
            catch (Exception e)
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Failed to get the monitor list. [MachineID:{0}] {1}", compID, e.Message));
                retval[String.Format("Failed to get the monitor list. [MachineID:{0}]", compID)] = null;
            }
            return retval;
        }

        /// <summary>
        /// -1 for either argument becomes 0. The machine name is passed only for use in error
        /// messages.
        /// </summary>
        public Hashtable GetServerList(int groupID = -1, int includeChildGroups = -1)
        {
            Hashtable retval = new Hashtable();
            if (groupID == -1)
                groupID = 0;
            if (includeChildGroups == -1)
                includeChildGroups = 0;

            try
            {
                APICalls apiC = new APICalls();
                retval = apiC.CreateServerList(groupID, includeChildGroups, machine);
            }
            catch (Exception e)
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Failed to get the server list. [groupID:{0}] {1}", groupID, e.Message));
                retval[String.Format("Failed to get the server list. [groupID:{0}]", groupID)] = null;
            }
            return retval;
        }

        /// <summary>
        /// The string returned by ackAlert is dropped, so the script gets no result; failures show
        /// up only in the log.
        /// </summary>
        public void AcknowledgeAlert(long errID, int ackAlerts, string ackedBy)
        {
            try
            {
                APICalls api = new APICalls();
                api.ackAlert(errID, ackAlerts, ackedBy);
            }
            catch (Exception e)
            {
                Request.RecordErrMsg("PSActScriptObj", String.Format("Failed to Acknowledge Alert. [Error ID:{0}; Acknowledge By:{1}] {2}", errID, ackedBy, e.Message));
            }

        }

        public void ToLog(string value)
        {
            string data = "";
            // The prefix marks these lines as coming from an action script before the text is
            // escaped and sent.
            string logValue = "ACTION_SCRIPT_LOG: " + value;
            Request.rrCode rc = Request.rrCode.S_SUCCESS;
            Request req = new Request();

            if (!req.SendRequest(RID_TO_LOG, String.Format("<MSG>{0}</MSG>", SecurityElement.Escape(logValue)), ref data, ref rc, true, "PSActScriptObj"))
            {
                // The log uses MonID, so these entries carry this object's monitor ID.
                Request.RecordErrMsg("PSActScriptObj", String.Format("Failed to send Action ToLog to Service. [MONID:{0}; RETURN CODE:{1}]", MonID, rc));
            }
            else
            {
                if (bDebugging)
                {
                    Request.RecordErrMsg("PSActScriptObj", String.Format("Sent Action ToLog to Service. [MONID:{0}; RETURN CODE:{1}]", MonID, rc));
                }
            }
        }
    }
}

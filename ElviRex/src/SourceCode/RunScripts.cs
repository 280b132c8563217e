/*
 * Collects an inventory of a Windows computer over WMI, COM and helper classes, and posts it as
 * one JSON string to a host server through ReqRespDNClient. StartScripts drives the run in order:
 * it reads command-line switches into fields and statics, starts two timers, runs every collector
 * (under impersonation when run-as credentials were fetched), then builds the JSON, sends it, and
 * exits the process with an ExitCode. The collectors write into shared result objects and lists
 * guarded by globalLock, because the send-data timer may build and send a partial result on a
 * thread-pool thread while collection is still running. Every path ends in Environment.Exit,
 * either with success, a timeout, incomplete data, or an error code.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Timers;
using Microsoft.Win32;
using Newtonsoft.Json;
using NetFwTypeLib;

namespace ElviRex
{
    /// <summary>
    /// One instance holds the whole run: the parsed switches, the WMI scope, and the collected
    /// results that BuildReturnString later serialises.
    /// </summary>
    public class RunScripts
    {
        /// <summary>
        /// Public text field; the JSON builder reads Constants.errorLog rather than this field.
        /// </summary>
        public string errorLog = "";

        // Exit Codes
        public enum ExitCode : int
        {
            /// <summary>
            /// Each member becomes the process exit code when CloseApp2 passes it to
            /// Environment.Exit, so callers of this program see these numbers (0 for success, 3 for
            /// the drop-dead timeout, 8 when the timer sent partial data, and so on).
            /// </summary>
            EXIT_CODE_GOOD = 0x0,
            EXIT_CODE_ERROR = 0x1,
            EXIT_CODE_TOP_EXCEPTION = 0x2,
            EXIT_CODE_SCRIPT_TIMEOUT = 0x3,
            EXIT_CODE_HTTP_CONNECTION_ERROR = 0x4,
            EXIT_CODE_RETURN_FILE_ERROR = 0x5,
            EXIT_CODE_PORT_NUMBER_ERROR = 0x6,
            EXIT_CODE_MAIN_EXCEPTION = 0x7,
            EXIT_CODE_DATA_INCOMPLETE = 0x8,
            EXIT_CODE_WMI_CONNECTION_FAILED = 0x9
        }

        /// <summary>
        /// Result of BuildReturnString; PutParametersUsingTicket2 sends only on FILE_CODE_GOOD and
        /// exits with EXIT_CODE_RETURN_FILE_ERROR otherwise.
        /// </summary>
        public enum ReturnFileCode : int
        {
            FILE_CODE_GOOD = 0x0,
            FILE_CODE_ERROR = 0x1
        }

        
        /// <summary>
        /// Request identifiers passed as the first argument of ReqRespDNClient.Request.SendRequest;
        /// this class sends RID_DATA_EXCHANGE_GET for credentials and RID_SEND_DEVICE_PROPS for the
        /// inventory.
        /// </summary>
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

        /// <summary>
        /// Path from the OUTPUT switch; the JSON is also written here when saveOutPut is true,
        /// whether or not the send succeeded.
        /// </summary>
        private string jsonOutPutFile = "";
        private DateTime startDate;
        /// <summary>
        /// Run limit in milliseconds, from the TO switch in minutes or 720000 (12 minutes) by
        /// default; StartTimers derives both timers from it.
        /// </summary>
        private double killTime;
        private bool saveOutPut;
        /// <summary>
        /// Shared lock object for every collected result (si, avi, wu, qfe and the lists) so
        /// BuildReturnString on the timer thread never reads a list while a collector is adding to
        /// it.
        /// </summary>
        private string globalLock = "lock";
        /// <summary>
        /// Result lists filled by the WMI collectors; BuildReturnString emits a JSON section for a
        /// list only when it holds at least one entry.
        /// </summary>
        private List<Object> diskInformation = new List<Object>();
        private List<Object> diskSpaceList = new List<Object>();
        private List<Object> cpuList = new List<Object>();
        private List<Object> tasksList = new List<Object>();
        private List<Object> appList = new List<Object>();
        /// <summary>
        /// Values stored in each record's complete_code: "0" once a record was fully read, "1"
        /// while it is still partial or after a read failed.
        /// </summary>
        public static String Complete_Code = "0";
        public static String InComplete_Code = "1";
        private string compID = "";
        private string groupID = "";
        public string requestedComp = "";
        public string host2 = "";
        /// <summary>
        /// Value of the REQK switch; it is sent inside the JSON payload and masked with asterisks
        /// when the payload is written to the log.
        /// </summary>
        public string requestSecurityKey = "";
        /// <summary>
        /// Run-as account; filled only from a CREDDEXID response with at least three fields, and
        /// when the user is non-empty StartScripts runs the checks inside an Impersonator and WMI
        /// connects with these credentials.
        /// </summary>
        private string runAsUser = "";
        private string runAsDomain = "";
        private string runAsPassword = "";
        /// <summary>
        /// Fires once killTime elapses and ends the process with EXIT_CODE_SCRIPT_TIMEOUT, without
        /// sending anything.
        /// </summary>
        private static System.Timers.Timer dropDeadTimer = null;
        /// <summary>
        /// Fires one minute before the drop-dead timer (or halfway for short runs) so that whatever
        /// was collected so far is still sent before the process is killed.
        /// </summary>
        private static System.Timers.Timer sendDataTimer = null;
        /// <summary>
        /// Serialises the final send between the main thread in StartScripts and SendData_Elapsed,
        /// so the JSON is sent by only one of them.
        /// </summary>
        private static object sendDataLock = new object();
        /// <summary>
        /// True only when HOST2 was given; PutParametersUsingTicket2 then retries against host2
        /// after three failed sends to the primary host.
        /// </summary>
        public bool blHost2;
        /// <summary>
        /// Set by WMI_Info.WMIConnection in DoAllChecks and then passed by ref to each WMI
        /// collector; when it stays null the run exits with EXIT_CODE_WMI_CONNECTION_FAILED.
        /// </summary>
        private ManagementScope wmiConnection;
        /// <summary>
        /// Process named by the PID switch; its Exited event ends this process through CloseApp.
        /// </summary>
        private Process parentProcess;
        Properties pr = new Properties();
        WindowsUpdates wu = new WindowsUpdates();
        /// <summary>
        /// Stays null until QFEInformation finds at least one install date; BuildReturnString
        /// leaves out the qfe_information section while it is null.
        /// </summary>
        QFEUpdate qfe;
        AVInformation avi = new AVInformation();
        SystemInfomation si = new SystemInfomation();
        BIOSInformation bi = new BIOSInformation();
        Error_Handler errLog = new Error_Handler();
        /// <summary>
        /// True only when COMPUTER was given as "."; it is logged but the collectors use
        /// requestedComp either way.
        /// </summary>
        public static Boolean bRunningLocal = false;
        /// <summary>
        /// Set by the DEBUG switch; most "DEB:" log lines pass this flag as their enable argument,
        /// so they are written only in debug mode.
        /// </summary>
        public static Boolean bDebugLogging = false;
        /// <summary>
        /// Set by SKIPWU; when true WindowsSystemUpdates2 does nothing and the windows_updates
        /// section is included only if wu already reports data.
        /// </summary>
        public static Boolean bSkipWindowsUpdate = false;

        /// <summary>
        /// Runs the whole job: parse switches, start timers, collect, send, exit.
        /// </summary>
        public string StartScripts()
        {
            // Any exception escaping the steps below ends the process with
            // EXIT_CODE_TOP_EXCEPTION; errors inside the steps are mostly caught and logged by the
            // steps themselves.
            try
            {
                // Must run first: it sets killTime, requestedComp, host and port statics, and the
                // run-as credentials that the next steps depend on.
                GetParametersUsingTicket();
                // Timers start after the switches are read because their intervals come from
                // killTime; startDate, used by every GetTimerValue call, is set here as well.
                StartTimers();

                // An empty or null user means no CREDDEXID credentials were obtained, so the
                // checks run under the current account.
                if (runAsUser != null && runAsUser != "")
                {
                    // The impersonation lasts only for the collection; it is disposed before the
                    // data is sent, so the send runs under the process account.
                    using (new Tools.Impersonator(runAsUser, runAsDomain, runAsPassword))
                    {
                        DoAllChecks();
                    }
                }
                else
                {
                    DoAllChecks();
                }

                // Taking sendDataLock first means that if SendData_Elapsed is already sending, the
                // main thread waits; that handler exits the process, so this block then never
                // runs.
                lock (sendDataLock)
                {
                    // Stopping the timer inside the lock sets Enabled to false, which is the
                    // signal SendData_Elapsed checks to return without sending a second copy.
                    sendDataTimer.Stop();
                    PutParametersUsingTicket2();
                }
                // The drop-dead timer keeps running through the send so a hung send still ends the
                // process at killTime.
                dropDeadTimer.Stop();
                // Success exit; PutParametersUsingTicket2 would already have exited with an error
                // code if the data could not be sent.
                CloseApp2(ExitCode.EXIT_CODE_GOOD);
            }
            catch (Exception exc)
            {
                exc.ToString();
                // The exit code number is written into the message so the log shows which code the
                // process ended with.
                Constants.Logging("ERROR:", exc, String.Format("Exception StartScripts Error Code: {0}", ExitCode.EXIT_CODE_TOP_EXCEPTION), Constants.logToFile);
                CloseApp2(ExitCode.EXIT_CODE_TOP_EXCEPTION);
            }

            return " ";
        }

        //=============================================================================
        private void DoAllChecks()
        {
            // Opens the WMI scope, runs the WMI collectors in a fixed order, then the two
            // collectors that do not use the scope.
            String wmierr = "";

            // On failure the error text comes back in wmierr and is only logged; the null check on
            // wmiConnection below decides whether the run continues.
            if (WMI_Info.WMIConnection(runAsDomain, requestedComp, runAsUser, runAsPassword, ref wmiConnection, ref wmierr))
            {
                Constants.Logging("NORMAL:", null, String.Format(" CI: WMI Request Completed on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
            }
            else
            {
                Constants.Logging("NORMAL:", null, String.Format(" CI: WMI Request Error on {0} [{1}] [Error: {2}]",
                    requestedComp.ToUpper(), GetTimerValue(), wmierr), Constants.logToFile);
            }

            // If there is no scope the process exits here, so antivirus and Windows Update data
            // are not collected and nothing is sent.
            if (wmiConnection != null)
            {
                // Each collector catches its own exceptions, so a failure in one still lets the
                // later ones run; they write into the shared fields read by BuildReturnString.
                CPUInformation2(ref wmiConnection);
                DriveInformation2(ref wmiConnection);
                DiskSpaceInformation2(ref wmiConnection);           
                SystemInformation2(ref wmiConnection);
                QFEInformation(ref wmiConnection);
                ScheduledTasks2(ref wmiConnection);
            } 
            else
            {
                CloseApp2(ExitCode.EXIT_CODE_WMI_CONNECTION_FAILED);
            }

            // These two use requestedComp directly rather than the WMI scope, so they run after
            // the WMI collectors under the same impersonation.
            AntiVirusInforamtion();
            WindowsSystemUpdates2();
            
        }

        //================================================================================
        private void GetParametersUsingTicket()
        {
            // Reads the switches in a fixed order; a switch counts as given when its value is not
            // empty. Any conversion error (DELAY, TO, PORT, PID) jumps to the catch and the
            // process exits with EXIT_CODE_ERROR.
            try
            {
                CommandLine.Utility.Arguments commandLine = new
                    CommandLine.Utility.Arguments(Environment.GetCommandLineArgs());
                String debugLogging = "";

                if (commandLine["ODS"] != "")
                {
                    Constants.bLogToOutputDebugString = true;
                }
                else
                {
                    Constants.bLogToOutputDebugString = false;
                }

                if (commandLine["DELAY"] != "")
                {
                    // DELAY is seconds; Convert.ToUInt16 limits it to 0–65535, so DELAY=30 sleeps
                    // 30000 ms before anything else happens, and a larger number throws and exits.
                    Thread.Sleep(Convert.ToUInt16(commandLine["DELAY"])*1000);
                }

                if (commandLine["DEBUGGING"] != "")
                {
                    // Stops in an attached debugger at startup when DEBUGGING is given.
                    Debugger.Break();
                }

                if (commandLine["DOLOG"] != "")
                {
                    Constants.logToFile = true;
                }

                if (commandLine["LOG"] != "")
                {
                    Constants.logToFile = true;
                    // LOG both turns file logging on and sets the log path used by the request
                    // client.
                    ReqRespDNClient.Request.sLogFilePath = commandLine["LOG"];
                }

                if (commandLine["TO"] != "")
                {
                    // TO is minutes and may be fractional: TO=5 gives 300000 ms and TO=0.5 gives
                    // 30000 ms. TO=0 gives a zero interval, which StartTimers cannot use, so the
                    // run exits there with EXIT_CODE_ERROR.
                    killTime = TimeSpan.FromMinutes(Convert.ToDouble(commandLine["TO"])).TotalMilliseconds;
                }
                else
                {
                    killTime = 720000;
                }

                if (commandLine["COMPUTER"] != "")
                {
                    requestedComp = commandLine["COMPUTER"];


                    // "." means this machine: the name is replaced with the local machine name and
                    // bRunningLocal is set.
                    if (requestedComp == ".")
                    {
                        requestedComp = Environment.MachineName;
                        bRunningLocal = true;
                    }
                }
                else
                {
                    requestedComp = Environment.MachineName; 
                }
              
                // debugLogging collects a one-line summary of the parsed settings that is written
                // to the log after all switches are read.
                debugLogging += string.Format(", Running Local Bool: {0}", bRunningLocal.ToString());
                Constants.Logging("NORMAL:", null, String.Format("**** Starting ElviRex on {0} User:{1} ",
                   requestedComp.ToUpper(), WindowsIdentity.GetCurrent().Name), Constants.logToFile);
                Constants.Logging("NORMAL:", null, String.Format("Starting GetParametersUsingTicket on {0}".ToString(),
                    requestedComp.ToUpper()), Constants.logToFile);

                if (commandLine["DEBUG"] != "")
                {
                    bDebugLogging = true;
                    Constants.logToFile = true;
                }

                debugLogging += String.Format(", Debug Set: {0}", bDebugLogging);

                if (commandLine["SKIPWU"] != "")
                {
                    bSkipWindowsUpdate = true;
                }

                debugLogging += String.Format(", SkipWU: {0}", bSkipWindowsUpdate);

                if (commandLine["REQK"] != "")
                {
                    requestSecurityKey = commandLine["REQK"];
                }

                if (commandLine["OUTPUT"] != "")
                {
                    saveOutPut = true;
                    jsonOutPutFile = commandLine["OUTPUT"];
                }

                debugLogging += String.Format(", Output File Location: {0}", jsonOutPutFile);

                if (commandLine["CID"] != "")
                {
                    compID = commandLine["CID"];
                }

                debugLogging += String.Format(", compID: {0}", compID);

                if (commandLine["GID"] != "")
                {
                    // A group ID forces the target back to this machine, overriding any COMPUTER
                    // value; bRunningLocal keeps whatever COMPUTER set.
                    groupID = commandLine["GID"];

                    if (requestedComp != null && requestedComp != "")
                    {
                        Constants.Logging("DEB:", null,
                                String.Format("Computer name \"{0}\" was entered on the command line when using a Group ID \"{1}\". Computer name will be reset.",
                                requestedComp.ToUpper(), groupID), bDebugLogging);
                    }
                    requestedComp = Environment.MachineName;
                }

                debugLogging += String.Format(", Group ID: {0}", groupID);

                if (commandLine["PORT"] != "")
                {
                    // Port is a static on the request client, so it applies to every later
                    // SendRequest, including the credentials request below.
                    ReqRespDNClient.Request.sPort = Convert.ToUInt16(commandLine["PORT"]);
                }

                debugLogging += String.Format(", Port: {0}", ReqRespDNClient.Request.sPort);

                // A zero port, whether from PORT=0 or from no PORT switch leaving the static at
                // zero, ends the run with EXIT_CODE_PORT_NUMBER_ERROR.
                if (ReqRespDNClient.Request.sPort == 0)
                {
                    Constants.Logging("DEB:", null, String.Format("BAD PORT: {0}", ReqRespDNClient.Request.sPort), bDebugLogging);
                    CloseApp2(ExitCode.EXIT_CODE_PORT_NUMBER_ERROR);
                }

                // HOST is required: without it the process exits with EXIT_CODE_ERROR before any
                // data is collected.
                if (commandLine["HOST"] != "")
                {
                    ReqRespDNClient.Request.sHostServer = commandLine["HOST"];
                }
                else
                {
                    Constants.Logging("DEB:", null, "Missing HOST", bDebugLogging);
                    CloseApp2(ExitCode.EXIT_CODE_ERROR);
                }

                // HOST2 is optional; its absence is only logged in debug mode and disables the
                // fallback send.
                if (commandLine["HOST2"] != "")
                {
                    host2 = commandLine["HOST2"];
                    blHost2 = true;
                }
                else
                {
                    Constants.Logging("DEB:", null, "Missing HOST2", bDebugLogging);
                }

                //Sets up an event handler for the parent process associated with ElviRex if stated in the command line
                if (commandLine["PID"] != "")
                {
                    // A non-numeric PID throws here, outside the inner try, and ends the run
                    // through the outer catch; an unknown or inaccessible process id is caught
                    // below and ignored.
                    int processId = Convert.ToInt32(commandLine["PID"]);

                    try
                    {
                        this.parentProcess = Process.GetProcessById(processId);
                        // EnableRaisingEvents must be set before Exited will fire for a process
                        // that was not started by this program.
                        this.parentProcess.EnableRaisingEvents = true;
                        this.parentProcess.Exited += new EventHandler(parentProcess_Exited);
                    }
                    catch (Exception exc)
                    {
                        exc.ToString();
                    }
                }

                //DeXID Credentials
                if (commandLine["CREDDEXID"] != "")
                {
                    // Fetches run-as credentials from the server by id; they are needed before
                    // DoAllChecks so the WMI connection and impersonation can use them.
                    String dexCredID = commandLine["CREDDEXID"];
                    char SplitChar = (char)1;

                    ReqRespDNClient.Request creds = new ReqRespDNClient.Request();

                    String responseDataCreds = "";
                    ReqRespDNClient.Request.rrCode errorCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;

                    // The request goes to the host and port set above, so HOST and PORT must be
                    // read before CREDDEXID.
                    if (!creds.SendRequest(RID_DATA_EXCHANGE_GET,
                        String.Format("<DEXID>{0}</DEXID>", dexCredID),
                            ref responseDataCreds, ref errorCode, true, "ScriptRunAsCredentials"))
                    {
                        ReqRespDNClient.Request.RecordErrMsg("ScriptRunAsCredentials",
                            String.Format("ElviRex Failed to Get Run As Credentials. [CREDDEXID:{0}; RETURN CODE:{1}]",
                            dexCredID, errorCode));
                    }
                    else if (bDebugLogging)
                    {
                        ReqRespDNClient.Request.RecordErrMsg("ScriptRunAsCredentials",
                                String.Format("Completed Credentials Request. [CREDDEXID:{0}; RETURN CODE:{1}]",
                                dexCredID, errorCode));
                    }

                    // The response is split on the control character with code 1 into user, domain
                    // and password. A failed request leaves the response empty, which splits into
                    // one token, so the run-as fields stay empty and the checks run
                    // unimpersonated.
                    string[] tokens = responseDataCreds.Split(SplitChar);
                    if (tokens.Length >= 3)
                    {
                        runAsUser = tokens[0];
                        runAsDomain = tokens[1];
                        runAsPassword = tokens[2];
                    }

                    // Only domain and user are written to the record; the password is not
                    // included.
                    ReqRespDNClient.Request.RecordErrMsg("ScriptRunAsCredentials",
                        String.Format("Credentials passed from CREDDEXID: [DOMAIN:{0}; USER:{1}]",runAsDomain, runAsUser));

                }

                // The summary is passed as part of the format string, so it is written after
                // requestedComp is inserted into the single placeholder.
                Constants.Logging("NORMAL:", null, String.Format(" Parameters on {0}: " + debugLogging,
                    requestedComp.ToUpper()), Constants.logToFile);
                Constants.Logging("NORMAL:", null, String.Format("Finished GetParametersUsingTicket on {0}".ToString(),
                      requestedComp.ToUpper()), Constants.logToFile);
                OperatingSystem os = Environment.OSVersion; 


                Constants.Logging("NORMAL:", null, string.Format("OS: {0}, ", os.VersionString), Constants.logToFile);

                Constants.Logging("NORMAL:", null, string.Format("Running on CLR {0}, ", 
                                                          Environment.Version.ToString()), Constants.logToFile);

                Constants.Logging("NORMAL:", null, string.Format("Installed .NET versions:"), Constants.logToFile);

                // Logs each installed .NET version reported by the request client, one log line
                // each.
                foreach (string version in ReqRespDNClient.Request.GetInstalledDotNetVersions())
                {
                    Constants.Logging("NORMAL:", null, version, Constants.logToFile);
                }

                // SCHANNEL DETAILS
                string schannel_protocols = "SChannel (client) supported protocols: ";

                // Builds one comma-separated line of supported SChannel protocols, leaving a
                // trailing ", " after the last one.
                foreach (string sChannelProtocol in ReqRespDNClient.Request.GetSChannelSupportedProtocols())
                {
                    schannel_protocols += string.Format("{0}, ", sChannelProtocol);
                }

                Constants.Logging("NORMAL:", null, schannel_protocols, Constants.logToFile);
              
            }
            catch (Exception exc)
            {
                // Any failure while reading switches ends the process, because later steps cannot
                // run without valid host, port and timing values.
                Constants.Logging("ERROR:", exc, "Exception GetParametersUsingTicket",
                    Constants.logToFile);
                CloseApp2(ExitCode.EXIT_CODE_ERROR);
            }
        }

        //=====================================================================
        private void PutParametersUsingTicket2()
        {
            // Builds the JSON and sends it, first to the primary host and then to host2. It is
            // called by StartScripts at the end of a full run and by SendData_Elapsed for a
            // partial run.
            String returnJSONString = "";
            String resp = "";
            Boolean putCompleted = false;
            ReqRespDNClient.Request tkt_Request = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode tkt_RetCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            Constants.Logging("NORMAL:", null, String.Format("Starting PutParametersUsingTicket2 on {0} [{1}]",
                requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

            try
            {
                ReturnFileCode returnStringCode = ReturnFileCode.FILE_CODE_ERROR;
                // BuildReturnString fills returnJSONString by ref; the send loop runs only when it
                // reports FILE_CODE_GOOD.
                returnStringCode = BuildReturnString(ref returnJSONString);

                switch (returnStringCode)
                {
                    case ReturnFileCode.FILE_CODE_GOOD:
                        //Try 3 times
                        for (int i = 1; i < 4; i++)
                        {
                            // Up to three attempts against the primary host; the loop breaks on
                            // the first success.
                            if (!tkt_Request.SendRequest(RID_SEND_DEVICE_PROPS, returnJSONString, ref resp, ref tkt_RetCode, true,
                                    "ElviRex-PutData"))
                            {
                                // Back-off grows with the attempt number: 2000, 4000, then 6000
                                // ms, so three failures cost about 12 seconds including the sleep
                                // after the last try.
                                Thread.Sleep(i * 2000);

                                Constants.Logging("DEB:", null,                
                                String.Format("PutParametersUsingTicket2 can't send returnJSONString on {0} [{1}] (TRY# {2}, RC: {3}) ",
                                   requestedComp.ToUpper(), GetTimerValue(), i, tkt_RetCode.ToString("X")),bDebugLogging);

                                // The third failure is logged as an error; the loop then ends with
                                // putCompleted still false, which triggers the host2 fallback.
                                if (i == 3)
                                {
                                    Constants.Logging("ERROR:", null,
                                    String.Format("PutParametersUsingTicket2 Could Not Send Data for {0} After 3 Tries [Exit Return Code: {1}]",
                                    requestedComp.ToUpper(), Convert.ToInt16(ExitCode.EXIT_CODE_HTTP_CONNECTION_ERROR)), Constants.logToFile);
                                }
                            }
                            else
                            {
                                putCompleted = true;
                                // The payload is logged only after a successful send, with the
                                // REQK value masked.
                                AddDataStringToLogFile(returnJSONString);
                                Constants.Logging("NORMAL:", null, String.Format("Finished PutParametersUsingTicket2 on {0} [{1}]",
                                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                                break;
                            }
                        }

                        if (!putCompleted)
                        {
                            if (blHost2)
                            {
                                // The host switch is made on the static, so every later request in
                                // this process also goes to host2.
                                ReqRespDNClient.Request.sHostServer = host2;
                                // Assumed successful up front and cleared only on the third
                                // failure, so a success on any attempt leaves it true.
                                putCompleted = true;

                                for (int i = 1; i < 4; i++)
                                {
                                    if (!tkt_Request.SendRequest(RID_SEND_DEVICE_PROPS, returnJSONString, ref resp, ref tkt_RetCode, true, 
                                        "ElviRex-PutData"))
                                    {
                                        Thread.Sleep(i * 2000);

                                        Constants.Logging("DEB:", null,
                                        String.Format("PutParametersUsingTicket2 can't send returnJSONString on {0} [{1}] (TRY# {2}, RC: {3}) ",
                                               requestedComp.ToUpper(), 
                                               GetTimerValue(), i, tkt_RetCode.ToString("X")), bDebugLogging);

                                        if (i == 3)
                                        {
                                            putCompleted = false;
                                            Constants.Logging("ERROR:", null,String.Format("PutParametersUsingTicket2 Could Not Send Data for {0} After 3 Tries [Exit Return Code: {1}]", 
                                                requestedComp.ToUpper(), Convert.ToInt16(ExitCode.EXIT_CODE_HTTP_CONNECTION_ERROR)), Constants.logToFile);
                                        }
                                    }
                                    else
                                    {
                                        AddDataStringToLogFile(returnJSONString);
                                        Constants.Logging("NORMAL:", null, String.Format("Finished PutParametersUsingTicket2 on {0} [{1}]",
                                            requestedComp.ToUpper(),GetTimerValue()), Constants.logToFile);
                                        break;
                                    }
                                }

                            }
                        }

                        // The output file is written even when every send failed, so a failed run
                        // still leaves the JSON on disk.
                        if (saveOutPut)
                        {
                            Constants.recordJSONFile(returnJSONString, jsonOutPutFile);
                            Constants.Logging("DEB:", null, String.Format("Save OutPut is TRUE. Writing output file to: {0}", jsonOutPutFile),
                                bDebugLogging);
                        }

                        // Exits with EXIT_CODE_HTTP_CONNECTION_ERROR when neither host accepted
                        // the data; on success control returns to the caller, which chooses the
                        // exit code.
                        if (!putCompleted)
                        {
                            CloseApp2(ExitCode.EXIT_CODE_HTTP_CONNECTION_ERROR);
                        }

                    break;

                    case ReturnFileCode.FILE_CODE_ERROR:
                    default:
                        // bDebugLogging is passed to Format as an argument with no placeholder, so
                        // it does not appear in the message.
                        Constants.Logging("DEB:", null, String.Format("ERROR: Return JSON file error.", bDebugLogging),
                            bDebugLogging);
                        CloseApp2(ExitCode.EXIT_CODE_RETURN_FILE_ERROR);
                    break;
                }
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, "Exception PutParametersUsingTicket2",
                    Constants.logToFile);
                // This exit skips CloseApp2, so no ShutdownNotification is sent before the process
                // ends.
                Environment.Exit(Convert.ToInt16(ExitCode.EXIT_CODE_ERROR));
            }
        }
        //===========================================================
        private void AddDataStringToLogFile(string dataString)
        {
            // Writes the sent payload to the log between start and end marker lines.
            Constants.Logging("NORMAL:", null, String.Format("**** Starting Data String for {0} ****",
                requestedComp.ToUpper()), Constants.logToFile);

            string loggedString = dataString;
            // Every occurrence of the REQK value is replaced with eight asterisks before logging;
            // an empty key or null payload skips the replacement.
            if (!String.IsNullOrEmpty(requestSecurityKey) && loggedString != null)
            {
                loggedString = loggedString.Replace(requestSecurityKey, "********");
            }

            Constants.Logging("JSON:", null, loggedString, Constants.logToFile);

            Constants.Logging("NORMAL:", null, String.Format("**** End Data String for {0} ****",
                requestedComp.ToUpper()), Constants.logToFile);
        }

        //=========================================================================
        private void WindowsSystemUpdates2()
        {
            // With SKIPWU given, wu is left as constructed and no update query is made.
            if (!bSkipWindowsUpdate)
            {
                WindowsUpdate_Info wui = new WindowsUpdate_Info();

                try
                {
                    Constants.Logging("NORMAL:", null, string.Format("Starting WindowsSystemUpdates2 on {0} [{1}]",
                        requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

                    // WindowsUpdate_Info fills wu by ref for requestedComp; an exception is logged
                    // and the run continues without update data.
                    wui.GetWindowsUpdates(requestedComp, ref wu);

                    Constants.Logging("NORMAL:", null, string.Format("Finished WindowsSystemUpdates2 on {0} [{1}]"
                        , requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                }
                catch (Exception exc)
                {
                    Constants.Logging("ERROR:", exc, "Exception in WindowsSystemUpdates2", Constants.logToFile);
                }

            }
        }

        //=========================================================================
        private void AntiVirusInforamtion()
        {
            // Runs the antivirus lookup for requestedComp and stores the result in avi.
            try
            {
                Constants.Logging("NORMAL:", null, string.Format("Starting AntiVirusInforamtion on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                GetAntiVirus gav = new GetAntiVirus();
                // The lookup holds globalLock for its whole duration so a concurrent
                // BuildReturnString on the timer thread cannot serialise avi while it is being
                // filled.
                lock (globalLock)
                {
                    gav.FindAVProduct(requestedComp, ref avi);
                }
                Constants.Logging("NORMAL:", null, string.Format("Finished AntiVirusInforamtion on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, string.Format("Exception in AntiVirusInforamtion"), Constants.logToFile);
            }
        }

        //==============================================================
        private void SystemInformation2(ref ManagementScope wmiConnection)
        {
            // Fills si from three sources and marks it complete only when all three reads succeed.
            Boolean computerSystemReturn = false;
            Boolean operatingSystemReturn = false;
            Boolean firewallInfoReturn = false;

            try
            {
                lock (globalLock)
                {
                    // Marked incomplete first so that a partial result sent by the timer, or a
                    // failure below, is reported as incomplete.
                    si.complete_code = InComplete_Code;
                }

                computerSystemReturn = GetComputerSystemInfo(ref wmiConnection);
                operatingSystemReturn = GetOperatingSystemInfo(ref wmiConnection);
                firewallInfoReturn = GetFirewallInfo(ref wmiConnection);
                // The BIOS result is not part of the completeness check; its serial number is
                // stored in si when found.
                GetBIOSInfo(ref wmiConnection);

                // Example: if the firewall COM object cannot be created, firewallInfoReturn is
                // false and si.complete_code stays "1" even though the WMI data was read.
                if (computerSystemReturn && operatingSystemReturn && firewallInfoReturn)
                {
                    lock (globalLock)
                    {
                        si.complete_code = Complete_Code;
                    }
                }
                
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, string.Format("Exception in GetFirewallInfo"), Constants.logToFile);
            }
        }

        //==========================================================================
        private Boolean GetFirewallInfo(ref ManagementScope wmiConnection)
        {
            // Reads whether the firewall of the current profile is on and stores it in
            // si.firewall_enabled as 1 or 0; returns true only when that read succeeds.
            Boolean returnBool = false;
            NetFwTypeLib.INetFwMgr fwMgr = null;
            Constants.Logging("NORMAL:", null, string.Format("Starting GetFirewallInfo on {0} [{1}]",  
                requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
           
            try
            {
                // Creates the firewall manager COM object by ProgID on requestedComp, so for a
                // remote computer this goes over DCOM rather than through the WMI scope.
                fwMgr = (NetFwTypeLib.INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr", requestedComp));
               
                lock (globalLock)
                {
                    // Only the current profile is read; when this throws, returnBool stays false
                    // and firewall_enabled keeps its previous value.
                    if (fwMgr.LocalPolicy.CurrentProfile.FirewallEnabled)
                    {
                        si.firewall_enabled = 1;
                    }
                    else
                    {
                        si.firewall_enabled = 0;
                    }
                }

                returnBool = true;

                Constants.Logging("NORMAL:", null, string.Format("Finished GetFirewallInfo on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, string.Format("Exception in GetFirewallInfo"), Constants.logToFile);
            }

            return returnBool;
        }

        //==========================================================================
        private Boolean GetOperatingSystemInfo(ref ManagementScope wmiConnection)
        {
            // Reads Win32_OperatingSystem into si; it returns true whenever no exception escapes,
            // even if the WMI request failed or returned no rows.
            Boolean returnBool = false;
            // A new Error_Handler is created per collector, and per-row failures go to it with the
            // record's complete_code passed by ref.
            errLog = new Error_Handler();
            try
            {             
                Constants.Logging("NORMAL:", null, String.Format("Starting GetOperatingSystemInfo on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile); 
                ManagementObjectCollection wmiObject = null;
                String wmiObjectErrorMessage = "";

                if (WMI_Info.GetWMIObject(ref wmiConnection, "Win32_OperatingSystem", ref wmiObject, ref wmiObjectErrorMessage))
                {
                    Constants.Logging("NORMAL:", null, String.Format(" GetOperatingSystemInfo: WMI Object Request on {0} [Timer: {1}]",
                        requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                }
                else
                {
                    Constants.Logging("NORMAL:", null, String.Format(" GetOperatingSystemInfo: WMI Object Request Error " +
                        "on {0} [Timer: {1}] [Error: {2}]",
                   requestedComp.ToUpper(), GetTimerValue(), wmiObjectErrorMessage), Constants.logToFile);
                }


                // A failed request leaves wmiObject null, so the rows are skipped and si keeps its
                // earlier values.
                if (wmiObject != null)
                {
                    lock (globalLock)
                    {
                        foreach (ManagementObject m in wmiObject)
                        {
                            if (m != null)
                            {
                                try
                                {
                                    // Rows without a Caption are skipped; within a row, a missing
                                    // property throws on ToString and the remaining fields of that
                                    // row are not set.
                                    if (m["Caption"] != null)
                                    {
                                        si.caption = m["Caption"].ToString();
                                        si.description = m["Description"].ToString();
                                        si.os_architecture = m["OSArchitecture"].ToString();
                                        si.version = m["Version"].ToString();

                                        // ParseCIM returns DateTime.MinValue when the CIM text
                                        // cannot be read; that is stored as null rather than as a
                                        // bogus date. "s" gives the sortable form
                                        // yyyy-MM-ddTHH:mm:ss.
                                        DateTime lastBootUpTime = ParseCIM(m["LastBootUpTime"].ToString());
                                        if(lastBootUpTime != DateTime.MinValue)
                                        {
                                            si.last_boot_up_time = lastBootUpTime.ToString("s");
                                        }
                                        else
                                        {
                                            si.last_boot_up_time = null;
                                        }

                                        DateTime localDateTime = ParseCIM(m["LocalDateTime"].ToString());
                                        if (localDateTime != DateTime.MinValue)
                                        {
                                            si.local_date_time = localDateTime.ToString("s");
                                        }
                                        else
                                        {
                                            si.local_date_time = null;
                                        }

                                        // Uptime needs both dates. Example: boot time 08:00:00 and
                                        // local time 10:30:00 on the same day give 9000 seconds;
                                        // both values come from ParseCIM, which drops the UTC
                                        // offset, so they are compared as read.
                                        if (si.last_boot_up_time != null && si.local_date_time != null)
                                        {
                                            si.uptime = (Int64) ((localDateTime - lastBootUpTime).TotalSeconds);
                                        }
                                       
                                        // Convert.ToUInt64 turns a null property into 0 rather
                                        // than throwing.
                                        si.size_stored_in_paging_files = Convert.ToUInt64(m["SizeStoredInPagingFiles"]);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    errLog.Error_Logging("GetOperatingSystemInfo", requestedComp.ToUpper(), exc.ToString(), ref si.complete_code);
                                }
                            }
                        }
                    }
                }

                returnBool = true;
                Constants.Logging("NORMAL:", null, String.Format("Finished GetOperatingSystemInfo on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, string.Format("Exception in GetOperatingSystemInfo"), Constants.logToFile);
            }

            return returnBool;
        }

        //=================================================================
        private Boolean GetComputerSystemInfo(ref ManagementScope wmiConnection)
        {
            // Reads Win32_ComputerSystem into si; as with the OS query, it returns true unless an
            // exception escapes the outer try.
            Boolean returnBool = false;
            errLog = new Error_Handler();

            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting GetComputerSystemInfo on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

                ManagementObjectCollection wmiObject = null;
                String wmiObjectErrorMessage = "";

                if (WMI_Info.GetWMIObject(ref wmiConnection, "Win32_ComputerSystem", ref wmiObject, ref wmiObjectErrorMessage))
                {
                    Constants.Logging("NORMAL:", null, String.Format(" GetComputerSystemInfo: WMI Object Request on {0} [Timer: {1}]",
                        requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                }
                else
                {
                    Constants.Logging("NORMAL:", null, String.Format(" GetComputerSystemInfo: WMI Object Request Error on {0} [Timer: {1}] [Error: {2}]",
                        requestedComp.ToUpper(), GetTimerValue(), wmiObjectErrorMessage), Constants.logToFile);
                }

                if (wmiObject != null)
                {
                    lock (globalLock)
                    {
                        foreach (ManagementObject m in wmiObject)
                        {
                            if (m != null)
                            {
                                try
                                {
                                    // CurrentTimeZone is the gate for a usable row; the other
                                    // properties are read only after it is found.
                                    if (m["CurrentTimeZone"] != null)
                                    {
                                        // CurrentTimeZone is converted to Int16, so it is stored
                                        // as a signed number.
                                        si.current_time_zone = Convert.ToInt16(m["CurrentTimeZone"]);
                                        si.daylight_in_effect = m["DaylightInEffect"].ToString();
                                        si.domain = m["Domain"].ToString();
                                        si.manufacturer = m["Manufacturer"].ToString();
                                        si.model = m["Model"].ToString();
                                        si.number_of_processors = Convert.ToUInt32(m["NumberOfProcessors"]);
                                        si.system_type = m["SystemType"].ToString();
                                        si.total_physical_memory = Convert.ToUInt64(m["TotalPhysicalMemory"]);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    errLog.Error_Logging("GetComputerSystemInfo", requestedComp.ToUpper(), exc.ToString(), ref si.complete_code);
                                }
                            }
                        }
                    }
                }

                returnBool = true;
                Constants.Logging("NORMAL:", null, String.Format("Finished GetComputerSystemInfo on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, string.Format("Exception in GetComputerSystemInfo"), Constants.logToFile);
            }

            return returnBool;
        }

        //==========================================================================
        private Boolean GetBIOSInfo(ref ManagementScope wmiConnection)
        {
            // Reads the serial number from Win32_BIOS into si.serialNumber; rows without a serial
            // number are skipped.
            Boolean returnBool = false;
            errLog = new Error_Handler();
            try
            {
                Constants.Logging("NORMAL:", null, string.Format("Starting GetBIOSInfo on {0} [{1}]", 
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

                ManagementObjectCollection wmiObject = null;
                String wmiObjectErrorMessage = "";

                if (WMI_Info.GetWMIObject(ref wmiConnection, "Win32_BIOS", ref wmiObject, ref wmiObjectErrorMessage))
                {
                    Constants.Logging("NORMAL:", null, string.Format(" GetBIOSInfo: WMI Object Request on {0} [Timer: {1}]",
                        requestedComp.ToUpper(),GetTimerValue()), Constants.logToFile);
                }
                else
                {
                    Constants.Logging("NORMAL:", null, string.Format(" GetBIOSInfo: WMI Object Request Error " +
                        "on {0} [Timer: {1}] [Error: {2}]",
                        requestedComp.ToUpper(), GetTimerValue(), wmiObjectErrorMessage), Constants.logToFile);
                }

                if (wmiObject != null)
                {
                    lock (globalLock)
                    {
                        foreach (ManagementObject m in wmiObject)
                        {
                            if (m != null)
                            {
                                try
                                {
                                    if (m["SerialNumber"] != null)
                                    {
                                        si.serialNumber = m["SerialNumber"].ToString();
                                    }
                                }
                                catch (Exception exc)
                                {
                                    errLog.Error_Logging("GetBIOSInfo", requestedComp.ToUpper(), exc.ToString(), ref si.complete_code);
                                }
                            }
                        }
                    }
                }

                returnBool = true;
                Constants.Logging("NORMAL:", null, string.Format("Finished GetBIOSInfo on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, string.Format("Exception in GetBIOSInfo"), Constants.logToFile);
            }

            return returnBool;
        }

        //=====================================================
        private void CPUInformation2(ref ManagementScope wmiConnection)
        {
            // Adds one CPUInformation per Win32_Processor row with a non-empty Name to cpuList.
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting CPUInformation2 on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

                ManagementObjectCollection wmiObject = null;
                String wmiObjectErrorMessage = "";
                CPUInformation smCPU;
                String queryStr = "Win32_Processor";

                errLog = new Error_Handler();

                if (WMI_Info.GetWMIObject(ref wmiConnection, queryStr, ref wmiObject, ref wmiObjectErrorMessage))
                {
                    Constants.Logging("NORMAL:", null, String.Format(" CPUInformation2: WMI Object Request on {0} [Timer: {1}]",
                        requestedComp.ToUpper(),GetTimerValue()), Constants.logToFile);

                }
                else
                {
                    Constants.Logging("NORMAL:", null, String.Format(" CPUInformation2: WMI Object Request Error on " +
                    "{0} [Timer: {1}] [Error: {2}]",
                    requestedComp.ToUpper(), GetTimerValue(), wmiObjectErrorMessage), Constants.logToFile);
                }

                if (wmiObject != null)
                {
                    lock (globalLock)
                    {
                        foreach (ManagementObject m in wmiObject)
                        {
                            if (m != null)
                            {
                                // A fresh record per row so each list entry is a separate object
                                // and a failed row cannot change a record already added.
                                smCPU = new CPUInformation();

                                try
                                {
                                    smCPU.complete_code = InComplete_Code;
                                    Boolean writeCPU = false;

                                    // A row whose Name is empty still has its other properties
                                    // read, but writeCPU stays false so it is not added.
                                    if (m["Name"] != null)
                                    {
                                        if (m["Name"].ToString() != "")
                                        {
                                            smCPU.name = m["name"].ToString();
                                            writeCPU = true;
                                        }

                                        smCPU.number_of_cores = Convert.ToUInt32(m["NumberOfCores"]);
                                        smCPU.max_clock_speed = Convert.ToUInt32(m["MaxClockSpeed"]);
                                        smCPU.processor_id = m["ProcessorId"].ToString();
                                        smCPU.device_id = m["DeviceId"].ToString();

                                        // The record is marked complete before it is added; if any
                                        // read above throws, the add is skipped and only the error
                                        // handler sees the record.
                                        smCPU.complete_code = Complete_Code;

                                        //Check to see if the CPU name has content before we add it to the list
                                        if (writeCPU)
                                        {
                                            cpuList.Add(smCPU);
                                            writeCPU = false;
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    errLog.Error_Logging("CPUInformation2", requestedComp.ToUpper(), exc.ToString(),
                                        ref smCPU.complete_code);
                                }
                            }
                        }
                    }
                }
                else
                {
                    Constants.Logging("DEB:", null, "CPUInformation2 Return Value returned NULL", bDebugLogging);
                }

                Constants.Logging("NORMAL:", null, string.Format("Finished CPUInformation2 on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, string.Format("Exception in CPUInformation2"), Constants.logToFile);
            }
        }
     
        //==========================================================================
        private void DriveInformation2(ref ManagementScope wmiConnection)
        {
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting DriveInformation2 on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

                ManagementObjectCollection wmiObject = null;
                String wmiObjectErrorMessage = "";
                // Adds one DriveInformation per Win32_DiskDrive row whose MediaType contains "hard
                // disk" to diskInformation.
                DriveInformation driveInformation = new DriveInformation();
                String queryStr = "Win32_DiskDrive";

                errLog = new Error_Handler();


                if (WMI_Info.GetWMIObject(ref wmiConnection, queryStr, ref wmiObject, ref wmiObjectErrorMessage))
                {
                    Constants.Logging("NORMAL:", null, String.Format(" DriveInformation2: WMI Object Request on {0} [Timer: {1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

                }
                else
                {
                    Constants.Logging("NORMAL:", null, String.Format(" DriveInformation2: WMI Object Request Error on " +
                    "{0} [Timer: {1}] [Error: {2}]",
                    requestedComp.ToUpper(), GetTimerValue(), wmiObjectErrorMessage), Constants.logToFile);
                }

                if (wmiObject != null)
                {
                    lock (globalLock)
                    {
                        foreach (ManagementObject m in wmiObject)
                        {
                            if (m != null)
                            {
                                driveInformation = new DriveInformation();
                                try
                                {
                                    driveInformation.complete_code = InComplete_Code;

                                    if (m["MediaType"] != null)
                                    {
                                        // A case-sensitive substring test; rows with other media
                                        // types, or with a differently cased MediaType text, are
                                        // left out.
                                        if (m["MediaType"].ToString().IndexOf("hard disk") != -1)
                                        {
                                            driveInformation.complete_code = Complete_Code;
                                            driveInformation.index = m["Index"].ToString();
                                            driveInformation.status = m["Status"].ToString();
                                            diskInformation.Add(driveInformation);
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    errLog.Error_Logging("DriveInformation2", requestedComp.ToUpper(), exc.ToString(),
                                        ref driveInformation.complete_code);
                                }
                            }
                        }
                    }
                }
                else
                {
                    Constants.Logging("DEB:", null, "DriveInformation2 Return Value returned NULL", bDebugLogging);
                }

                Constants.Logging("NORMAL:", null,  string.Format("Finished DriveInformation2 on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, string.Format("Exception in DriveInformation2"), Constants.logToFile);
            }
        }

        //==========================================================================
        private void DiskSpaceInformation2(ref ManagementScope wmiConnection)
        {
            // Adds one DiskSpaceInformation per Win32_LogicalDisk row with a non-zero size to
            // diskSpaceList.
            try
            {
                Constants.Logging("NORMAL:", null,String.Format("Starting DiskSpaceInformation2 on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

                ManagementObjectCollection wmiObject = null;
                String wmiObjectErrorMessage = "";
                DiskSpaceInformation driveSpaceInformation = new DiskSpaceInformation();
                String queryStr = "Win32_LogicalDisk";

                errLog = new Error_Handler();

                if (WMI_Info.GetWMIObject(ref wmiConnection, queryStr, ref wmiObject, ref wmiObjectErrorMessage))
                {
                    Constants.Logging("NORMAL:", null, String.Format(" DiskSpaceInformation2: WMI Object Request on {0} [Timer: {1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                }
                else
                {
                    Constants.Logging("NORMAL:", null, String.Format(" DiskSpaceInformation2: WMI Object Request Error on " +
                    "{0} [Timer: {1}] [Error: {2}]",
                    requestedComp.ToUpper(), GetTimerValue(), wmiObjectErrorMessage), Constants.logToFile);
                }

                if (wmiObject != null)
                {
                    lock (globalLock)
                    {
                        foreach (ManagementObject m in wmiObject)
                        {
                            if (m != null)
                            {
                                bool writeEntry = false;
                                driveSpaceInformation = new DiskSpaceInformation();
                                driveSpaceInformation.complete_code = InComplete_Code;

                                try
                                {
                                    if (m["Name"] != null)
                                    {
                                        driveSpaceInformation.name = m["Name"].ToString();
                                        driveSpaceInformation.free_space = Convert.ToUInt64(m["FreeSpace"]);
                                        // Convert.ToUInt64 returns 0 for a null Size, so a logical
                                        // disk that reports no size, for example a drive with no
                                        // media, is filtered out by the check below.
                                        driveSpaceInformation.size = Convert.ToUInt64(m["Size"]);

                                        if (driveSpaceInformation.size > 0)
                                        {
                                            writeEntry = true;
                                            driveSpaceInformation.complete_code = Complete_Code;
                                        }

                                        if(writeEntry)
                                        {
                                            diskSpaceList.Add(driveSpaceInformation);
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    errLog.Error_Logging("DiskSpaceInformation2", requestedComp.ToUpper(), exc.ToString(),
                                        ref driveSpaceInformation.complete_code);
                                }
                            }
                        }
                    }
                }
                else
                {
                    Constants.Logging("DEB:", null, "DiskSpaceInformation2 Return Value returned NULL", bDebugLogging);
                }
                Constants.Logging("NORMAL:", null, string.Format("Finished DiskSpaceInformation2 on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, string.Format("Exception in DiskSpaceInformation2"), Constants.logToFile);
            }
        }

        //==========================================================================
        private void ScheduledTasks2(ref ManagementScope wmiConnection)
        {
            // Adds one ScheduledTasks record per Win32_ScheduledJob row to tasksList, but only
            // when the row's reads all succeed.
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting ScheduledTasks2 on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

                ManagementObjectCollection wmiObject = null;
                String wmiObjectErrorMessage = "";
                ScheduledTasks smTask = new ScheduledTasks();
                String queryStr = "Win32_ScheduledJob";
                errLog = new Error_Handler();

                if (WMI_Info.GetWMIObject(ref wmiConnection, queryStr, ref wmiObject, ref wmiObjectErrorMessage))
                {
                    Constants.Logging("NORMAL:", null, String.Format(" ScheduledTasks2: WMI Object Request on {0} [Timer: {1}]",
                        requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                }
                else
                {
                    Constants.Logging("NORMAL:", null, String.Format(" ScheduledTasks2: WMI Object Request Error on " +
                    "{0} [Timer: {1}] [Error: {2}]",
                    requestedComp.ToUpper(), GetTimerValue(), wmiObjectErrorMessage), Constants.logToFile);
                }


                // This line is written before the rows are walked, so it marks the end of the
                // query rather than of the processing.
                Constants.Logging("NORMAL:", null, String.Format(" ST: Script Completed on {0} [{1}]",
                        requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

                if (wmiObject != null)
                {
                    lock (globalLock)
                    {
                        foreach (ManagementObject m in wmiObject)
                        {
                            Boolean writeTask = false;
                            smTask = new ScheduledTasks();
                            smTask.complete_code = InComplete_Code;

                            try
                            {
                                // A missing Name or Status throws here and sends the row to the
                                // catch, so writeTask stays false and the row is dropped.
                                smTask.task_name = m["Name"].ToString();
                                smTask.status = m["Status"].ToString();
                                
                                try
                                {
                                    // A TimeSubmitted value that Convert.ToDateTime cannot read is
                                    // caught locally and leaves last_run_time null, without
                                    // dropping the task.
                                    DateTime timeSubmitted = Convert.ToDateTime(m["TimeSubmitted"]);
                                    if (timeSubmitted != DateTime.MinValue)
                                    {
                                        smTask.last_run_time = timeSubmitted.ToString("s");
                                    }
                                }
                                catch
                                {
                                    smTask.last_run_time = null;
                                }

                                // An empty JobStatus is stored as null; a missing one throws and
                                // drops the row.
                                if (m["JobStatus"].ToString() != "")
                                {
                                    smTask.last_result = m["JobStatus"].ToString();
                                }
                                else
                                {
                                    smTask.last_result = null;
                                }
                                smTask.complete_code = Complete_Code;
                                writeTask = true;
                            }
                            catch (Exception exc)
                            {
                                errLog.Error_Logging("ScheduledTasks2", requestedComp.ToUpper(), exc.ToString(), ref smTask.complete_code);
                            }

                            if (writeTask)
                            {
                                tasksList.Add(smTask);
                            }
                        }
                    }
                }
                else
                {
                    Constants.Logging("DEB:", null, string.Format("ScheduledTasks2 Return Value returned NULL"), bDebugLogging);
                }

                Constants.Logging("NORMAL:", null, String.Format("Finished ScheduledTasks2 on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, string.Format("Exception in ScheduledTasks2"), Constants.logToFile);
            }
        }

        //==========================================================================
        private void QFEInformation(ref ManagementScope wmiConnection)
        {
            // Finds the newest InstalledOn date among Win32_QuickFixEngineering rows and stores it
            // in qfe. dbgPos records how far the code got, so the error logs show where an
            // exception happened.
            int dbgPos = 0;
            try
            {
                Constants.Logging("NORMAL:", null, string.Format("Starting QFEInformation on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

                ManagementObjectCollection wmiObject = null;
                String wmiObjectErrorMessage = "";
                String queryStr = "Win32_QuickFixEngineering";
                errLog = new Error_Handler();

                dbgPos = 1;
                if (WMI_Info.GetWMIObject(ref wmiConnection, queryStr, ref wmiObject, ref wmiObjectErrorMessage))
                {
                    Constants.Logging("NORMAL:", null, String.Format(" QFEInformation: WMI Object Request on {0} [Timer: {1}]",
                        requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                }
                else
                {
                    Constants.Logging("NORMAL:", null, String.Format(" QFEInformation: WMI Object Request Error on " +
                        "{0} [Timer: {1}] [Error: {2}]",
                        requestedComp.ToUpper(), GetTimerValue(), wmiObjectErrorMessage), Constants.logToFile);
                }
                dbgPos = 2;
                Constants.Logging("NORMAL:", null, String.Format(" QFEInformation: WMI Object Request Completed "+
                    "on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

                if (wmiObject != null)
                {
                    lock (globalLock)
                    {
                        Boolean foundQFE = false;
                        DateTime newestQFE;
                        // newestQFE starts at DateTime.MinValue, so the first readable date always
                        // replaces it.
                        newestQFE = new DateTime();
                        Constants.Logging("NORMAL:", null, String.Format(" QFEInformation: Checking QEF Date " +
                            "Values for {0} [{1}]",
                           requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                        dbgPos = 3;
                        foreach (ManagementObject m in wmiObject)
                        {
                            try
                            {
                                dbgPos = 4;
                                if (m["InstalledOn"] != null)
                                {
                                    // InstalledOn may arrive as a DateTime or as a string; any
                                    // other type leaves localQFE at this initial value, which
                                    // still counts as a found date because it is later than
                                    // MinValue.
                                    DateTime localQFE = new DateTime(1900, 1, 1);
                                    object obQFE = m["InstalledOn"];
                                    dbgPos = 5;
                                    if (obQFE.GetType() == localQFE.GetType())
                                    {
                                        dbgPos = 5;
                                        localQFE = (DateTime)obQFE;
                                    }
                                    else
                                    {
                                        string localStr = "";
                                        dbgPos = 7;
                                        if (obQFE.GetType() == localStr.GetType())
                                        {
                                            dbgPos = 8;
                                            localStr = (string)obQFE;
                                            dbgPos = 9;
                                            // Convert.ToDateTime uses the current culture; a
                                            // string it cannot parse throws, and the inner catch
                                            // logs it and moves to the next row.
                                            localQFE = Convert.ToDateTime(localStr);
                                        }

                                    }
                                    dbgPos = 10;
                                    // Only a strictly newer date replaces the current one, so
                                    // equal dates keep the first seen.
                                    if (newestQFE < localQFE)
                                    {
                                        newestQFE = localQFE;
                                        foundQFE = true;
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                // The error handler gets a throwaway string, so a bad row does not
                                // change any record's complete_code.
                                string localError = "";
                                errLog.Error_Logging("QFEInformation inner catch, dbgPos=" + dbgPos, 
                                    requestedComp.ToUpper(), exc.ToString(), ref localError);
                                dbgPos = 11;
                            }
                        }
                        if (foundQFE)
                        {
                            dbgPos = 8;
                            // qfe is created only when a date was found; otherwise it stays null
                            // and the JSON has no qfe_information section.
                            qfe = new QFEUpdate();
                            dbgPos = 9;
                            qfe.last_update_date = newestQFE.ToString("s");
                            qfe.complete_code = Complete_Code;
                            dbgPos = 10;
                            Constants.Logging("NORMAL:", null, String.Format(" QFEInformation: QEF Date " +
                                "Values found for {0} [{1}]",
                                requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                        }
                        else
                        {
                            dbgPos = 11;
                            Constants.Logging("NORMAL:", null, String.Format(" QFEInformation: No QEF Date " +
                                "Values found for {0} [{1}]",
                                requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                        }
                    }

                }
                else
                {
                    dbgPos = 12;
                    Constants.Logging("DEB:", null, string.Format("QFEInformation Return Value returned NULL"), bDebugLogging);
                }
                dbgPos = 13;
                Constants.Logging("NORMAL:", null, String.Format("Finished QFEInformation on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
            }
            catch (Exception exc)
            {
                string localError = "";
                errLog.Error_Logging("QFEInformation outer catch dbgPos=" + dbgPos,
                    requestedComp.ToUpper(), exc.ToString(), ref localError);
            }
        }

    
        //==========================================================================
        private String ConvertPSNameToClassName(String text)
        {
            // Turns a PascalCase name into lower-case snake_case: "NumberOfCores" becomes
            // "number_of_cores". No underscore is added after a space, so "Last Boot" becomes
            // "last boot", and runs of capitals split per letter: "CPUName" becomes "c_p_u_name".
            StringBuilder builder = null;
            try
            {
                // Empty or null input returns an empty string before the builder is used.
                if (String.IsNullOrEmpty(text))
                    return "";

                // Capacity is twice the length, the most this loop can need: one underscore per
                // character at most.
                builder = new StringBuilder(text.Length * 2);
                builder.Append(text[0]);
                for (int i = 1; i < text.Length; i++)
                {
                    if (Char.IsUpper(text[i]) && text[i - 1] != ' ')
                        builder.Append('_');
                    builder.Append(text[i]);
                }
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, "Exception ConvertPSNameToClassName",
                    Constants.logToFile);
            }

            return builder.ToString().ToLower();
        }

        //================================================================================
        private ReturnFileCode BuildReturnString(ref String returnJSONString)  
        {
            // Builds the JSON by string concatenation: a "properties" object holding the ids, then
            // one named section per result that has data, in a fixed order, closed by two braces.
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting BuildReturnString for {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

                String returnStr = "";
                // Each part after the first begins with a comma, so the sections can be appended
                // in any subset without leaving a trailing comma.
                String part1 = "{\"properties\": {";
                String part2 = ",\"windows_updates\": ";
                String part3 = ",\"antivirus_information\": ";
                String part4 = ",\"system_information\": ";
                String part5 = ",\"cpu_information\": ";
                String part6 = ",\"drive_information\": ";
                String part7 = ",\"drive_space_information\": ";
                String part8 = ",\"scheduled_task_information\": ";
                String part9 = ",\"application_information\": ";
                String part10 = ",\"bios_information\": ";
                String part11 = ",\"qfe_information\": ";
                String part12 = "}}";


                // The four ids are written with String.Format directly between quotes rather than
                // by the serializer, so their text goes in as given.
                lock (globalLock)
                {
                    returnStr = part1;

                    returnStr += String.Format("\"compID\":\"{0}\",", compID);
                    returnStr += String.Format("\"requestedComp\":\"{0}\",", requestedComp);
                    returnStr += String.Format("\"groupID\":\"{0}\",", groupID);
                    returnStr += String.Format("\"REQK\":\"{0}\"", requestSecurityKey);
                }

                // Each section takes globalLock separately, so a collector can add between
                // sections; the result reflects each object as it was at the moment its own
                // section was serialised.
                lock (globalLock)
                {
                    // Result objects report whether they hold anything through IsThereData, and
                    // their section is left out when they do not; lists are checked by Count.
                    if (wu.IsThereData)
                    {
                        returnStr += part2;
                        String str = ConverterObjectToJson(wu);
                        returnStr += str;
                    }
                }
                
                lock (globalLock)
                {
                    if (avi.IsThereData)
                    {
                        returnStr += part3;
                        String str = ConverterObjectToJson(avi);
                        returnStr += str;
                    }
                }
                
                lock (globalLock)
                {
                    if (si.IsThereData)
                    {
                        returnStr += part4;
                        String str = ConverterObjectToJson(si);
                        returnStr += str;
                    }
                }
                
                lock (globalLock)
                {
                    if (cpuList.Count >= 1)
                    {
                        returnStr += part5;
                        String str = ConverterObjectToJson(cpuList);
                        returnStr += str;
                    }
                }
                
                lock (globalLock)
                {
                    if (diskInformation.Count >= 1)
                    {
                        returnStr += part6;
                        String str = ConverterObjectToJson(diskInformation);
                        returnStr += str;
                    }
                }
                
                lock (globalLock)
                {
                    if (diskSpaceList.Count >= 1)
                    {
                        returnStr += part7;
                        String str = ConverterObjectToJson(diskSpaceList);
                        returnStr += str;
                    }
                }
                
                lock (globalLock)
                {
                    if (tasksList.Count >= 1)
                    {
                        returnStr += part8;
                        String str = ConverterObjectToJson(tasksList);
                        returnStr += str;
                    }
                }
                
                lock (globalLock)
                {
                    if (appList.Count >= 1)
                    {
                        returnStr += part9;
                        String str = ConverterObjectToJson(appList);
                        returnStr += str;
                    }
                }
                
                lock (globalLock)
                {
                    if (bi.IsThereData)
                    {
                        returnStr += part10;
                        String str = ConverterObjectToJson(bi);
                        returnStr += str;
                    }
                }
                
                lock (globalLock)
                {
                    if (qfe != null)
                    {
                        returnStr += part11;
                        String str = ConverterObjectToJson(qfe);
                        returnStr += str;
                    }
                }

                // The accumulated error text is added as one JSON string value named log_entries,
                // inserted as-is between quotes.
                if(Constants.errorLog != null && Constants.errorLog != "")
                {
                    returnStr += String.Format(",\"log_entries\": \"{0}\"", Constants.errorLog);
                }

                // Example shape: {"properties":
                // {"compID":"..","requestedComp":"..","groupID":"..","REQK":"..","cpu_information":
                // [..]}}.
                returnStr += part12;
                Constants.Logging("NORMAL:", null, String.Format("Finishing BuildReturnString for {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);

                returnJSONString = returnStr;

                // Any exception above returns FILE_CODE_ERROR instead, and returnJSONString keeps
                // its previous value.
                return ReturnFileCode.FILE_CODE_GOOD;
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, "Exception BuildReturnString",
                    Constants.logToFile);

                return ReturnFileCode.FILE_CODE_ERROR;
            }
        }

        //==================================================
        private string ConverterObjectToJson(object obj)
        {
            // Serialises with Newtonsoft without indentation, so each section is a single line
            // inside the payload.
            return JsonConvert.SerializeObject(obj, Formatting.None);
        }

        //================================================================================
        private void StartTimers()
        {
            // Creates both timers from killTime and records startDate for GetTimerValue.
            try
            {
                uint dropDeadTime;
                // Convert.ToUInt32 throws for a value above the uint range, and a zero interval is
                // rejected by the Timer constructor; either case ends the run with
                // EXIT_CODE_ERROR.
                dropDeadTime = Convert.ToUInt32(killTime);

                dropDeadTimer = new System.Timers.Timer(dropDeadTime);
                dropDeadTimer.Elapsed += new ElapsedEventHandler(DropDead_Elapsed);
                dropDeadTimer.Start();

                // Minutes are logged by integer division, so a 30000 ms run is logged as 0 mins.
                Constants.Logging("NORMAL:", null, String.Format("Starting Drop Dead Timer on {0} RunTime={1} mins",
                    requestedComp.ToUpper(), (dropDeadTime / 1000 / 60)), Constants.logToFile);

                // a minute before the drop dead timer, or half way through a run of a minute or less
                uint sendDataTime = dropDeadTime > 60000 ? dropDeadTime - 60000 : dropDeadTime / 2;
                // Example: the default 720000 ms gives a send-data interval of 660000 ms (11
                // minutes); a 40000 ms run gives 20000 ms.
                sendDataTimer = new System.Timers.Timer(sendDataTime);
                sendDataTimer.Elapsed += new ElapsedEventHandler(SendData_Elapsed);
                sendDataTimer.Start();

                Constants.Logging("NORMAL:", null, String.Format("Starting Send Data Timer on {0} RunTime={1} mins",
                    requestedComp.ToUpper(), (sendDataTime / 1000 / 60)), Constants.logToFile);

                // startDate is set only here, so GetTimerValue calls made while reading switches
                // measure from DateTime.MinValue.
                startDate = DateTime.Now;
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, "Exception StartTimers", Constants.logToFile);
                CloseApp2(ExitCode.EXIT_CODE_ERROR);
            }
        }

        //=============================================================
        private void DropDead_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread when killTime passes; it ends the process with
            // EXIT_CODE_SCRIPT_TIMEOUT whatever the main thread is doing.
            try
            {
                // Closing the timer stops further Elapsed events while the process shuts down.
                dropDeadTimer.Close();
                Constants.Logging("NORMAL:", null, String.Format("#### DropDead_Elapsed Closing Application on {0}. [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                CloseApp2(ExitCode.EXIT_CODE_SCRIPT_TIMEOUT);
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, "#### Exception DropDead_Elapsed", Constants.logToFile);
            }
        }

        //=============================================================
        private void SendData_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread shortly before the drop-dead timer; it sends whatever has
            // been collected so far and exits with EXIT_CODE_DATA_INCOMPLETE.
            try
            {
                lock (sendDataLock)
                {
                    // StartScripts stops this timer inside the same lock before its own send, so
                    // Enabled is false once the main thread owns the send and this handler must
                    // not send again.
                    if (!sendDataTimer.Enabled)
                        return;     // the main thread has sent the data
                    // Runs BuildReturnString and the send while collectors may still be running,
                    // which is why the collectors hold globalLock while they write.
                    PutParametersUsingTicket2();
                    sendDataTimer.Close();
                    Constants.Logging("NORMAL:", null, String.Format("#### SendData_Elapsed Data Sent Incomplete Data for {0}. [{1}]",
                        requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                    // Reached only when the send succeeded; a failed send has already exited
                    // inside PutParametersUsingTicket2 with the connection error code.
                    CloseApp2(ExitCode.EXIT_CODE_DATA_INCOMPLETE);
                }
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, "#### Exception SendData_Elapsed", Constants.logToFile);
            }
        }

        //=============================================================
        private void parentProcess_Exited(object sender, EventArgs e)
        {
            // Runs when the process named by PID exits; this process then ends with exit code 0
            // without sending collected data.
            try
            {
                dropDeadTimer.Close();
                Constants.Logging("NORMAL:", null, String.Format("Parent Closing Application on {0} [{1}]",
                    requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
                CloseApp();
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, "#### Exception parentProcess_Exited", Constants.logToFile);
            }
        }

        //================================================================================
        private void CloseApp()
        {
            // Logs, notifies the request client and exits with EXIT_CODE_GOOD; it is used only for
            // the parent-process exit.
            Constants.Logging("NORMAL:", null, String.Format("**** Close ElviRex on {0} [{1}]",
                requestedComp.ToUpper(), GetTimerValue()), Constants.logToFile);
            ReqRespDNClient.Request.ShutdownNotification();
            Environment.Exit(Convert.ToInt16(ExitCode.EXIT_CODE_GOOD));
        }

        //================================================================================
        /// <summary>
        /// Terminate the application
        /// </summary>
        /// <param name="exitCode">Exit Codes</param>
        private void CloseApp2(ExitCode exitCode)
        {
            // Every controlled exit goes through here so the log records the code, and
            // ShutdownNotification is called before Environment.Exit ends the process from
            // whichever thread called it.
            Constants.Logging("NORMAL:", null, String.Format("**** Close ElviRex on {0} [Exit Code: {1}] [{2}]",
                requestedComp.ToUpper(), exitCode, GetTimerValue()), Constants.logToFile);
            ReqRespDNClient.Request.ShutdownNotification();
            Environment.Exit(Convert.ToInt16(exitCode));
        }

        //================================================================================
        private DateTime ParseCIM(String date)
        {
            // Parses a CIM datetime, fourteen digits for year through second, a dot, then fraction
            // digits, into a DateTime; the UTC offset after the fraction is dropped. Returns
            // DateTime.MinValue when the text is null, has no dot, or is not 18 characters once
            // cut.
            DateTime returnDate = DateTime.MinValue;
            try
            {
                Constants.Logging("DEB:", null, String.Format("Starting ParseCIM"), bDebugLogging);

                if (date != null && date.IndexOf('.') != -1)
                {
                    // Keeps everything up to the dot plus three fraction digits, 14 + 1 + 3 = 18
                    // characters, so the fraction's first three digits become milliseconds; a
                    // shorter fraction makes Substring throw, which the catch turns into MinValue.
                    String newDate = date.Substring(0, date.IndexOf('.') + 4);

                    if (newDate.Length == 18)
                    {
                        int year = Convert.ToInt32(newDate.Substring(0, 4));
                        int month = Convert.ToInt32(newDate.Substring(4, 2));
                        int day = Convert.ToInt32(newDate.Substring(6, 2));
                        int hour = Convert.ToInt32(newDate.Substring(8, 2));
                        int minute = Convert.ToInt32(newDate.Substring(10, 2));
                        int second = Convert.ToInt32(newDate.Substring(12, 2));
                        // Position 14 is the dot, so the milliseconds start at 15.
                        int ms = Convert.ToInt32(newDate.Substring(15, 3));

                        // Out-of-range parts, such as month 13, make the DateTime constructor
                        // throw; the catch logs it and MinValue is returned.
                        returnDate = new DateTime(year, month, day, hour, minute, second, ms);
                    }
                    else
                    {
                        Constants.Logging("DEB:", null, String.Format("ParseCIM newDate length is not 18"), bDebugLogging);
                    }

                    Constants.Logging("DEB:", null, String.Format("Finished ParseCIM"), bDebugLogging);
                }
                else
                {
                    Constants.Logging("DEB:", null, String.Format("ParseCIM - WMI date not formated correctly"), bDebugLogging);
                }

                return returnDate;

            }
            catch(Exception exc)
            {
                Constants.Logging("ERROR:", exc, String.Format("Exception ParseCIM"), Constants.logToFile);
            }

            return returnDate;
        }
       
        //==========================================================================
        private String CleanUpString(String text)
        {
            // Escapes text for embedding in a JSON string: double quotes become single quotes,
            // backslashes are doubled, and line breaks become the two-character escapes.
            try
            {
                if (String.IsNullOrEmpty(text))
                {
                    return "";
                } 

                if (-1 != text.IndexOf("\""))
                {
                    // Replace all double quotes with single quotes.
                    StringBuilder builder = new StringBuilder(text);
                    text = builder.Replace("\"", "'").ToString();
                }

                // Backslashes are doubled before the newline escapes are added, so the backslashes
                // introduced next are not doubled again; for example a\b becomes a\\b and a CR LF
                // pair becomes the four characters \r\n.
                text = text.Replace(@"\", @"\\");
                // CR LF is replaced first so that the pair does not turn into two separate escapes
                // with a doubled pair of breaks.
                text = text.Replace("\r\n", @"\r\n").Replace("\r", @"\r").Replace("\n", @"\n");
            }
            catch(Exception exc)
            {
                Constants.Logging("ERROR:", exc, "Exception CleanUpString", Constants.logToFile);
            }

            return text;
        }

        //========================================================
        private String GetTimerValue()
        {
            // Formats the time since startDate as hh:mm:ss.fff for log lines; ts.Hours excludes
            // whole days, so a span of 1 day and 2 hours prints as 02.
            string sTimerValue = null;

            try
            {
                TimeSpan ts = DateTime.Now - startDate;
                sTimerValue = String.Format("{0:00}:{1:00}:{2:00}.{3:000}",
                                ts.Hours,
                                ts.Minutes,
                                ts.Seconds,
                                ts.Milliseconds);
            }
            catch (Exception exc)
            {
                Constants.Logging("ERROR:", exc, "Exception GetTimerValue", Constants.logToFile);
            }

            // Returns null only when formatting throws, in which case the log line shows an empty
            // timer value.
            return sTimerValue;
        }

    }
}

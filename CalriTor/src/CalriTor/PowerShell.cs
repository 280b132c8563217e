using System;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using Microsoft.Win32;
using ReqRespDNClient;

namespace CalriTor
{
    /// <summary>
    /// The helper's PowerShell requests: engine versions, monitor scripts and action scripts.
    /// </summary>
    public static class PowerShell
    {
        private const int RID_DATA_EXCHANGE_PUT = 34;
        private const int RID_DATA_EXCHANGE_GET = 35;

        /// <summary>
        /// The installed engine versions, joined with ", ".
        /// </summary>
        public static string GetSupportedPowerShellVersions()
        {
            List<string> versions = new List<string>();
            foreach (string engine in new string[] { "1", "3" })
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(String.Format(@"SOFTWARE\Microsoft\PowerShell\{0}\PowerShellEngine", engine)))
                {
                    if (key != null && key.GetValue("PowerShellVersion") != null)
                    {
                        versions.Add(key.GetValue("PowerShellVersion").ToString());
                    }
                }
            }
            return String.Join(", ", versions.ToArray());
        }

        /// <summary>
        /// Returns a mask with bit N set for each installed major version N.
        /// </summary>
        public static uint HandleGetSupportedPowershellVersions(CommandLine.Utility.Arguments cmdLine, bool bDebugging)
        {
            string versions = GetSupportedPowerShellVersions();
            Request.RecordErrMsg("Helper.HandleGetSupportedPowershellVersions", String.Format("PowerShell versions: {0}", versions));

            uint mask = 0;
            foreach (string version in versions.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int major = 0;
                if (int.TryParse(version.Trim().Split('.')[0], out major))
                {
                    mask |= 1u << major;
                }
            }
            return mask;
        }

        /// <summary>
        /// Runs a monitor script (PSHELL_MON|DEXID=id) and sends its result back under the same DEXID.  Returns the monitor's state.
        /// </summary>
        public static uint HandlePowerShellScriptMonitor(CommandLine.Utility.Arguments cmdLine, bool bDebugging)
        {
            string dexID, varsXML;
            uint rcGet = GetScriptArchive(cmdLine, "HandlePowerShellScriptMonitor", out dexID, out varsXML);
            if (rcGet != 0)
            {
                return rcGet;
            }

            PSMonScriptObj mon = new PSMonScriptObj(bDebugging, varsXML);
            string errors = RunScript(mon.Script, "mon", mon, "HandlePowerShellScriptMonitor");
            if (errors.Length != 0 && !mon.IgnoreScriptErrors)
            {
                mon.SetMonitorStatus(PSMonScriptObj.MonitorStatusCodes.msERROR);
            }

            XMLArchive result = new XMLArchive(eXMLArchiveMode.xamWRITE);
            result.WriteToArchive("STATUS", mon.alertState.ToString());
            result.WriteToArchive("DETAILS", mon.Details);
            result.WriteToArchive("FIREACTIONS", mon.FireActions ? "1" : "0");
            if (errors.Length != 0)
            {
                result.WriteToArchive("ERRORS", errors);
            }
            result.WriteToArchive("RESULTCOUNT", mon.multiResults.Count.ToString());
            foreach (PSMonScriptObj.MonitorMultiResults mmr in mon.multiResults)
            {
                result.WriteToArchive("ITEM", mmr.Item);
                result.WriteToArchive("ITEMDETAILS", mmr.Details);
                result.WriteToArchive("ITEMFIREACTIONS", mmr.FireActions ? "1" : "0");
            }

            Request req = new Request();
            Request.rrCode rc = Request.rrCode.S_SUCCESS;
            string reply = "";
            if (!req.SendRequest(RID_DATA_EXCHANGE_PUT, String.Format("<DEXID>{0}</DEXID>{1}", dexID, result.GetXML()), ref reply, ref rc, true, "HandlePowerShellScriptMonitor"))
            {
                Request.RecordErrMsg("HandlePowerShellScriptMonitor", String.Format("Failed to send the monitor result. [DEXID:{0}; RETURN CODE:{1}]", dexID, rc));
            }
            return (uint)mon.alertState;
        }

        /// <summary>
        /// Runs an action script (PSHELL_ACT|DEXID=id).  Returns 0, or E_REQUEST_FAILED when the script failed.
        /// </summary>
        public static uint HandlePowerShellScriptAction(CommandLine.Utility.Arguments cmdLine, bool bDebugging)
        {
            string dexID, varsXML;
            uint rcGet = GetScriptArchive(cmdLine, "HandlePowerShellScriptAction", out dexID, out varsXML);
            if (rcGet != 0)
            {
                return rcGet;
            }

            PSActScriptObj act = new PSActScriptObj(bDebugging, varsXML);
            XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
            arch.SetXML(varsXML);
            string script = "";
            arch.ReadFromArchive("SCRIPT", ref script, "");

            if (RunScript(script, "act", act, "HandlePowerShellScriptAction").Length != 0)
            {
                return (uint)Request.rrCode.E_REQUEST_FAILED;
            }
            return 0;
        }

        // The script's archive, as the service left it under the request's DEXID; returns 0 or the service's code
        private static uint GetScriptArchive(CommandLine.Utility.Arguments cmdLine, string caller, out string dexID, out string varsXML)
        {
            dexID = cmdLine["DEXID"];
            varsXML = "";
            Request req = new Request();
            Request.rrCode rc = Request.rrCode.S_SUCCESS;
            if (!req.SendRequest(RID_DATA_EXCHANGE_GET, String.Format("<DEXID>{0}</DEXID>", dexID), ref varsXML, ref rc, true, caller))
            {
                Request.RecordErrMsg(caller, String.Format("Failed to get the script. [DEXID:{0}; RETURN CODE:{1}]", dexID, rc));
                return (uint)rc;
            }
            return 0;
        }

        // Runs the script in a new runspace with the script object as $varName; returns the script's error text, if any
        private static string RunScript(string script, string varName, object scriptObj, string caller)
        {
            string errors = "";
            try
            {
                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();
                    runspace.SessionStateProxy.SetVariable(varName, scriptObj);
                    using (Pipeline pipeline = runspace.CreatePipeline())
                    {
                        pipeline.Commands.AddScript(script);
                        pipeline.Invoke();
                        if (pipeline.Error.Count > 0)
                        {
                            foreach (object error in pipeline.Error.ReadToEnd())
                            {
                                errors += error.ToString() + "\r\n";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors += ex.Message;
            }

            if (errors.Length != 0)
            {
                Request.RecordErrMsg(caller, String.Format("Script errors: {0}", errors));
            }
            return errors;
        }
    }
}

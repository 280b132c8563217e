/*
 * Counts Windows updates that are not installed on a named computer and records the result in a
 * WindowsUpdates object. GetWindowsUpdates marks the result incomplete and calls
 * GetWindowsUpdateInfo, which opens a Windows Update session on that computer through COM. It then
 * stores either the count with the complete code, or the exception message with the code that
 * Error_Logging extracts. Both methods share dbgPos, so every trace line and the catch block
 * report the last step reached.
 */
using System;
using System.Collections.Generic;
using WUApiLib;

namespace ElviRex
{
    public class WindowsUpdate_Info
    {
        string dbugFlag = "-WU";
        string dbugDescription = "WindowsUpdate_Info Script Logging on ";
        /// <summary>
        /// Because string literals are interned, every instance locks the same object, so writes
        /// into wu are serialized across instances.
        /// </summary>
        string globalLock = "lock";

        LoggingScripts log = new LoggingScripts();
        Error_Handler errorLog = new Error_Handler();
        WUInformation wuInfo = new WUInformation();

        double dbgPos;


        public class WUInformation
        {
            public int TotalUpdatesCurrentMonth;
            public int FailedUpdatesCurrentMonth;
            public int TotalUpdatesLastMonth;
            public int FailedUpdatesLastMonth;
            public int CriticalCount;
            public int ImportantCount;
            public int OptionalCount;
        }


        public string GetWindowsUpdates(string requestedComp, ref WindowsUpdates wu)
        {
            string retErrorVal = "";

            string exceptionMessage = "";
            ushort uTotalCount = 0;
            bool gotError = false;


            dbgPos = 1.0; log.tracking(dbugDescription + requestedComp.ToUpper(), dbgPos.ToString("0.0") + dbugFlag);

            // Setting the incomplete code first means wu shows incomplete unless the search
            // succeeds or Error_Logging replaces the code.
            lock (globalLock)
            {
                wu.complete_code = RunScripts.InComplete_Code;
            }
            GetWindowsUpdateInfo(requestedComp, ref uTotalCount, ref gotError, ref exceptionMessage);
            if (!gotError)
            {
                dbgPos = 1.1; log.tracking(dbugDescription + requestedComp.ToUpper(), dbgPos.ToString("0.0") + dbugFlag);
                lock (globalLock)
                {
                    wu.total_count = uTotalCount;
                    wu.complete_code = RunScripts.Complete_Code;
                }
            }
            else
            {
                dbgPos = 1.2; log.tracking(dbugDescription + requestedComp.ToUpper(), dbgPos.ToString("0.0") + dbugFlag);
                lock (globalLock)
                {
                    wu.exception_message = exceptionMessage;
                    errorLog.Error_Logging("GetWindowsUpdates", requestedComp.ToUpper(), exceptionMessage, ref wu.complete_code);
                }
            }

            // Always an empty string; the outcome travels back in wu.
            return retErrorVal;
        }


        private void GetWindowsUpdateInfo(string requestedComp, ref ushort updateCount, ref bool gotError, ref string errorString)
        {
            dbgPos = 2.0; log.tracking(dbugDescription + requestedComp.ToUpper(), dbgPos.ToString("0.0") + dbugFlag);
            try
            {
                ushort foundUpdates = 0;
                List<string> unInstalledUpdatesList = new List<string>();

                dbgPos = 2.1; log.tracking(dbugDescription + requestedComp.ToUpper(), dbgPos.ToString("0.0") + dbugFlag);
                log.tracking("Value of Running Local Bool: " + RunScripts.bRunningLocal.ToString(), dbgPos.ToString("0.0") + dbugFlag);

                dbgPos = 2.2;
                // Passing the computer name makes the COM type resolve on that machine, so the
                // session is created there rather than locally.
                var type = Type.GetTypeFromProgID("Microsoft.Update.Session", requestedComp);

                dbgPos = 2.3;
                var uSession = (WUApiLib.UpdateSession)Activator.CreateInstance(type);

                dbgPos = 2.4;
                var uSearcher = uSession.CreateUpdateSearcher();

                dbgPos = 2.5;
                // An offline search uses the update data already on the machine instead of
                // contacting the update service.
                uSearcher.Online = false;

                foreach (IUpdate aWinUpdate in uSearcher.Search("IsInstalled=0").Updates)
                {
                    dbgPos = 2.6;

                    // Reading the identity can throw; the question mark keeps the trace line
                    // usable when it does.
                    string updateID = "?";
                    try
                    {
                        updateID = aWinUpdate.Identity.UpdateID;
                    }
                    catch(Exception) {}
                    log.tracking(string.Format("{0} - {1} - See {2}, AutoSelectOnWebSites={3}, ID={4}", 
                                                dbugDescription, requestedComp.ToUpper(), aWinUpdate.Title,aWinUpdate.AutoSelectOnWebSites,updateID),
                                                dbgPos.ToString("0.0") + dbugFlag);


                    // Only updates flagged AutoSelectOnWebSites are counted; other uninstalled
                    // updates are traced but skipped.
                    if (aWinUpdate.AutoSelectOnWebSites)
                    {
                        foundUpdates++;
                        unInstalledUpdatesList.Add(aWinUpdate.Title);
                    }
                }

                dbgPos = 2.7;
                updateCount = Convert.ToUInt16(foundUpdates);
                log.tracking(string.Format("{0} - {1} - returning {2}",
                                            dbugDescription, requestedComp.ToUpper(), updateCount),
                                            dbgPos.ToString("0.0") + dbugFlag);
            }
            catch (Exception ex)
            {
                // On any failure updateCount is left as the caller passed it, and dbgPos still
                // holds the last step reached, which this trace line reports.
                log.tracking(string.Format("{0} - {1} - {2}",
                                            dbugDescription, requestedComp.ToUpper(), ex.Message),
                                            dbgPos.ToString("0.0") + dbugFlag);

                gotError = true;
                errorString = ex.Message;
            }
        }
    }
}

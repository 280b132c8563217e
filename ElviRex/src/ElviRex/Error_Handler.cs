/*
 * Writes debug trace lines and error log entries through Constants.Logging. Error_Logging pulls an
 * eight-character hex code out of an exception message into the caller's complete_code, then picks
 * the log text according to that code.
 */
using System;
using System.Linq;

namespace ElviRex
{
    public class LoggingScripts
    {
        public void tracking(string loggingText, string dbgPos)
        {
            Constants.Logging("DEB:", null, string.Format("{0}, dbgPos={1},", loggingText,dbgPos), Constants.logToFile);
        }
    }

    public  class Error_Handler
    {
        public void Error_Logging(string callingFunc, string requestedComp, string itemValue, ref string complete_code)
        {
            // Example: "Exception from HRESULT: 0x80041234" gives 80041234. A text with no "0x"
            // but containing "code 80001234" matches " 8" and keeps the leading 8, also giving
            // eight characters. Math.Min stops the cut at the end of the string when fewer than
            // eight characters follow. With neither pattern, complete_code becomes
            // RunScripts.InComplete_Code.
            if (itemValue.IndexOf("0x") != -1)
            {
                complete_code = itemValue.Substring(itemValue.IndexOf("0x") + 2, Math.Min(8, itemValue.Length - (itemValue.IndexOf("0x") + 2)));
            }
            else if (itemValue.IndexOf(" 8") != -1)
            {
                complete_code = itemValue.Substring(itemValue.IndexOf(" 8") + 1, Math.Min(8, itemValue.Length - (itemValue.IndexOf(" 8") + 1)));
            }
            else
            {
                complete_code = RunScripts.InComplete_Code;
            }

            // If it failed due to RPC issues, don't log it as an error
            if (complete_code.ToUpper() == "800706BA")
            {
                Constants.Logging("ERROR:", null, string.Format(" ********** Exception Error Code {0} **********   This error occurs when ElviRex can't run because RPC is not running on {1}. ElviRex returns \"1\" to the main service to flag the use of PAExec on the next run of ElviRex on {1}. ", complete_code, requestedComp.ToUpper()), Constants.logToFile);
            }
            else
            {
                Constants.Logging("ERROR:", null, string.Format("{0} Error from {1}, {2}", callingFunc, requestedComp.ToUpper(), itemValue), Constants.logToFile);
            }
        }
    }
}

using System;
using System.Text;

namespace ReqRespDNClient
{
    public static class Utils
    {
        /// <summary>
        /// Message, source, stack and inner exception of an exception in the form Request logs them, then the extra text if any.
        /// </summary>
        public static string GetExceptionInfo(Exception ex, string extra)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Exception: Msg={0}, Source={1}, Stack={2}", ex.Message, ex.Source, ex.StackTrace);
            if (ex.InnerException != null)
            {
                sb.AppendFormat(" [INNER EXCEPTION: Msg={0}, Source={1}, Stack={2}]", ex.InnerException.Message, ex.InnerException.Source, ex.InnerException.StackTrace);
            }
            if (!String.IsNullOrEmpty(extra))
            {
                sb.AppendFormat(", {0}", extra);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// A monitor's status, as the script objects' MonitorStatusCodes.
    /// </summary>
    public enum eMonitorStatus
    {
        msUNKNOWN = 0,
        msOK = 1,
        msALERT = 2,
        msERROR = 3,
        msDISABLED = 6,
        msALERT_GREEN = 17,
        msALERT_RED = 18
    }
}

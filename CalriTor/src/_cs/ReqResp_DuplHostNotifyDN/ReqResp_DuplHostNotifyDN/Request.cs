/*
 * Sends numbered requests to a local service and API calls to an external endpoint over HTTP. Both
 * share one static cookie container and send a session header, and the module also provides
 * process-wide logging and queries for installed .NET and TLS settings. SendRequest posts a
 * payload under a request ID and parses an "RC:" code line from the reply. It polls long-running
 * transactions until they finish and captures the session ID after a login reply. Logging either
 * appends directly under a cross-process named mutex or queues lines for a background thread that
 * batches, trims and writes the file. Before any send, SetSupportedSecurityProtocol runs and the
 * certificate callback is installed process-wide.
 */
using ReqRespDNClient;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Net.Security;
using Microsoft.Win32;

namespace ReqRespDNClient
{
	/// <summary>
	/// All configuration, session, cookie and logging state is static and shared by every instance.
	/// The only per-instance field is bForceUTF8, so each Request object chooses its own payload
	/// encoding while sharing host, port, cookies and session IDs.
	/// </summary>
	public class  Request
	{

		/// <summary>
		/// Result codes are parsed from the number after "RC:" in a reply. SendRequest treats any
		/// value at or above 0x80000000 as failure and every value below it, not just S_SUCCESS, as
		/// success.
		/// </summary>
		public enum  rrCode : uint
		{
		    S_SUCCESS                = 0,	// A-OK buddy
			// error codes, must use >= 0x80000000
			E_UNKNOWN                = 0xFFFFFFFF,
			E_BAD_REQUEST            = 0x80000001,
			E_UNKNOWN_REQUESTID      = 0x80000002,
			E_BAD_OR_MISSING_PARAMS  = 0x80000003,
			E_UNINITIALIZED          = 0x80000004,
			E_CANT_CONTACT_HOST      = 0x80000005,
			E_MALFORMED_DATA         = 0x80000006,
			E_REQUEST_FAILED         = 0x80000007,
			E_SERVER_EXCEPTION       = 0x80000008,
			E_TIMEOUT                = 0x80000009,
			E_TEXT_CONVERSION_ERROR  = 0x8000000A,
			E_BAD_SECURITY           = 0x8000000B,
			E_COMPRESSION_FAILURE    = 0x8000000C,
			E_NO_SESSION             = 0x8000000D,
			E_LONG_RUNNING_TXN       = 0x8000000E,
			E_CANT_CONVERT_TO_UNICODE = 0x8000000F,
			E_INVALID_SESSIONID      = 0x80000010,
			E_SATELLITE_NOT_CONNECTED = 0x80000011,
			E_DISCONNECTED_FROM_THREAD = 0x80000012,
			E_SATELLITES_NOT_SUPPORTED = 0x80000013,
			E_REQRESP_FORM_HEADER		= 0x80000014,
			E_WRONG_APP					= 0x80000015,
			/// <summary>
			/// SendRequest also sets this locally when the host, port or request ID is missing,
			/// without contacting the server.
			/// </summary>
			E_BAD_REQ_DATA               = 0x80000016,       // bad request data
			E_SLAVE_NOT_MONITORING       = 0x80000017,       // slave system is not monitoring

		};
        /// <summary>
        /// Both ping IDs get a 5 second timeout in SendRequest instead of the usual 30 seconds.
        /// </summary>
        const int RID_PING_HOST                     = 6;
        /// <summary>
        /// After a successful reply to this ID, SendRequest copies the text between &lt;SID&gt; and
        /// &lt;/SID&gt; into the local-service session ID.
        /// </summary>
        const int RID_CLIENT_LOGIN                  = 30;   // required/auto first thing from client to server, does DC and Central check
        const int RID_SECURE_PING_HOST              = 32;

        const int RID_DATA_EXCHANGE_PUT             = 34;
        const int RID_DATA_EXCHANGE_GET             = 35;

        /// <summary>
        /// A reply of E_LONG_RUNNING_TXN to this ID is handed back to the caller instead of being
        /// polled. This keeps the polling loop in SendRequest from nesting without end.
        /// </summary>
        const int RID_GET_LONG_RUNNING_TXN_RESULT   = 40;   // LRT result request

        const int RID_GET_MONITOR_STATUS            = 202;      // GetMonitorStatus

        const int RID_SEND_DEVICE_PROPS             = 232;   // Send some device-linked properties to Performance Advantage

        const int RID_PS_GETSTATID                  = 248;
        const int RID_PS_RECORDSTAT                 = 249;
        const int RID_PS_GETSCRIPTDATA              = 250;
        const int RID_PS_STORESCRIPTDATA            = 251;

        const int RID_SEND_EMAIL                    = 252;

        const int RID_GET_CUSTOM_PROP               = 278;
        const int RID_SIMPLE_GET_PROP_FOR_SERVER    = 318;
        const int RID_SET_CUSTOM_PROP               = 325;

        const int RID_TO_LOG         = 350;      // ToLog
        const int RID_RUN_ACTION         = 383;      // Run an action
        const int RID_SET_MONITOR_STATUS = 412;  // set the alarm status of a device/channel 

		/// <summary>
		/// An empty path disables direct writes and keeps the background writer in its wait loop.
		/// The writer strips surrounding double quotes from this value in place.
		/// </summary>
		public static string	sLogFilePath               = "";
        /// <summary>
        /// The writer trims the log once it grows past this many bytes, and the trim drops
        /// everything before one quarter of this value.
        /// </summary>
        public static int       sMaxLogFileSize             = 20000000;
        /// <summary>
        /// Placed verbatim at the start of each request URI, ahead of ":" and the port. A value
        /// shorter than two characters is rejected as unset.
        /// </summary>
        public static string	sHostServer                 = "127.0.0.1";
		/// <summary>
		/// A port of 0 means unset and makes SendRequest fail. SendExternalAPIRequest also falls
		/// back to this port when the alternate port is 0.
		/// </summary>
		public static ushort	sPort                       = 0;
        /// <summary>
        /// Used only by SendExternalAPIRequest. A null or empty host falls back to sHostServer, and
        /// a port of 0 falls back to sPort, each independently.
        /// </summary>
        public static string    sAlternateAPIHostServer     = "";
        public static ushort    sAlternateAPIHostPort       = 0;
        /// <summary>
        /// Only the first unhandled exception gets logged; later ones go straight to process exit.
        /// </summary>
        private static bool     bFirstException             = true;
        /// <summary>
        /// Holds cookies between requests. Each request copies matching cookies into its own
        /// container and merges the updated set back after a reply, locking on this object.
        /// </summary>
        private static System.Net.CookieContainer globalCookieContainer = new System.Net.CookieContainer();
        private static object logWriteLockObj = new object();
        /// <summary>
        /// Sent as the APP_SESSIONID header to the local service when non-empty. It is set by
        /// SetSessionID or by a successful RID_CLIENT_LOGIN reply.
        /// </summary>
        private static string   sessionIDToLocalService = "";
        /// <summary>
        /// Sent as the APP_SESSIONID header on external API calls. When empty, the call still goes
        /// out after logging that no session ID exists.
        /// </summary>
        private static string   sessionIDToCentralServerForExternalAPIUsage = "";

        /// <summary>
        /// True sends the payload as UTF-8. False, the default, sends it as UTF-16 little-endian
        /// through UnicodeEncoding.
        /// </summary>
        public  bool            bForceUTF8                  = false;
        /// <summary>
        /// Set once a protocol list has been applied. It is read outside the lock for a fast exit
        /// and again inside it.
        /// </summary>
        private static bool     bSecurityProtocolSet        = false;
        /// <summary>
        /// Guards both session IDs and the one-time protocol setup.
        /// </summary>
        private static object   globalsLockObj              = new object();

        /// <summary>
        /// Set by ShutdownNotification. It makes the writer thread skip trimming, shorten its idle
        /// sleep and exit after a few cycles.
        /// </summary>
        private static bool     bShuttingDown               = false;
        /// <summary>
        /// Starts true, so lines are written directly until DoQueuedLogging switches to the queue.
        /// While the log path is empty, lines are queued anyway.
        /// </summary>
        private static bool     bForceDirectLogging         = true;
        /// <summary>
        /// Queue of formatted lines waiting for the writer thread; it also serves as the lock for
        /// that hand-off. It is capped at 1000 entries, and new lines beyond that are dropped.
        /// </summary>
        private static List<string> sToLog = new List<string>();
        /// <summary>
        /// Checked and set under the sToLog lock so the writer thread starts at most once.
        /// </summary>
        private static bool     sbStartedLogThread = false;

        /// <summary>
        /// Hooks both the AppDomain event and the Windows Forms thread exception event, so an
        /// unhandled exception is logged and then ends the process. SetUnhandledExceptionMode
        /// throws once a window has been created, so this has to run early in startup.
        /// </summary>
        public static void EnableExceptionHandling()
		{
			AppDomain currentDomain = AppDomain.CurrentDomain;
			currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

			Application.ThreadException += new ThreadExceptionEventHandler(ThreadExceptionHandler);
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
		}


		/// <summary>
		/// Receives exceptions from Windows Forms threads once CatchException mode is active. Only
		/// for the first exception it joins the event args and the exception text into one message
		/// and logs it. Any logging failure is swallowed so the exit still happens.
		/// </summary>
		private static void ThreadExceptionHandler(object sender, ThreadExceptionEventArgs t)
		{
            if (bFirstException)
            {
                bFirstException = false;
                try
                {
                    string exInfo = "";
                    if (t != null)
                    {
                        exInfo = t.ToString();
                        exInfo += "    ";
                        if (t.Exception != null)
                            exInfo += t.Exception.ToString();
                        else
                            exInfo += "Null exception";
                    }
                    else
                        exInfo = "Null ThreadExceptionEventArgs";

                    Request.RecordErrMsg("ThreadExceptionHandler", exInfo);
                }
				catch(Exception )
				{
				}
            }

			// Runs on every call, repeats included, so the process ends even when logging was
			// skipped. Exit code 4 separates this path from the AppDomain handler.
			Environment.Exit(4);
		}


		/// <summary>
		/// Handles exceptions no other handler caught. ExceptionObject is typed as object and need
		/// not be an Exception, which is why only its ToString is used.
		/// </summary>
		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			if (bFirstException)
			{
                bFirstException = false;
                try
                {
                    string exInfo = "";
                    if (e != null)
                    {
                        exInfo = e.ToString();
                        exInfo += "    ";
                        if (e.ExceptionObject != null)
                            exInfo += e.ExceptionObject.ToString();
                        else
                            exInfo += "Null exception";
                    }
                    else
                        exInfo = "Null UnhandledExceptionEventArgs";

                    Request.RecordErrMsg("CurrentDomain_UnhandledException", exInfo);
                }
				catch(Exception )
				{
				}
			}

			// Exit code 5 marks the AppDomain path.
			Environment.Exit(5);
		}

        /// <summary>
        /// Replaces the local-service session ID. SendRequest can overwrite it later when it parses
        /// a login reply.
        /// </summary>
        public static void SetSessionID(string sessID)
        {
            lock (globalsLockObj)
            {
                sessionIDToLocalService = sessID;
            }
        }

        /// <summary>
        /// Replaces the session ID sent with external API calls.
        /// </summary>
        public static void SetAPISessionID(string sessID)
        {
            lock (globalsLockObj)
            {
                sessionIDToCentralServerForExternalAPIUsage = sessID;
            }
        }
        

        // Try TLS1.3, TLS1.2 and TLS1.1 together first.  If the OS refuses the combination, drop the newest
        //   protocol and try again until a setting is accepted.
        private void SetSupportedSecurityProtocol()
        {
            // Only need to set this once for each process that uses it.  We'll cache it and set bSecurityProtocolSet to true once we've set it once.
            if (bSecurityProtocolSet)
                return;

            lock (globalsLockObj)
            {
                // The second check inside the lock stops two threads that both passed the first
                // check from running the probe twice.
                if (bSecurityProtocolSet)
                    return;

                // Declared outside the loop so the catch can report the index reached.
                int i = 0;
                // The first case index the next attempt includes; each NotSupportedException
                // raises it by one, dropping the newest protocol still in the list. For example,
                // the first try combines TLS1.3|1.2|1.1, and if that is refused the second starts
                // at 1 with TLS1.2|1.1. After three refusals iVal stays 0, which is the
                // SystemDefault value.
                int iSuccessVal = 0;
                string attempted = "";
                while (true)
                {
                    try
                    {
                        // Reset before each attempt so a refused combination does not linger.
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;       // Let the system choose the best setting

                        attempted = "";
                        int iVal = 0;
                        // Only cases 0 to 2 add a protocol; the other iterations up to 20 fall to
                        // default and add nothing.
                        for (i = iSuccessVal; i < 20; i++)
                        {
                            switch (i)
                            {
                                case 0:
                                    attempted += "TLS1.3 ";
                                    iVal |= (int)System.Net.SecurityProtocolType.Tls13;
                                    break;

                                case 1:
                                    attempted += "TLS1.2 ";
                                    iVal |= (int)System.Net.SecurityProtocolType.Tls12;
                                    break;

                                case 2:
                                    attempted += "TLS1.1 ";
                                    iVal |= (int)System.Net.SecurityProtocolType.Tls11;
                                    break;

                                default:
                                    continue;
                            }
                        }
                        // This assignment throws NotSupportedException when the combination is
                        // refused. Reaching the break means it was accepted.
                        System.Net.ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType)iVal;
                        break;
                    }
                    catch (System.NotSupportedException exception)
                    {
                        Request.RecordErrMsg("SetSupportedSecurityProtocol", String.Format("Exception trying to set protocol at i={0}, {1}.   Msg={2}", i, attempted, exception.Message));
                        iSuccessVal++;
                    }
                }

                bSecurityProtocolSet = true;
                // Logs the starting index that was accepted and the protocol names it applied.
                Request.RecordErrMsg("SetSupportedSecurityProtocol", String.Format("Settled at i={0}, {1}.", iSuccessVal, attempted));
            }
            return;
        }

        //============================
        // Usage: ( "AgentCanaryInsert", "&CHANNEL=myChannel&VALUE=xxx", ref returnedData)
        //============================
        public bool SendExternalAPIRequest(string apiFunction, string parameters, ref string returnedData, bool bRetryOnError, string caller)
        {
            // Applies the TLS choice before this process opens any HTTPS connection.
            SetSupportedSecurityProtocol();

            // Example: an alternate host of "" with sHostServer set uses sHostServer. An alternate
            // port of 0 separately uses sPort.
            string sAPIHost = sAlternateAPIHostServer;
            if(sAPIHost == null)
                sAPIHost = sHostServer;
            if (sAPIHost.Length == 0)
                sAPIHost = sHostServer;
            ushort iAPIPort = sAlternateAPIHostPort;
            if(iAPIPort == 0)
                iAPIPort = sPort;

            // Anything shorter than two characters, including empty, counts as an unset host.
            if (sAPIHost == null || sAPIHost.Length < 2)
            {
                Request.RecordErrMsg(string.Format("SendExternalAPIRequest[{0}]", caller), "Host not set");
                return false;
            }
            if (iAPIPort == 0 || iAPIPort > 65535)
            {
                Request.RecordErrMsg(string.Format("SendExternalAPIRequest[{0}]", caller), "Port not set");
                return false;
            }
            if (parameters == null)
                parameters = "";

            // These ServicePointManager settings are process-wide, so they apply to every
            // HttpWebRequest in the process, not only to this call.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate; // more targeted approach
            System.Net.ServicePointManager.Expect100Continue = false; // necessary?
            System.Net.ServicePointManager.UseNagleAlgorithm = false; // necessary?

            bool bSuccess = false;

            int tryCount = 0;
            // Runs once, or twice when bRetryOnError is set and the first attempt fails; a success
            // ends the loop.
            do
            {
                if (tryCount > 0)
                {
                    Request.RecordErrMsg(string.Format("SendExternalAPIRequest[{0}]", caller), "Retrying previous failed call");
                }

                try
                {
                    string uri = String.Format("{0}:{1}?API={2}", sAPIHost, iAPIPort, apiFunction);
                    if (parameters != null && parameters.Length > 0)
                    {
                        if (parameters[0] != '&')
                            uri += "&";
                        uri += parameters;
                    }

                    // The cookie key is host and port only, so cookies are matched across every
                    // API function called on this endpoint.
                    var serverTargetUri = new Uri(String.Format("{0}:{1}", sAPIHost, iAPIPort)); // for our cookie container


                    System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
                    // Each request gets a fresh container so concurrent calls do not share one.
                    // The shared cookies are copied in under the lock.
                    request.CookieContainer = new System.Net.CookieContainer();

                    // We need to grab cookies from collection each time or else the FQDN for Cookie routing doesn't work

                    lock (globalCookieContainer)
                    {
                        System.Net.CookieCollection cookies = globalCookieContainer.GetCookies(serverTargetUri);
                        request.CookieContainer.Add(cookies);
                    }

                    string procname = Process.GetCurrentProcess().ProcessName;
                    // The user agent embeds the current process name.
                    request.UserAgent = string.Format("Mozilla/4.0 (compatible; MSIE+9.0; PA_ReqRespDN-{0})", procname);



                    // No caching and no keep-alive, so each attempt opens a new connection; the
                    // timeout is 30 seconds.
                    request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    request.KeepAlive = false;
                    request.Method = "GET";
                    request.Timeout = 30000;
                    if (sessionIDToCentralServerForExternalAPIUsage != null && sessionIDToCentralServerForExternalAPIUsage.Length > 0)
                    {
                        request.Headers.Add(string.Format("APP_SESSIONID:{0}", sessionIDToCentralServerForExternalAPIUsage));
                    }
                    else
                    {
                        Request.RecordErrMsg(string.Format("SendExternalAPIRequest[{0}]", caller), "No sessionID to send");
                    }

                    // GetResponse throws for non-success HTTP status, timeouts and certificate
                    // rejection. Each of these lands in the catch below and counts as a failed
                    // attempt.
                    System.Net.WebResponse response = request.GetResponse();

                    // The body is decoded as UTF-8 whatever charset the response declares.
                    System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), new System.Text.UTF8Encoding());

                    returnedData = reader.ReadToEnd();
                    // Success is recorded before the cookie copy-back, so an exception in that
                    // copy is logged but the call still returns true.
                    bSuccess = true;
                    response.Close();

                    // Save cookie - reget or we lose the library's routing and only the server's access path gets directed
                    lock (globalCookieContainer)
                    {
                        // Reading from the request's own container picks up cookies the response
                        // set, which are then merged into the shared container.
                        System.Net.CookieCollection cookies = request.CookieContainer.GetCookies(serverTargetUri);
                        globalCookieContainer.Add(cookies);
                    }
                }
                catch (System.Exception ex)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Exception: Msg={0}, Source={1}, Stack={2}, Host={3}:{4}", ex.Message, ex.Source, ex.StackTrace, sAPIHost, iAPIPort.ToString());
                    Request.RecordErrMsg(string.Format("SendExternalAPIRequest[{0}]", caller), sb.ToString());
                }

                // Without retry, the loop ends after one attempt even on failure.
                if (!bRetryOnError)
                    break;
            }
            while (++tryCount < 2 && !bSuccess);

            // returnedData is assigned only on success; on failure it keeps whatever the caller
            // passed in.
            return bSuccess;
        }

        //============================
        // Parameters for sending a request on a new thread
        //============================
        private class SendParams
        {
            /// <summary>
            /// DoSend uses this instance's static host, port and session state and its bForceUTF8
            /// setting.
            /// </summary>
            public Request  pThis = new Request();
            public uint requestID;
            public string xmlPayload = "";
            public bool bRetryOnError;
            public string caller = "";
            /// <summary>
            /// Runs on the worker thread and discards both the returned data and the result code,
            /// so failures show up only in the log.
            /// </summary>
            public void DoSend()
            {
                string returnedData = "";
                Request.rrCode retCode = rrCode.E_UNKNOWN;
                pThis.SendRequest(requestID, xmlPayload, ref returnedData, ref retCode, bRetryOnError, caller);
            }
        }

        /// <summary>
        /// Fire-and-forget: copies the arguments into a SendParams object, starts a new thread and
        /// returns at once with no result. The thread is a foreground thread, so it keeps the
        /// process alive until the request finishes.
        /// </summary>
        public void QuickSendRequest(uint requestID, string xmlPayload, bool bRetryOnError, string caller)
        {
            // The one-time TLS setup runs on the caller's thread, before the worker starts.
            SetSupportedSecurityProtocol();
            Thread t = new Thread(new ThreadStart((new SendParams() { pThis = this, requestID = requestID, xmlPayload = xmlPayload, bRetryOnError = bRetryOnError, caller = caller }).DoSend));
            t.Start();
        }

        /// <summary>
        /// Returns true only when a reply carried a code below 0x80000000; retCode and returnedData
        /// hold the parsed result. Validation failures return false with E_BAD_REQ_DATA before
        /// anything is sent. An exception or a reply without "RC:" counts as a failed attempt and
        /// is retried once when bRetryOnError is set. A parsed reply, success or error, returns at
        /// once and is never retried.
        /// </summary>
        public bool SendRequest(uint requestID, string xmlPayload, ref string returnedData, ref Request.rrCode retCode, bool bRetryOnError, string caller)
		{
            SetSupportedSecurityProtocol();
            // Reset here so a transport failure leaves E_UNKNOWN rather than a code from an
            // earlier call.
            retCode = rrCode.E_UNKNOWN;
			if(sHostServer == null || sHostServer.Length < 2)
			{
                Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), "Host not set");
                retCode = rrCode.E_BAD_REQ_DATA;
				return false;
			}
			if(sPort == 0 || sPort > 65535)
			{
                Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), "Port not set");
				retCode = rrCode.E_BAD_REQ_DATA;
				return false;
			}
            if(xmlPayload == null)
				xmlPayload = "";

            // Request ID 0 is treated as unset.
            if(requestID == 0)
            {
                Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), "RID not set");
                retCode = rrCode.E_BAD_REQ_DATA;
                return false;
            }

            // Send the bytes off to the remote machine

            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate; // more targeted approach
            System.Net.ServicePointManager.Expect100Continue = false; // necessary?
            System.Net.ServicePointManager.UseNagleAlgorithm = false; // necessary?

            byte[] outBytes;
            // Example: a payload of "AB" is 2 bytes in UTF-8 and 4 bytes in UTF-16.
            if(bForceUTF8)
            	outBytes = (new System.Text.UTF8Encoding()).GetBytes(xmlPayload);
            else
            	outBytes = (new System.Text.UnicodeEncoding()).GetBytes(xmlPayload);

            int tryCount = 0;
            do
            {
                if (tryCount > 0)
                {
                    Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), "Retrying previous failed call");
                }

                try
                {
                    string uri = String.Format("{0}:{1}/SIMPLEREQUEST?RID={2}", sHostServer, sPort, requestID);
                    // Unlike the external API call, the cookie key here is the full request URI.
                    var serverTargetUri = new Uri(uri); // for our cookie container
                    string returnedText = "";
                    
                    System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
                    request.CookieContainer = new System.Net.CookieContainer();

                    // We need to grab cookies from collection each time or else the FQDN for Cookie routing doesn't work
                    lock (globalCookieContainer)
                    {
                        System.Net.CookieCollection cookies = globalCookieContainer.GetCookies(serverTargetUri);
                        request.CookieContainer.Add(cookies);
                    }

                    string procname = Process.GetCurrentProcess().ProcessName;
                    request.UserAgent = string.Format("Mozilla/4.0 (compatible; MSIE+9.0; PA_ReqRespDN-{0})", procname);



                    request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    request.KeepAlive = false;
                    request.Method = "GET"; 
                    request.Timeout = 30000;
                    if (RID_PING_HOST == requestID || RID_SECURE_PING_HOST == requestID)
                    {
                        request.Timeout = 5000;       // Faster to timeout in a host ping
                    }
                    // A non-empty payload switches to POST with an octet-stream body. An empty
                    // payload stays GET with no body.
                    if (outBytes.Length > 0)
                    {
                        request.Method = "POST";
                        request.ContentType = "application/octet-stream";
                        request.ContentLength = outBytes.Length;
                    }
                    // The header is added only when a session ID exists; nothing is logged when it
                    // is missing.
                    if (sessionIDToLocalService != null && sessionIDToLocalService.Length > 0)
                    {
                        request.Headers.Add(string.Format("APP_SESSIONID:{0}", sessionIDToLocalService));
                    }

                    // The body is written and closed before GetResponse, and its length matches
                    // the ContentLength set above.
                    if (outBytes.Length > 0)
                    {
                        System.IO.Stream requestStream = request.GetRequestStream();
                        requestStream.Write(outBytes, 0, outBytes.Length);
                        requestStream.Close();
                    }

                    System.Net.WebResponse response = request.GetResponse();
                    // The reply is decoded as UTF-8 even when the payload was sent as UTF-16.
                    returnedText = (new System.IO.StreamReader(response.GetResponseStream(), new System.Text.UTF8Encoding())).ReadToEnd();

                    response.Close();

                    // Save cookie - reget or we lose the library's routing and only the server's access path gets directed
                    lock (globalCookieContainer)
                    {
                        System.Net.CookieCollection cookies = request.CookieContainer.GetCookies(serverTargetUri);
                        globalCookieContainer.Add(cookies);
                    }

                    // Expected reply: "RC:" at position 0, then the code up to the first newline,
                    // then the data. Example: "RC:0\n<X/>" gives rcVal "0", retCode S_SUCCESS and
                    // returnedData "<X/>".
                    if (returnedText.IndexOf("RC:") == 0)
                    {
                        // With no newline, IndexOf returns -1 and the Substring below throws. That
                        // call sits outside the inner try, so the outer catch logs it as a failed
                        // attempt.
                        int nMessageTypeIndex = returnedText.IndexOf("\n");
                        string rcVal = returnedText.Substring(3, nMessageTypeIndex - 3);
                        try
                        {
                            // The "0" prefix makes an empty code parse as 0, which is S_SUCCESS.
                            // The number is read as decimal, so E_LONG_RUNNING_TXN arrives as
                            // 2147483662. A value outside the uint range throws, and the catch
                            // below logs it.
                            retCode = (ReqRespDNClient.Request.rrCode)Convert.ToUInt32("0" + rcVal);

                            returnedData = returnedText.Substring(nMessageTypeIndex + 1, returnedText.Length - (nMessageTypeIndex + 1));

                            // Poll for the result of a long running transaction
                            if (retCode == rrCode.E_LONG_RUNNING_TXN)
                            {
                                if (RID_GET_LONG_RUNNING_TXN_RESULT == requestID) // already a result request, let the caller poll
                                {
                                    return true;
                                }
                                // Each pass extracts the ASYNCREQID from the latest data and calls
                                // SendRequest with the result ID and retry on. While the result is
                                // pending, that call returns with retCode still
                                // E_LONG_RUNNING_TXN, so this loop polls again with no pause until
                                // a different code arrives.
                                do
                                {// Keep querying for LRT response
                                    int asyncReqIdStart = returnedData.IndexOf("<ASYNCREQID>");
                                    int asyncReqIdEnd = returnedData.IndexOf("</ASYNCREQID>");
                                    // A missing tag breaks out with retCode still
                                    // E_LONG_RUNNING_TXN, which the error check below turns into
                                    // false.
                                    if (-1 == asyncReqIdStart || -1 == asyncReqIdEnd)
                                    {
                                        Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}, Srv={2}:{3}]", caller, requestID, sHostServer, sPort), string.Format("Got E_LONG_RUNNING_TXN but missing ASYNCREQID"));
                                        break;
                                    }
                                    asyncReqIdStart += 12; // go past <ASYNCREQID> last 12 chars
                                    string asyncreqid = returnedData.Substring(asyncReqIdStart, asyncReqIdEnd - asyncReqIdStart);
                                    // The nested call overwrites returnedData and retCode. If its
                                    // transport fails, it leaves E_UNKNOWN, which ends this loop
                                    // and then fails the check below.
                                    SendRequest(RID_GET_LONG_RUNNING_TXN_RESULT, string.Format("<ASYNCREQID>{0}</ASYNCREQID>", asyncreqid), ref returnedData, ref retCode, true, caller);
                                } while (retCode == rrCode.E_LONG_RUNNING_TXN);
                            }

                            // see if returned boolean indicates an error
                            if ((uint)retCode >= 0x80000000)
                            {
                                Request.RecordErrMsg(string.Format("#### SendRequest[{0}:{1}, Srv={2}:{3}]", caller, requestID, sHostServer, sPort), string.Format("HTTPRequest failed with code {2}.  Payload=[{0}].  RetData=[{1}].  Host={3}:{4}", xmlPayload, returnedData, retCode, sHostServer, sPort.ToString()));
                                return false;
                            }

                            // Extract Session ID from login request
                            if (retCode == rrCode.S_SUCCESS && requestID == RID_CLIENT_LOGIN)
                            {
                                int sidStart = returnedData.IndexOf("<SID>");
                                int sidEnd = returnedData.IndexOf("</SID>");
                                if (-1 != sidStart && -1 != sidEnd)
                                {
                                    sidStart += 5; // go past last 5 chars of <SID>
                                    // Later requests to the local service send this value as
                                    // APP_SESSIONID.
                                    sessionIDToLocalService = returnedData.Substring(sidStart, sidEnd - sidStart);
                                }
                            }

                            return true; // response code is valid: return based on value of response code; clients may choose to call the method ConvertResponseCode() to convert the response code to plain text.
                        }
                        catch (System.Exception ex)
                        {
                            // A parse failure is logged and then falls through to the retry check
                            // like a transport failure.
                            Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}, Srv={2}:{3}]", caller, requestID, sHostServer, sPort), string.Format("Exception parsing result from web: Msg={0}, Source={1}, Stack={2}.  rcVal={3}, Data={4}", ex.Message, ex.Source, ex.StackTrace, rcVal, returnedText));
                        }
                    }
                    else
                    {
                        // A reply without a leading "RC:" replaces returnedData with fixed error
                        // text and counts as a failed attempt.
                        Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}] - data = {2}", caller, requestID, returnedText), string.Format("unrecognized response -- no RC:"));
                        returnedData = "Error - Unrecognized Response";
                    }
                }
                catch (System.Exception ex)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Exception: Msg={0}, Source={1}, Stack={2}, Host={3}:{4}", ex.Message, ex.Source, ex.StackTrace, sHostServer, sPort.ToString());
                    Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}, Srv={2}:{3}]", caller, requestID, sHostServer, sPort), sb.ToString());
                }
                // Without retry, the loop ends after one attempt.
                if (!bRetryOnError)
                    break;
            }
            while (++tryCount < 2);
            // Reached only when no attempt produced a parsed reply.
            return false;
		}


        /// <summary>
        /// Checks only the shape of the text. Input containing at least two colons counts as IPv6.
        /// Otherwise the input must contain only digits and dots, with exactly three dots. Leading
        /// and trailing whitespace is ignored.
        /// </summary>
        public static bool IsIPv4Orv6Address(string hostNameOrIPAddress)
        {
            hostNameOrIPAddress = hostNameOrIPAddress.Trim();
            // Two or more colons are accepted as IPv6 with no further checks. A single colon, as
            // in "host:80", falls through and fails the digit test.
            int nColonPos = hostNameOrIPAddress.IndexOf(':');
            if ((-1 != nColonPos) && (-1 != hostNameOrIPAddress.IndexOf(':', nColonPos + 1)))
                return true;

            string digitChars = "0123456789";

            int nDotCount = 0;
            for (int i = 0; i < hostNameOrIPAddress.Length; i++)
            {
                if (-1 == digitChars.IndexOf(hostNameOrIPAddress[i]))
                {
                    if (hostNameOrIPAddress[i] == '.')
                        nDotCount++;
                    else
                        return false;   // no . or 0-9
                }
            }

            if (nDotCount != 3)
                return false;

            return true;
        }

        /// <summary>
        /// Installed as the process-wide ServicePointManager callback before each send. Returning
        /// false makes GetResponse throw, so the attempt fails.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // See https://docs.microsoft.com/en-us/dotnet/api/system.net.security.sslpolicyerrors?view=netframework-4.8
            // Only a certificate that is present, valid and issued for the host is accepted
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            // Logs the policy error flags, such as a name mismatch or chain errors.
            RecordErrMsg("Certificate error", String.Format("{0}", sslPolicyErrors));
            return false; // will not send info
        }

        /// <summary>
        /// Writes one line straight to the file. The mutex name from GetLogFileMutexName is shared
        /// by every process running the same assembly path, so those processes append in turn. If
        /// the mutex cannot be created, the write goes ahead unsynchronized. Every failure is
        /// swallowed.
        /// </summary>
        public static void RecordErrMsgDirect(string caller, string msg)
        {
            if (Request.sLogFilePath == "")
                return;

            try
            {
                string logFileMutexName = GetLogFileMutexName();
                Mutex LogFileMutex = null;
                try
                {
                    LogFileMutex = new System.Threading.Mutex(false, logFileMutexName);
                }
                catch (Exception)
                {
                }
                string procName = "unknown ProcName";
                int iProcId = -1;
                Process me = Process.GetCurrentProcess();
                // The process name is the main module's file name after the last backslash. It
                // stays "unknown ProcName" with PID -1 when the main module is unavailable.
                if (me != null && me.MainModule != null)
                {
                    var splits = me.MainModule.FileName.Split('\\');
                    procName = splits[splits.Length - 1];
                    iProcId = me.Id;
                }
                int iThreadId = Thread.CurrentThread.ManagedThreadId;
                DateTime dtNow = System.DateTime.Now;
                // Line layout: month-day-year, hours:minutes:seconds.milliseconds, then thread ID
                // and process ID padded to five digits, then process name, caller and message.
                string lineToLog = string.Format("{0}-{1}-{2}, {3}:{4}:{5}.{6}, TID:{7}, PID:{8}, {9}, {10}: {11}", dtNow.Month.ToString("D2"), dtNow.Day.ToString("D2"), dtNow.Year.ToString("D4"),
                                                                    dtNow.Hour.ToString("D2"), dtNow.Minute.ToString("D2"), dtNow.Second.ToString("D2"), dtNow.Millisecond.ToString("D3"),
                                                                    iThreadId.ToString("D5"), iProcId.ToString("D5"), procName, caller, msg);
                if (null != LogFileMutex)
                {
                    LogFileMutex.WaitOne();
                }
                try
                {
                    // AppendText creates the file if it does not exist.
                    using (StreamWriter w = File.AppendText(Request.sLogFilePath))
                    {
                        w.WriteLine(lineToLog);
                        w.Flush();
                    }
                }
                finally
                {
                    if (null != LogFileMutex)
                    {
                        LogFileMutex.ReleaseMutex();
                        // The mutex is created, released and disposed on every call.
                        LogFileMutex.Dispose();
                    }
                }
            }
            catch (Exception )
            {
            }
        }

        // Switch to direct logging and give the log thread time to write out what is queued before shutting down
        public static void ShutdownNotification()
        {
            // Lines logged after this point bypass the queue, so the writer only has to drain what
            // is already queued.
            bShuttingDown = true;
            bForceDirectLogging = true;
            // The writer may be in its 2 second idle sleep when the flag is set. It then collects
            // on its first two shutdown passes and exits on the third. The 4 second wait gives
            // that time when writes are quick; the writer is a background thread and does not hold
            // the process open.
            System.Threading.Thread.Sleep(4000);
        }

        public static void ForceDirectLogging()
        {
            // While the log path is empty, lines still go to the queue.
            bForceDirectLogging = true;
        }

        public static void DoQueuedLogging()
        {
            // Switching modes starts nothing by itself; the writer thread starts on the first
            // queued line.
            bForceDirectLogging = false;
        }

        /// <summary>
        /// Formats the exception with Utils.GetExceptionInfo, then routes it like any other
        /// message.
        /// </summary>
        public static void RecordException(string caller, Exception ex, string extra = null)
        {
            string msg = Utils.GetExceptionInfo(ex, extra);
            RecordErrMsg(caller, msg);
        }

        /// <summary>
        /// Writes directly when forced and a path is set; otherwise queues the line. Lines logged
        /// before sLogFilePath is set wait in the queue, and the writer holds them until a path
        /// appears. Once the queue reaches 1000 lines, newer lines are dropped.
        /// </summary>
        public static void RecordErrMsg(string caller, string msg)
        {
            if (Request.bForceDirectLogging && Request.sLogFilePath != "")
            {
                RecordErrMsgDirect(caller, msg);
                return;
            }

            Process me = Process.GetCurrentProcess();
            // Unlike the direct path, this uses ProcessName, which has no file extension.
            string procName = me.ProcessName; 
            int iThreadId = Thread.CurrentThread.ManagedThreadId;
            DateTime dtNow = System.DateTime.Now;
            string lineToLog = string.Format("{0}-{1}-{2}, {3}:{4}:{5}.{6}, TID:{7}, PID:{8}, {9}, {10}: {11}", dtNow.Month.ToString("D2"), dtNow.Day.ToString("D2"), dtNow.Year.ToString("D4"),
                                                                    dtNow.Hour.ToString("D2"), dtNow.Minute.ToString("D2"), dtNow.Second.ToString("D2"), dtNow.Millisecond.ToString("D3"),
                                                                    iThreadId.ToString("D5"), me.Id.ToString("D5"), procName, caller, msg);

            lock (sToLog)
            {
                if (sToLog.Count < 1000)
                {
                    sToLog.Add(lineToLog);
                    if (!sbStartedLogThread)
                    {
                        sbStartedLogThread = true;
                        // A background thread, so it does not keep the process alive on its own.
                        Thread logThread = new Thread(WriteToLogFileProc);
                        logThread.IsBackground = true;
                        logThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Example: an assembly location of "C:\App\x.dll" becomes "Global\C=_App_x.dll".
        /// Backslashes are replaced because the name may not contain one after the namespace
        /// prefix, and the Global prefix makes the mutex visible across sessions.
        /// </summary>
        private static string GetLogFileMutexName()
        {
            return String.Format(@"Global\{0}", System.Reflection.Assembly.GetExecutingAssembly().Location.Replace('\\', '_').Replace(':', '='));
        }

        /// <summary>
        /// Runs for the life of the process. Each cycle it moves queued lines into a local batch,
        /// trims the file if it is due, appends the batch under the mutex, and clears the batch. It
        /// sleeps only when there is nothing to write.
        /// </summary>
        private static void WriteToLogFileProc()
        {
            string logFileMutexName = GetLogFileMutexName();
            Mutex LogFileMutex = null;
            try
            {
                LogFileMutex = new System.Threading.Mutex(false, logFileMutexName); 
            }
            catch (Exception )
            {
            }
            // Waits in 2 second steps until a log path has been configured.
            while (Request.sLogFilePath == null || Request.sLogFilePath.Length == 0)
                Thread.Sleep(2000);

            List < string > toLog = new List<string>();
            // Backdating by six minutes makes the first batch pass the five-minute test below.
            DateTime lastTruncateCheck = System.DateTime.Now - (new TimeSpan(0, 6, 0)); // start by trucating the log if needed
            int shutdownWithNoDataCounter = 0;
            while (true)
            {
                // The counter rises on each pass after shutdown. The third pass breaks before
                // collecting, so lines are gathered on the first two passes only.
                if (Request.bShuttingDown)
                {
                    shutdownWithNoDataCounter++;
                }
                if (shutdownWithNoDataCounter > 2) // write any queued data in the next cycle before quiting at the end of the cycle
                    break; 
                // All queued lines are moved under the lock and written outside it, so callers of
                // RecordErrMsg block only for the copy.
                lock (sToLog)
                {
                    if (sToLog.Count > 0)
                    {
                        toLog.AddRange(sToLog);
                        sToLog.RemoveRange(0, sToLog.Count);
                    }
                }

                if(toLog.Count > 0)
                {
                    // check for clipping every 5 minutes
                    if (((System.DateTime.Now - lastTruncateCheck).TotalMinutes > 5) && !bShuttingDown)
                    {
                        lastTruncateCheck = System.DateTime.Now;
                        try
                        {
                            // The trimmed path is written back to the shared field, so later
                            // writes use it too.
                            char[] trimChars = { '"' };
                            Request.sLogFilePath = Request.sLogFilePath.Trim(trimChars);
                            System.IO.FileInfo fi = new System.IO.FileInfo(Request.sLogFilePath);
                            // If the file is missing, reading Length throws, and the outer catch
                            // skips the trim for this cycle.
                            if (fi.Length > Request.sMaxLogFileSize)
                            {
                                if (null != LogFileMutex)
                                {
                                    LogFileMutex.WaitOne();
                                }
                                try
                                {
                                    // Example with the default limit of 20,000,000: a
                                    // 21,000,000-byte file is copied from byte 5,000,000 on,
                                    // leaving 16,000,000 bytes. The offset is fixed and does not
                                    // depend on file size, and the cut can fall mid-line.
                                    using (System.IO.FileStream target = File.Open(Request.sLogFilePath + ".tmp", FileMode.Create))
                                    {
                                        using (Stream source = File.Open(Request.sLogFilePath, FileMode.Open))
                                        {
                                            source.Position = Request.sMaxLogFileSize / 4; // skip first 1/4
                                            var buffer = new byte[1000000];
                                            while (true)
                                            {
                                                var len = source.Read(buffer, 0, buffer.Length);
                                                if (0 == len)
                                                    break; // done
                                                target.Write(buffer, 0, len);
                                            }
                                        }
                                    }
                                    // The delete and rename happen while the mutex is held, so no
                                    // cooperating process appends in between.
                                    fi.Delete();
                                    fi = new System.IO.FileInfo(Request.sLogFilePath + ".tmp");
                                    fi.MoveTo(Request.sLogFilePath);
                                }
                                catch (Exception )
                                {
                                }
                                // Released even when the copy failed, because the inner catch
                                // swallows the error first.
                                if (null != LogFileMutex)
                                {
                                    LogFileMutex.ReleaseMutex();
                                }
                            }
                        }
                        catch (Exception )
                        {
                        }
                    }
                    // The whole batch is appended under one mutex hold.
                    if (null != LogFileMutex)
                    {
                        LogFileMutex.WaitOne();
                    }
                    try
                    {
                        using (StreamWriter w = File.AppendText(Request.sLogFilePath))
                        {
                            foreach (var s in toLog)
                            {
                                w.WriteLine(s);
                            }
                            w.Flush();
                        }
                    }
                    catch (Exception )
                    {
                    }
                    if (null != LogFileMutex)
                    {
                        LogFileMutex.ReleaseMutex();
                    }
                    // The batch is cleared even when the write failed, so those lines are not
                    // retried.
                    toLog.RemoveRange(0, toLog.Count);
                }
                else
                {
                    // 100 is to requeue one more time during shutdown before terminating
                    System.Threading.Thread.Sleep(Request.bShuttingDown ? 100 : 2000);
                }
            }
        }

        /// <summary>
        /// Reports each subfolder name under Program
        /// Files\dotnet\shared\Microsoft.WindowsDesktop.App as a version. If the folder is missing,
        /// the exception is swallowed and the list is empty.
        /// </summary>
        public static List<string> GetDotNetStandardVers()
        {
            List<string> vers = new List<string>();
            try
            {
                string programFileFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                foreach (string dir in Directory.GetDirectories(String.Format(@"{0}\dotnet\shared\Microsoft.WindowsDesktop.App", programFileFolder)))
                {
                    int folderPos = dir.LastIndexOf('\\');
                    string folder = dir.Substring(folderPos+1);
                    vers.Add(folder);
                }
            }
            catch(Exception )
            {
            }
            return vers;
        }

        /// <summary>
        /// Concatenates the three sources in order without removing duplicates. Folder names and
        /// registry strings can differ in form.
        /// </summary>
        public static List<string> GetInstalledDotNetVersions()
        {
            List<string> vs = GetDotNetStandardVers();
            foreach (var verInList in Get45PlusFromRegistry())
            {
                vs.Add(verInList);
            }
            foreach (var verInList in Get1To45VersionFromRegistry())
            {
                vs.Add(verInList);
            }
            return vs;
        }

        /// <summary>
        /// Skips null or blank versions. Example: ("3.5.30729.4926", "1") adds "3.5.30729.4926
        /// Service Pack 1".
        /// </summary>
        private static void AddVersionToList(ref List<string> retVal, String version, String spLevel = "")
        {
            if (version == null)
                return;
            version = version.Trim();
            if (string.IsNullOrEmpty(version))
                return;
            string sp = "";
            if (!string.IsNullOrEmpty(spLevel))
            {
                sp = " Service Pack " + spLevel;
            }
            retVal.Add(string.Format("{0}{1}", version, sp));
        }

        /// <summary>
        /// Returns the SCHANNEL protocol subkey names whose Client\Enabled value is nonzero.
        /// Protocols with no Client subkey or no Enabled value are left out. Each protocol is read
        /// in its own try, so one bad entry skips only that protocol.
        /// </summary>
        public static List<string> GetSChannelSupportedProtocols()
        {
            List<string> retVal = new List<string>();
            RegistryKey protocols = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols", false);
            if (protocols != null)
            {
                using (protocols)
                {
                    string[] subKeys = protocols.GetSubKeyNames();
                    // enabled if the Client\Enabled value is nonzero in reg
                    foreach(var protName in subKeys)
                    {
                        try
                        {
                            using (RegistryKey childProtocol = protocols.OpenSubKey(protName, false))
                            if(null != childProtocol)
                            {
                                using (RegistryKey childProtocolClient = childProtocol.OpenSubKey(@"Client", false))
                                if (null != childProtocolClient)
                                {
                                    var v = childProtocolClient.GetValue("Enabled");
                                    if(null != v)
                                    {
                                        // The "0" prefix turns the value's text into a decimal
                                        // number; text that does not parse throws, and that
                                        // protocol is skipped.
                                        if(Convert.ToInt32("0" + v.ToString()) != 0)
                                        {
                                            retVal.Add(protName);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception )
                        {
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Lists runtimes recorded as version subkeys under NDP, leaving v4 to
        /// Get45PlusFromRegistry. An empty Install value adds the version alone, and Install "1"
        /// with an SP adds it with the service pack. At this level, Install "1" without an SP adds
        /// nothing.
        /// </summary>
        private static List<string> Get1To45VersionFromRegistry()
        {
            List<string> retVal = new List<string>();
            try
            {
                RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\");
                if (ndpKey != null)
                {
                    using (ndpKey)
                    {
                        foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                        {
                            // Skips v4 and any subkey whose name does not start with "v".
                            if (versionKeyName == "v4" || !versionKeyName.StartsWith("v"))
                                continue;

                            RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
                            if (versionKey != null)
                            {
                                string version = (string)versionKey.GetValue("Version", "");
                                string sp = versionKey.GetValue("SP", "").ToString();
                                string install = versionKey.GetValue("Install", "").ToString();
                                if (string.IsNullOrEmpty(install)) //no install info, must be later
                                {
                                    AddVersionToList(ref retVal, version);
                                }
                                else if (!string.IsNullOrEmpty(sp) && install == "1")
                                {
                                    AddVersionToList(ref retVal, version, sp);
                                }

                                // A key with no Version of its own has its subkeys scanned. There
                                // a third branch also adds Install "1" entries that lack an SP.
                                // When a subkey has no Version, sp keeps the value read from its
                                // parent.
                                if (string.IsNullOrEmpty(version))
                                {
                                    foreach (string subKeyName in versionKey.GetSubKeyNames())
                                    {
                                        RegistryKey subKey = versionKey.OpenSubKey(subKeyName);
                                        if (subKey != null)
                                        {
                                            version = (string)subKey.GetValue("Version", "");
                                            if (!string.IsNullOrEmpty(version))
                                                sp = subKey.GetValue("SP", "").ToString();
                                            install = subKey.GetValue("Install", "").ToString();
                                            if (string.IsNullOrEmpty(install)) //no install info, must be later
                                            {
                                                AddVersionToList(ref retVal, version);
                                            }
                                            else if (!string.IsNullOrEmpty(sp) && install == "1")
                                            {
                                                AddVersionToList(ref retVal, version, sp);
                                            }
                                            else if (install == "1")
                                            {
                                                AddVersionToList(ref retVal, version);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception )
            {
            }
            return retVal;
        }

        /// <summary>
        /// Uses the Version value of the v4\Full key when present, and otherwise maps its Release
        /// value. A missing key gives an empty list.
        /// </summary>
        private static List<string> Get45PlusFromRegistry()
        {
            List<string> retVal = new List<string>();
            try
            {
                const string subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(subkey))
                {
                    if(ndpKey == null)
                        return retVal;

                    if (ndpKey.GetValue("Version") != null)
                    {
                        object ver = ndpKey.GetValue("Version");
                        if (ver != null)
                            AddVersionToList(ref retVal, ver.ToString());
                    }
                    else if (ndpKey.GetValue("Release") != null)
                    {
                        object releaseValue = ndpKey.GetValue("Release");
                        if (releaseValue != null)
                        {
                            // DWORD values come back boxed as int. Any other type makes this cast
                            // throw, and the catch leaves the list empty.
                            int releaseKey = (int)releaseValue;
                            AddVersionToList(ref retVal, CheckFor45PlusVersion(releaseKey));
                        }
                    }
                }
            }
            catch (Exception )
            {
            }
            return retVal;
        }

        /// <summary>
        /// Returns the label of the highest threshold the key meets. Example: 461814 is at least
        /// 461808 but below 528040, so it gives "4.7.2". A key below the smallest threshold returns
        /// "", which AddVersionToList ignores.
        /// </summary>
        private static string CheckFor45PlusVersion(int releaseKey)
        {
            if (releaseKey >= 533320)
                return "4.8.1";
            if (releaseKey >= 528040)
                return "4.8";
            if (releaseKey >= 461808)
                return "4.7.2";
            if (releaseKey >= 461308)
                return "4.7.1";
            if (releaseKey >= 460798)
                return "4.7";
            if (releaseKey >= 394802)
                return "4.6.2";
            if (releaseKey >= 394254)
                return "4.6.1";
            if (releaseKey >= 393295)
                return "4.6";
            if (releaseKey >= 379893)
                return "4.5.2";
            if (releaseKey >= 378675)
                return "4.5.1";
            if (releaseKey >= 378389)
                return "4.5";
            // This code should never execute. A non-null release key should mean
            // that 4.5 or later is installed.
            return "";
        }
    }
}

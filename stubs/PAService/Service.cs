// STAND-IN for the monitoring service (a server that commands other machines, which can't be had here).
// PAService.exe --port N [--seed FILE] [--helper CalriTor.exe "REQUEST" ...]
// Listens on http://127.0.0.1:N/ and prints one line per request: the RID or API name, the APP_SESSIONID header if
// any, and the decoded payload.  It answers /SIMPLEREQUEST?RID=n with "RC:<code>\n<data>" and /?API=name with the
// data, storing what it is sent and returning what it holds (the seed file holds what a real service would already
// hold).  With --helper it also plays the service's side of the helper's command block (HelperHost.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using ReqRespDNClient;

namespace PAService
{
    public class Service
    {
        // What the service holds, by Key(kind, ...): DEX, CRED, INV, PROP, STAT, MONSTAT, STATID, DATA, API
        public readonly Dictionary<string, string> Held = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private readonly TextWriter m_out;
        private readonly HttpListener m_listener = new HttpListener();
        private int m_lastStatID = 0;

        public static string Key(params string[] parts)
        {
            return String.Join("|", parts);
        }

        public Service(string seedFile, TextWriter output)
        {
            m_out = TextWriter.Synchronized(output);
            if (seedFile == null)
                return;

            JObject seed = JObject.Parse(File.ReadAllText(seedFile));
            foreach (JProperty entry in Section(seed, "dataExchange"))
                Held[Key("DEX", entry.Name)] = (string)entry.Value;
            foreach (JProperty entry in Section(seed, "credentials"))
                Held[Key("CRED", entry.Name)] = String.Format("<U>{0}</U><D>{1}</D><P>{2}</P>",
                    WebUtility.HtmlEncode((string)entry.Value["U"]), WebUtility.HtmlEncode((string)entry.Value["D"]), WebUtility.HtmlEncode((string)entry.Value["P"]));
            // Sections of values by owner (computer or object id, computer name) and name
            string[,] byOwner = { { "INV", "inventory" }, { "PROP", "customProps" }, { "STAT", "monitorStatus" } };
            for (int i = 0; i < byOwner.GetLength(0); i++)
            {
                foreach (JProperty owner in Section(seed, byOwner[i, 1]))
                    foreach (JProperty entry in ((JObject)owner.Value).Properties())
                        Held[Key(byOwner[i, 0], owner.Name, entry.Name)] = entry.Value.ToString();
            }
            Held[Key("API", "GET_SERVER_LIST")] = (string)seed["serverList"] ?? "";
            Held[Key("API", "GET_MONITOR_INFO")] = (string)seed["monitorList"] ?? "";
        }

        private static IEnumerable<JProperty> Section(JObject seed, string name)
        {
            JObject section = seed[name] as JObject;
            return section == null ? new JProperty[0] : section.Properties();
        }

        public void Start(int port)
        {
            m_listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", port));
            m_listener.Start();
            Thread serve = new Thread(delegate()
            {
                while (m_listener.IsListening)
                {
                    HttpListenerContext context = m_listener.GetContext();
                    ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
                }
            });
            serve.IsBackground = true;
            serve.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            byte[] body;
            using (MemoryStream ms = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            // Request sends UTF-16LE unless told to force UTF-8
            string payload = (body.Length >= 2 && body[1] == 0) ? Encoding.Unicode.GetString(body) : Encoding.UTF8.GetString(body);
            string sessionID = context.Request.Headers["APP_SESSIONID"];
            string api = context.Request.QueryString["API"];
            string rid = context.Request.QueryString["RID"];
            string what = api != null ? "API " + api : "RID " + rid;
            m_out.WriteLine("{0}{1}: {2}", what, sessionID != null ? " APP_SESSIONID=" + sessionID : "",
                api != null ? context.Request.Url.Query : payload);

            string reply;
            if (api != null)
            {
                reply = Answer(Key("API", api));
            }
            else
            {
                string data = "";
                Request.rrCode rc = Answer(Convert.ToUInt32("0" + rid), payload, ref data);
                reply = String.Format("RC:{0}\n{1}", (uint)rc, data);
            }
            byte[] replyBytes = Encoding.UTF8.GetBytes(reply);
            context.Response.OutputStream.Write(replyBytes, 0, replyBytes.Length);
            context.Response.Close();
        }

        private string Answer(string key)
        {
            string value;
            lock (Held)
            {
                return Held.TryGetValue(key, out value) ? value : "";
            }
        }

        private Request.rrCode Answer(uint rid, string payload, ref string data)
        {
            lock (Held)
            {
                switch (rid)
                {
                    case 6:     // PING_HOST
                    case 32:    // SECURE_PING_HOST
                    case 1:     // RUN_MONITOR
                    case 232:   // SEND_DEVICE_PROPS
                    case 249:   // PS_RECORDSTAT
                    case 252:   // SEND_EMAIL
                    case 350:   // TO_LOG
                    case 383:   // RUN_ACTION
                        return Request.rrCode.S_SUCCESS;
                    case 34:    // DATA_EXCHANGE_PUT
                        Held[Key("DEX", Element(payload, "DEXID"))] = payload.Substring(payload.IndexOf("</DEXID>") + "</DEXID>".Length);
                        return Request.rrCode.S_SUCCESS;
                    case 35:    // DATA_EXCHANGE_GET
                        return Get(Key("DEX", Element(payload, "DEXID")), ref data);
                    case 248:   // PS_GETSTATID
                        string statKey = Key("STATID", Element(payload, "MONID"), Element(payload, "STATNAME"));
                        if (!Held.ContainsKey(statKey))
                            Held[statKey] = (++m_lastStatID).ToString();
                        return Get(statKey, ref data);
                    case 251:   // PS_STORESCRIPTDATA
                        Held[Key("DATA", Element(payload, "MONID"), Element(payload, "NAME"))] = Element(payload, "VAL");
                        return Request.rrCode.S_SUCCESS;
                    case 250:   // PS_GETSCRIPTDATA
                        return Get(Key("DATA", Element(payload, "MONID"), Element(payload, "NAME")), ref data);
                    case 325:   // SET_CUSTOM_PROP
                        Held[Key("PROP", Element(payload, "ID"), Element(payload, "NAME"))] = Element(payload, "VAL");
                        return Request.rrCode.S_SUCCESS;
                    case 278:   // GET_CUSTOM_PROP
                        return Get(Key("PROP", Element(payload, "OID"), Element(payload, "NAME")), ref data);
                    case 318:   // SIMPLE_GET_PROP_FOR_SERVER
                        return Get(Key("INV", Element(payload, "CID"), Element(payload, "PID")), ref data);
                    case 412:   // SET_MONITOR_STATUS
                        Held[Key("MONSTAT", Element(payload, "MID"))] = Element(payload, "STAT");
                        return Request.rrCode.S_SUCCESS;
                    case 202:   // GET_MONITOR_STATUS
                        Request.rrCode rc = Get(Key("STAT", Element(payload, "OC"), Element(payload, "MT")), ref data);
                        data = String.Format("<STAT>{0}</STAT>", data);
                        return rc;
                    case 534:   // GET_CREDENTIALS_FOR_SCRIPT
                    case 570:   // GET_CREDENTIALS_OBJ_FOR_SCRIPT
                        return Get(Key("CRED", Element(payload, "KEY")), ref data);
                    default:
                        return Request.rrCode.E_UNKNOWN_REQUESTID;
                }
            }
        }

        private Request.rrCode Get(string key, ref string data)
        {
            if (!Held.TryGetValue(key, out data))
            {
                data = "";
                return Request.rrCode.E_BAD_REQ_DATA;
            }
            return Request.rrCode.S_SUCCESS;
        }

        // The text of the first <name> element of a payload, null when there is none
        private static string Element(string payload, string name)
        {
            Match m = Regex.Match(payload, String.Format("<{0}(?:\\s[^>]*)?>(.*?)</{0}>", name), RegexOptions.Singleline);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        public static int Main(string[] args)
        {
            int port = 0;
            string seedFile = null;
            int helperArg = args.Length;
            for (int i = 0; i < args.Length - 1 && helperArg == args.Length; i++)
            {
                if (args[i] == "--port")
                    port = Convert.ToInt32(args[++i]);
                else if (args[i] == "--seed")
                    seedFile = args[++i];
                else if (args[i] == "--helper")
                    helperArg = i + 1;
            }
            if (port == 0)
            {
                Console.Error.WriteLine("usage: PAService.exe --port N [--seed FILE] [--helper CalriTor.exe \"REQUEST\" ...]");
                return 2;
            }

            Service service = new Service(seedFile, Console.Out);
            service.Start(port);
            Console.WriteLine("PAService stand-in listening on http://127.0.0.1:{0}/", port);
            if (helperArg == args.Length)
            {
                Thread.Sleep(Timeout.Infinite);
            }

            HelperHost helper = new HelperHost(args[helperArg], port);
            for (int i = helperArg + 1; i < args.Length; i++)
            {
                Console.WriteLine("{0} -> 0x{1:X8}", args[i], helper.Run(args[i]));
            }
            // Let the helper's log thread write what it has queued
            Request.ShutdownNotification();
            return 0;
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PAService;
using Xunit;

namespace ProgramTests
{
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// The service stand-in on a free port, with CalriTor's Program.Main running against it in this process (once per run).
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public static readonly string Dir = Path.GetDirectoryName(typeof(ServiceFixture).Assembly.Location);
        private readonly StringWriter m_output = new StringWriter();
        public readonly Service Service;
        public readonly int Port = FreePort();
        public readonly HelperHost Helper;
        public readonly string HelperLog = Path.ChangeExtension(typeof(CalriTor.Program).Assembly.Location, ".log");

        public ServiceFixture()
        {
            Service = new Service(Path.Combine(Dir, "seed.json"), m_output);
            Service.Start(Port);
            File.Delete(HelperLog);
            Helper = new HelperHost(typeof(CalriTor.Program).Assembly.Location, Port);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The lines the service printed that start with prefix
        public string[] Lines(string prefix)
        {
            return m_output.ToString().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith(prefix)).ToArray();
        }

        // Waits for the helper's log thread to write a line holding text
        public string WaitForHelperLog(string text)
        {
            for (int i = 0; i < 50; i++)
            {
                string log = File.Exists(HelperLog) ? File.ReadAllText(HelperLog) : "";
                if (log.Contains(text))
                    return log;
                Thread.Sleep(200);
            }
            throw new Xunit.Sdk.XunitException("The helper's log has no line with: " + text);
        }

        // Runs one of the programs under Mono (in workDir, when given) and returns its exit code
        public static int RunProgram(string exe, string arguments, string wmiData, out string stdout, string workDir = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", String.Format("\"{0}\" {1}", Path.Combine(Dir, exe), arguments));
            psi.UseShellExecute = false;
            if (workDir != null)
                psi.WorkingDirectory = workDir;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables.Remove("WMI_STANDIN_DATA");
            if (wmiData != null)
                psi.EnvironmentVariables["WMI_STANDIN_DATA"] = Path.Combine(Dir, wmiData);
            psi.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            using (Process p = Process.Start(psi))
            {
                stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public void Dispose()
        {
            // Lets the helper's log thread write out and end
            ReqRespDNClient.Request.ShutdownNotification();
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ProgramTests
{
    // Runs of the programs that need no service; they run beside the "service" collection
    public class ProcessTests
    {
        // A host that takes connections and never answers, so ElviRex's report stays unsent
        private static int MuteHostPort(out TcpListener listener)
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void ParentExitEndsTheScan()
        {
            TcpListener mute;
            int port = MuteHostPort(out mute);
            string log = Path.GetTempFileName();
            using (Process parent = Process.Start("sleep", "2"))
            {
                string stdout;
                Assert.Equal(0, ServiceFixture.RunProgram("ElviRex.exe", String.Format("/HOST=http://127.0.0.1 /PORT={0} /COMPUTER=. /PID={1} /LOG=\"{2}\"", port, parent.Id, log), "wmi.json", out stdout));
            }
            mute.Stop();
            Assert.Contains("Parent Closing Application", File.ReadAllText(log));
        }

        [Fact]
        public void TimeLimitEndsTheScan()
        {
            TcpListener mute;
            int port = MuteHostPort(out mute);
            string log = Path.GetTempFileName();
            string stdout;
            // /TO is in minutes: the send-data timer fires a minute before the drop-dead one
            Assert.Equal(3, ServiceFixture.RunProgram("ElviRex.exe", String.Format("/HOST=http://127.0.0.1 /PORT={0} /COMPUTER=. /TO=1.02 /LOG=\"{1}\"", port, log), "wmi.json", out stdout));
            mute.Stop();
            Assert.Contains("DropDead_Elapsed Closing Application", File.ReadAllText(log));
        }

        [Fact]
        public void CalriTorRunCheckStarts()
        {
            string stdout;
            // The start test ends through StartShutdown(true), exit code 1; its message box is Windows-only
            Assert.Equal(1, ServiceFixture.RunProgram("CalriTor.exe", "RUN-CHECK", null, out stdout));
            Assert.Contains("CLR: ", stdout);
            Assert.Contains("PowerShell versions: ", stdout);
        }
    }
}

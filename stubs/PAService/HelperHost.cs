// STAND-IN for the service's side of the helper's command block (part of the PAService stand-in).
// Mono keeps named mappings and events inside one process, so the helper runs here: its Program.Main on a
// background thread, with the 16 positional arguments it reads.  Block layout: 0 reply value, 4 reply sequence,
// 8 request sequence, 16 the request (UTF-16, null-terminated).
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Text;
using System.Threading;

namespace PAService
{
    public class HelperHost
    {
        private const int BLOCK_SIZE = 8192;
        private const uint RETCODE_PENDING = 0xFFFFFFFF;

        private readonly MemoryMappedFile m_block;
        private readonly MemoryMappedViewAccessor m_view;
        private readonly EventWaitHandle m_doneEvent;
        private readonly EventWaitHandle m_continueEvent;
        private readonly EventWaitHandle m_shuttingDownEvent;
        private readonly int m_pid = Process.GetCurrentProcess().Id;
        private uint m_sequence = 0;

        public HelperHost(string helperExe, int port)
        {
            string names = "PAHelper_" + m_pid;
            m_block = MemoryMappedFile.CreateNew(names + "_Cmd", BLOCK_SIZE);
            m_view = m_block.CreateViewAccessor(0, BLOCK_SIZE);
            m_doneEvent = new EventWaitHandle(false, EventResetMode.AutoReset, names + "_Done");
            m_continueEvent = new EventWaitHandle(false, EventResetMode.AutoReset, names + "_Continue");
            m_shuttingDownEvent = new EventWaitHandle(false, EventResetMode.AutoReset, names + "_ShuttingDown");

            //host, port, cmdMMFSize, cmdMMFName, doneEventName, continueEventName, shuttingDownEventName, parentPID, debug, logFilePath, maxLogFileSize, maxThreadPoolThreads, maxKillTime, altAPIHostServer, altAPIHostPort, autoStartTime
            string[] helperArgs = { "http://127.0.0.1", port.ToString(), BLOCK_SIZE.ToString(), names + "_Cmd", names + "_Done", names + "_Continue",
                names + "_ShuttingDown", m_pid.ToString(), "D", Path.ChangeExtension(Path.GetFullPath(helperExe), ".log"), "0", "20", "30", "", "0", "15" };
            MethodInfo main = Assembly.LoadFrom(helperExe).EntryPoint;
            Thread helper = new Thread(delegate() { main.Invoke(null, new object[] { helperArgs }); });
            helper.IsBackground = true;
            helper.Start();

            // The helper writes "GO <pid>" at the start of the block once it is ready
            DateTime giveUp = DateTime.Now.AddMinutes(1);
            while (!ReadString(0).StartsWith("GO "))
            {
                if (DateTime.Now > giveUp)
                    throw new TimeoutException("The helper did not start");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Hands the helper one request and returns its reply value (for a new request, the key of its return code).
        /// </summary>
        public uint Send(string request)
        {
            m_sequence++;
            byte[] requestBytes = Encoding.Unicode.GetBytes(request + "\0");
            m_view.WriteArray(16, requestBytes, 0, requestBytes.Length);
            m_view.Write(8, m_sequence);
            m_doneEvent.Set();
            if (!m_continueEvent.WaitOne(TimeSpan.FromSeconds(30)) || m_view.ReadUInt32(4) != m_sequence)
                throw new TimeoutException(String.Format("The helper did not answer request {0}: {1}", m_sequence, request));
            return m_view.ReadUInt32(0);
        }

        /// <summary>
        /// Hands the helper a request, then asks for its return code until it is no longer pending.
        /// </summary>
        public uint Run(string request)
        {
            uint key = Send(request);
            uint retCode = RETCODE_PENDING;
            DateTime giveUp = DateTime.Now.AddMinutes(2);
            while (retCode == RETCODE_PENDING && DateTime.Now < giveUp)
            {
                Thread.Sleep(100);
                retCode = Send(String.Format("RETCODE {0} |{1}", m_pid, key));
            }
            return retCode;
        }

        private string ReadString(int offset)
        {
            byte[] bytes = new byte[64];
            m_view.ReadArray(offset, bytes, 0, bytes.Length);
            return Encoding.Unicode.GetString(bytes);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using CalriTor.MMF;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Security.Principal;
using System.IO;
using System.Media;
using NAudio;
using System.Net;

namespace CalriTor {
	public class Program {
		//BEGIN -- in the C++ header file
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
		private const int RID_GET_CUSTOM_PROP = 278; //wparam=propertyID ; lparam=ptr to setting (SEND_CUSTOM_PROP_REQUEST_INFO appended to request string)
		private const int RID_SIMPLE_GET_PROP_FOR_SERVER = 318; //wParam = Property ID, lParam = serverID
		private const int RID_SET_CUSTOM_PROP = 325; //wparam=propertyID ; lparam=ptr to representative new prop value
		private const int RID_TO_LOG = 350;
		private const int RID_RUN_ACTION = 383;
		private const int RID_SET_MONITOR_STATUS = 412;
		//END -- in the C++ header file

		//REQUEST SentMessageBlock offsets:
		//0-0xF	: reserved
		//	0		: DWORD reply value (set by us)
		//	4		: DWORD reply sequence (set by us)
		//	8		: DWORD request sequence
		//0x10  : (WCHAR) string (null terminated)

		//    Currently supported msg IDs:
		//    "PLAYWAVE1|FILE=c:\temp\foo.wav"
		//    "PLAYWAVE2|FILE=c:\temp\foo.wav"
		//    "PLAYWAVE3|FILE=c:\temp\foo.wav|DEV=1" - a non-zero DEV plays through WaveOut instead of DirectSound
		//    "GET_SUPPORTED_POWERSHELL_VERS"
		//    "PSHELL_MON|APISESSID=102|ACTID=1|WID=1|DESC=Desc|TIME=8/27/2008 12:00:01 PM|EXTPROVIDER=scriptName|SCRIPT=aStatus,aStatusString=myScript();arg1=foo|TARG=myTarget|SCRIPTFILES=1~foo.txt~abc%25||2~bar.txt~0"
		//    "PSHELL_ACT|APISESSID=102|ACTID=1|SCRIPT=aCmdStatus,aCmdStatusString=myScript();cArg1=bar;xArg1=foo|TARG=myTarget"

		private static CalriTor.MMF.MemoryMappedFile m_mmf = new CalriTor.MMF.MemoryMappedFile();
		public static CalriTor.MMF.MapViewStream m_dataStream = new CalriTor.MMF.MapViewStream();
		private static bool bKeepRunning = true;
		private static EventWaitHandle shuttingDownNotification = null;
		private static int inProgressRequests = 0;

		private const uint HELPER_E_BASE = 0xF0F05123;
		private const uint HELPER_E_EXCEPTION = HELPER_E_BASE + 0x01;

		private const int SM_REPLY_VALUE_OFFSET = 0;
		private const int SM_REPLY_SEQ_OFFSET = 4;
		private const int SM_REQUEST_SEQ_OFFSET = 8;
		private const int SM_REQUEST_OFFSET = 16;

		private static int coInitSecurityRetVal = -1;

		private static Dictionary<uint, uint> m_returnValues = new Dictionary<uint, uint>();

		private static bool bDebugging = false;

		private static bool Debugging(ref CommandLine.Utility.Arguments CommandLine) {
			return true;
		}

		private static bool bDidFirstKeepAlive = false;

		private static void sessionKeepAlive_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
			if (!bDidFirstKeepAlive) {
				bDidFirstKeepAlive = true;
				ReqRespDNClient.Request.RecordErrMsg("sessionKeepAlive_Elapsed", "Sending first keep alive");
			}

			ReqRespDNClient.Request ping = new ReqRespDNClient.Request();
			string val = "";
			ReqRespDNClient.Request.rrCode retCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            ping.SendRequest(RID_SECURE_PING_HOST, "", ref val, ref retCode, true, "sessionKeepAlive_Elapsed");
		}

		private static void opTimeout_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
			StartShutdown(false);
			new Thread(new ThreadStart(delegate() {
				ReqRespDNClient.Request.RecordErrMsgDirect("PAHelper", "Timed out -- trying to shut down");
			})).Start();
		}

		private static void forceShutdownTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
			new Thread(new ThreadStart(delegate() {
				ReqRespDNClient.Request.RecordErrMsgDirect("PAHelper", "Final time out -- forcing shut down");
			})).Start();
			StartShutdown(true);
		}

		private static void parentProcess_Exited(object sender, EventArgs e) {
			new Thread(new ThreadStart(delegate() {
			    ReqRespDNClient.Request.RecordErrMsgDirect("PAHelper", "Parent shutdown -- shutting down NOW");
			})).Start();
            StartShutdown(true);
		}

		private static void StartShutdown(bool bImmediateShutdown) {
			//If we decide to do something fancier, make sure that we
			//don't StartShutdown more than once in the case where we're shutting down naturally.  shuttingDownNotification.Set will throw an exception (ObjectDisposed) if the MMF is disposed.
			EventWaitHandle notification = shuttingDownNotification;
			if (notification != null) {
				notification.Set();
			}
			shuttingDownNotification = null;
			ReqRespDNClient.Request.ShutdownNotification();
			bKeepRunning = false;

			if (bImmediateShutdown) {
				Thread.Sleep(2000);
				Environment.Exit(1);
			}
		}

		public static void LogThreadPrincipal() {
			System.Security.Principal.IPrincipal p = System.Threading.Thread.CurrentPrincipal;

			if (p != null) {
				string s = "";
				if (p.Identity != null) {
					if (p.Identity.Name != null) {
						s = p.Identity.Name;
					} else {
						s = "Identity.Name is null";
					}
				} else {
					s = "Identity is null";
				}

				if (p.GetType() != null) {
					if (p.GetType().Name != null) {
						s += String.Format(" [{0}]", p.GetType().Name);
					} else {
						s += " [type.Name is null]";
					}
				} else {
					s += " [type is null]";
				}
				ReqRespDNClient.Request.RecordErrMsg("Helper", String.Format("Thread Principal: {0}", s));
			} else {
				ReqRespDNClient.Request.RecordErrMsg("Helper", String.Format("Thread Principal: null"));
			}
		}

		static void Main(string[] args) {
			try {
				AppDomain.CurrentDomain.SetThreadPrincipal(new WindowsPrincipal(WindowsIdentity.GetCurrent()));
				AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
				DateTime dtInitStart = DateTime.Now;
				string sInitInfo = "";

				string initFormat = "CLR: {0}, Runtime: .NET Framework 2/3.5, PowerShell versions: {1}, " + (-1 != coInitSecurityRetVal ? String.Format("CoInitSec: {0}, ", coInitSecurityRetVal.ToString("X")) : "");
				WindowsIdentity wi = WindowsIdentity.GetCurrent();
				sInitInfo += String.Format(initFormat + "running as {2}, ", Environment.Version.ToString(), PowerShell.GetSupportedPowerShellVersions(), wi.Name);
				sInitInfo += String.Format("TS:{0}, ", (DateTime.Now - dtInitStart).Seconds);
				Trace.WriteLine(sInitInfo);

				CommandLine.Utility.Arguments CommandLine = new CommandLine.Utility.Arguments(args);
				ReqRespDNClient.Request.sHostServer = "";
				if (args.Length == 0 || CommandLine.Contains("RUN-CHECK")) {
					ReqRespDNClient.Request.sHostServer = "testing";
					string message = String.Format("PALowPriorityHelper Started successfully.\r\n{0}" , sInitInfo);
					ReqRespDNClient.Request.RecordErrMsg("Main", "RUN-CHECK tests OK");
					ReqRespDNClient.Request.RecordErrMsg("Main", message);
					PA_Native.NativeMethods.MessageBoxW(IntPtr.Zero, message, "Start Test", 0);
					StartShutdown(true);
					return;
				}

				ReqRespDNClient.Request.RecordErrMsg("Main-Start-Log", sInitInfo);

				//this pulls in any queued logging stuff that happened before we initialized log params (log file path currently)
				ReqRespDNClient.Request.DoQueuedLogging();

				ReqRespDNClient.Request.EnableExceptionHandling();

				ServicePointManager.MaxServicePointIdleTime = -1;
				ServicePointManager.ServerCertificateValidationCallback = ReqRespDNClient.Request.ValidateServerCertificate;
				ServicePointManager.Expect100Continue = false;
				ServicePointManager.UseNagleAlgorithm = false;

				//host, port, cmdMMFSize, cmdMMFName, doneEventName, continueEventName, shuttingDownEventName, parentPID, debug, logFilePath, maxLogFileSize, maxThreadPoolThreads, maxKillTime, altAPIHostServer, altAPIHostPort, autoStartTime
				ReqRespDNClient.Request.sHostServer = CommandLine.OrigArgs[0];
				ReqRespDNClient.Request.sPort = System.Convert.ToUInt16("0" + CommandLine.OrigArgs[1]);
				uint cmdMMFSize = System.Convert.ToUInt32("0" + CommandLine.OrigArgs[2]);
				string cmdMMFName = CommandLine.OrigArgs[3];
				string completedEventName = CommandLine.OrigArgs[4];
				string continueEventName = CommandLine.OrigArgs[5];
				string shuttingDownEventName = CommandLine.OrigArgs[6];
				int parentPID = Convert.ToInt32("0" + CommandLine.OrigArgs[7]);

				if (CommandLine.OrigArgs[8] == "D") bDebugging = true;
				ReqRespDNClient.Request.sLogFilePath = CommandLine.OrigArgs[9];
				int.TryParse(CommandLine.OrigArgs[10], out ReqRespDNClient.Request.sMaxLogFileSize);
				if (ReqRespDNClient.Request.sMaxLogFileSize == 0) {
					ReqRespDNClient.Request.sMaxLogFileSize = 20 * 1000 * 1000; //20mb
				}
				uint maxThreadPoolThreads = Convert.ToUInt32("0" + CommandLine.OrigArgs[11]);
				uint maxKillTimeMin = Convert.ToUInt32("0" + CommandLine.OrigArgs[12]);
				ReqRespDNClient.Request.sAlternateAPIHostServer = CommandLine.OrigArgs[13];
				ReqRespDNClient.Request.sAlternateAPIHostPort = Convert.ToUInt16("0" + CommandLine.OrigArgs[14]);
				uint autoStart = Convert.ToUInt32("0" + CommandLine.OrigArgs[15]);

				LogThreadPrincipal();

                if (bDebugging) {
                    string cl = "";
                    for (int i = 0; i < CommandLine.OrigArgs.Length; i++) {
                        cl += String.Format("{0} ", CommandLine.OrigArgs[i]);
                    }
                    ReqRespDNClient.Request.RecordErrMsg("Helper", String.Format("DEBUG: Helper Cmd: {0}", cl));
                }
                
                if (maxThreadPoolThreads == 0) maxThreadPoolThreads = 20;
				if (autoStart == 0) { autoStart = 15; }
				if (autoStart < 5) { autoStart = 5; }
				if (maxKillTimeMin == 0) { maxKillTimeMin = 30; }
				if (maxKillTimeMin < (autoStart + 10)) { maxKillTimeMin = autoStart + 10; }
				ThreadPool.SetMaxThreads((int)maxThreadPoolThreads, (int)maxThreadPoolThreads);

				sInitInfo += String.Format("maxT:{0} kTM:{1}, runM:{2} ", maxThreadPoolThreads, maxKillTimeMin, autoStart);
				System.Timers.Timer opTimer = new System.Timers.Timer(autoStart * 60 * 1000);
				opTimer.Elapsed += new System.Timers.ElapsedEventHandler(opTimeout_Elapsed);
				opTimer.Start();

				System.Timers.Timer forceShutdownTimer = new System.Timers.Timer(maxKillTimeMin * 60 * 1000);
				forceShutdownTimer.Elapsed += new System.Timers.ElapsedEventHandler(forceShutdownTimer_Elapsed);
				forceShutdownTimer.Start();

                System.Timers.Timer sessionKeepAlive = new System.Timers.Timer(120 * 1000);
				sessionKeepAlive.Elapsed += new System.Timers.ElapsedEventHandler(sessionKeepAlive_Elapsed);
				sessionKeepAlive.Start();

				sInitInfo += String.Format("PCL:{0} ", (DateTime.Now - dtInitStart).Seconds);
				ReqRespDNClient.Request.RecordErrMsg("Helper", String.Format("Helper starting up - {0}, ver={1}, log={2}", completedEventName, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version, sInitInfo));

				//This block should really only run once or every once in a while.  It's farily expensive to query this data, but
				//it's nice to have it available.  Up to a few milliseconds of run-time when it happens to pull new data.
				OperatingSystem os = Environment.OSVersion;
				ReqRespDNClient.Request.RecordErrMsg("Helper", String.Format("OS: {0}", os.VersionString));

				ReqRespDNClient.Request.RecordErrMsg("Helper", String.Format("Installed .NET versions: "));
				foreach (string s in ReqRespDNClient.Request.GetInstalledDotNetVersions()) {
					ReqRespDNClient.Request.RecordErrMsg("Helper", s);
				}

				string sprss = "SChannel (client) supported protocols: ";
				foreach (string s in ReqRespDNClient.Request.GetSChannelSupportedProtocols()) {
					sprss += String.Format("{0}, ", s);
				}
				ReqRespDNClient.Request.RecordErrMsg("Helper", sprss);

				//Common
				m_mmf.Open(cmdMMFName);
				m_dataStream = m_mmf.MapView(MapAccess.FileMapAllAccess, 0, cmdMMFSize);

				//Done Event - synchronized both directions of the pipe
				EventWaitHandle completedEvent = new EventWaitHandle(false, EventResetMode.AutoReset, completedEventName);
				EventWaitHandle continueEvent = new EventWaitHandle(true, EventResetMode.AutoReset, continueEventName);
				shuttingDownNotification = new EventWaitHandle(false, EventResetMode.AutoReset, shuttingDownEventName);

				//watch for the parent PID to exit
				System.Diagnostics.Process parentProcess = Process.GetProcessById(parentPID);
				parentProcess.EnableRaisingEvents = true;
				parentProcess.Exited += new EventHandler(parentProcess_Exited);

				ReqRespDNClient.Request r = new ReqRespDNClient.Request();
				string rVal = "";
				ReqRespDNClient.Request.rrCode code = ReqRespDNClient.Request.rrCode.S_SUCCESS;
                bool bRet = r.SendRequest(RID_PING_HOST, "", ref rVal, ref code, false, "HelperStartup");

				if (!bRet) {
                    bRet = r.SendRequest(RID_PING_HOST, "", ref rVal, ref code, false, "HelperStartup");
				}

				if (!bRet) {
					ReqRespDNClient.Request.RecordErrMsg("Helper", "Failed to send initial ping");
				} else {
					ReqRespDNClient.Request.RecordErrMsg("Helper", "Initial ping succeeded");	
				}

				//This allows us to get our PID, which we need to make all requests to the C++ helper
				string goMsg = String.Format("GO {0}\0\0", Process.GetCurrentProcess().Id);
				byte[] goBytes = Encoding.Unicode.GetBytes(goMsg);
				m_dataStream.Seek(0, SeekOrigin.Begin);
				m_dataStream.Write(goBytes, 0, goBytes.Length);
				m_dataStream.Flush();
				ReqRespDNClient.Request.RecordErrMsg("Helper", String.Format("Helper wrote: GO {0}", Process.GetCurrentProcess().Id));

				Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
                Thread.CurrentThread.Priority = ThreadPriority.Highest;

				//Loop
				string m = "";
				int haveNothingTally = 0;
				uint lastRequestSeq = 0;
				while (bKeepRunning || inProgressRequests > 0 || (haveNothingTally < 2)) {
					if (inProgressRequests == 0) haveNothingTally++;
					else haveNothingTally = 0;
					if (completedEvent.WaitOne(new TimeSpan(0, 0, 5), false)) {
						//Reset the one that sleeps too long
						haveNothingTally = 0;
						m = "";
						DateTime dtLastMsg = DateTime.Now;

						//We're going to check the request sequence in two places around the memory copy to try be sure that
						//the request hasn't changed while we're copying it.  The only alternative is to have the sender always
						//pass a new buffer which would be preferable, but risker.  We know that the sender of the request isn't going
						//to send a new request until it gets back a OK and both sender and receiver are writing the seq at approximately the
						//same time, though it won't strongly matter if they are not.

						//The theory is that the sender increments the sequence as it's sending a request, and the receiver should never receive
						//a request with a sequence that it has already handled.
                        uint seqBefore = m_dataStream.ReadUInt32At(SM_REQUEST_SEQ_OFFSET);
                        Thread.MemoryBarrier();

                        m_dataStream.Seek(0, SeekOrigin.Begin);
                        byte[] cmdBytes = new byte[cmdMMFSize];
                        m_dataStream.Read(cmdBytes, 0, (int)cmdMMFSize);

						Thread.MemoryBarrier();
                        uint seqAfter = m_dataStream.ReadUInt32At(SM_REQUEST_SEQ_OFFSET);

                        if (seqBefore == 0 || seqBefore != seqAfter) {
                            ReqRespDNClient.Request.RecordErrMsg("Helper", String.Format("Request changed while reading it (seq {0} -> {1}), waiting for the new request", seqBefore, seqAfter));
                            //Don't clear it or anything, just skip it.  We'll get the next one.
                            continue;
                        } else if (seqBefore == lastRequestSeq) {
                            //This is rare -- it appears to have only happened once in 6 months, and when it did,
                            //it seemed to be the result of the request being mangled before the CompletedEvent was
                            //signaled.  At least that's what it looked like -- we just happened to be reading the
                            //request (the same request that had just been handled) at the time the new request was
                            //being written in instead of reading it after the write was complete.
                            ReqRespDNClient.Request.RecordErrMsg("Helper", String.Format("Ignoring request seq {0}, already handled", seqBefore));
                            //Don't clear it or anything, just skip it.  We'll get the next one.
                            continue;
						}

                        string request = Encoding.Unicode.GetString(cmdBytes, SM_REQUEST_OFFSET, cmdBytes.Length - SM_REQUEST_OFFSET);
                        int idx = request.IndexOf('\0');
                        if (idx >= 0) {
                            request = request.Substring(0, idx);
                        }

                        m += String.Format("Read:{0}ms ", (DateTime.Now - dtLastMsg).TotalMilliseconds);
						

						//Make sure no thread is removing from dictionary currently, then lock it while we insert a new one.
						//Only the dict thread can remove, and this will block all of them while we kick new ones off, which should
						//be very quick.  A concurrent dictionary would be nice, but that's hard logic, and this isn't slow either
						uint retVal = 0xFFFFFFFF;

						//The C++ caller checks that this is set when a return code is available, but it might also check
						//the value at the location. A continue condition is set in the C++ helper that checks that the first
						//4 bytes are set'able.
						if (request.Length > 7 && request.Substring(0, 7) == "RETCODE") {
							string[] reqs = request.Split(' ');
							int pID = Convert.ToInt32("0" + reqs[1]);
							if (pID != Process.GetCurrentProcess().Id) {
								ReqRespDNClient.Request.RecordErrMsg("Helper", String.Format("Skipping RETCODE request for PID {0}", pID));
								completedEvent.Set();
								Thread.Sleep(1000);
								continue;
							}
							string[] reqIDs = request.Split('|');
							if (reqIDs.Length > 1) {
								uint retCodeKey = Convert.ToUInt32("0" + reqIDs[1]);
								lock (m_returnValues) {
									if (m_returnValues.ContainsKey(retCodeKey)) {
										retVal = m_returnValues[retCodeKey];
									} else {
										retVal = 0xFFFFFFFE;
									}
								}
							}
							m += String.Format("GetRetCode:{0}ms ", (DateTime.Now - dtLastMsg).TotalMilliseconds);
						} else if (!bKeepRunning) {
							//This is a new request, but we're shutting down, so don't add it
							completedEvent.Set();
							Thread.Sleep(1000);
							continue;
						} else {
							//This is a new request
							//We need to generate a (unique for the life of the helper) outstanding request ID to use to send
							//back the return code.
							while (true) {
								uint newKey = 0;
								while (newKey == 0) {
									newKey = (uint)new Random().Next();
								}

								retVal = newKey;
								lock (m_returnValues) {
									if (!m_returnValues.ContainsKey(newKey)) {
										//Assume that this or a smaller-value OK result will be returned
										
										m_returnValues[retVal] = 0xFFFFFFFF;
										break;
									}
								}
							}

							m += String.Format("SetRetCode:{0}ms ", (DateTime.Now - dtLastMsg).TotalMilliseconds);
							
							Interlocked.Increment(ref inProgressRequests);
							CallParam queueParam = new CallParam();
							queueParam.cmd = request;
							queueParam.returnCodeKey = retVal;
							ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessReq), queueParam);
							m += String.Format("Queue:{0}ms ", (DateTime.Now - dtLastMsg).TotalMilliseconds);
						}

                        //write return code, seq, flush
                        m_dataStream.WriteUInt32At(SM_REPLY_VALUE_OFFSET, retVal);
						Thread.MemoryBarrier();
                        m_dataStream.WriteUInt32At(SM_REPLY_SEQ_OFFSET, seqBefore);
						m_dataStream.Flush();
                        lastRequestSeq = seqBefore;

                        m += String.Format("Write:{0}ms ", (DateTime.Now - dtLastMsg).TotalMilliseconds);

						//set second, wait for first to be reset, start again
						continueEvent.Set();

						//fairly conservative at 5 seconds because we don't want something to look sleepy.  It's much larger than typical
						//ops.
						TimeSpan writeElapsed = DateTime.Now - dtLastMsg;
						if (writeElapsed.TotalSeconds > 5) {
                            ReqRespDNClient.Request.RecordErrMsg("SLOW ", m);	
						}
					}
				}

			} catch (Exception ex) {
				ReqRespDNClient.Request.RecordErrMsg("Main-Top-Level-Exception", ex.Message);
			}

			StartShutdown(false);
			ReqRespDNClient.Request.RecordErrMsg("Helper", String.Format("Helper shutting down -- outstanding requests={0}", inProgressRequests));

			if (inProgressRequests == 0) {
				StartShutdown(true);
			}
		}

		public static ProcessThread GetCurrentProcessThread()
		{
			try {
			uint threadID = PA_Native.NativeMethods.GetCurrentThreadId();
			foreach (ProcessThread processThread in Process.GetCurrentProcess().Threads)
			{
				if (processThread.Id == threadID)
					return processThread;
			}
			} catch (Exception) {
				//the threads can't be listed here
			}
			return null;
		}

		private static void ProcessReq(Object stateInfo) {
			LogThreadPrincipal();
			string origCmd = "(not set)";

			if (stateInfo != null) {
				//Get the process thread, if we can, so we can return CPU time utilization
				ProcessThread procThread = GetCurrentProcessThread();
				TimeSpan procCPUStart = new TimeSpan();
				if (procThread != null) {
					procCPUStart = procThread.TotalProcessorTime;
				}

				Stopwatch execTimer = new Stopwatch();
				execTimer.Start();

				CallParam p = (CallParam)stateInfo;

				try {
					//HACK: moved these blocks into here for OOThread reasons
					//NOTE: we can't do the split functions on all '|' as though these were 
					//reliable delimiters since a command can legit have a '|' in a parameter value.
                    string cmd = p.cmd;
					origCmd = cmd;
					int idxOfFirstPipe = cmd.IndexOf('|');
					string cmdID = idxOfFirstPipe == -1 ? cmd : cmd.Substring(0, idxOfFirstPipe);
					string cmdParams = idxOfFirstPipe == -1 ? "" : cmd.Substring(idxOfFirstPipe + 1, cmd.Length - (idxOfFirstPipe + 1));

					//We can't use String.Split because parameters may contain delimiters which then are escaped
					List<string> args = new List<string>();
					int start = 0;
					int i = 0;
					int len = cmdParams.Length; // Avoid bounds check
					bool inDoubleQuote = false;
					for (; i != len; i++) {
						switch (cmdParams[i]) {
							case '"':
								inDoubleQuote = !inDoubleQuote;
								break;
							case ' ': case '\t': {
									if (!inDoubleQuote && i > start) {
										args.Add(cmdParams.Substring(start, i - start));
										start = i + 1;
									}
									break;
								}
						}
					}

					if (i > start) {
						args.Add(cmdParams.Substring(start, i - start));
					}

					CommandLine.Utility.Arguments CommandLine = new CommandLine.Utility.Arguments(args.ToArray());


					
					ReqRespDNClient.Request.RecordErrMsg("Helper.ProcessReq Start", String.Format("{0}, retKey:{1}", cmdID, p.returnCodeKey));

					uint retValue = 0;
					switch (cmdID) {
						case "PLAYWAVE1":
							retValue = HandlePlayWaveRequest(CommandLine, 1);
							break;
						case "PLAYWAVE2":
							retValue = HandlePlayWaveRequest(CommandLine, 2);
							break;
						case "PLAYWAVE3":
							retValue = HandlePlayWaveRequest(CommandLine, 3);
							break;
                        case "GET_SUPPORTED_POWERSHELL_VERS":
                            retValue = PowerShell.HandleGetSupportedPowershellVersions(CommandLine, bDebugging);
                            break;
						case "PSHELL_MON":
                            retValue = PowerShell.HandlePowerShellScriptMonitor(CommandLine, bDebugging);
							break;
						case "PSHELL_ACT":
                            retValue = PowerShell.HandlePowerShellScriptAction(CommandLine, bDebugging);
							break;
						case "SETSSID":
                            ReqRespDNClient.Request.SetSessionID(CommandLine["SESSID"]);
							break;
						case "SETAPISSID":
                            ReqRespDNClient.Request.SetAPISessionID(CommandLine["APISESSID"]);
							break;
						default:
							ReqRespDNClient.Request.RecordErrMsg("PAHelper:ProcessReq", String.Format("Unrecognized command: {0} from string {1}", cmdID, cmd));
							retValue = 0xFFFFFFFC;
							break;
					}

					lock (m_returnValues) {
						m_returnValues[p.returnCodeKey] = retValue;
					}

					execTimer.Stop();
					double cpuUsage = 0;
					if (procThread != null) {
						TimeSpan procCPUEnd = procThread.TotalProcessorTime;
						if (execTimer.ElapsedMilliseconds != 0) {
							cpuUsage = 100 * ((procCPUEnd - procCPUStart).TotalMilliseconds) / execTimer.ElapsedMilliseconds;
						}
					}
					ReqRespDNClient.Request.RecordErrMsg("Helper.ProcessReq Finished", String.Format("{0}, retKey:{1}, retVal:{2}, time:{3}ms, cpu:{4}%", cmdID, p.returnCodeKey, retValue, execTimer.ElapsedMilliseconds, cpuUsage.ToString("F1")));
				} catch (Exception ex) {
					ReqRespDNClient.Request.RecordException("Helper.ProcessReq", ex, String.Format("origCmd={0}", origCmd));
					string allOutput = String.Format("req={0}\r\nmsg={1}\r\nstack={2}", origCmd, ex.Message, ex.StackTrace);
					lock (m_returnValues) {
						m_returnValues[p.returnCodeKey] = HELPER_E_EXCEPTION;
						if (!allOutput.Contains("!!0[]")) {
							m_returnValues[p.returnCodeKey] = HELPER_E_EXCEPTION;
						}
					}
				}
			} else {
				ReqRespDNClient.Request.RecordErrMsg("Helper.ProcessReq", "Got NULL params");
			}
			Interlocked.Decrement(ref inProgressRequests);
		}

		private static void LogAndClear(string caller, ref string msg) {
			if (msg.Length != 0) {
				ReqRespDNClient.Request.RecordErrMsg(caller, msg);
			}
			msg = "";
		}

		private static uint HandlePlayWaveRequest(CommandLine.Utility.Arguments cmdLine, int playType) {
			string f = "";
			try {
				f = cmdLine["FILE"];
				int dev = 0;
				try {
					dev = Convert.ToInt16("0" + cmdLine["DEV"]);
				} catch (Exception) {
						//NOP
				}
				ReqRespDNClient.Request.RecordErrMsg(String.Format("Helper.HandlePlayWaveRequest({0})", playType), f);

				if (playType <= 1) {
					using (NAudio.Wave.AudioFileReader reader = new NAudio.Wave.AudioFileReader(f)) {
						using (NAudio.Wave.WaveOutEvent output = new NAudio.Wave.WaveOutEvent()) {
							output.Init(reader);
							output.Play();
							ReqRespDNClient.Request.RecordErrMsg("Helper.HandlePlayWaveRequest", "Play started");
							int wait = 120;
							while (output.PlaybackState == NAudio.Wave.PlaybackState.Playing && wait > 0) {
								wait--;
								Thread.Sleep(1000);
							}
							ReqRespDNClient.Request.RecordErrMsg("Helper.HandlePlayWaveRequest", "Play ended");
							//NAudio doesn't wait for sound to finish before allowing WaveOutEvent to dispose's resources
							Thread.Sleep(1500);
						}
					}
				}

				if (2 == playType) {
					PA_Native.NativeMethods.PlaySound(f, 0, PA_Native.NativeMethods.PlaySoundFlags.SND_ASYNC | PA_Native.NativeMethods.PlaySoundFlags.SND_FILENAME | PA_Native.NativeMethods.PlaySoundFlags.SND_SYSTEM);
				}

				if (3 == playType) {
					NAudio.Wave.WaveCallbackInfo callbackInfo = NAudio.Wave.WaveCallbackInfo.FunctionCallback();
					NAudio.Wave.IWavePlayer waveOut = null;
					if (dev == 0) {
						waveOut = new NAudio.Wave.DirectSoundOut(300);
					} else {
						waveOut = new NAudio.Wave.WaveOut(callbackInfo);
						((NAudio.Wave.WaveOut)waveOut).DesiredLatency = 300;
					}
					NAudio.Wave.WaveStream mainOutputStream = new NAudio.Wave.WaveFileReader(f);
					if (mainOutputStream.WaveFormat.Encoding != NAudio.Wave.WaveFormatEncoding.Pcm) {
						mainOutputStream = NAudio.Wave.WaveFormatConversionStream.CreatePcmStream(mainOutputStream);
						mainOutputStream = new NAudio.Wave.BlockAlignReductionStream(mainOutputStream);
					}
					if (mainOutputStream.WaveFormat.BitsPerSample != 16) {
						// Resample
						mainOutputStream = new NAudio.Wave.WaveFormatConversionStream(new NAudio.Wave.WaveFormat(mainOutputStream.WaveFormat.SampleRate, 16, mainOutputStream.WaveFormat.Channels), mainOutputStream);
					}
					//WaveChannel32 has a -20.0db to 20.0db volume setting which DirectSoundOut and WaveOut don't support
					NAudio.Wave.WaveChannel32 volumeStream = new NAudio.Wave.WaveChannel32(mainOutputStream);
					waveOut.Init(volumeStream);
					waveOut.Play();
					int wait = 120;
					while (waveOut.PlaybackState == NAudio.Wave.PlaybackState.Playing && wait > 0) {
						wait--;
						Thread.Sleep(500);
					}
					//NAudio doesn't wait for sound to finish before allowing WaveOutEvent to dispose's resources
					Thread.Sleep(1500);
					waveOut.Stop();
					mainOutputStream.Close();
					volumeStream.Close();
					waveOut.Dispose();
					mainOutputStream.Dispose();
					volumeStream.Dispose();
				}
			} catch (Exception ex) {
				ReqRespDNClient.Request.RecordErrMsg("Helper.HandlePlayWaveRequest", String.Format("Exception: {0}, Stack={1}, filename={2}", ex.Message, ex.StackTrace, f));
				return 0x80000008;
			}
			return 0;
		}
	}
}

/*
 * Static logging and JSON output helpers. Logging builds one line per message, stamped with local
 * time, thread ID and process ID, and hands it to RecordLogLine. RecordLogLine keeps error lines
 * in errorLog, can echo each line to the debugger through OutputDebugString, and can append it to
 * a log file. FindLogFile picks the log file path and caches it in Request.sLogFilePath, which the
 * rest of the program shares; RecordLogLine clears that path when a write fails, so the next write
 * searches again. CleanUpString escapes text for JSON-like output, and JsonFormatter re-indents
 * JSON for the log and for files written by recordJSONFile.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;
using ReqRespDNClient;

namespace ElviRex
{

    public class Constants
    {
        /// <summary>
        /// Grows for the life of the process, and only lines logged at LOGGING_ERROR are added to
        /// it.
        /// </summary>
        public static string errorLog = "";                                              // errors are accumulated here
        public static bool bLogToOutputDebugString = false;                    // write to OutputDebugString
        public static bool logToFile = false;
        /// <summary>
        /// Set at the first attempt to write the file, so the size check runs at most once per
        /// process even if that check fails.
        /// </summary>
        static bool bCheckedLogFileSize = false;                                              // so when we first get here, we check the size

        /// <summary>
        /// Logging's switch compares against these level strings, and the ERROR and DEBUG values
        /// are also written as a prefix to the message text.
        /// </summary>
        public class LoggingCodes
        {
            // NORMAL, No special processing
            public const string LOGGING_NORMAL = "NORMAL:";

            // JSON, Format any JSON data before outputting
            public const string LOGGING_JSON = "JSON:"; 

            // ERROR, Format any string then output
            public const string LOGGING_ERROR = "ERROR:"; 

            // DEBUG, Format any string then output
            public const string LOGGING_DEBUG = "DEB:"; 
        }


        /// <summary>
        /// Message to send to the debugger.
        /// </summary>
        /// <param name="message">Message to send to debugger</param>
        [DllImport("kernel32.dll", EntryPoint = "OutputDebugString", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);

        /// <summary>
        /// Never throws, because any failure while formatting or recording is caught and dropped. A
        /// line looks like "MM-dd-yyyy, HH:mm:ss.fff, TID:00012, PID:04321, ERROR: text".
        /// logErrorToFile decides whether the line also goes to the log file, while the debugger
        /// echo depends on bLogToOutputDebugString.
        /// </summary>
        public static void Logging(string level, Exception ex, String message, bool logErrorToFile)
        {
            try
            {
                string stOutput = "";
                DateTime dtNow = DateTime.Now;
                string sDateString = $"{dtNow:MM'-'dd'-'yyyy',' HH:mm:ss.fff}";

                StringBuilder sbFormattedString = new StringBuilder();

                // Format our output based on the logging level
                switch (level)
                {
                    // Unknown level strings also land here, so they are logged as the cleaned
                    // message with no level prefix and never reach errorLog.
                    case LoggingCodes.LOGGING_NORMAL:
                    default:
                        sbFormattedString.Append(CleanUpString(message));
                        break;

                    case LoggingCodes.LOGGING_ERROR:
                        // Every text part passes through CleanUpString, so quotes become single
                        // quotes and line breaks become escape sequences, keeping the whole
                        // exception, stack trace included, on one line.
                        if (ex != null)
                        {
                            sbFormattedString.AppendFormat("{0} {1}, Source={2}, Stack={3}, Msg={4}", level,
                                CleanUpString(ex.Message), CleanUpString(ex.Source), CleanUpString(ex.StackTrace), CleanUpString(message));

                            if (ex.InnerException != null)
                            {
                                sbFormattedString.AppendFormat(" [INNER EXCEPTION: {0} Source={1} ]", CleanUpString(ex.InnerException.Message), CleanUpString(ex.InnerException.Source));
                            }
                        }
                        else
                        {
                            sbFormattedString.AppendFormat("{0} {1}", level, CleanUpString(message));
                        }
                        break;

                    // The message is treated as JSON and is not cleaned, so PrettyPrint spreads it
                    // over several lines of the output.
                    case LoggingCodes.LOGGING_JSON:
                        sbFormattedString.AppendLine(" Parsed data:");
                        sbFormattedString.Append(JsonFormatter.PrettyPrint(message));
                        break;

                    case LoggingCodes.LOGGING_DEBUG:
                        sbFormattedString.AppendFormat("{0} {1}", level, CleanUpString(message));
                        break;
                }
                Process currentProcess = Process.GetCurrentProcess();
                int currentThread = Thread.CurrentThread.ManagedThreadId;
                // Thread and process IDs are zero-padded to five digits, so thread 12 is written
                // as 00012.
                stOutput += String.Format("{0}, TID:{1}, PID:{2}, {3}", sDateString, currentThread.ToString("00000"),
                    currentProcess.Id.ToString("00000"), sbFormattedString);

                RecordLogLine(level, stOutput, logErrorToFile); // log to Log file
            }
            catch (Exception e)
            {
                e.ToString();
            }   // no point if there's an error in the error recording
        }

        private static void RecordLogLine(string level, string tempErrorString, bool logErrorToFile)
        {
            /* -------------------------------------------------------------
            ' We always record for given level to our internal string
            '
            ------------------------------------------------------------*/
            if (level == LoggingCodes.LOGGING_ERROR)
            {
                errorLog += tempErrorString + @"\r\n";    //record errors to our ongoing log variable
            }


            /* -------------------------------------------------------------
            ' Are we logging to stderr equivalent
            '
            ------------------------------------------------------------*/
            if (bLogToOutputDebugString)
            {
                OutputDebugString(tempErrorString + "\r\n");
            }


            /* -------------------------------------------------------------
            ' We will optionally log all errors and info to a file as well
            '
            ------------------------------------------------------------*/
            if (logErrorToFile)
            {
                try
                {
                    // A log file over 10 MiB (10,485,760 bytes) is deleted once, at the first
                    // write, so the append below starts a new file instead of growing the old one.
                    if (bCheckedLogFileSize == false)
                    {
                        bCheckedLogFileSize = true;
                        FileInfo fi = new FileInfo(FindLogFile());
                        if (fi.Exists == true)
                        {
                            if (fi.Length > 10 * 1024 * 1024)
                            {
                                fi.Delete();
                            }
                        }
                    }

                    // The file is opened and closed for every line, so nothing is held open
                    // between calls and each line is flushed as it is written.
                    using (StreamWriter w = File.AppendText(FindLogFile()))
                    {
                        w.WriteLine(tempErrorString);
                        w.Flush();
                    }
                }
                catch (Exception )
                {
                    // Clearing the cached path makes the next FindLogFile call search the
                    // candidate folders again; the line that failed is not retried.
                    Request.sLogFilePath = "";
                }
            }
        }

        /// <summary>
        /// Overwrites jsonOutFile with the pretty-printed text instead of appending to it. Any
        /// error, such as a bad path, is ignored and nothing is reported.
        /// </summary>
        public static void recordJSONFile(string stJSONOutput, string jsonOutFile)
        {
            try
            {
                StreamWriter w = new StreamWriter(jsonOutFile);

                string str = JsonFormatter.PrettyPrint(stJSONOutput);

                w.WriteLine(str);
                w.Flush();
                w.Close();
                w.Dispose();
            }
            catch (Exception e)
            {
                e.ToString();
            }   // ignore
        }


        /// <summary>
        /// Find out where we can write our log file to. This logic does it in this order:
        /// (1) <see cref="System.Environment.GetFolderPath(Environment.SpecialFolder)"/> Windows directory + "\TEMP"
        /// (2) <see cref="System.Environment.GetFolderPath(Environment.SpecialFolder)"/> Common directory
        /// (3) <see cref="System.Environment.GetEnvironmentVariable(string)"/> for "TEMP"
        /// (4) <see cref="System.Environment.GetEnvironmentVariable(string)"/> for "TMP"
        /// 
        /// If a directory is found and verified writable, we save that value in static <see cref="Request.sLogFilePath"/>.
        /// </summary>
        /// <returns></returns>
        static string FindLogFile()
        {
            // An empty cached path means no folder has been chosen yet. Once the path is set,
            // every later call returns it without touching the disk.
            if (Request.sLogFilePath.Length == 0)
            {
                // Tries three candidates in order: the Windows folder's TEMP subfolder, the common
                // application data folder, then the TEMP variable, falling back to TMP when TEMP
                // is unset or empty.
                for (int i = 0; i <= 2; i++)
                {
                    string sd = "";
                    switch (i)
                    {
                        case 0:
                            sd = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                            sd += @"\TEMP";
                            break;
                        case 1:
                            sd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                            break;
                        case 2:
                            sd = Environment.GetEnvironmentVariable("TEMP");
                            if (string.IsNullOrEmpty(sd))
                            {
                                sd = Environment.GetEnvironmentVariable("TMP");
                            }
                            break;
                    }
                    if (Directory.Exists(sd))
                    {
                        sd += @"\SystemDetails_Log.txt";
                        // Opening in append mode creates the file if needed without truncating an
                        // existing log. A folder that throws here is skipped and the loop moves on
                        // to the next one.
                        try
                        {
                            // make sure we can write
                            StreamWriter file_test = new StreamWriter(sd, true);
                            file_test.Close();
                            file_test.Dispose();

                            Request.sLogFilePath = sd;    //yes, save this so we only have once path created
                            if (bLogToOutputDebugString)
                            {
                                OutputDebugString(String.Format("Writing log file to {0}\r\n", sd));
                            }
                            break;
                        }
                        catch (Exception e)
                        {
                            e.ToString();
                        }      // Try the next folder if we can't access
                    }
                }
            }
            // If no candidate worked, the empty string is returned, and RecordLogLine's own catch
            // drops the line when it fails to open that path.
            return Request.sLogFilePath;
        }

        /// <summary>
        /// Null or empty input gives an empty string. For example, C:\dir "x" followed by a line
        /// break becomes C:\\dir 'x'\n, with the backslashes as literal characters.
        /// </summary>
        private static string CleanUpString(string text)
        {
            try
            {
                // we have a choice, double quote or single quote, we will go with singles
                if (string.IsNullOrEmpty(text))
                {
                    return "";
                }

                if (-1 != text.IndexOf("\""))
                {
                    StringBuilder sbProcess = new StringBuilder(text);
                    text = sbProcess.Replace("\"", "'").ToString();
                }
                // now handle specific backslashes and returns that we will need with json

                // we have to double-escape backslashes, they are treated specially
                text = text.Replace(@"\", @"\\");

                // This must run after backslashes are doubled; otherwise the backslashes added for
                // \r and \n would be doubled as well.
                text = text.Replace("\r\n", @"\r\n").Replace("\r", @"\r").Replace("\n", @"\n");
            }
            catch (Exception e)
            {
                bool logErrorToFile = false;
                Constants.Logging(Constants.LoggingCodes.LOGGING_ERROR, e, "Exception CleanUpString", logErrorToFile);
            }
            return text;
        }
    }

    /// <summary>
    /// Reformats by scanning characters without parsing, so it also runs on text that is not valid
    /// JSON.
    /// </summary>
    public static class JsonFormatter
    {
        public static string Indent = "    ";
        public static void AppendIndent(StringBuilder sb, int count)
        {
            for (; count > 0; --count) sb.Append(Indent);
        }

        /// <summary>
        /// Counts the backslashes just before index, and an odd count means the character is
        /// escaped. In a\\" the two backslashes cancel each other, so the quote ends the string.
        /// </summary>
        public static Boolean IsEscaped(StringBuilder sb, int index)
        {
            Boolean escaped = false;
            while (index > 0 && sb[--index] == '\\') escaped = !escaped;
            return escaped;
        }

        /// <summary>
        /// Example: {"a":[1,2]} becomes six lines: {, then "a" : [ at one indent, then 1, and 2 at
        /// two indents, then ] at one indent, then }, with four spaces per level.
        /// </summary>
        public static String PrettyPrint(String input)
        {
            StringBuilder sb = new StringBuilder(input.Length * 2);
            // Holds the quote character that opened the current string, or null outside strings;
            // brackets, commas and colons inside a string are copied unchanged.
            Char? quoted = null;
            int depth = 0;

            for (int i = 0; i < input.Length; ++i)
            {
                Char ch = input[i];

                switch (ch)
                {
                    case '{':
                    case '[':
                        sb.Append(ch);
                        if (!quoted.HasValue)
                        {
                            sb.AppendLine();
                            AppendIndent(sb, ++depth);
                        }
                        break;
                    case '}':
                    case ']':
                        if (quoted.HasValue)
                            sb.Append(ch);
                        else
                        {
                            sb.AppendLine();
                            // Unbalanced closing brackets can push depth to zero or below, and
                            // AppendIndent then adds no indentation.
                            AppendIndent(sb, --depth);
                            sb.Append(ch);
                        }
                        break;
                    case '"':
                    case '\'':
                        sb.Append(ch);
                        if (quoted.HasValue)
                        {
                            // A quote closes the string only if it matches the opening quote and
                            // is not escaped, so an apostrophe inside a double-quoted string does
                            // not end it.
                            if (quoted == ch && !IsEscaped(sb, sb.Length - 1)) quoted = null;
                        }
                        else quoted = ch;
                        break;
                    case ',':
                        sb.Append(ch);
                        if (!quoted.HasValue)
                        {
                            sb.AppendLine();
                            AppendIndent(sb, depth);
                        }
                        break;
                    case ':':
                        if (quoted.HasValue) sb.Append(ch);
                        else sb.Append(" : ");
                        break;
                    default:
                        // Whitespace outside strings is dropped, so any existing indentation in
                        // the input is replaced rather than added to.
                        if (quoted.HasValue || !Char.IsWhiteSpace(ch))
                            sb.Append(ch);
                        break;
                }
            }

            return sb.ToString();
        }
    }

}

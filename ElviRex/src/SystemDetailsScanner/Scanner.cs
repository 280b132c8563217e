using System;
using System.Runtime.InteropServices;

namespace ElviRex
{
    /// <summary>
    /// Entry point that runs the system detail scripts.
    /// </summary>
    [Guid("8C303CB9-DF3C-4D50-9996-2CA9F7DDDE0C")]
    public class Scanner : IElviRex_Scanner
    {
        #region ### Class Initializers #### 
        /// <summary>
        /// Constructor
        /// </summary>
        public Scanner()
        {
        }

        public void RunMe()
        {
            foreach (string s in Environment.GetCommandLineArgs())
            {
                if (s.IndexOf("/CRASH") == 0)
                {
                    throw new Exception("Throwing because of /CRASH");  // purely for debug
                }
            }

            /* just a try-catch around the call to our scripts, so we can properly get back an error to the user */
            try
            {
                RunScripts runScripts = new RunScripts();
                runScripts.StartScripts();
            }
            catch (Exception ex)
            {
                ex.ToString();
                Environment.Exit(Convert.ToInt16(RunScripts.ExitCode.EXIT_CODE_MAIN_EXCEPTION));
            }
        }
        #endregion
    }
}

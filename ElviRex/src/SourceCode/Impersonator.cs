using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ElviRex.Tools
{
    /// <summary>
    /// Logs on with the run-as credentials and impersonates that user until disposed (Windows only).
    /// </summary>
    public class Impersonator : IDisposable
    {
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private IntPtr m_token = IntPtr.Zero;
        private WindowsImpersonationContext m_context;

        public Impersonator(string userName, string domainName, string password)
        {
            if (!LogonUser(userName, domainName, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out m_token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            m_context = WindowsIdentity.Impersonate(m_token);
        }

        public void Dispose()
        {
            if (m_context != null)
            {
                m_context.Undo();
                m_context = null;
            }
            if (m_token != IntPtr.Zero)
            {
                CloseHandle(m_token);
                m_token = IntPtr.Zero;
            }
        }
    }
}

/*
 * Opens and queries WMI scopes in root\cimv2. WMIConnection tries to connect to a computer twice,
 * first with packet-privacy authentication and then with default options, and hands back the
 * connected scope. GetWMIObject runs a select query against such a scope and returns the
 * collection. Both methods report failure through a return value of false and an error text.
 */
using System;
using System.Management;

namespace ElviRex
{
    public class WMI_Info
    {
        public static bool WMIConnection(string runAsDomain, string requestedComp, string runAsUser, string runAsPassword, ref ManagementScope wmiConnection, ref string retErrorVal)
        {
            ManagementScope msC = null;
            string theUser = "(no username/password used)";

            // Will try to establish a WMI connection 2 times, 2nd try uses default authentication
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // Credentials are applied only when the target differs from this machine's
                    // name, compared without regard to case; the local branch builds the same path
                    // without them.
                    if (!string.Equals(System.Environment.MachineName, requestedComp, StringComparison.OrdinalIgnoreCase))
                    {
                        ManagementPath thePath = new ManagementPath(string.Format(@"\\{0}\root\cimv2",requestedComp));

                        ConnectionOptions options = new ConnectionOptions();
                        if (attempt == 0)
                        {
                            options.Authentication = System.Management.AuthenticationLevel.PacketPrivacy;
                        }

                        // A null or empty user leaves the process identity in use, and theUser
                        // keeps its placeholder text for the error message.
                        if (runAsUser != null && runAsUser.Length > 0)
                        {
                            theUser = string.Format(@"{0}\{1}",runAsDomain, runAsUser);
                            options.Username = theUser;
                            options.Password = runAsPassword;
                        }

                        msC = new ManagementScope(thePath, options);
                    }
                    else
                    {
                        ManagementPath thePath = new ManagementPath(string.Format(@"\\{0}\root\cimv2", requestedComp));

                        ConnectionOptions options = new ConnectionOptions();
                        if (attempt == 0)
                        {
                            options.Authentication = System.Management.AuthenticationLevel.PacketPrivacy;
                        }
                        msC = new ManagementScope(thePath,options);
                    }

                    // Connect to MS (Actual connection)
                    msC.Connect();
                }
                catch (Exception ex)
                {
                    // If the first attempt fails but the second succeeds, retErrorVal still holds
                    // the first failure text, so callers must judge success by the return value.
                    retErrorVal = string.Format("Failed to connect to {0} via WMI.  Reason: {1}.  Process User: {2}   Specified User: {3}", requestedComp, ex.Message.ToString(), Environment.UserName, theUser);
                    Constants.Logging("NORMAL:", null, retErrorVal, Constants.logToFile);

                    // If we failed on 2nd try, return false, don't try to proceed
                    if (attempt > 0)
                    {
                        return false;
                    }

                    // Moves on to the second attempt, which leaves Authentication at its default.
                    continue;
                }

                // If we get here, WMI connection worked
                break;
            }

             // Reached only after a successful Connect, so wmiConnection is left untouched when
             // false is returned.
             wmiConnection = msC;

            return true; // success
        }

        public static bool GetWMIObject(ref ManagementScope wmiConnection, string wmiObj, ref ManagementObjectCollection returObj, ref string retErrorVal)
        {
            ManagementObjectCollection query = null;
            // Select Query from WMIConnection
            try
            {
                using (ManagementObjectSearcher moSearch = new ManagementObjectSearcher(wmiConnection, new SelectQuery(wmiObj)))
                {
                    query = moSearch.Get();
                }
            }
            catch (Exception ex)
            {
                // On failure returObj keeps its previous value and retErrorVal carries the
                // exception message.
                retErrorVal = string.Format("Failed during WMI search {0} ", ex.Message.ToString());
                return false;
            }

            returObj = query;
            return true; // success
        }
    }
}

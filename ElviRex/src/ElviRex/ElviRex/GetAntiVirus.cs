using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.XPath;
using System.Net.NetworkInformation;
using System.Management;
using System.Windows.Forms;
using System.Windows;

namespace ElviRex
{
    public class GetAntiVirus
    {
        private AVInformation newAntiVirus = new AVInformation();
        private List<Boolean> is64BitOS = new List<Boolean> { true, false };
        private AVInformation goodAntiVirus = new AVInformation();
        public string logging = "";
        private string globalLock = "lock";
        private string machineName;

        public GetAntiVirus()
        {
            
        }

        //   ----3rd Party AV------ 
        public static string NOT_INSTALLED = "NOT_INSTALLED";
        public static string ZERO_TIME = "T00:00:00";

        public enum ReturnStringCode
        {
            STRING_NULL = 0,
            STRING_NOT_NULL = 1
        }

        public static readonly UIntPtr HKEY_LOCAL_MACHINE = (UIntPtr)0x80000002;
        //https://msdn.microsoft.com/en-us/library/windows/desktop/ms724884(v=vs.85).aspx -> 
        public static int KEY_READ = 0x00020019;
        public static int KEY_WOW64_64KEY = 0x0100;
        public static int KEY_WOW64_32KEY = 0x0200;
        public const int Success = 0;
        public const int FileNotFound = 2;

        // https://msdn.microsoft.com/en-us/library/windows/desktop/ms724875(v=vs.85).aspx
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyEx")]
        public static extern int RegOpenKeyEx_DllImport(UIntPtr hKey, string subKey, uint options, int sam, out UIntPtr phkResult);

        // https://msdn.microsoft.com/en-us/library/windows/desktop/ms724911(v=vs.85).aspx
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx")]
        public static extern int RegQueryValueEx_DllImport(UIntPtr hKey, string lpValueName, int lpReserved, out uint lpType, StringBuilder lpData, ref int lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueEx")]
        private static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName, int lpReserved, ref RegistryValueKind lpType, [Out] byte[] lpData, ref int lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueEx")]
        private static extern int RegQueryValueEx_Double(UIntPtr hKey, string lpValueName, int lpReserved, ref RegistryValueKind lpType, ref RegistryValueKind lpData, ref int lpcbData);

        // https://msdn.microsoft.com/en-us/library/windows/desktop/ms724814(v=vs.85).aspx
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegConnectRegistry(string machineName, UIntPtr hKey, out UIntPtr phkResult);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegCloseKey(UIntPtr hkey);

        // Handles the parsing of an INI file.  Is the default Windows Api call for ini files.
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        public string FindAVProduct(string requestedComp, ref AVInformation avi)
        {
            machineName = requestedComp;
            try
            {
                goodAntiVirus.complete_code = RunScripts.InComplete_Code;

                Get_SOPHOS_AVProductInfo();
                Get_SYMANTEC_ENDPOINT_AVProductInfo();
                Get_SYMANTEC_v14_ENDPOINT_AVProductInfo();
                Get_TREND_MICRO_AVProductInfo2();
                Get_NORTON_INTERNET_SECURITY_AVProductInfo();
                Get_MCAFEE_VIRUSSCAN_ENTERPRISE_AVProductInfo2();

                Get_MCAFEE_ENDPOINT_SECURITY_AVProductInfo();
                Get_ZENVIVIO_ANTIVIRUS_BUSINESS_AVProductInfo2();
                Get_ZENVIVIO_v7_ANTIVIRUS_BUSINESS_AVProductInfo();
                Get_ZENVIVIO_v10_BUSINESS_AVProductInfo();
                Get_ZENVIVIO_v10_BUSINESS_Agent_AVProductInfo();

                Get_ESET_NOD32_AVProductInfo();
                Get_WINDOWS_DEFENDER_AVProductInfo();
                Get_MS_SECURITY_ESSENTIALS_AVProductInfo();

                Constants.Logging("NORMAL:", null, string.Format(" AV: Product Information [Name:{0} Status:{1} Last Update:{2} Update ID:{3}]", goodAntiVirus.product_name, goodAntiVirus.service_status, goodAntiVirus.virus_update_date, goodAntiVirus.virus_update_id), Constants.logToFile);
                lock (globalLock)
                {
                    //Output results to the variable in Main
                    avi = goodAntiVirus;
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            return " ";
        }

        private void Get_ESET_NOD32_AVProductInfo()
        {
            string regKeyLocation = @"SOFTWARE\ESET\ESET Security\CurrentVersion\Info";
            string regValueName1 = "ProductName";
            string regValueName2 = "EditionName";
            string regValueName3 = "ProductVersion";
            string regValueName4 = "ScannerVersion";
            String name = "ekrn";
            String log = "ESET NOD32";

            RecordProductChecking(log);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    newAntiVirus = new AVInformation();

                    newAntiVirus.product_name = GetRegistryKeyValue2(regKeyLocation, regValueName1, machineName, is64bit);
                    if (CheckObjectValueForNull(newAntiVirus.product_name = GetRegistryKeyValue2(regKeyLocation, regValueName1, machineName, is64bit)) == ReturnStringCode.STRING_NOT_NULL)
                    {
                        newAntiVirus.edition_name = GetRegistryKeyValue2(regKeyLocation, regValueName2, machineName, is64bit);
                        newAntiVirus.product_version = GetRegistryKeyValue2(regKeyLocation, regValueName3, machineName, is64bit);
                        string virus_update_id = GetRegistryKeyValue2(regKeyLocation, regValueName4, machineName, is64bit);  //If there are any issues remember this is regValueName4 != "" 

                        if (virus_update_id != null && virus_update_id != "")
                        {
                            newAntiVirus.virus_update_id = virus_update_id;
                            DateTime date = DateTime.ParseExact(virus_update_id.Split(' ')[1].Replace("(", "").Replace(")", ""), "yyyyMMdd", null);
                            newAntiVirus.virus_update_date = date.ToString("yyyy-MM-dd") + ZERO_TIME;
                        }
                        else
                        {
                            newAntiVirus.virus_update_id = "";
                            newAntiVirus.virus_update_date = "";
                        }

                        if (newAntiVirus.product_name != "" && newAntiVirus.product_name != null)
                        {
                            newAntiVirus.service_status = CheckProductServiceStatus(name, machineName);

                            avi = newAntiVirus;
                            bFoundAV = true;
                        }
                        else
                        {
                            newAntiVirus.service_status = NOT_INSTALLED;
                        }
                    }
                    if (bFoundAV)
                    {
                        CompareAVOutput();
                    }
                }
                RecordProductFound(bFoundAV, log, avi);
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_ESET_NOD32_AVProductInfo", Constants.logToFile);
            }
        }

        private void Get_SOPHOS_AVProductInfo()
        {
            string regKeyLocation = @"SOFTWARE\WOW6432Node\Sophos\SAVService\Application";
            string regValueName1 = "EventSource";
            string regValueName2 = "MarketingVersion";
            string regKeyLocation2 = @"SOFTWARE\WOW6432Node\Sophos\AutoUpdate\UpdateStatus";
            string regValueName3 = "LastUpdateTime";
            String name = "SAVService";
            String log = "SOPHOS";

            RecordProductChecking(log);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    newAntiVirus = new AVInformation();


                   if (CheckObjectValueForNull(newAntiVirus.product_name = GetRegistryKeyValue2(regKeyLocation, regValueName1, machineName, is64bit)) == ReturnStringCode.STRING_NOT_NULL)
                    {
                        newAntiVirus.edition_name = "";
                        newAntiVirus.product_version = GetRegistryKeyValue2(regKeyLocation, regValueName2, machineName, is64bit);
                        newAntiVirus.virus_update_id = "";

                        byte[] virus_update_date = GetRegistryKeyBinaryValue2(regKeyLocation2, regValueName3, machineName, is64bit);

                        if (virus_update_date != null)
                        {
                            uint lastcheckTimestamp = BitConverter.ToUInt32(virus_update_date, 0);
                            DateTime localDate;
                            DateTime converted = new DateTime(1970, 1, 1);
                            converted = converted.AddSeconds(lastcheckTimestamp);
                            localDate = converted.ToLocalTime();
                            newAntiVirus.virus_update_date = localDate.ToString("yyyy-MM-dd") + ZERO_TIME;
                        }
                        else
                        {
                            newAntiVirus.virus_update_date = "";
                        }

                        if (newAntiVirus.product_name != "" && newAntiVirus.product_name != null)
                        {
                            newAntiVirus.service_status = CheckProductServiceStatus(name, machineName);
                            avi = newAntiVirus;
                            bFoundAV = true;
                        } else
                        {
                            newAntiVirus.service_status = NOT_INSTALLED;
                        }
                    }
                    if (bFoundAV)
                    {
                        CompareAVOutput();
                    }
                }
                RecordProductFound(bFoundAV, log, avi);
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_SOPHOS_AVProductInfo", Constants.logToFile);
            }
        }

        private void Get_ZENVIVIO_ANTIVIRUS_BUSINESS_AVProductInfo2()
        {
            //http://<machineName>$/c$/Program Files/GFI Software/GFIAgent/Definitions/defver.txt --> found under Security Programs <--.txt

            //reg query "HKLM\SOFTWARE\GFI Software\GFI Business Agent" /v Version   
            //reg query "HKLM\SOFTWARE\GFI Software\GFI Business Agent" /v Type
            string regKeyLocation = @"SOFTWARE\GFI Software\GFI Business Agent";
            string regValueName1 = "ZENVIVIO";
            string regValueName2 = "Business";
            string regValueName3 = "Version";
            List<String> definitionFiles = new List<String>
            { @"C$\Program Files\GFI Software\GFIAgent\Definitions\defver.txt"
              , @"C$\Program Files (x86)\GFI Software\GFIAgent\Definitions\defver.txt"
            };
            String name = "SBAMSvc";
            String log = "ZENVIVIO Antivirus Business";

            RecordProductChecking(log);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    newAntiVirus = new AVInformation();

                    if (CheckObjectValueForNull(newAntiVirus.product_version = GetRegistryKeyValue2(regKeyLocation, regValueName3, machineName, is64bit)) == ReturnStringCode.STRING_NOT_NULL)
                    {
                        newAntiVirus.product_name = regValueName1;
                        newAntiVirus.edition_name = regValueName2;
                        foreach (String definitionFile in definitionFiles)
                        {
                            String contents = "";
                            String[] line_content = null;
                            String filename = BuildIniFileAddress(definitionFile);

                            // Put in place to handle not being able to read file or for file not being found.
                            if (System.IO.File.Exists(filename))
                            {
                                using (StreamReader sreader = new StreamReader(filename))
                                {
                                    //Flag
                                    Boolean bValidFile = true;

                                    contents = sreader.ReadLine();
                                    if (contents != null && contents.Trim() != "")
                                    {
                                        line_content = contents.Split(',');
                                        //parse contents for length
                                        int count = 0;
                                        foreach (String data in line_content)
                                        {
                                            if (data != null && data.Trim() != "")
                                            {
                                                count += 1;
                                                continue;
                                            }
                                            break;
                                        }
                                        // If the file is in the correct structure parse the file and grab a few variables.
                                        if (count == 2)
                                        {
                                            newAntiVirus.virus_update_id = line_content[0].Trim();
                                            newAntiVirus.virus_update_date = line_content[1].Trim();
                                        }
                                        else
                                        {
                                            bValidFile = false;
                                        }
                                    }
                                    else
                                    {
                                        bValidFile = false;
                                    }

                                    //Error out to the Dev log file for debugging.
                                    if (!bValidFile)
                                    {
                                        Constants.Logging("NORMAL:", null, "Get_ZENVIVIO_ANTIVIRUS_BUSINESS_AVProductInfo2 - " + "Line in definition file is not formatted correctly.", Constants.logToFile);
                                    }
                                }
                            }
                        }
                    }

                    if (newAntiVirus.product_name != "" && newAntiVirus.product_name != null)
                    {
                        newAntiVirus.service_status = CheckProductServiceStatus(name, machineName);
                        avi = newAntiVirus;
                        bFoundAV = true;
                    }
                    else
                    {
                        newAntiVirus.service_status = NOT_INSTALLED;
                    }
                    if (bFoundAV)
                    {
                        CompareAVOutput();
                    }
                }
                RecordProductFound(bFoundAV, log, avi);
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_ZENVIVIO_ANTIVIRUS_BUSINESS_AVProductInfo2", Constants.logToFile);
            }
        }

        private void Get_ZENVIVIO_v7_ANTIVIRUS_BUSINESS_AVProductInfo()
        {
            //http://<machineName>$/c$/Program Files/ZENVIVIO Business Agent/Definitions/defver.txt" --> found under Security Programs <--.txt

            //reg query "HKLM\SOFTWARE\ZENVIVIO Business Agent" /v Version
            //reg query "HKLM\SOFTWARE\SBAMSvc" /v Version
            //reg query "HKLM\SOFTWARE\ZENVIVIO Business Agent" /v Type

            //SOFTWARE\ZENVIVIO Active Protection Agent\Version
            //SOFTWARE\ZENVIVIO Business Agent\Version

            List<String> regKeyLocation = new List<String>();
            regKeyLocation.Add("SOFTWARE\\SBAMSvc"); //The service ( 64 osbased service: HKEY_LOCAL_MACHINE\SOFTWARE\SBAMSvc\Version )
            regKeyLocation.Add(@"SOFTWARE\ZENVIVIO Business Agent"); //The client  ( HKEY_LOCAL_MACHINE\SOFTWARE\ZENVIVIO Business Agent\Version )
            string regValueName1 = "ZENVIVIO";
            string regValueName2 = "Business";
            string regValueName3 = "Version";
            List<String> definitionFiles = new List<String>
            { @"C$\Program Files\ZENVIVIO Business Agent\Definitions\defver.txt"
              , @"C$\Program Files\ZENVIVIO Active Protection Agent\Definitions\defver.txt"

              , @"C$\Program Files (x86)\VIPRE Business Agent\Definitions\defver.txt"
              , @"C$\Program Files (x86)\VIPRE Active Protection Agent\Definitions\defver.txt"

            };
            String name = "SBAMSvc";
            String log = "ZENVIVIO Antivirus Business v7.0";

            RecordProductChecking(log);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    newAntiVirus = new AVInformation();

                    foreach (string keyLocation in regKeyLocation)
                    {
                        if (CheckObjectValueForNull(newAntiVirus.product_version = GetRegistryKeyValue2(keyLocation, regValueName3, machineName, is64bit)) == ReturnStringCode.STRING_NOT_NULL)
                        {
                            newAntiVirus.product_name = regValueName1;
                            newAntiVirus.edition_name = regValueName2;
                            foreach (String definitionFile in definitionFiles)
                            {
                                String contents = "";
                                String[] line_content = null;
                                String filename = BuildIniFileAddress(definitionFile);

                                // Put in place to handle not being able to read file or for file not being found.
                                if (System.IO.File.Exists(filename))
                                {
                                    using (StreamReader sreader = new StreamReader(filename))
                                    {
                                        //Flag
                                        Boolean bValidFile = true;

                                        contents = sreader.ReadLine();
                                        if (contents != null && contents.Trim() != "")
                                        {
                                            line_content = contents.Split(',');
                                            //parse contents for length
                                            int count = 0;
                                            foreach (String data in line_content)
                                            {
                                                if (data != null && data.Trim() != "")
                                                {
                                                    count += 1;
                                                    continue;
                                                }
                                                break;
                                            }
                                            // If the file is in the correct structure parse the file and grab a few variables.
                                            if (count == 2)
                                            {
                                                newAntiVirus.virus_update_id = line_content[0].Trim();
                                                newAntiVirus.virus_update_date = line_content[1].Trim();
                                            }
                                            else
                                            {
                                                bValidFile = false;
                                            }
                                        }
                                        else
                                        {
                                            bValidFile = false;
                                        }

                                        //Error out to the Dev log file for debugging.
                                        if (!bValidFile)
                                        {
                                            Constants.Logging("NORMAL:", null, "Get_ZENVIVIO_v7_ANTIVIRUS_BUSINESS_AVProductInfo - " + "Line in definition file is not formatted correctly.", Constants.logToFile);
                                        }
                                    }
                                }
                            }
                        }
                    }


                    if (newAntiVirus.product_name != "" && newAntiVirus.product_name != null)
                    {
                        newAntiVirus.service_status = CheckProductServiceStatus(name, machineName);
                        if (newAntiVirus.service_status != NOT_INSTALLED)
                        {
                            bFoundAV = true;
                            avi = newAntiVirus;
                        }

                    }
                    else
                    {
                        newAntiVirus.service_status = NOT_INSTALLED;
                    }

                    if (bFoundAV)
                    {
                        CompareAVOutput();
                    }
                }
                RecordProductFound(bFoundAV, log, avi);
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_ZENVIVIO_v7_ANTIVIRUS_BUSINESS_AVProductInfo", Constants.logToFile);
            }
        }

        private void Get_ZENVIVIO_v10_BUSINESS_AVProductInfo()
        {

            string regKeyLocation = @"SOFTWARE\ZENVIVIO Business";
            string regValueName1 = "ZENVIVIO";
            string regValueName2 = "Business";
            string regValueName3 = "Version";
            String regValueName5 = "VolatileDataRepository";
            string agentMarker = "ZENVIVIO.PMAgent";
            string definitionsMarker = "Beetle Definitions";
            string agentLine = "";
            string definitionsLine = "";
            //http://<machineName>$/c$/Program Files/ZENVIVIO Business Agent/Definitions/defver.txt"
            string serviceLogFile = @"\VIPRE Business\Logs\EnterpriseService.log";
            string threatDBFolder = @"\VIPRE Business\ThreatDBFull\";
            //https://<agent_server_domain>/AvUpdate/update.xml

            String name = "ZENVIVIO Business Service";
            String log = "ZENVIVIO Antivirus Business v10";

            RecordProductChecking(log);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    newAntiVirus = new AVInformation();

                    if (CheckObjectValueForNull(newAntiVirus.product_version = GetRegistryKeyValue2(regKeyLocation, regValueName3, machineName, is64bit)) == ReturnStringCode.STRING_NOT_NULL)
                    {
                        newAntiVirus.product_name = regValueName1;
                        newAntiVirus.edition_name = regValueName2;

                        string dataRepository = "";

                        dataRepository = GetRegistryKeyValue2(regKeyLocation, regValueName5, machineName, is64bit);

                        using (System.IO.StreamReader file = new System.IO.StreamReader(BuildIniFileAddress(dataRepository + serviceLogFile)))
                        {
                            string line = "";
                            while ((line = file.ReadLine()) != null)
                            {
                                if (line.LastIndexOf(agentMarker) > 0)
                                {
                                    agentLine = line;
                                }
                                if (line.LastIndexOf(definitionsMarker) > 0)
                                {
                                    definitionsLine = line;
                                }
                            }
                        }

                        if (agentLine != "" && definitionsLine != "")
                        {
                            // VIPREIRUSDEF - EN-3.03.15265.dat (2016-03-30) -> 3.15.265-12172
                            string build = agentLine.Substring(agentLine.LastIndexOf("EN-") + 3);

                            string buildfinal = build.Substring(0, build.Length - 1) + "-" + build.Substring(build.Length - 1);

                            build = build.Substring(0, build.Length - 1);

                            string defini = definitionsLine.Substring(definitionsLine.LastIndexOf("<")).Replace("<", "").Replace(">.", "");
                            newAntiVirus.virus_update_id = build + "-" + defini;

                            DirectoryInfo dir = new DirectoryInfo(BuildIniFileAddress(dataRepository + threatDBFolder));
                            FileInfo[] files = dir.GetFiles("*" + buildfinal + "*.sgn");

                            int count = 0;
                            foreach (FileInfo file1 in files)
                            {
                                count += 1;
                            }
                            if (count == 1)
                            {
                                DateTime fileDate = File.GetLastWriteTime(dir.ToString() + files[0].ToString());
                                newAntiVirus.virus_update_date = fileDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss");
                            }
                        }
                    }

                    if (newAntiVirus.product_name != "" && newAntiVirus.product_name != null)
                    {
                        newAntiVirus.service_status = CheckProductServiceStatus(name, machineName);
                        if (newAntiVirus.service_status != NOT_INSTALLED)
                        {
                            bFoundAV = true;
                            avi = newAntiVirus;
                        }

                    }
                    else
                    {
                        newAntiVirus.service_status = NOT_INSTALLED;
                    }

                    if (bFoundAV)
                    {
                        CompareAVOutput();
                    }
                }
                RecordProductFound(bFoundAV, log, avi);
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_ZENVIVIO_v7_ANTIVIRUS_BUSINESS_AVProductInfo", Constants.logToFile);
            }
        }

        private void Get_ZENVIVIO_v10_BUSINESS_Agent_AVProductInfo()
        {
            string regKeyLocation = @"SOFTWARE\ZENVIVIO Business Agent";
            string regValueName7 = @"SOFTWARE\SBAMSvc";
            string regValueName1 = "ZENVIVIO";
            string regValueName2 = "Business Agent";
            string regValueName3 = "Version";
            String agentMarker = "AgentThreatDefVersion"; //AgentThreatDefVersion="11.1.20222.51834"
            String definitionsMarker = "BeetleThreatDefVersion"; //BeetleThreatDefVersion="<3.15.970.106.99>"

            string agentLine = "";
            string definitionsLine = "";

            string agentLogFile = @"c$\programdata\zenvivio business agent\logs\enterpriseagent.csv";

            string regValueName5 = "LastAppliedBeetleDefinitionsDir";
            String file = "update.txt";

            //https://agent_server_domain/AvUpdate/update.xml

            String name = "SBAMSvc"; //SBAMSvc

            String log = "ZENVIVIO Antivirus Business v10 Agent";

            RecordProductChecking(log);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    newAntiVirus = new AVInformation();

                    if (CheckObjectValueForNull(newAntiVirus.product_version = GetRegistryKeyValue2(regKeyLocation, regValueName3, machineName, is64bit)) == ReturnStringCode.STRING_NOT_NULL)
                    {
                        newAntiVirus.product_name = regValueName1;
                        newAntiVirus.edition_name = regValueName2;

                        using (System.IO.StreamReader logReader = new System.IO.StreamReader(BuildIniFileAddress(agentLogFile)))
                        {
                            string line = "";
                            while ((line = logReader.ReadLine()) != null)
                            {
                                if (line.LastIndexOf(agentMarker) > 0)
                                {
                                    agentLine = line;
                                }
                                if (line.LastIndexOf(definitionsMarker) > 0)
                                {
                                    definitionsLine = line;
                                }
                            }
                        }

                        String[] agentParts = agentLine.Split(new string[] { agentMarker }, StringSplitOptions.None);
                        int count = 0; foreach (String data in agentParts) { count += 1; }
                        String agentThreatDefVersion = agentParts[count - 1].Split(' ')[0].Replace("=", "").Replace("\"", "");

                        String[] definitionsParts = definitionsLine.Split(new string[] { definitionsMarker }, StringSplitOptions.None);
                        count = 0; foreach (String data in definitionsParts) { count += 1; }
                        String beetleThreatDefVersion = definitionsParts[count - 1].Split(' ')[0].Replace("=", "").Replace("\"", "");

                        newAntiVirus.virus_update_id = agentThreatDefVersion + "-" + beetleThreatDefVersion;

                        // agent show 
                        //Last Applied Beetle Detection Definition File: 3.15.970.107
                        //C:\Users\username\AppData\Local\ZENVIVIO Business\ThreatDBIncr\VIPREIRUSDEF - EN-3.03.15422.x64 - <3.15.970.107.99>.sgn

                        string definitionsDir = "";
                        definitionsDir = GetRegistryKeyValue2(regValueName7, regValueName5, machineName, is64bit);
                        DirectoryInfo info = new DirectoryInfo(BuildIniFileAddress(definitionsDir + "\\Plugins"));
                        FileInfo[] files = info.GetFiles(file);
                        int fileCount = 0;
                        foreach (FileInfo filef in files)
                        {
                            fileCount += 1;
                        }
                        if (fileCount == 1)
                        {
                            DateTime fileDate = File.GetLastWriteTime(info.ToString() + "\\" + files[0].ToString());
                            newAntiVirus.virus_update_date = fileDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss");
                        }
                    }

                    if (newAntiVirus.product_name != "" && newAntiVirus.product_name != null)
                    {
                        newAntiVirus.service_status = CheckProductServiceStatus(name, machineName);
                        if (newAntiVirus.service_status != NOT_INSTALLED)
                        {
                            bFoundAV = true;
                            avi = newAntiVirus;
                        }

                    }
                    else
                    {
                        newAntiVirus.service_status = NOT_INSTALLED;
                    }

                    if (bFoundAV)
                    {
                        CompareAVOutput();
                    }
                }
                RecordProductFound(bFoundAV, log, avi);
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_ZENVIVIO_v7_ANTIVIRUS_BUSINESS_AVProductInfo", Constants.logToFile);
            }
        }

        private void Get_WINDOWS_DEFENDER_AVProductInfo()
        {
            Get_MS_AVProductInfo("Windows Defender", @"SOFTWARE\Microsoft\Windows Defender", "WinDefend");
        }

        private void Get_MS_SECURITY_ESSENTIALS_AVProductInfo()
        {
            Get_MS_AVProductInfo("Microsoft Security Essentials", @"SOFTWARE\Microsoft\Microsoft Antimalware", "MsMpSv");
        }

        private void Get_MS_AVProductInfo(String logName, String regKeyLocation, String productServiceName)
        {
            string regKeyLocation2 = regKeyLocation + @"\Signature Updates";

            RecordProductChecking(logName);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    newAntiVirus = new AVInformation();

                    newAntiVirus.edition_name = "";

                    string tInstallLocation = GetRegistryKeyValue2(regKeyLocation, "InstallLocation", machineName, is64bit);
                    if (CheckObjectValueForNull(tInstallLocation) == ReturnStringCode.STRING_NOT_NULL && tInstallLocation != "")
                    {
                        StringBuilder installLocation = new StringBuilder(tInstallLocation);
                        //Provide general support for WEX application.
                        if (installLocation[1] == ':')
                        {
                            StringBuilder tempStrBuilder = new StringBuilder();
                            string slash = @"\";
                            installLocation[1] = '$';
                            tempStrBuilder.Append(slash + slash + machineName + slash + installLocation.ToString());
                            tInstallLocation = tempStrBuilder.ToString();
                        }
                        if (System.IO.File.Exists(tInstallLocation + "msmpeng.exe"))
                        {
                            FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(tInstallLocation + "msmpeng.exe");
                            newAntiVirus.product_version = versionInfo.ProductVersion.ToString();
                        }

                        byte[] virus_update_date = GetRegistryKeyBinaryValue2(regKeyLocation2, "AVSignatureApplied", machineName, is64bit);
                        if (virus_update_date != null)
                        {
                            newAntiVirus.virus_update_date = this.BinaryDateToString(virus_update_date);
                        }
                        else
                        {
                            newAntiVirus.virus_update_date = "";
                        }

                        newAntiVirus.virus_update_id = GetRegistryKeyValue2(regKeyLocation2, "AVSignatureVersion", machineName, is64bit);

                        if (newAntiVirus.product_version != "" && newAntiVirus.virus_update_id != "")
                        {
                            newAntiVirus.product_name = logName;
                        }
                        else
                        {
                            newAntiVirus.product_name = "";
                        }

                        if (newAntiVirus.product_name != "" && newAntiVirus.product_name != null)
                        {
                            newAntiVirus.service_status = CheckProductServiceStatus(productServiceName, machineName);
                            bFoundAV = true;
                            avi = newAntiVirus;
                        }
                        else
                        {
                            newAntiVirus.service_status = NOT_INSTALLED;
                        }
                    }
                    if (bFoundAV)
                    {
                        CompareGoodAVProdWithWinAVProdOutput();
                    }
                }
                RecordProductFound(bFoundAV, logName, avi);
            }

            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_MS_SECURITY_ESSENTIALS_AVProductInfo", Constants.logToFile);
            }
        }

        private void Get_SYMANTEC_ENDPOINT_AVProductInfo()
        {
            string regKeyLocation = @"SOFTWARE\Symantec\Symantec Endpoint Protection";
            string subKeyLocation1 = regKeyLocation + @"\CurrentVersion";
            string regValueName1 = "PRODUCTNAME";
            string regValueName2 = "SERVICENAME";
            string regValueName3 = "PRODUCTVERSION";
            string regValueName4 = "";
            string subKeyLocation2 = regKeyLocation + @"\CurrentVersion\SharedDefs";
            string regValueName5 = "SRTSP";
            String log = "Symantec Endpoint Protection";

            RecordProductChecking(log);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    newAntiVirus = new AVInformation();

                    newAntiVirus.product_name = GetRegistryKeyValue2(subKeyLocation1, regValueName1, machineName, is64bit);
                    newAntiVirus.product_version = GetRegistryKeyValue2(subKeyLocation1, regValueName3, machineName, is64bit);
                    newAntiVirus.edition_name = regValueName4;

                    string virus_update_id = GetRegistryKeyValue2(subKeyLocation2, regValueName5, machineName, is64bit);
                    if (virus_update_id != null && virus_update_id != "")
                    {
                        string[] split = virus_update_id.Split('\\');
                        string value = split.GetValue(split.Length - 1).ToString();
                        DateTime date = DateTime.ParseExact(value.Split('.')[0], "yyyyMMdd", null);
                        newAntiVirus.virus_update_date = date.ToString("yyyy-MM-dd") + ZERO_TIME;
                        newAntiVirus.virus_update_id = value;
                    }
                    else
                    {
                        newAntiVirus.virus_update_id = "";
                    }

                    string serviceName = GetRegistryKeyValue2(subKeyLocation1, regValueName2, machineName, is64bit);
                    if (serviceName != "" && serviceName != null)
                    {
                        newAntiVirus.service_status = CheckProductServiceStatus(serviceName, machineName);
                        if (newAntiVirus.service_status != NOT_INSTALLED)
                        {
                            bFoundAV = true;
                            avi = newAntiVirus;
                        }
                    }
                    else
                    {
                        newAntiVirus.service_status = NOT_INSTALLED;
                    }
                    if (bFoundAV)
                    {
                        CompareAVOutput();
                    }

                }
                RecordProductFound(bFoundAV, log, avi);
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_SYMANTEC_ENDPOINT_AVProductInfo", Constants.logToFile);
            }
        }

        private void Get_SYMANTEC_v14_ENDPOINT_AVProductInfo()
        {
            string regKeyLocation = @"SOFTWARE\Symantec\Symantec Endpoint Protection";
            string subKeyLocation1 = regKeyLocation + @"\CurrentVersion";
            string regValueName1 = "PRODUCTNAME";
            string regValueName2 = "SERVICENAME";
            string regValueName3 = "PRODUCTVERSION";
            string regValueName4 = "";
            string subKeyLocation2 = regKeyLocation + @"\CurrentVersion\SharedDefs\SDSDefs";
            string regValueName5 = "SRTSP";
            String log = "Symantec Endpoint Protection v14";

            RecordProductChecking(log);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    newAntiVirus = new AVInformation();

                    newAntiVirus.product_name = GetRegistryKeyValue2(subKeyLocation1, regValueName1, machineName, is64bit);
                    newAntiVirus.product_version = GetRegistryKeyValue2(subKeyLocation1, regValueName3, machineName, is64bit);
                    newAntiVirus.edition_name = regValueName4;

                    string virus_update_id = GetRegistryKeyValue2(subKeyLocation2, regValueName5, machineName, is64bit);
                    if (virus_update_id != null && virus_update_id != "")
                    {
                        string[] split = virus_update_id.Split('\\');
                        string value = split.GetValue(split.Length - 1).ToString();
                        DateTime date = DateTime.ParseExact(value.Split('.')[0], "yyyyMMdd", null);
                        newAntiVirus.virus_update_date = date.ToString("yyyy-MM-dd") + ZERO_TIME;
                        newAntiVirus.virus_update_id = value;
                    }
                    else
                    {
                        newAntiVirus.virus_update_id = "";
                    }

                    string serviceName = GetRegistryKeyValue2(subKeyLocation1, regValueName2, machineName, is64bit);
                    if (serviceName != "" && serviceName != null)
                    {
                        newAntiVirus.service_status = CheckProductServiceStatus(serviceName, machineName);
                        if (newAntiVirus.service_status != NOT_INSTALLED)
                        {
                            bFoundAV = true;
                            avi = newAntiVirus;
                        }
                    }
                    else
                    {
                        newAntiVirus.service_status = NOT_INSTALLED;
                    }
                    if (bFoundAV)
                    {
                        CompareAVOutput();
                    }

                }
                RecordProductFound(bFoundAV, log, avi);
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_SYMANTEC_ENDPOINT_AVProductInfo", Constants.logToFile);
            }
        }

        private void Get_TREND_MICRO_AVProductInfo()
        {
            string regValueName1 = "";
            string regKeyLocation1 = "";
            string regValueName5 = "";
            String name = "ofcservice";
            String iniFile = BuildIniFileAddress(@"C$\Program Files\Trend Micro\Security Agent\updinfo.ini");
            String iniSect1 = "INI_CLIENT_SETUP_SECTION";
            String iniSect2 = "INI_UPDATE_SECTION";
            String iniKeyf2 = "NT_MENU_FOLDER";
            String iniKeyf3 = "Ptnfile_Version";
            String iniKeyf4 = "Product_VersionBuild";
            String log = "Trend Micro";

            RecordProductChecking(log);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    if (is64bit)
                    {
                        regValueName1 = "c3t4";
                        regKeyLocation1 = @"SOFTWARE\TrendMicro\UniClient\1600\Update\LastDate";
                    }
                    else
                    {
                        regValueName1 = "LastScheduleUpdate";
                        regKeyLocation1 = @"SOFTWARE\TrendMicro\PC-cillinNTCorp\CurrentVersion\Schedule Update\";
                    }

                    newAntiVirus = new AVInformation();

                    if (CheckObjectValueForNull(newAntiVirus.product_name = GetINIFileValue(iniFile, iniSect1, iniKeyf2)) == ReturnStringCode.STRING_NOT_NULL && newAntiVirus.product_name != "")
                    {
                        newAntiVirus.product_version = GetINIFileValue(iniFile, iniSect2, iniKeyf4);
                        newAntiVirus.edition_name = regValueName5;
                        newAntiVirus.virus_update_date = GetRegistryDwordDate2(regKeyLocation1, regValueName1, machineName, is64bit);
                        newAntiVirus.virus_update_id = CreateTrendMicroPaternVersion(GetINIFileValue(iniFile, iniSect2, iniKeyf3));

                        
                        newAntiVirus.service_status = CheckProductServiceStatus(name, machineName);
                        if (newAntiVirus.service_status != NOT_INSTALLED)
                        {
                            bFoundAV = true;
                            avi = newAntiVirus;
                        }
                    }
                    if (bFoundAV)
                    {
                        CompareAVOutput();
                    }
                }
                RecordProductFound(bFoundAV, log, avi);
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_TREND_MICRO_AVProductInfo", Constants.logToFile);
            }
        }

        private void Get_TREND_MICRO_AVProductInfo2()
        {
            string regValueName1 = "";
            string regKeyLocation1 = "";
            string regValueName5 = "";
            String name = "ofcservice";
            String iniSect1 = "INI_CLIENT_SETUP_SECTION";
            String iniSect2 = "INI_UPDATE_SECTION";
            String iniKeyf2 = "NT_MENU_FOLDER";
            String iniKeyf3 = "Ptnfile_Version";
            String iniKeyf4 = "Product_VersionBuild";
            String iniFile = @"";
            String log = "Trend Micro";

            RecordProductChecking(log);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    if (is64bit)
                    {
                        regValueName1 = "PR_LastUpdated";
                        regKeyLocation1 = @"SOFTWARE\TrendMicro\ScanMail for Exchange\CurrentVersion";
                        iniFile = BuildIniFileAddress(@"C$\Program Files (x86)\Trend Micro\Security Agent\updinfo.ini");
                    }
                    else
                    {
                        regValueName1 = "LastScheduleUpdate";
                        regKeyLocation1 = @"SOFTWARE\TrendMicro\PC-cillinNTCorp\CurrentVersion\Schedule Update\";
                        iniFile = BuildIniFileAddress(@"C$\Program Files\Trend Micro\Security Agent\updinfo.ini");
                    }

                    newAntiVirus = new AVInformation();

                    if (CheckObjectValueForNull(newAntiVirus.product_name = GetINIFileValue(iniFile, iniSect1, iniKeyf2)) == ReturnStringCode.STRING_NOT_NULL && newAntiVirus.product_name != "")
                    {
                        newAntiVirus.product_version = GetINIFileValue(iniFile, iniSect2, iniKeyf4);
                        newAntiVirus.edition_name = regValueName5;
                        newAntiVirus.virus_update_date = GetRegistryDwordDate2(regKeyLocation1, regValueName1, machineName, is64bit);
                        newAntiVirus.virus_update_id = CreateTrendMicroPaternVersion(GetINIFileValue(iniFile, iniSect2, iniKeyf3));

                        newAntiVirus.service_status = CheckProductServiceStatus(name, machineName);
                        if (newAntiVirus.service_status != NOT_INSTALLED)
                        {
                            bFoundAV = true;
                            avi = newAntiVirus;
                        }
                    }
                    if (bFoundAV)
                    {
                        CompareAVOutput();
                    }
                }
                RecordProductFound(bFoundAV, log, avi);
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_TREND_MICRO_AVProductInfo", Constants.logToFile);
            }
        }

        private void Get_NORTON_INTERNET_SECURITY_AVProductInfo()
        {
            string iniFile = BuildIniFileAddress(@"C$\Program Files\Norton Internet Security\isolate.ini");
            string iniFile_B = BuildIniFileAddress(@"C$\Program Files (x86)\Norton Internet Security\isolate.ini");
            string iniSect = "isolation";
            string iniKeyn = "Silo";
            string nsFolderName = "";
            string regKeyLocation = "";
            string regValueName1 = "PRODUCTNAME";
            string regValueName2 = "";
            string regValueName3 = "PRODUCTVERSION";
            string regValueName7 = "AVDEFMGR";
            string regValueName4 = "SERVICENAME";
            string service_name = "";
            String log = "Norton Internet Security";
            RecordProductChecking(log);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    newAntiVirus = new AVInformation();
                    if ((nsFolderName = GetINIFileValue(iniFile_B, iniSect, iniKeyn)) != "")
                    {
                        bFoundAV = true;
                        regKeyLocation = @"SOFTWARE\Wow6432Node\Norton\" + (nsFolderName) + @"\";
                    }
                    else if ((nsFolderName = GetINIFileValue(iniFile, iniSect, iniKeyn)) != "")
                    {
                        bFoundAV = true;
                        regKeyLocation = @"SOFTWARE\Norton\" + (nsFolderName) + @"\";
                    }
                    if (bFoundAV)
                    {
                        newAntiVirus.product_name = GetRegistryKeyValue2(regKeyLocation, regValueName1, machineName, is64bit);
                        newAntiVirus.product_version = GetRegistryKeyValue2(regKeyLocation, regValueName3, machineName, is64bit);
                        newAntiVirus.edition_name = regValueName2;
                        String fileNameAndPath = GetRegistryKeyValue2(regKeyLocation + @"SharedDefs\", regValueName7, machineName, is64bit);
                        string virus_update_id = fileNameAndPath.Substring(fileNameAndPath.LastIndexOf('\\') + 1);
                        DateTime date = DateTime.ParseExact(virus_update_id.Substring(0, virus_update_id.LastIndexOf('.')), "yyyyMMdd", null);
                        newAntiVirus.virus_update_date = date.ToString("yyyy-MM-dd") + ZERO_TIME;
                        newAntiVirus.virus_update_id = virus_update_id;
                        service_name = GetRegistryKeyValue2(regKeyLocation, regValueName4, machineName, is64bit);
                        newAntiVirus.service_status = CheckProductServiceStatus(service_name, machineName);
                        avi = newAntiVirus;
                    }
                    if (bFoundAV)
                    {
                        CompareAVOutput();
                    }
                }
                RecordProductFound(bFoundAV, log, avi);
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_NORTON_INTERNET_SECURITY_AVProductInfo", Constants.logToFile);
            }
        }

        private void Get_MCAFEE_VIRUSSCAN_ENTERPRISE_AVProductInfo2()
        {
            string regKeyLocation = @"SOFTWARE\McAfee\DesktopProtection";
            string regValueName1 = "Product";
            string regValueName2 = "szProductVer";
            string regKeyLocation2 = @"SOFTWARE\McAfee\AVEngine";
            string regValueName3 = "AVDatDate";
            string regValueName4 = "AVDatVersion";
            String name = "McAfeeFramework";
            String log = "McAfee VirusScan Enterprise";

            RecordProductChecking(log);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    newAntiVirus = new AVInformation();

                    if (CheckObjectValueForNull(newAntiVirus.product_name = GetRegistryKeyValue2(regKeyLocation, regValueName1, machineName, is64bit)) == ReturnStringCode.STRING_NOT_NULL)
                    {
                        newAntiVirus.product_version = GetRegistryKeyValue2(regKeyLocation, regValueName2, machineName, is64bit);

                        string virus_update_date = GetRegistryKeyValue2(regKeyLocation2, regValueName3, machineName, is64bit);
                        if (virus_update_date != null && virus_update_date != "")
                        {
                            DateTime date = Convert.ToDateTime(virus_update_date);
                            newAntiVirus.virus_update_date = date.ToString("yyyy-MM-dd") + ZERO_TIME;
                        }
                        else
                        {
                            newAntiVirus.virus_update_date = "";
                        }


                        byte[] data = GetRegistryKeyBinaryValue2(regKeyLocation2, regValueName4, machineName, is64bit);

                        if (data != null)
                        {
                            uint datFileVersion = BitConverter.ToUInt32(data, 0);
                            newAntiVirus.virus_update_id = datFileVersion.ToString();
                        }
                        else
                        {
                            newAntiVirus.virus_update_id = "";
                        }

                        if (newAntiVirus.product_name != "" && newAntiVirus.product_name != null)
                        {
                            newAntiVirus.service_status = CheckProductServiceStatus(name, machineName);
                            bFoundAV = true;
                            avi = newAntiVirus;
                        }
                        else
                        {
                            newAntiVirus.service_status = NOT_INSTALLED;
                        }
                    }
                    if (bFoundAV)
                    {
                        CompareAVOutput();
                    }
                }
                RecordProductFound(bFoundAV, log, avi);
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_MCAFEE_VIRUSSCAN_ENTERPRISE_AVProductInfo2", Constants.logToFile);
            }
        }

        private void Get_MCAFEE_ENDPOINT_SECURITY_AVProductInfo()
        {
            string regKeyLocation = @"SOFTWARE\McAfee\Endpoint";
            string regValueName1 = "RTPath";
            string regValueName2 = "McAfee";
            string regKeyLocation2 = @"SOFTWARE\McAfee\Endpoint\AV";
            string regValueName3 = "ProductVersion";
            string regValueName4 = "BuildNumber";
            string regKeyLocation3 = @"SOFTWARE\McAfee\AVSolution\DS\DS";
            string regValueName5 = "szContentCreationDate";
            string regValueName6 = "dwContentMajorVersion";
            String name = "masvc";
            String log = "McAfee Endpoint Security";

            RecordProductChecking(log);

            AVInformation avi = null;
            try
            {
                Boolean bFoundAV = false;
                foreach (Boolean is64bit in is64BitOS)
                {
                    newAntiVirus = new AVInformation();

                    if (CheckObjectValueForNull(newAntiVirus.product_name = GetRegistryKeyValue2(regKeyLocation, regValueName1, machineName, is64bit)) == ReturnStringCode.STRING_NOT_NULL)
                    {
                        newAntiVirus.product_name = regValueName2 + " " + newAntiVirus.product_name;
                        // Two registry values make up the version number
                        String prodVersion = GetRegistryKeyValue2(regKeyLocation2, regValueName3, machineName, is64bit);
                        String buildNumber = GetRegistryKeyValue2(regKeyLocation2, regValueName4, machineName, is64bit);
                        newAntiVirus.product_version = prodVersion + "." + buildNumber;

                        string virus_update_date = GetRegistryKeyValue2(regKeyLocation3, regValueName5, machineName, is64bit);
                        if (virus_update_date != null && virus_update_date != "")
                        {
                            DateTime date = Convert.ToDateTime(virus_update_date);
                            newAntiVirus.virus_update_date = date.ToString("yyyy-MM-dd") + ZERO_TIME;
                        }
                        else
                        {
                            newAntiVirus.virus_update_date = "";
                        }


                        byte[] data = GetRegistryKeyBinaryValue2(regKeyLocation3, regValueName6, machineName, is64bit);

                        if (data != null)
                        {
                            uint datFileVersion = BitConverter.ToUInt32(data, 0);
                            newAntiVirus.virus_update_id = datFileVersion.ToString();
                        }
                        else
                        {
                            newAntiVirus.virus_update_id = "";
                        }

                        if (newAntiVirus.product_name != "" && newAntiVirus.product_name != null)
                        {
                            newAntiVirus.service_status = CheckProductServiceStatus(name, machineName);
                            bFoundAV = true;
                            avi = newAntiVirus;
                        }
                        else
                        {
                            newAntiVirus.service_status = NOT_INSTALLED;
                        }
                    }
                    if (bFoundAV)
                    {
                        CompareAVOutput();
                    }
                }
                RecordProductFound(bFoundAV, log, avi);
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error Get_MCAFEE_VIRUSSCAN_ENTERPRISE_AVProductInfo2", Constants.logToFile);
            }
        }

        private String CreateTrendMicroPaternVersion(String oldPatern)
        {
            String patternNum = "";
            int digits = 2;
            int section2Length = 3;
            int totalSectionLength = section2Length + digits;

            String seperator = ".";

            try
            {
                patternNum = oldPatern.Substring(0, oldPatern.Length - (totalSectionLength)) + seperator +
                    oldPatern.Substring(oldPatern.Length - (totalSectionLength), section2Length) + seperator + oldPatern.Substring(oldPatern.Length - (digits));
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, string.Format("ElviRex -> Error CreateTrendMicroPaternVersion(oldPatern {0}) ", oldPatern), Constants.logToFile);
            }
            return patternNum;
        }

        // Log function calls to streamline the debug messages of Antivirus info retrieval
        private void RecordProductChecking(String product)
        {
            Constants.Logging("DEB:", null, String.Format(" AV: Checking for {0} ", product), RunScripts.bDebugLogging) ;
        }

        private void RecordProductFound(Boolean blFound, String product, AVInformation pFoundInfoCanBeNULL)
        {
            String avLogging = "NOT Found";
            if (blFound)
            {
                avLogging = "FOUND";
                if (pFoundInfoCanBeNULL != null && pFoundInfoCanBeNULL.service_status != NOT_INSTALLED)
                {
                    avLogging += String.Format(" Ver: {0}, Status: {1}, Pattern_Date: {2}, Prod: {3}", 
                        pFoundInfoCanBeNULL.product_version, pFoundInfoCanBeNULL.service_status, 
                        pFoundInfoCanBeNULL.virus_update_date, pFoundInfoCanBeNULL.product_name);
                }
            }
            Constants.Logging("NORMAL:", null, String.Format(" AV: {0} {1}", product, avLogging), Constants.logToFile);
        }

        // This function returns a value that tells the caller if the string that was passed is null or is a string. 0 --> string is null.  0 = NULL 1 != NULL
        private ReturnStringCode CheckObjectValueForNull(String value)
        {
            if (value == null)
            {
                return ReturnStringCode.STRING_NULL;
            }
            return ReturnStringCode.STRING_NOT_NULL;
        }

        // This Line formats the filePath so the iniFile.cs can delimit the path for us.
        private string BuildIniFileAddress(string filePath)
        {
            return ("\\\\" + machineName + "\\" + filePath).Replace(':', '$');
        }

        private ZenvivioXMLData GetVersionIDFromXMLFileAddress(String file)
        {
            string _zenvivio_package_version = "";
            string _zenvivio_release_date = "";
            ZenvivioXMLData xmlData = new ZenvivioXMLData();
            try
            {
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new System.IO.StreamReader(BuildIniFileAddress(file), Encoding.GetEncoding("ISO-8859-9")), new System.Xml.XmlReaderSettings { CloseInput = true }))
                {
                    while (reader.Read())
                    {
                        if (reader.IsStartElement())
                        {
                            if (reader.Name == "SpursPackage")
                            {
                                _zenvivio_package_version = reader.GetAttribute("PackageVersion");

                                // Get the Date value from the base value in the XML
                                _zenvivio_release_date = reader.GetAttribute("ReleaseDate");
                                // Reads to the child sub element to filter out what package is being searched for from the XML file.....
                                reader.ReadToDescendant("SpursPackageType");

                                if (reader.Name == "SpursPackageType" && reader.GetAttribute("PackageType") == "ThreatDefAgent")
                                {
                                    xmlData._zenvivio_package_version = _zenvivio_package_version;
                                    xmlData._zenvivio_release_date = _zenvivio_release_date;
                                }
                            }
                            _zenvivio_package_version = "";
                            _zenvivio_release_date = "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> Exception Error GetVersionIDFromXMLFileAddress", Constants.logToFile);
            }
            return xmlData;
        }

        private string BinaryDateToString(byte[] binaryValues)
        {
            string strDate = "";
            try
            {
                strDate = DateTime.FromFileTime(BitConverter.ToInt64(binaryValues, 0)).ToString("yyyy-MM-dd") + ZERO_TIME;
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error BinaryDateToString", Constants.logToFile);
            }
            return strDate;
        }

        public static string GetINIFileValue(string iniFilePath, string keySectionName, string keyName)
        {
            int size = 256;
            StringBuilder returnString = new StringBuilder(size);
            string defaultReturnValue = "";
            string resultString = "";

            try
            {
                // Can be both 0 and -1 for failure or not found.
                if (GetPrivateProfileString(keySectionName, keyName, defaultReturnValue, returnString, size, iniFilePath) != 0)
                {
                    resultString = returnString.ToString();
                }
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error GetINIFileValue", Constants.logToFile);
            }
            return resultString;
        }

        public static string GetRegistryDwordDate(String regKeyPath, String regValueName, String machineName)
        {
            UIntPtr registryKeyHandle = UIntPtr.Zero;
            UIntPtr rootKeyHandle = HKEY_LOCAL_MACHINE;

            string strDate = "";
            try
            {
                //https://msdn.microsoft.com/en-us/library/windows/desktop/ms724814(v=vs.85).aspx
                if (machineName != null)
                {
                    RegConnectRegistry(String.Format(@"\\{0}", machineName), HKEY_LOCAL_MACHINE, out rootKeyHandle);
                }

                if (RegOpenKeyEx_DllImport(rootKeyHandle, regKeyPath, 0, KEY_READ | KEY_WOW64_64KEY, out registryKeyHandle) != 0)
                {
                    RegOpenKeyEx_DllImport(rootKeyHandle, regKeyPath, 0, KEY_READ | KEY_WOW64_32KEY, out registryKeyHandle);
                }
                Int32 size = 4;
                RegistryValueKind pvtype = RegistryValueKind.Unknown;
                byte[] pvdata = new byte[4];
                        
                if (RegQueryValueEx(registryKeyHandle, regValueName, 0, ref pvtype, pvdata, ref size) == 0)
                {
                    uint secondsSince1970 = BitConverter.ToUInt32(pvdata, 0);

                    DateTime converted = new DateTime(1970, 1, 1);
                    converted = converted.AddSeconds(secondsSince1970);
                    strDate = converted.ToString("yyyy-MM-dd") + ZERO_TIME;
                }

            }
            catch(Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error GetRegistryDwordDate", Constants.logToFile);
            }

            if (UIntPtr.Zero != registryKeyHandle)
            {
                RegCloseKey(registryKeyHandle);
            }
            registryKeyHandle = UIntPtr.Zero;

            if (HKEY_LOCAL_MACHINE != rootKeyHandle)
            {
                RegCloseKey(rootKeyHandle);
            }
            return strDate;
        }

        public static string GetRegistryDwordDate2(String regKeyPath, String regValueName, String machineName, Boolean isInWOW6432Node)
        {
            UIntPtr registryKeyHandle = UIntPtr.Zero;
            UIntPtr rootKeyHandle = HKEY_LOCAL_MACHINE;

            string strDate = "";
            try
            {
                //https://msdn.microsoft.com/en-us/library/windows/desktop/ms724814(v=vs.85).aspx
                if (machineName != null)
                {
                    RegConnectRegistry(String.Format(@"\\{0}", machineName), HKEY_LOCAL_MACHINE, out rootKeyHandle);
                }

                if (RegOpenKeyEx_DllImport(rootKeyHandle, regKeyPath, 0, KEY_READ | KEY_WOW64_64KEY, out registryKeyHandle) != 0)
                {
                    RegOpenKeyEx_DllImport(rootKeyHandle, regKeyPath, 0, KEY_READ | KEY_WOW64_32KEY, out registryKeyHandle);
                }
                Int32 size = 4;
                RegistryValueKind pvtype = RegistryValueKind.Unknown;
                byte[] pvdata = new byte[4];
                        
                if (RegQueryValueEx(registryKeyHandle, regValueName, 0, ref pvtype, pvdata, ref size) == 0)
                {
                    uint secondsSince1970 = BitConverter.ToUInt32(pvdata, 0);

                    DateTime converted = new DateTime(1970, 1, 1);
                    converted = converted.AddSeconds(secondsSince1970);
                    strDate = converted.ToString("yyyy-MM-dd") + ZERO_TIME;
                }

            }
            catch(Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error GetRegistryDwordDate", Constants.logToFile);
            }

            if (UIntPtr.Zero != registryKeyHandle)
            {
                RegCloseKey(registryKeyHandle);
            }
            registryKeyHandle = UIntPtr.Zero;

            if (HKEY_LOCAL_MACHINE != rootKeyHandle)
            {
                RegCloseKey(rootKeyHandle);
            }
            return strDate;
        }

        public static byte[] GetRegistryKeyBinaryValue(String regKeyPath, String regValueName, String machineName)
        {
            UIntPtr registryKeyHandle = UIntPtr.Zero;
            UIntPtr rootKeyHandle = HKEY_LOCAL_MACHINE;
            int dataSize = 0;
            byte[] value = null;
            RegistryValueKind pvtype = RegistryValueKind.Unknown;
            int ReadingRegistry = Success;

            try
            {
                //https://msdn.microsoft.com/en-us/library/windows/desktop/ms724814(v=vs.85).aspx
                if (machineName != null)
                {
                    RegConnectRegistry(String.Format(@"\\{0}", machineName), HKEY_LOCAL_MACHINE, out rootKeyHandle);
                }

                if (RegOpenKeyEx_DllImport(rootKeyHandle, regKeyPath, 0, KEY_READ | KEY_WOW64_64KEY, out registryKeyHandle) != 0
                    && RegOpenKeyEx_DllImport(rootKeyHandle, regKeyPath, 0, KEY_READ | KEY_WOW64_32KEY, out registryKeyHandle) != 0)
                {
                    ReadingRegistry = FileNotFound;
                }

                if (ReadingRegistry == Success)
                {
                    value = new byte[1024]; // dummy value for getting the actual size
                    RegQueryValueEx(registryKeyHandle, regValueName, 0, ref pvtype, value, ref dataSize);
                    value = new Byte[dataSize];
                    if (RegQueryValueEx(registryKeyHandle, regValueName, 0, ref pvtype, value, ref dataSize) != 0)
                    {
                        value = null;   // the value is missing
                    }
                }
            }
            catch (Exception ex)
            {

                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error GetRegistryKeyBinaryValue", Constants.logToFile);
            }

            if (UIntPtr.Zero != registryKeyHandle)
            {
                RegCloseKey(registryKeyHandle);
            }
            registryKeyHandle = UIntPtr.Zero;

            if (HKEY_LOCAL_MACHINE != rootKeyHandle)
            {
                RegCloseKey(rootKeyHandle);
            }
            return value;
        }

        public static byte[] GetRegistryKeyBinaryValue2(String regKeyPath, String regValueName, String machineName, bool isInWOW6432Node)
        {
            UIntPtr registryKeyHandle = UIntPtr.Zero;
            UIntPtr rootKeyHandle = HKEY_LOCAL_MACHINE;
            int dataSize = 0;
            byte[] value = null;
            RegistryValueKind pvtype = RegistryValueKind.Unknown;
            int ReadingRegistry = Success;

            try
            {
                //https://msdn.microsoft.com/en-us/library/windows/desktop/ms724814(v=vs.85).aspx
                if (machineName != null)
                {
                    RegConnectRegistry(String.Format(@"\\{0}", machineName), HKEY_LOCAL_MACHINE, out rootKeyHandle);
                }

                if (isInWOW6432Node)
                {
                    if (RegOpenKeyEx_DllImport(rootKeyHandle, regKeyPath, 0, KEY_READ | KEY_WOW64_64KEY, out registryKeyHandle) != 0)
                    {
                        ReadingRegistry = FileNotFound;
                    }
                }
                else
                {
                    if (RegOpenKeyEx_DllImport(rootKeyHandle, regKeyPath, 0, KEY_READ | KEY_WOW64_32KEY, out registryKeyHandle) != 0)
                    {
                        ReadingRegistry = FileNotFound;
                    }
                }

                if (ReadingRegistry == Success)
                {
                    value = new byte[1024]; // dummy value for getting the actual size
                    RegQueryValueEx(registryKeyHandle, regValueName, 0, ref pvtype, value, ref dataSize);
                    value = new Byte[dataSize];
                    if (RegQueryValueEx(registryKeyHandle, regValueName, 0, ref pvtype, value, ref dataSize) != 0)
                    {
                        value = null;   // the value is missing
                    }
                }

            }
            catch (Exception ex)
            {

                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error GetRegistryKeyBinaryValue", Constants.logToFile);
            }

            if (UIntPtr.Zero != registryKeyHandle)
            {
                RegCloseKey(registryKeyHandle);
            }
            registryKeyHandle = UIntPtr.Zero;

            if (HKEY_LOCAL_MACHINE != rootKeyHandle)
            {
                RegCloseKey(rootKeyHandle);
            }
            return value;
        }

        public static string GetRegistryKeyValue(String regKeyPath, String regValueName, String machineName)
        {
            UIntPtr registryKeyHandle = UIntPtr.Zero;
            UIntPtr rootKeyHandle = HKEY_LOCAL_MACHINE;
            uint pvtype;
            StringBuilder value = new StringBuilder(4000);
            int valueSize = value.Capacity;
            int ReadingRegistry = Success;
            try
            {
                //https://msdn.microsoft.com/en-us/library/windows/desktop/ms724814(v=vs.85).aspx
                if (machineName != null)
                {
                    RegConnectRegistry(String.Format(@"\\{0}", machineName), HKEY_LOCAL_MACHINE, out rootKeyHandle);
                }

                if (RegOpenKeyEx_DllImport(rootKeyHandle, regKeyPath, 0, KEY_READ | KEY_WOW64_64KEY, out registryKeyHandle) != 0
                    && RegOpenKeyEx_DllImport(rootKeyHandle, regKeyPath, 0, KEY_READ | KEY_WOW64_32KEY, out registryKeyHandle) != 0)
                {
                    ReadingRegistry = FileNotFound;
                }

                if (ReadingRegistry == Success)
                {
                    RegQueryValueEx_DllImport(registryKeyHandle, regValueName, 0, out pvtype, value, ref valueSize);
                }
                else
                {
                    return null;
                }

            } catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error GetRegistryKeyValue", Constants.logToFile);
            } finally
            {
                if (UIntPtr.Zero != registryKeyHandle)
                {
                    RegCloseKey(registryKeyHandle);
                }
                registryKeyHandle = UIntPtr.Zero;

                if (HKEY_LOCAL_MACHINE != rootKeyHandle)
                {
                    RegCloseKey(rootKeyHandle);
                }
            }
            

            return value.ToString();
        }

        public static string GetRegistryKeyValue2(String regKeyPath, String regValueName, String machineName, bool isInWOW6432Node)
        {
            UIntPtr registryKeyHandle = UIntPtr.Zero;
            UIntPtr rootKeyHandle = HKEY_LOCAL_MACHINE;
            uint pvtype;
            StringBuilder value = new StringBuilder(4000);
            int valueSize = value.Capacity;
            int ReadingRegistry = Success;
            try
            {
                //https://msdn.microsoft.com/en-us/library/windows/desktop/ms724814(v=vs.85).aspx
                if (machineName != null)
                {
                    RegConnectRegistry(String.Format(@"\\{0}", machineName), HKEY_LOCAL_MACHINE, out rootKeyHandle);
                }

                if (isInWOW6432Node)
                {
                    if (RegOpenKeyEx_DllImport(rootKeyHandle, regKeyPath, 0, KEY_READ | KEY_WOW64_64KEY, out registryKeyHandle) != 0)
                    {
                        ReadingRegistry = FileNotFound;
                    }
                }
                else
                {
                    if (RegOpenKeyEx_DllImport(rootKeyHandle, regKeyPath, 0, KEY_READ | KEY_WOW64_32KEY, out registryKeyHandle) != 0)
                    {
                        ReadingRegistry = FileNotFound;
                    }
                }

                if (ReadingRegistry == Success)
                {
                    RegQueryValueEx_DllImport(registryKeyHandle, regValueName, 0, out pvtype, value, ref valueSize);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error GetRegistryKeyValue", Constants.logToFile);
            }
            finally
            {
                if (UIntPtr.Zero != registryKeyHandle)
                {
                    RegCloseKey(registryKeyHandle);
                }
                registryKeyHandle = UIntPtr.Zero;

                if (HKEY_LOCAL_MACHINE != rootKeyHandle)
                {
                    RegCloseKey(rootKeyHandle);
                }
            }


            return value.ToString();
        }

        private string CheckProductServiceStatus(string prodService, string machineName)
        {
            string status = "";
            ServiceController[] services;
            ServiceController service = null;
            try
            {
                if (machineName != null)
                {
                    services = ServiceController.GetServices(machineName);
                }
                else
                {
                    services = ServiceController.GetServices();
                }

                foreach (ServiceController candidate in services)
                {
                    if (candidate.ServiceName == prodService)
                    {
                        service = candidate;
                        break;
                    }
                }

                if (service != null)
                {
                    switch (service.Status)
                    {
                        case ServiceControllerStatus.Stopped:
                            status = "Stopped";
                            break;
                        case ServiceControllerStatus.Running:
                            status = "Running";
                            break;
                        default:
                            status = "Stopped";
                            break;
                    }
                }
                else
                {
                    status = NOT_INSTALLED;
                }
            }
            catch (Exception ex) // In the event the service isn't installed, it will throw an error instead of returning null.
            {
                status = NOT_INSTALLED;
                Constants.Logging("ERROR:", ex, string.Format("ElviRex -> CheckProductServiceStatus Exception finding service {0}", prodService), Constants.logToFile);
            }
            return status;
        }

        private void CompareAVOutput()
        {
            try
            {
                //DateGrabbed came back as nothing when not installed from old code so we are putting this check in place here to behave the same way.
                if ((newAntiVirus.service_status != NOT_INSTALLED) && (newAntiVirus.virus_update_date != ""))
                {
                    DateTime goodDate;
                    DateTime.TryParse(goodAntiVirus.virus_update_date, out goodDate);    // MinValue when it can't be read
                    DateTime newDate = Convert.ToDateTime(newAntiVirus.virus_update_date);

                    if (goodDate != DateTime.MinValue)
                    {
                        if ((newDate > DateTime.MinValue) && (newDate >= goodDate))
                        {
                            goodAntiVirus = newAntiVirus;
                            goodAntiVirus.complete_code = RunScripts.Complete_Code;
                        }
                    }
                    else if (newAntiVirus != null)
                    {
                        goodAntiVirus = newAntiVirus;
                        goodAntiVirus.complete_code = RunScripts.Complete_Code;
                    }
                }
            } catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error CompareAVOutput", Constants.logToFile);
            }
        }
       
        private void CompareGoodAVProdWithWinAVProdOutput()
        {
            try
            {
                if (goodAntiVirus.IsDate36HoursOld)
                {
                    DateTime goodDate = Convert.ToDateTime(goodAntiVirus.virus_update_date);
                    DateTime newDate = Convert.ToDateTime(newAntiVirus.virus_update_date);

                    if (goodDate < newDate)
                    {
                        goodAntiVirus = newAntiVirus;
                    }
                }
            }
            catch (Exception ex)
            {
                Constants.Logging("ERROR:", ex, "ElviRex -> AntiVirusInforamtion Exception Error CompareGoodAVProdWithWinAVProdOutput", Constants.logToFile);
            }
        }
    }
}

/*
 * Holds the settings for one PowerShell monitor run and gives the running script helper calls back
 * to the service. The constructor passes the archive XML to Serialize, which fills the private
 * fields. Those fields then serve as defaults for the request methods, which use MonID and
 * m_compID when the caller passes 0, so the object must be built before any of them is called.
 * Almost every helper follows one pattern: it formats a tagged request string, sends it through
 * Request.SendRequest with one of the request codes below, and logs failures through
 * Request.RecordErrMsg. It logs successes only when bDebugging is set. The script writes results
 * into Details, FireActions, Var0-Var9, multiResults and alertState, which hold the outcome of the
 * run.
 */
using System;
using System.Collections.Generic;
using ReqRespDNClient;
using System.Security;
using System.Management.Automation;
using System.Collections;

namespace CalriTor
{
	// ***************************************************************************
	//          PowerShellScriptMonitor
	// 
	// Provides a new script monitor type to use PowerShell rather than VBScript
	// ***************************************************************************

	public class PSMonScriptObj
	{
		// Monitor Request Codes
		const int RID_RUN_MONITOR = 1;
		/// <summary>
		/// Each method below passes one of these codes as the first argument of Request.SendRequest
		/// to choose the service operation, so a value here must match the one the receiving side
		/// handles.
		/// </summary>
		const int RID_PING_HOST = 6;
		const int RID_CLIENT_LOGIN = 30;
		const int RID_SECURE_PING_HOST = 32;
		const int RID_DATA_EXCHANGE_PUT = 34;
		const int RID_DATA_EXCHANGE_GET = 35;
		const int RID_GET_LONG_RUNNING_TXN_RESULT = 40;
		const int RID_GET_MONITOR_STATUS = 202;
		const int RID_SEND_DEVICE_PROPS = 232;
		const int RID_PS_GETSTATID = 248;
		const int RID_PS_RECORDSTAT = 249;
		const int RID_PS_GETSCRIPTDATA = 250;
		const int RID_PS_STORESCRIPTDATA = 251;
		const int RID_SEND_EMAIL = 252;
		const int RID_GET_CUSTOM_PROP = 278;
		const int RID_SIMPLE_GET_PROP_FOR_SERVER = 318;
		const int RID_SET_CUSTOM_PROP = 325;
		const int RID_TO_LOG = 350;
		const int RID_RUN_ACTION = 383;
		const int RID_SET_MONITOR_STATUS = 412;
		const int RID_GET_CREDENTIALS_FOR_SCRIPT = 534;
		const int RID_GET_CREDENTIALS_OBJ_FOR_SCRIPT = 570;

		#region State
		/// <summary>
		/// Written by the script. ReportResults copies its current value into each
		/// MonitorMultiResults entry it adds.
		/// </summary>
		public bool FireActions = false;
		public bool IgnoreScriptErrors = false;
		/// <summary>
		/// Bit flags read from the AC archive entry. Bit value 1 unlocks the plain-text
		/// TargetDomain, TargetUsername and TargetPassword getters, and bit value 2 unlocks
		/// TargetCredentials. With AC=0 the strings read "Not Available" and the credential is
		/// null.
		/// </summary>
		public UInt32 m_iAllowCredsAccess = 0;
		/// <summary>
		/// Serialize sets this to true only when SKIPIMPERSONATE reads exactly 1. Any other number,
		/// such as 2, leaves it false.
		/// </summary>
		public bool m_bSkipImpersonate = false;

		/// <summary>
		/// Each of these is filled once by Serialize from the archive entry it names, with "" or 0
		/// as the fallback argument of ReadFromArchive.
		/// </summary>
		string m_compName;
		string m_alias;
		UInt32 m_compID;
		UInt32 m_monID;
		string m_groupPath;
		string m_monTitle;
		/// <summary>
		/// Target account read from DOMAIN, USER and PASSWORD. Blank values are allowed here, and
		/// TargetCredentials checks their lengths before building a credential.
		/// </summary>
		string m_userDomainMightBeBlank;
		string m_userNameMightBeBlank;
		string m_userPasswordMightBeBlank;
		/// <summary>
		/// The archive text exactly as the constructor received it. Only the private VarsXML getter
		/// reads it back.
		/// </summary>
		string m_varsXML;
		/// <summary>
		/// Script text from the SCRIPT entry. InternalReplaceScript can overwrite it after
		/// construction.
		/// </summary>
		string m_script;

		/// <summary>
		/// When true, the request methods also log their successful calls and the values they send
		/// or receive. Failures are logged either way.
		/// </summary>
		public bool bDebugging = false;
		/// <summary>
		/// Changed only by SetMonitorStatus, which leaves it at one of 1, 18 or 2. It starts at 0
		/// until that method is called.
		/// </summary>
		public int alertState = 0;
		#endregion

		/// <summary>
		/// Fetches a stored credential for this monitor by key and credential type, reads U, D and
		/// P from the reply archive, and builds a PSCredential. It returns null when the send
		/// fails, when the return code is not S_SUCCESS, or when the joined user name or the
		/// password is empty.
		/// </summary>
		public PSCredential GetCredentialsObj(string serverNameOrKey, CredType ct)
		{
			string user = "";
			string domain = "";
			string password = "";

			Request req = new Request();
			Request.rrCode retCode = Request.rrCode.S_SUCCESS;

			if (bDebugging)
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Requesting Creds for {0}, type={1}", serverNameOrKey, ct.ToString()));

			string Reply = "";
			// There are two failure paths, both of which log and return null before any parsing:
			// SendRequest returning false, or SendRequest returning true with a code other than
			// S_SUCCESS.
			if (req.SendRequest(RID_GET_CREDENTIALS_OBJ_FOR_SCRIPT, string.Format("<KEY>{0}</KEY><CTYPE>{1}</CTYPE><MID>{2}</MID>", serverNameOrKey, ct.ToString(), m_monID), ref Reply, ref retCode, true, "PSMonScriptObj") == false)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Can't Retrieve Creds Obj RETURN CODE:{0}]", retCode));
				return null;
			}
			else if (retCode != Request.rrCode.S_SUCCESS)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Can't Retrieve Creds Obj RETURN CODE:{0}]", retCode));
				return null;
			}

			XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
			arch.SetXML(Reply);							// Read archive in
			arch.ReadFromArchive("U", ref user, "");	// Get U
			arch.ReadFromArchive("D", ref domain, "");	// Get D
			arch.ReadFromArchive("P", ref password, "");	// Get P

			if (domain.Length > 0)
				user = string.Format("{0}\\{1}", domain, user);

			// This check runs after the join, so a non-empty domain with an empty user passes it.
			// For example, "D1" and "" give "D1\", which has length 3.
			if (user.Length == 0)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Creds have empty username so returning null from GetCredentialsObj", retCode));
				return null;
			}
			if (password.Length == 0)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Creds have empty password so returning null from GetCredentialsObj", retCode));
				return null;
			}

			// The PSCredential constructor used here takes a SecureString, so the plain password
			// is copied into one character by character.
			SecureString pwd = new SecureString();
			foreach (char c in password)
				pwd.AppendChar(c);

			return new PSCredential(user, pwd);
		}

		/// <summary>
		/// Same request shape as GetCredentialsObj but with its own request code, and it returns
		/// the three parts separately instead of a PSCredential. It returns true as soon as the
		/// reply is parsed, even if any part is empty, and returns false with all three outs left
		/// as "" when the request fails.
		/// </summary>
		public bool GetCredentials(string serverNameOrKey, CredType ct, out string username, out string domainOrInformation, out string password)
		{
			// The outs are assigned first so that every return path leaves them defined, as C#
			// requires for out parameters.
			username = "";
			domainOrInformation = "";
			password = "";

			Request req = new Request();
			Request.rrCode retCode = Request.rrCode.S_SUCCESS;

			if (bDebugging)
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Requesting Creds for {0}, type={1}", serverNameOrKey, ct.ToString()));

			string Reply = "";
			if (req.SendRequest(RID_GET_CREDENTIALS_FOR_SCRIPT, string.Format("<KEY>{0}</KEY><CTYPE>{1}</CTYPE><MID>{2}</MID>", serverNameOrKey, ct.ToString(), m_monID), ref Reply, ref retCode, true, "PSMonScriptObj") == false)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Can't Retrieve Creds RETURN CODE:{0}]", retCode));
				return false;
			}
			else if (retCode != Request.rrCode.S_SUCCESS)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Can't Retrieve Creds RETURN CODE:{0}]", retCode));
				return false;
			}

			XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
			arch.SetXML(Reply);							// Read archive in
			arch.ReadFromArchive("U", ref username, "");	// Get U
			arch.ReadFromArchive("D", ref domainOrInformation, "");	// Get D
			arch.ReadFromArchive("P", ref password, "");	// Get P

			return true;
		}

		#region Public Accessors
		/// <summary>
		/// The getters from here to MonTitle are read-only views of fields filled by Serialize.
		/// MonitorTitle and MonTitle return the same field.
		/// </summary>
		public string ComputerName
		{
			get { return m_compName; }
		}
		public string ComputerAlias
		{
			get { return m_alias; }
		}
		public UInt32 MachineID
		{
			get { return m_compID; }
		}
		public UInt32 MonID
		{
			get { return m_monID; }
		}
		public string GroupPath
		{
			get { return m_groupPath; }
		}
		public string MonitorTitle
		{
			get { return m_monTitle; }
		}
		public string MonTitle
		{
			get { return m_monTitle; }
		}
		/// <summary>
		/// Returns the stored domain only when bit value 1 of m_iAllowCredsAccess is set. AC=1 or
		/// AC=3 returns it, while AC=0 or AC=2 returns the literal "Not Available".
		/// </summary>
		public string TargetDomain
		{
			get
			{
				if ((m_iAllowCredsAccess & 1) != 0)
					return m_userDomainMightBeBlank;

				return "Not Available";
			}
		}
		/// <summary>
		/// Gated on the same bit as TargetDomain, so the two are always available or unavailable
		/// together.
		/// </summary>
		public string TargetUsername
		{
			get
			{
				if ((m_iAllowCredsAccess & 1) != 0)
					return m_userNameMightBeBlank;

				return "Not Available";
			}
		}
		/// <summary>
		/// Same bit-1 gate as TargetDomain. When allowed, the password is handed out as plain text.
		/// </summary>
		public string TargetPassword
		{
			get
			{
				if ((m_iAllowCredsAccess & 1) != 0)
					return m_userPasswordMightBeBlank;
				
				return "Not Available";
			}
		}
		/// <summary>
		/// Gated by bit value 2 instead of 1. AC=2 yields the credential object while the plain
		/// strings read "Not Available", and AC=3 yields both.
		/// </summary>
		public PSCredential TargetCredentials
		{
			get
			{
				if ((m_iAllowCredsAccess & 2) == 0)
					return null;

				// Format the user info for the PSCredentials object constructor
				string user = m_userNameMightBeBlank;
				if (m_userDomainMightBeBlank.Length > 0)
					user = string.Format("{0}\\{1}", m_userDomainMightBeBlank, m_userNameMightBeBlank);
				
				if (user.Length == 0)
				{
					Request.RecordErrMsg("PSMonScriptObj", string.Format("Creds have empty username so returning null from TargetCredentials"));
					return null;
				}
				if (m_userPasswordMightBeBlank.Length == 0)
				{
					Request.RecordErrMsg("PSMonScriptObj", string.Format("Creds have empty password so returning null from TargetCredentials"));
					return null;
				}
				
				SecureString pwd = new SecureString();
				foreach (char c in m_userPasswordMightBeBlank)
					pwd.AppendChar(c);

				return new PSCredential(user, pwd);
			}
		}
		
		string VarsXML
		{
			get {return m_varsXML;}
		}

		public string Script
		{
			get { return m_script; }
		}
		
		/// <summary>
		/// Only the text returned by Script changes. Serialize does not run again, so every other
		/// field keeps its archive value.
		/// </summary>
		public void InternalReplaceScript(string s)
		{
			m_script = s;
		}
		#endregion

		// **********************************************************************
		//	
		//				Monitor Exposable Enums...
		//	
		// **********************************************************************
		#region Monitor Exposable Enums

		public enum MonitorStatusCodes : int
		{
			/// <summary>
			/// These numbers go over the wire as integers: ChangeMonitorStatus sends them through
			/// Convert.ToInt16, and GetMonitorStatus casts them back from a reply. Renumbering a
			/// member changes what is sent and how replies are read.
			/// </summary>
			msUNKNOWN = 0,
			msOK = 1,
			msALERT = 2,
			msERROR = 3,
			msDISABLED = 6,
			msALERT_GREEN = 17,
			msALERT_RED = 18
		}
		/// <summary>
		/// Each property mirrors one enum member, so a caller holding only this object can read
		/// obj.msOK and the others without naming the nested enum type.
		/// </summary>
		public MonitorStatusCodes msOK { get { return MonitorStatusCodes.msOK; } }
		public MonitorStatusCodes msALERT { get { return MonitorStatusCodes.msALERT; } }
		public MonitorStatusCodes msERROR { get { return MonitorStatusCodes.msERROR; } }
		public MonitorStatusCodes msUNKNOWN { get { return MonitorStatusCodes.msUNKNOWN; } }
		public MonitorStatusCodes msDISABLED { get { return MonitorStatusCodes.msDISABLED; } }
		public MonitorStatusCodes msALERT_GREEN { get { return MonitorStatusCodes.msALERT_GREEN; } }
		public MonitorStatusCodes msALERT_RED { get { return MonitorStatusCodes.msALERT_RED; } }
		#endregion
		// **********************************************************************
		//	
		//				Script exposable variables...
		//	
		// **********************************************************************
		#region Script Exposable Variables
		//* details property
		public string Details = "";
		//* Var0 property
		public string Var0 = "";
		//* Var1 property
		public string Var1 = "";
		//* Var2 property
		public string Var2 = "";
		//* Var3 property
		public string Var3 = "";
		//* Var4 property
		public string Var4 = "";
		//* Var5 property
		public string Var5 = "";
		//* Var6 property
		public string Var6 = "";
		//* Var7 property
		public string Var7 = "";
		//* Var8 property
		public string Var8 = "";
		//* Var9 property
		public string Var9 = "";

		/// <summary>
		/// Grows by one entry per ReportResults call. Nothing in this class removes entries.
		/// </summary>
		public List<MonitorMultiResults> multiResults = new List<MonitorMultiResults>();
		/// <summary>
		/// A snapshot of Details and FireActions at the moment ReportResults was called, tagged
		/// with the item name passed to it.
		/// </summary>
		public class MonitorMultiResults
		{
			public bool FireActions = false;
			public string Details = "";
			public string Item = "";
		}

		#endregion

		// **********************************************************************
		//	
		//				Constructors
		//	
		// **********************************************************************
		public PSMonScriptObj(bool bDeg, string varsArchiveXML)
		{
			// Set before Serialize and before any request method, so the debug flag applies to
			// every later call on this object.
			bDebugging = bDeg;

			// Cache VarXML
			m_varsXML = varsArchiveXML;

			// Read the XMLArchive into local variables
			XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
			// Serialize must run here, because MonID, MachineID, the target account and the Var
			// fields used by the other methods come only from this archive.
			arch.SetXML(varsArchiveXML);
			Serialize(arch);

			// ALWAYS write this out to the log to aid in determining if/when a PowerShell Script Monitor is started;
			Request.RecordErrMsg("HandlePowerShellScriptMonitor", string.Format("Received script for monitor MID {0}, CID {1}", m_monID, m_compID));
		}

		// **********************************************************************
		//	
		//				Serialize
		//	
		// **********************************************************************
		/// <summary>
		/// Reads the script object's settings from the archive.
		/// </summary>
		/// <param name="arch"></param>
		private void  Serialize(XMLArchive arch)
		{
			// The flag is read into a local number first, so the later check can require exactly 1
			// before setting m_bSkipImpersonate.
			UInt32 iSkipImpersonate = 0;

			arch.ReadFromArchive("SCRIPT", ref m_script, "");
			arch.ReadFromArchive("MONID", ref m_monID, 0);
			arch.ReadFromArchive("COMPUTER", ref m_compName, "");
			arch.ReadFromArchive("MACHINEID", ref m_compID, 0);
			arch.ReadFromArchive("USER", ref m_userNameMightBeBlank, "");
			arch.ReadFromArchive("DOMAIN", ref m_userDomainMightBeBlank, "");
			arch.ReadFromArchive("PASSWORD", ref m_userPasswordMightBeBlank, "");
			arch.ReadFromArchive("GROUPPATH", ref this.m_groupPath, "");
			arch.ReadFromArchive("MONTITLE", ref this.m_monTitle, "");
			arch.ReadFromArchive("AC", ref this.m_iAllowCredsAccess, 0);
			arch.ReadFromArchive("SKIPIMPERSONATE", ref iSkipImpersonate, 0);

			UInt32 iVarCount = 0;
			// Reads entries VAR0 up to VAR{n-1}, and only the first ten land in fields.
			// VARCOUNT=12 still reads VAR10 and VAR11, but the default branch drops them.
			// VARCOUNT=3 fills Var0-Var2 and leaves Var3-Var9 at "".
			arch.ReadFromArchive("VARCOUNT", ref iVarCount, 0);
			for (UInt32 ivCTR = 0; ivCTR < iVarCount; ivCTR++)
			{
				string varName = "";
				arch.ReadFromArchive(string.Format("VAR{0}", ivCTR), ref varName, "");
				switch (ivCTR)
				{
					case 0:
						Var0 = varName;
						break;
					case 1:
						Var1 = varName;
						break;
					case 2:
						Var2 = varName;
						break;
					case 3:
						Var3 = varName;
						break;
					case 4:
						Var4 = varName;
						break;
					case 5:
						Var5 = varName;
						break;
					case 6:
						Var6 = varName;
						break;
					case 7:
						Var7 = varName;
						break;
					case 8:
						Var8 = varName;
						break;
					case 9:
						Var9 = varName;
						break;
					default:
						break;
				}
			}
			arch.ReadFromArchive("ALIAS", ref m_alias, "");

			if (iSkipImpersonate == 1)
				m_bSkipImpersonate = true;

		}

		// **********************************************************************
		//	
		//				SetMonitorStatus
		//	
		// **********************************************************************
		public void SetMonitorStatus(MonitorStatusCodes monState)
		{
			// Three-way mapping. msOK or msALERT_GREEN store 1, and msERROR or msALERT_RED store
			// 18. Every other value, including msALERT itself, msUNKNOWN (0) and msDISABLED (6),
			// stores 2.
			switch (monState)
			{
					// Allow either the generic or the UX specific equivalent
				case MonitorStatusCodes.msOK:
				case MonitorStatusCodes.msALERT_GREEN:
					alertState = Convert.ToInt16(MonitorStatusCodes.msOK);
					break;

					// Allow either the generic or the UX specific equivalent
				case MonitorStatusCodes.msERROR:
				case MonitorStatusCodes.msALERT_RED:
					alertState = Convert.ToInt16(MonitorStatusCodes.msALERT_RED);
					break;

					// Map all other values to the 'standard' generic equivalent
				default:
					alertState = Convert.ToInt16(MonitorStatusCodes.msALERT);
					break;
			}
		}

		// ***************************************************************************
		//	
		//				GetStatID
		//	
		// ***************************************************************************
		public UInt32 GetStatID(string name, int unit = 0)
		{
			// Starts as "0", so the debug line before the request logs 0, and the final conversion
			// has a numeric string if the reply is never written.
			string sReturnedStatID = "0";

			Request req = new Request();
			Request.rrCode retCode = Request.rrCode.S_SUCCESS;

			if (bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Requesting STATID [MONID:{0}; NAME:{1}; STATID:{2}]", MonID, name, sReturnedStatID));
			}

			// Request the Value...
			string reqValue = string.Format("<MONID>{0}</MONID><STATNAME>{1}</STATNAME><UNIT>{2}</UNIT>", MonID, name, unit);
			// The reply string itself is the stat ID. Success is judged only by the boolean from
			// SendRequest, and retCode is just logged.
			if (req.SendRequest(RID_PS_GETSTATID, reqValue, ref sReturnedStatID, ref retCode, true, "PSMonScriptObj") == false)
			{
				// Process Error...
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Can't Retrieve STATID [MONID:{0}; NAME:{1}; UNIT: {2}; STATID:{3}; RETURN CODE:{4}]", MonID, name, unit, sReturnedStatID, retCode));
			}
			else
			{
				if (bDebugging)
				{
					Request.RecordErrMsg("PSMonScriptObj", string.Format("Retrieved STATID [MONID:{0}; NAME:{1}; STATID:{2}; UNIT: {3}; RETURN CODE:{4}]", MonID, name, sReturnedStatID, unit, retCode));
				}
			}

			// Prepending "0" makes an empty reply convert to 0 instead of throwing: "" becomes
			// "0", and "57" becomes "057", which is 57. A reply with non-digit characters still
			// makes Convert.ToUInt32 throw.
			return Convert.ToUInt32("0" + sReturnedStatID);
		}

		// **********************************************************************
		//	
		//				RecordStat - Float
		//	
		// **********************************************************************
		public void RecordStat(UInt32 statID, float objectValue)
		{
			// Sends one value for a stat ID, normally one returned by GetStatID. The reply string
			// is not read.
			string sReturnValue = "";

			Request req = new Request();
			Request.rrCode retCode = Request.rrCode.S_SUCCESS;

			if (bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Sending Data from RecordStat [MONID:{0}; STATID:{1}]", MonID, statID));
				
			}

			// The "F7" format always writes seven decimals, so 1.5f is sent as "1.5000000".
			// float.ToString uses the current culture, so the decimal separator follows it.
			string reqValue = string.Format("<STATID>{0}</STATID><VAL>{1}</VAL>", Convert.ToString(statID), objectValue.ToString("F7"));
			if (req.SendRequest(RID_PS_RECORDSTAT, reqValue, ref sReturnValue, ref retCode, true, "PSMonScriptObj") == false)
			{
				// Process Error...
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Failed to Send Data from RecordStat. [MONID:{0}; STATID:{1}; RETURN CODE:{2}]", MonID, statID, retCode));
			}
			else
			{
				if (bDebugging)
				{
					Request.RecordErrMsg("PSMonScriptObj", string.Format("Sent Data from RecordStat. [MONID:{0}; STATID:{1}; RETURN CODE:{2}]", MonID, statID, retCode));
				}
			}
		}

		// **********************************************************************
		//	
		//				GetValue
		//	
		// **********************************************************************
		public string GetValue(string name)
		{
			// NOTE: The value will be returned as a string...
			string sReturnedValue = "";

			// Reads a value keyed by this monitor's MONID and the given name, the same two keys
			// StoreValue sends. The reply is returned as-is, so a failed call returns whatever the
			// reply holds, starting from "".
			Request req = new Request();
			Request.rrCode retCode = Request.rrCode.S_SUCCESS;

			if (bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Getting Stored Value for GetValue. [MONID:{0}; NAME:{1}; DATA:{2}]", MonID, name, sReturnedValue));
			}

			// Request the Value...
			string reqValue = string.Format("<MONID>{0}</MONID><NAME>{1}</NAME>", MonID, name);
			if (req.SendRequest(RID_PS_GETSCRIPTDATA, reqValue, ref sReturnedValue, ref retCode, true, "PSMonScriptObj") == false)
			{
				// Process Error...
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Failed to Get Stored Value for GetValue. [MONID:{0}; NAME:{1}; RETURN CODE:{2}; DATA:{3}]", MonID, name, retCode, sReturnedValue));
			}
			else
			{
				if (bDebugging)
				{
					Request.RecordErrMsg("PSMonScriptObj", string.Format("Received Stored Value for GetValue. [MONID:{0}; NAME:{1}; RETURN CODE:{2}; DATA:{3}]", MonID, name, retCode, sReturnedValue));
				}
			}

			return sReturnedValue;
		}

		// ***************************************************************************
		//	
		//				SetComputerCustomPropByID
		//	
		// ***************************************************************************
		public void SetComputerCustomPropByID(int computerID, string propName, string propVal)
		{
			// Writes a custom property on a computer. The request tags it TYPE C and sends the
			// computer ID as ID, with propName and propVal placed unescaped inside NAME and VAL.
			string sReturnedValue = "";

			Request.rrCode retCode = Request.rrCode.S_SUCCESS;
			Request req = new Request();

			// A computerID of 0 means this monitor's own computer, taken from MACHINEID in the
			// archive.
			if (computerID == 0)
				computerID = (int)this.m_compID;

			if (bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Setting Custom Value for CustomProp. [CID:{0}; NAME:{1}; DATA:{2}]", computerID, propName, sReturnedValue));

			}

			// Request the Value...
			string reqValue = string.Format("<TYPE>C</TYPE><ID>{0}</ID><NAME>{1}</NAME><VAL>{2}</VAL>", computerID, propName, propVal);
			if (req.SendRequest(RID_SET_CUSTOM_PROP, reqValue, ref sReturnedValue, ref retCode, true, "PSMonScriptObj") == false)
			{
				// Process Error...
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Failed to Set Custom Value for CustomProp. [CID:{0}; NAME:{1}; VAL:{2}; RETURN CODE:{3}; DATA:{4}]", computerID, propName, propVal, retCode, sReturnedValue));
			}
			else
			{
				if (bDebugging)
				{
					Request.RecordErrMsg("PSMonScriptObj", string.Format("Received Custom Value for CustomProp. [CID:{0}; NAME:{1}; DATA:{2}]", computerID, propName, sReturnedValue));
				}
			}
		}

		// ***************************************************************************
		//	
		//				ChangeMonitorStatus
		//	
		// ***************************************************************************
		public void ChangeMonitorStatus(int monitorID, MonitorStatusCodes monStatus, string statusText)
		{
			// Changes the status of any monitor by ID. The request also sends this monitor's title
			// and ID as CALLER and CALLERID, identifying where the change came from.
			string sReturnedValue = "";

			Request.rrCode retCode = Request.rrCode.S_SUCCESS;
			Request req = new Request();

			// A monitorID of 0 targets this monitor itself.
			if (monitorID == 0)
				monitorID = (int)this.m_monID;

			// monStatus is sent as its raw enum number, so msALERT_RED goes out as 18. It does not
			// pass through the three-way mapping in SetMonitorStatus.
			if (bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Setting Status for Monitor. [MONID:{0}; STATUS:{1}; DATA:{2}]", monitorID, Convert.ToInt16(monStatus), sReturnedValue));
				
			}

			// Request the Value...
			string reqValue = string.Format("<MID>{0}</MID><STAT>{1}</STAT><DESC>{2}</DESC><CALLER>{3}</CALLER><CALLERID>{4}</CALLERID>", monitorID, Convert.ToInt16(monStatus), statusText, m_monTitle, m_monID);
			if (req.SendRequest(RID_SET_MONITOR_STATUS, reqValue, ref sReturnedValue, ref retCode, true, "PSMonScriptObj") == false)
			{
				// Process Error...
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Failed to Set Status for Monitor. [MONID:{0}; STATUS:{1}; STATUSTEXT:{2}; RETURN CODE:{3}; DATA:{4}]", monitorID, Convert.ToInt16(monStatus), statusText, retCode, sReturnedValue));
			}
			else
			{
				if (bDebugging)
				{
					Request.RecordErrMsg("PSMonScriptObj", string.Format("Received Status for Monitor. [MONID:{0}; STATUS:{1}; DATA:{2}]", monitorID, Convert.ToInt16(monStatus), sReturnedValue));
				}
			}
		}

		// ***************************************************************************
		//	
		//				CustomProp
		//	
		// ***************************************************************************
		public string CustomProp(string name)
		{// NOTE: The value is returned as a string...
			// Reads a custom property keyed by MonID as OID. By contrast,
			// SetComputerCustomPropByID keys by the computer ID. Failure returns the reply as-is,
			// starting from "".
			string sReturnedValue = "";

			Request req = new Request();
			Request.rrCode retCode = Request.rrCode.S_SUCCESS;

			if (bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Getting Custom Value for CustomProp. [MONID:{0}; NAME:{1}; DATA:{2}]", MonID, name, sReturnedValue));
				
			}

			// Request the Value...
			string reqValue = string.Format("<OID>{0}</OID><OT>1</OT><NAME>{1}</NAME>", MonID, name);			// OT must = 1
			if (req.SendRequest(RID_GET_CUSTOM_PROP, reqValue, ref sReturnedValue, ref retCode, true, "PSMonScriptObj") == false)
			{
				// Process Error...
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Failed to Get Custom Value for CustomProp. [MONID:{0}; NAME:{1}; RETURN CODE:{2}; DATA:{3}]", MonID, name, retCode, sReturnedValue));
			}
			else
			{
				if (bDebugging)
				{
					Request.RecordErrMsg("PSMonScriptObj", string.Format("Received Custom Value for CustomProp. [MONID:{0}; NAME:{1}; RETURN CODE:{2}; DATA:{3}]", MonID, name, retCode, sReturnedValue));
				}
			}

			return sReturnedValue;
		}

		// ***************************************************************************
		//	
		//				ReportResults
		//	
		// ***************************************************************************
		public void ReportResults(string item = "")
		{
			// Call this after setting Details and FireActions for one item. Their values are
			// copied at call time, so changing those fields afterwards does not alter entries
			// already added.
			MonitorMultiResults mmr = new MonitorMultiResults();
			mmr.Details = this.Details;
			mmr.FireActions = this.FireActions;
			mmr.Item = item;

			this.multiResults.Add(mmr);
		}

		// ***************************************************************************
		//	
		//				InventoryValue
		//	
		// ***************************************************************************
		public string InventoryValue(UInt32 propertyID, UInt32 computerID = 0)
		{
			// NOTE: InventoryProps will be returned as a string...
			string sReturnedValue = "";

			// Returns the inventory property as the raw reply string, sending PID and CID. The
			// reply starts as "" and is returned unchanged if the call fails.
			Request req = new Request();
			Request.rrCode retCode = Request.rrCode.S_SUCCESS;
	
			// A computerID of 0, which is also the default, falls back to this monitor's computer.
			if (computerID == 0)
				computerID = m_compID;

			if (bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Getting Inventory Value. [PropID:{0}; CompID:{1}]", propertyID, computerID));
				
			}

			// Request the Value...
			string reqValue = string.Format("<PID>{0}</PID><CID>{1}</CID>", propertyID, computerID);
			if (req.SendRequest(RID_SIMPLE_GET_PROP_FOR_SERVER, reqValue, ref sReturnedValue, ref retCode, true, "PSMonScriptObj") == false)
			{
				// Process Error...
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Failed to Get Inventory Value. [PropID:{0}; CompID:{1}; RETURN CODE:{2}; DATA:{3}]", propertyID, computerID, retCode, sReturnedValue));
			}
			else
			{
				if (bDebugging)
				{
					Request.RecordErrMsg("PSMonScriptObj", string.Format("Received Inventory Value. [PropID:{0}; CompID:{1}; RETURN CODE:{2}; DATA:{3}]", propertyID, computerID, retCode, sReturnedValue));
				}
			}

			return sReturnedValue;
		}

		// **************************************************************************
		// 
		//					RunMonitor
		// 
		// **************************************************************************
		public void RunMonitor(UInt32 monitorID)
		{
			// Logs its start even when bDebugging is off, then asks the service to run the given
			// monitor. Only a false result from SendRequest is logged, and neither response nor
			// retCode is read afterwards.
			Request req = new Request();

			Request.RecordErrMsg("PSMonScriptObj", string.Format("Starting monitor {0} from script", monitorID));

			string response = "";
			Request.rrCode retCode = Request.rrCode.S_SUCCESS;
			if (req.SendRequest(RID_RUN_MONITOR, string.Format("<MonitorID>{0}</MonitorID>", monitorID), ref response, ref retCode, true, "PSMonScriptObj") == false)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Monitor {0} failed to run.  Return code: {1}", monitorID, retCode));
			}
		}

		// ***************************************************************************
		//	
		//				SendMail
		//	
		// ***************************************************************************
		public void SendMail(string toAddress, string fromAddress, string emailSubject, string emailBody)
		{
			// Puts the four arguments into TO, FROM, SUBJECT and BODY tags as given. Only the two
			// addresses appear in the log lines.
			string sReturnedValue = "";

			Request req = new Request();
			Request.rrCode retCode = Request.rrCode.S_SUCCESS;

			if (bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Sending Email Information. [TO:{0}; FROM:{1}]", toAddress, fromAddress));
			}

			// Request the Value...
			string reqValue = string.Format("<TO>{0}</TO><FROM>{1}</FROM><SUBJECT>{2}</SUBJECT><BODY>{3}</BODY>", toAddress, fromAddress, emailSubject, emailBody);
			if (req.SendRequest(RID_SEND_EMAIL, reqValue, ref sReturnedValue, ref retCode, true, "PSMonScriptObj") == false)
			{
				// Process Error...
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Failed to Send Email Information to the service from SendMail (mon). [TO:{0}; FROM:{1}; RETURN CODE:{2}]", toAddress, fromAddress, retCode.ToString()));
			}
			else
			{
				if (bDebugging)
				{
					Request.RecordErrMsg("PSMonScriptObj", string.Format("Sent Email Information to the service from SendMail (mon). [TO:{0}; FROM:{1}; RETURN CODE:{2}]", toAddress, fromAddress, retCode.ToString()));
				}
			}
		}

		// ***************************************************************************
		//	
		//				StoreValue
		//	
		// ***************************************************************************
		public void StoreValue(string name, string value)
		{
			// Stores a named string under this monitor's MONID, using the same MONID and NAME pair
			// that GetValue reads.
			string sReturnedValue = "";

			Request req = new Request();
			Request.rrCode retCode = Request.rrCode.S_SUCCESS;

			if (bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Sending StoreValue to Service. [MONID:{0}; NAME:{1}]", MonID, name));
			}

			// Request the Value...
			string reqValue = string.Format("<MONID>{0}</MONID><NAME>{1}</NAME><VAL>{2}</VAL> ", MonID, name, value);
			if (req.SendRequest(RID_PS_STORESCRIPTDATA, reqValue, ref sReturnedValue, ref retCode, true, "PSMonScriptObj") == false)
			{
				// Process Error...
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Failed to Send StoreValue to Service. [MONID:{0}; NAME:{1}; RETURN CODE:{2}]", MonID, name, retCode));
			}
			else
			{
				if (bDebugging)
				{
					Request.RecordErrMsg("PSMonScriptObj", string.Format("Sent StoreValue to Service. [MONID:{0}; NAME:{1}; RETURN CODE:{2}]", MonID, name, retCode));
				}
			}
		}

		// **************************************************************************
		//	
		//					GetMonitorStatus
		//	
		// **************************************************************************
		public MonitorStatusCodes GetMonitorStatus(string computerName, string monitorName, int value)
		{
			// Looks up a monitor's status by computer name, monitor title and type number,
			// building the request with XMLArchive instead of a format string. It returns
			// msUNKNOWN when the send fails or the reply has no <STAT>...</STAT> pair.
			string Reply = "";
			MonitorStatusCodes sRet = MonitorStatusCodes.msUNKNOWN;

			Request req = new Request();
			Request.rrCode retCode = Request.rrCode.S_SUCCESS;

			// OSGuess is always written as an empty string. The type number is written as text
			// under MTy with eMonitorType as an extra argument.
			XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamWRITE);
			arch.WriteToArchive("OC", computerName);		// Write "OC"
			arch.WriteToArchive("OSGuess", "");				// Write "OSGuess"
			arch.WriteToArchive("MT", monitorName);		// Write "MT"
			arch.WriteToArchive("MTy", Convert.ToString(value), "eMonitorType");		// Write "MTy"

			if (req.SendRequest(RID_GET_MONITOR_STATUS, arch.GetXML(), ref Reply, ref retCode, true, "PSMonScriptObj") == false)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Failed to send value to the service to save."));
			}
			else
			{
				string sBeginKey = "<STAT>";
				string sEndKey = "</STAT>";
				string sEchoStat = "";

				int nBegin = Reply.IndexOf(sBeginKey);
				// The end tag is searched only from the start tag onward. A reply with
				// <STAT>2</STAT> yields "2", which is prefixed to "02" and cast to msALERT. An
				// empty <STAT></STAT> gives "0", which is msUNKNOWN. A number outside the enum is
				// still cast and returned as-is.
				if (nBegin != -1 && Reply.IndexOf(sEndKey, nBegin) != -1)
				{
					// Crop out the nameSpace + beginning of response.
					sEchoStat = Reply.Substring(nBegin + sBeginKey.Length);
					// Crop out the end of the response.
					sRet = (MonitorStatusCodes)Convert.ToUInt16("0" + sEchoStat.Substring(0, sEchoStat.IndexOf(sEndKey)));
				}
			}

			return sRet;
		}

		// **************************************************************************
		//	
		//				ToLog
		//	
		// **************************************************************************
		public void ToLog(string value)
		{
			// Every message is prefixed before sending: ToLog("done") sends
			// <MSG>MONITOR_SCRIPT_LOG: done</MSG>. Failures are logged locally with this monitor's
			// ID.
			string Reply = "";

			const string logPrefix = "MONITOR_SCRIPT_LOG: ";
			string sMsg = logPrefix + value;

			Request req = new Request();
			Request.rrCode retCode = Request.rrCode.S_SUCCESS;

			// Request the Value...
			string reqValue = string.Format("<MSG>{0}</MSG>", sMsg);
			if (req.SendRequest(RID_TO_LOG, reqValue, ref Reply, ref retCode, true, "PSMonScriptObj") == false)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Failed to send Monitor ToLog to Service. [MONID:{0}; RETURN CODE:{1}]", MonID, retCode));
			}
			else
			{
				if (bDebugging)
				{
					Request.RecordErrMsg("PSMonScriptObj", string.Format("Sent Monitor ToLog to Service. [MONID:{0}; RETURN CODE:{1}]", MonID, retCode));
				}
			}
		}

		// ***************************************************************************
		//	
		//				GetMonitorList
		//	
		// ***************************************************************************
		/// <summary>
		/// Returns the monitors of the given computer, or of this one when none is given.
		/// </summary>
		/// <returns></returns>
		public Hashtable GetMonitorList( int compID = -1 )
		{
			// Goes through APICalls instead of a request code. If CreateMonitorList throws, the
			// result is the still-empty table given one key, the failure text, mapped to null, so
			// the caller gets the error as a key rather than an exception.
			Hashtable hashReturn = new Hashtable();
			
			// -1 is the default and means this monitor's machine. MachineID is converted from
			// UInt32 to int for the call.
			if ( compID == -1 )
				compID = Convert.ToInt32( this.MachineID );

			try
			{
				APICalls oAPICalls = new APICalls();
				hashReturn = oAPICalls.CreateMonitorList( compID, this.ComputerName );
			}
			catch (Exception ex)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Failed to get the monitor list. [MachineID:{0}] {1}", compID, ex.Message));
				hashReturn[string.Format("Failed to get the monitor list. [MachineID:{0}]", compID)] = null;
			}
			return hashReturn;
		}
		
		// ***************************************************************************
		//	
		//				GetServerList
		//	
		// ***************************************************************************
		/// <summary>
		/// Returns the servers of the given group.
		/// </summary>
		/// <returns></returns>
		public Hashtable GetServerList( int groupID = -1, int includeChildGroups = -1 )
		{
			// Follows the same pattern as GetMonitorList, including the error-as-key result on an
			// exception.
			Hashtable hashReturn = new Hashtable();

			// -1 for either argument is turned into 0 before the call, so GetServerList() asks for
			// group 0 with includeChildGroups 0. Other values, including other negatives, are
			// passed through unchanged.
			if ( groupID == -1 )
				groupID = 0;

			if ( includeChildGroups == -1 )
				includeChildGroups = 0;
							
			try
			{
				APICalls oAPICalls = new APICalls();
				hashReturn = oAPICalls.CreateServerList( groupID, includeChildGroups, this.ComputerName );
			}
			catch (Exception ex)
			{
				Request.RecordErrMsg("PSMonScriptObj", string.Format("Failed to get the server list. [groupID:{0}] {1}", groupID, ex.Message));
				hashReturn[string.Format("Failed to get the server list. [groupID:{0}]", groupID)] = null;
			}
			
			return hashReturn;
		}

	}
}

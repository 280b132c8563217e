/*
 * Sends calls to an external API through Request.SendExternalAPIRequest and turns the replies into
 * results a script can use. ackAlert returns the reply text. The list methods parse the XML reply
 * with CreateAPIHashtable into a Hashtable that maps each element's ID attribute to a Hashtable of
 * its other attributes. A failure is logged with Request.RecordErrMsg and also written into the
 * result: appended to the returned string, or added as a message key with a null value. Each call
 * builds its own Request.
 */
using System;
using System.Collections;
using System.Xml;
using ReqRespDNClient;

namespace CalriTor
{
    public class APICalls
    {
        /// <summary>
        /// Builds the query fragment from the three arguments; for example errID 42, ackAlerts 1
        /// and ackedBy "ops" give "&amp;ERRID=42&amp;ACKALERTS=1&amp;ACKBY=ops".
        /// </summary>
        public string ackAlert(long errID, int ackAlerts, string ackedBy)
        {
            // Passed by ref to the request, which writes the reply text here; this text is what
            // the method returns.
            string retStr = "";
            try
            {
                string methodName = "APICalls-AcknowledgeAlert";
                Request req = new Request();

                if (!req.SendExternalAPIRequest("ACK_ALERT", "&ERRID=" + errID + "&ACKALERTS=" + ackAlerts + "&ACKBY=" + ackedBy, ref retStr, false, methodName))
                {
                    Request.RecordErrMsg(methodName, String.Format("Failed to Acknowledge Alert. [Error ID:{0}; Acknowledge By:{1}]", errID, ackedBy));
                    // Appended rather than assigned, so the caller gets any reply text followed by
                    // the failure message.
                    retStr += String.Format("Failed to Acknowledge Alert. [Error ID:{0}; Acknowledge By:{1}]", errID, ackedBy);
                }
            }
            catch (Exception e)
            {
                Request.RecordErrMsg("APICalls-AcknowledgeAlert", String.Format("Failed to Acknowledge Alert. [Error ID:{0}; Acknowledge By:{1}] {2}", errID, ackedBy, e.Message));
                // The exception text is written to the log only, not to the string returned to the
                // caller.
                retStr += String.Format("Failed to Acknowledge Alert. [Error ID:{0}; Acknowledge By:{1}]", errID, ackedBy);
            }

            return retStr;
        }

        /// <summary>
        /// ComputerName appears only in error messages. For example, groupID 5 and
        /// includeChildGroups 1 give "&amp;GID=5&amp;ALL=1&amp;XML=1".
        /// </summary>
        public Hashtable CreateServerList(int groupID, int includeChildGroups, string ComputerName)
        {
            Hashtable retval = new Hashtable();
            try
            {
                string returnsString = "";
                string methodName = "APICalls-CreateServerList";
                string xmlSearchTag = "server";

                Request req = new Request();

                if (!req.SendExternalAPIRequest("GET_SERVER_LIST", "&GID=" + groupID + "&ALL=" + includeChildGroups + "&XML=1", ref returnsString, false, methodName))
                {
                    Request.RecordErrMsg(methodName, String.Format("Failed to get API Server Information output. [ComputerName:{0}; groupID:{1}]", ComputerName, groupID));
                    // An error is reported as a message key with a null value. The table is still
                    // empty here, so Add cannot collide with an existing key.
                    retval.Add(String.Format("Failed to get API Server Information output. [ComputerName:{0}; groupID:{1}]", ComputerName, groupID), null);
                }
                else
                {
                    // CreateAPIHashtable catches its own exceptions and adds its own error key to
                    // the same table, so parse failures do not reach the catch below.
                    this.CreateAPIHashtable(xmlSearchTag, ref returnsString, ref retval);
                }
            }
            catch (Exception e)
            {
                Request.RecordErrMsg("APICalls-CreateServerList", String.Format("Failed to get API Server Information output. [ComputerName:{0}; groupID:{1}] {2}", ComputerName, groupID, e.Message));
                // Uses the indexer instead of Add so that a key already present is overwritten,
                // rather than Add throwing again inside the catch.
                retval[String.Format("Failed to get API Server Information output. [ComputerName:{0}; groupID:{1}]", ComputerName, groupID)] = null;
            }

            return retval;
        }

        /// <summary>
        /// compID 12 gives "&amp;CID=12&amp;FORMAT_DATE=1". ComputerName is used only in error
        /// messages.
        /// </summary>
        public Hashtable CreateMonitorList(int compID, string ComputerName)
        {
            Hashtable retval = new Hashtable();
            try
            {
                string returnsString = "";
                string methodName = "APICalls-CreateMonitorList";
                string xmlSearchTag = "monitor";

                Request req = new Request();

                if (!req.SendExternalAPIRequest("GET_MONITOR_INFO", "&CID=" + compID + "&FORMAT_DATE=1", ref returnsString, false, methodName))
                {
                    Request.RecordErrMsg(methodName, String.Format("Failed to get API Monitor Information output. [ComputerName:{0}; MachineID:{1}]", ComputerName, compID));
                    retval.Add(String.Format("Failed to get API Monitor Information output. [ComputerName:{0}; MachineID:{1}]", ComputerName, compID), null);
                }
                else
                {
                    this.CreateAPIHashtable(xmlSearchTag, ref returnsString, ref retval);
                }
            }
            catch (Exception e)
            {
                Request.RecordErrMsg("APICalls-CreateMonitorList", String.Format("Failed to get API Monitor Information output. [ComputerName:{0}; MachineID:{1}] {2}", ComputerName, compID, e.Message));
                retval[String.Format("Failed to get API Monitor Information output. [ComputerName:{0}; MachineID:{1}]", ComputerName, compID)] = null;
            }

            return retval;
        }

        /// <summary>
        /// Fills mainList with one entry per element named xmlSearchTag. For example, &lt;monitor
        /// ID="7" name="cpu"/&gt; becomes mainList["7"] = {name:"cpu"}. If no element matches,
        /// nothing is added and no error is recorded.
        /// </summary>
        public void CreateAPIHashtable(string xmlSearchTag, ref string returnedAPIString, ref Hashtable mainList)
        {
            try
            {
                string id = "";
                XmlDocument doc = new XmlDocument();
                // An empty or malformed reply makes LoadXml throw, and the catch turns that into
                // an error key.
                doc.LoadXml(returnedAPIString);

                // Matches elements with this exact tag name at any depth in the document, in
                // document order.
                XmlNodeList arch = doc.GetElementsByTagName(xmlSearchTag);

                for (int i = 0; i < arch.Count; i++)
                {
                    Hashtable fields = new Hashtable();

                    foreach (XmlAttribute attribute in arch[i].Attributes)
                    {
                        // The ID attribute is matched without regard to case, so "id" and "Id"
                        // also count; it becomes the outer key and is left out of the field table.
                        if (attribute.Name.ToUpper() == "ID")
                        {
                            id = attribute.Value;
                        }
                        else
                        {
                            fields.Add(attribute.Name, attribute.Value);
                        }
                    }

                    // Add throws on a duplicate id. The catch then records one error key, and
                    // entries added before it stay in the table.
                    mainList.Add(id, fields);
                }
            }
            catch (Exception e)
            {
                Request.RecordErrMsg("APICalls-CreateAPIHashtable", String.Format("Failed to read the API {0} list. [{1}]", xmlSearchTag, e.Message));
                // The key includes the exception message, which keeps it apart from the failure
                // keys the callers add.
                mainList[String.Format("Failed to read the API {0} list. [{1}]", xmlSearchTag, e.Message)] = null;
            }

            return;
        }
    }
}

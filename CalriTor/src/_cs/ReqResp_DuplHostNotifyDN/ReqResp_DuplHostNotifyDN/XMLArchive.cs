using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ReqRespDNClient
{
    public enum eXMLArchiveMode
    {
        xamREAD,
        xamWRITE
    }

    /// <summary>
    /// The archive the service and the helper exchange: an XML fragment with no root, one element per entry,
    /// &lt;NAME&gt;value&lt;/NAME&gt;.  A name read again takes the next element of that name.
    /// </summary>
    public class XMLArchive
    {
        private List<XElement> m_elements = new List<XElement>();
        private readonly Dictionary<string, int> m_timesRead = new Dictionary<string, int>();

        // One list of elements serves both modes: SetXML fills it for reading, WriteToArchive adds to it
        public XMLArchive(eXMLArchiveMode mode)
        {
        }

        public void SetXML(string xml)
        {
            m_elements = XElement.Parse("<ARCHIVE>" + xml + "</ARCHIVE>").Elements().ToList();
            m_timesRead.Clear();
        }

        public string GetXML()
        {
            return String.Concat(m_elements.Select(e => e.ToString(SaveOptions.DisableFormatting)));
        }

        public void WriteToArchive(string name, string value, string type = null)
        {
            XElement e = new XElement(name, value);
            if (type != null)
                e.SetAttributeValue("type", type);
            m_elements.Add(e);
        }

        private XElement NextElement(string name)
        {
            int timesRead;
            m_timesRead.TryGetValue(name, out timesRead);
            XElement e = m_elements.Where(x => x.Name.LocalName == name).Skip(timesRead).FirstOrDefault();
            if (e != null)
                m_timesRead[name] = timesRead + 1;
            return e;
        }

        public void ReadFromArchive(string name, ref string value, string defaultValue)
        {
            XElement e = NextElement(name);
            value = e != null ? e.Value : defaultValue;
        }

        public void ReadFromArchive(string name, ref uint value, uint defaultValue)
        {
            XElement e = NextElement(name);
            if (e == null || !uint.TryParse(e.Value, out value))
                value = defaultValue;
        }

        public void ReadFromArchive(string name, ref int value, int defaultValue)
        {
            XElement e = NextElement(name);
            if (e == null || !int.TryParse(e.Value, out value))
                value = defaultValue;
        }

        public void ReadFromArchive(string name, ref long value, long defaultValue)
        {
            XElement e = NextElement(name);
            if (e == null || !long.TryParse(e.Value, out value))
                value = defaultValue;
        }

        public void ReadFromArchive(string name, ref eMonitorStatus value, eMonitorStatus defaultValue)
        {
            int number = 0;
            ReadFromArchive(name, ref number, (int)defaultValue);
            value = (eMonitorStatus)number;
        }

        public void ReadFromArchive(string name, ref Dictionary<string, string> values)
        {
            values = new Dictionary<string, string>();
            XElement e = NextElement(name);
            if (e != null)
            {
                foreach (XElement child in e.Elements())
                    values[child.Name.LocalName] = child.Value;
            }
        }

        public void ReadFromArchive(string name, ref List<string> values)
        {
            values = new List<string>();
            XElement e = NextElement(name);
            if (e != null)
                values.AddRange(e.Elements().Select(child => child.Value));
        }
    }
}

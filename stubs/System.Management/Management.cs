// STAND-IN for Windows' management instrumentation (System.Management / WMI), which Mono does not implement.
// It holds only the members ElviRex calls.  The instances come from a JSON file named by the environment
// variable WMI_STANDIN_DATA: an object mapping each WMI class name to an array of instances (property -> value).
// Class and property names match case-insensitively, as WMI's do.  Connect() fails, as on a machine whose WMI is
// off, when the variable is unset or the file can't be read.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public enum AuthenticationLevel
    {
        Default = 0,
        PacketPrivacy = 6
    }

    public class ManagementPath
    {
        internal readonly string m_path;

        public ManagementPath(string path)
        {
            m_path = path;
        }
    }

    public class ConnectionOptions
    {
        public AuthenticationLevel Authentication { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ManagementScope
    {
        private readonly ManagementPath m_path;
        internal JObject m_classes;

        public ManagementScope(ManagementPath path, ConnectionOptions options)
        {
            m_path = path;
        }

        public void Connect()
        {
            string dataFile = Environment.GetEnvironmentVariable("WMI_STANDIN_DATA");
            if (String.IsNullOrEmpty(dataFile))
            {
                throw new Exception(String.Format("WMI is not available for {0}: WMI_STANDIN_DATA is not set", m_path.m_path));
            }
            try
            {
                m_classes = JObject.Parse(File.ReadAllText(dataFile));
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Can't read the WMI data {0}: {1}", dataFile, ex.Message));
            }
        }
    }

    public class SelectQuery
    {
        internal readonly string m_className;

        public SelectQuery(string className)
        {
            m_className = className;
        }
    }

    public class ManagementObjectSearcher : System.ComponentModel.Component
    {
        private readonly ManagementScope m_scope;
        private readonly SelectQuery m_query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            m_scope = scope;
            m_query = query;
        }

        public ManagementObjectCollection Get()
        {
            if (m_scope.m_classes == null)
            {
                m_scope.Connect();
            }
            List<ManagementObject> instances = new List<ManagementObject>();
            JArray found = m_scope.m_classes.GetValue(m_query.m_className, StringComparison.OrdinalIgnoreCase) as JArray;
            if (found != null)
            {
                foreach (JObject instance in found)
                {
                    instances.Add(new ManagementObject(instance));
                }
            }
            return new ManagementObjectCollection(instances);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            m_instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return m_instances.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly JObject m_properties;

        internal ManagementObject(JObject properties)
        {
            m_properties = properties;
        }

        // A property's value (string, number, boolean or date), null when the instance doesn't have it
        public object this[string propertyName]
        {
            get
            {
                JValue value = m_properties.GetValue(propertyName, StringComparison.OrdinalIgnoreCase) as JValue;
                return value == null ? null : value.Value;
            }
        }
    }
}

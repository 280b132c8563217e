using System;
using System.Collections.Generic;

namespace CommandLine.Utility
{
    /// <summary>
    /// Command line arguments: NAME=value or a bare NAME, each with an optional leading '/', '-' or '--'.
    /// </summary>
    public class Arguments
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string[] OrigArgs;

        public Arguments(string[] args)
        {
            OrigArgs = args;
            foreach (string arg in args)
            {
                string s = arg;
                if (s.StartsWith("--"))
                    s = s.Substring(2);
                else if (s.StartsWith("/") || s.StartsWith("-"))
                    s = s.Substring(1);
                if (s.Length == 0)
                    continue;

                int idxEquals = s.IndexOf('=');
                if (idxEquals == -1)
                {
                    m_values[s] = "true";
                    continue;
                }

                string value = s.Substring(idxEquals + 1);
                if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                    value = value.Substring(1, value.Length - 2);
                m_values[s.Substring(0, idxEquals)] = value;
            }
        }

        /// <summary>
        /// The value of the argument, "true" for a bare switch, "" when it was not given.
        /// </summary>
        public string this[string name]
        {
            get
            {
                string value;
                return m_values.TryGetValue(name, out value) ? value : "";
            }
        }

        public bool Contains(string name)
        {
            return m_values.ContainsKey(name);
        }
    }
}

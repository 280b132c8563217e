// STAND-IN for the PowerShell engine (System.Management.Automation), which does not run on Mono and is not served
// for net48.  It holds only what CalriTor calls and RUNS NO SCRIPT: Pipeline.Invoke writes to stderr that it is a
// stand-in, the variables it was given (name and type) and the script, and returns no output and no errors.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security;

namespace System.Management.Automation
{
    public class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }
        public SecureString Password { get; private set; }
    }

    public class PSObject
    {
    }
}

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        private readonly SessionStateProxy m_sessionState = new SessionStateProxy();

        internal Runspace()
        {
        }

        public SessionStateProxy SessionStateProxy
        {
            get { return m_sessionState; }
        }

        public void Open()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(m_sessionState);
        }

        public void Dispose()
        {
        }
    }

    public class SessionStateProxy
    {
        internal readonly Dictionary<string, object> m_variables = new Dictionary<string, object>();

        public void SetVariable(string name, object value)
        {
            m_variables[name] = value;
        }
    }

    public class CommandCollection
    {
        internal readonly List<string> m_scripts = new List<string>();

        public void AddScript(string scriptContents)
        {
            m_scripts.Add(scriptContents);
        }
    }

    public class PipelineReader<T>
    {
        private readonly Collection<T> m_items = new Collection<T>();

        public int Count
        {
            get { return m_items.Count; }
        }

        public Collection<T> ReadToEnd()
        {
            return m_items;
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly SessionStateProxy m_sessionState;
        private readonly CommandCollection m_commands = new CommandCollection();
        private readonly PipelineReader<object> m_error = new PipelineReader<object>();

        internal Pipeline(SessionStateProxy sessionState)
        {
            m_sessionState = sessionState;
        }

        public CommandCollection Commands
        {
            get { return m_commands; }
        }

        public PipelineReader<object> Error
        {
            get { return m_error; }
        }

        public Collection<PSObject> Invoke()
        {
            Console.Error.WriteLine("System.Management.Automation STAND-IN: no PowerShell engine runs here, the script is not run.");
            foreach (KeyValuePair<string, object> variable in m_sessionState.m_variables)
            {
                Console.Error.WriteLine("  variable ${0} ({1})", variable.Key, variable.Value == null ? "null" : variable.Value.GetType().FullName);
            }
            foreach (string script in m_commands.m_scripts)
            {
                Console.Error.WriteLine("  script: {0}", script);
            }
            return new Collection<PSObject>();
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.PowerShell
{
    // The namespace PSActScriptObj.cs imports; nothing in it is called
    internal static class NamespaceOfTheEngine
    {
    }
}

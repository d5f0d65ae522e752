// Stand-in for RunspaceConfiguration, the Windows PowerShell class that PowerShell 7 dropped. It
// holds an InitialSessionState of the real 7.x engine, loads a snap-in's stand-in module into it,
// and gives every runspace made from it the stand-in for the remote endpoint (RemoteEndpoint.psm1).
using System.IO;

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// The settings a runspace is created with.
    /// </summary>
    public class RunspaceConfiguration
    {
        private static readonly string m_Folder = Path.GetDirectoryName(typeof(RunspaceConfiguration).Assembly.Location);
        private readonly InitialSessionState m_State;

        private RunspaceConfiguration(InitialSessionState state)
        {
            m_State = state;
        }

        /// <summary>
        /// The default configuration, with the stand-in Invoke-Command in place of the cmdlet.
        /// </summary>
        public static RunspaceConfiguration Create()
        {
            InitialSessionState state = InitialSessionState.CreateDefault();
            state.ImportPSModule(new string[] { Path.Combine(m_Folder, "RemoteEndpoint.psm1") });
            return new RunspaceConfiguration(state);
        }

        /// <summary>
        /// Load a snap-in: its stand-in is the module file name + ".psm1" beside this assembly.
        /// Nothing reads the returned information, so it is null.
        /// </summary>
        public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
        {
            string module = Path.Combine(m_Folder, name + ".psm1");
            if (!File.Exists(module))
                throw new PSArgumentException("The Windows PowerShell snap-in '" + name + "' is not installed on this computer.");
            m_State.ImportPSModule(new string[] { module });
            warning = null;
            return null;
        }

        public static implicit operator InitialSessionState(RunspaceConfiguration config)
        {
            return config.m_State;
        }
    }
}

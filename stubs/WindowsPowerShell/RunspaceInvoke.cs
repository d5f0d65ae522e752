// Stand-in for RunspaceInvoke, the Windows PowerShell class that PowerShell 7 dropped; it hands the
// script on to the real 7.x engine.
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    /// <summary>
    /// Runs script text in a given runspace, and closes that runspace when disposed.
    /// </summary>
    public class RunspaceInvoke : IDisposable
    {
        private readonly Runspace m_Runspace;

        public RunspaceInvoke(Runspace runspace)
        {
            m_Runspace = runspace;
        }

        /// <summary>
        /// Run the script and return its output; its non-terminating errors are not returned.
        /// </summary>
        public Collection<PSObject> Invoke(string script)
        {
            using (PowerShell shell = PowerShell.Create())
            {
                shell.Runspace = m_Runspace;
                shell.AddScript(script);
                return shell.Invoke();
            }
        }

        public void Dispose()
        {
            m_Runspace.Dispose();
        }
    }
}

/*
 * Manages Exchange databases on a server for COM clients. It lists public folder and mailbox
 * databases, looks them up by position or by name, and mounts or dismounts them. Each public
 * operation goes through one of three helpers that pick a backend. While no user or password is
 * set, the 2007 object is tried first, and any exception it throws is discarded so the same call
 * is retried through Exch2010Interface. That class wraps each Exchange cmdlet in Invoke-Command
 * against the server's remote PowerShell endpoint, runs it in a fresh local runspace and turns
 * each result object into a CExch2k7Store. Positions are recomputed by a fresh query on every
 * call, so an index holds only while the server's database set is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Exch2007NetLibrary
{
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;
    using System.Security;

    /// <summary>
    /// ClassInterfaceType.None means COM clients reach this class only through IExch2k7Interface,
    /// and the ProgId is the name they create it by.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("04C1B10E-5CCA-3D8B-A219-4BAA5BF20DD1")]
    [ProgId("Exch2007NetLibrary.CExch2k7Interface")]
    public class CExch2k7Interface : IExch2k7Interface
    {
        /// <summary>
        /// Remote PowerShell backend; its credentials decide whether the helpers below try m_2007
        /// first.
        /// </summary>
        private Exch2010Interface m_2010;
        private Exch2007Interface m_2007;

        public CExch2k7Interface()
        {
            // Empty user and password make IsSet false, so each helper tries m_2007 first until
            // SetUserNameAndPassword stores a non-empty value.
            m_2010 = new Exch2010Interface("","");
            m_2007 = new Exch2007Interface();
        }
        /// <summary>
        /// Passing two empty strings turns the 2007-first behaviour back on; any non-empty value
        /// makes every later call skip m_2007.
        /// </summary>
        public void SetUserNameAndPassword(string user, string password)
        {
            m_2010.SetUsernameAndPassword(user, password);
        }
        /// <summary>
        /// Public folder databases come first, then mailbox databases, each in the order its query
        /// returns them (sorted by Name on the remote path); GetByNumber counts its index through
        /// this combined order.
        /// </summary>
        public List<IExch2k7Store> GetAllDataStores(string server)
        {
            List<IExch2k7Store> folders = this.GetAllFolders(server);
            List<IExch2k7Store> mailboxes = this.GetAllMailboxes(server);
            foreach (IExch2k7Store mbox in mailboxes)
            {
                folders.Add(mbox);
            }
            mailboxes.Clear();
            return folders;
        }
        /// <summary>
        /// Resolves the index to a store first and then issues the command by that store's group
        /// and name, so each call runs two server queries.
        /// </summary>
        protected void DisMountByNumberHelper(string command, string server, int index)
        {
            IExch2k7Store item = this.GetByNumber(server, index);
            if (item != null)
                this.DisMountHelper(command, server,item.Group, item.Name);
        }

        /// <summary>
        /// Builds the full listing only to count it, so each call queries the server again.
        /// </summary>
        public int GetDataStoreCount(string server)
        {
            List<IExch2k7Store> stores = this.GetAllDataStores(server);
            return stores.Count;
        }
        /// <summary>
        /// The index is zero-based over the GetAllDataStores order; an out-of-range index or a null
        /// entry throws ArgumentException with no message.
        /// </summary>
        public IExch2k7Store GetByNumber(string server, int index)
        {
            List<IExch2k7Store> stores = this.GetAllDataStores(server);
            if ((index >= 0) && (index < stores.Count))
            {
                List<IExch2k7Store>.Enumerator e = stores.GetEnumerator();
                // Advances index+1 times: for index 1 the test sees 1 and then 0 (two MoveNext
                // calls, landing on the second store) and stops when it sees -1.
                while ((index-- >= 0) && (e.MoveNext())){}
                if (e.Current != null)
                {
                    return e.Current;
                }
            }
            throw new ArgumentException();
        }
        public void MountDatabaseByNumber(string server, int index)
        {
            this.DisMountByNumberHelper("Mount-Database", server, index);
        }
        public void DismountDatabaseByNumber(string server, int index)
        {
            this.DisMountByNumberHelper("Dismount-Database", server, index);
        }
        public void DismountDatabaseByName(string server, string group, string name)
        {
            this.DisMountHelper("Dismount-Database", server, group, name);
        }
        public void MountDatabaseByName(string server, string group, string name)
        {
            this.DisMountHelper("Mount-Database", server, group, name);
        }
        /// <summary>
        /// The 2007 attempt runs only when no credentials are set; if it throws, the exception is
        /// discarded and the command goes through the remote path, so the caller sees only the
        /// remote path's outcome.
        /// </summary>
        protected void DisMountHelper(string command, string server, string group, string name)
        {
            if (m_2010.IsSet() == false)
            {
                try
                {
                    m_2007.DisMountHelper(command, server, group, name);
                    return;
                }
                catch (Exception)
                {
                }
            }
            m_2010.DisMountHelper(command, server, group, name);
        }

        /// <summary>
        /// Public folder databases, tagged with the type "folder".
        /// </summary>
        protected List<IExch2k7Store> GetAllFolders(string server)
        {
            return this.GetAllSubStoreImpl("Get-PublicFolderDatabase", server,"folder");
        }

        /// <summary>
        /// Mailbox databases, tagged with the type "mailbox".
        /// </summary>
        protected List<IExch2k7Store> GetAllMailboxes(string server)
        {
            return this.GetAllSubStoreImpl("Get-MailboxDatabase", server, "mailbox");
        }

        /// <summary>
        /// Mailbox databases are searched before public folder databases, so a name found in both
        /// resolves to the mailbox; a name found in neither throws ArgumentException.
        /// </summary>
        public IExch2k7Store GetByName(string server, string group, string name)
        {
            IExch2k7Store mbox = this.GetMailboxByName(server, group, name);
            if (mbox == null)
                mbox = this.GetFolderByName(server, group, name);
            if (mbox == null)
                throw new ArgumentException();
            return mbox;
        }
        protected IExch2k7Store GetMailboxByName(string server, string group, string name)
        {
            return this.GetStorageItemByName("Get-MailboxDatabase",server, group, name,"mailbox");
        }
        protected IExch2k7Store GetFolderByName(string server, string group, string name)
        {
            return this.GetStorageItemByName("Get-PublicFolderDatabase", server, group, name,"folder");
        }
        /// <summary>
        /// Uses the same fallback rule as DisMountHelper; a null returned by m_2007 is passed back
        /// as is, without trying the remote path.
        /// </summary>
        protected IExch2k7Store GetStorageItemByName(string command, string server, string group, string name, string type)
        {
            if (m_2010.IsSet() == false)
            {
                try
                {
                    return m_2007.GetStorageItemByName(command, server, group, name,type);
                }
                catch (Exception)
                {
                }
            }
            return m_2010.GetStorageItemByName(command, server, group, name, type);
        }
        /// <summary>
        /// Uses the same fallback rule; the type string is stamped onto every store built from the
        /// results.
        /// </summary>
        protected List<IExch2k7Store> GetAllSubStoreImpl(string command, string server, string type)
        {
            if (m_2010.IsSet() == false)
            {
                try
                {
                    return m_2007.GetAllSubStoreImpl(command, server, type);
                }
                catch (Exception)
                {
                }
            }
            return m_2010.GetAllSubStoreImpl(command, server, type);
        }
    }

    /// <summary>
    /// Runs Exchange cmdlets remotely through Invoke-Command with Kerberos and the stored
    /// credentials; each call opens and disposes its own runspace, so calls share no state beyond
    /// the user and password.
    /// </summary>
    class Exch2010Interface
    { 
        private string m_User;
        private string m_Password;
        public Exch2010Interface(string user, string password)
        {
            m_User = user;
            m_Password = password;
        }
        public void SetUsernameAndPassword(string user, string password)
        {
            m_User = user;
            m_Password = password;
        }
        public bool IsSet()
        {
            // True as soon as either the user or the password is non-empty.
            return m_User.Length > 0 || m_Password.Length > 0;
        }
        public void  DisMountHelper(string command, string server, string group, string name)
        {
            List<object> commands_to_run = new List<object>();
            // The name is embedded in a single-quoted literal inside the script text, and
            // -Confirm:$false suppresses the cmdlet's confirmation prompt so the command can run
            // unattended.
            commands_to_run.Add(MakeCommandIntoRemoteCommand(command + " -Identity '" + QuoteLiteral(name) + "' -Confirm:$false", server, m_User, m_Password));
            RunInExchangePipeline(commands_to_run, server);
        }

        /// <summary>
        /// Doubles each single quote so the value stays a single PowerShell single-quoted literal:
        /// a'b becomes a''b, and null passes through unchanged.
        /// </summary>
        protected static string QuoteLiteral(string value)
        {
            if (value == null)
                return value;
            return value.Replace("'", "''");
        }

        /// <summary>
        /// The cmdlet text becomes the script block run on the server; the connection targets the
        /// server's /PowerShell endpoint over HTTP, using the Exchange session configuration and
        /// Kerberos authentication.
        /// </summary>
        protected static Command MakeCommandIntoRemoteCommand(string command, string server, string user, string password)
        {         
           Command remocmd = new Command("Invoke-Command");
           remocmd.Parameters.Add(new CommandParameter("-ScriptBlock", ScriptBlock.Create(command)));
           remocmd.Parameters.Add(new CommandParameter("-ConnectionURI", "http://" + server + "/PowerShell"));
           remocmd.Parameters.Add(new CommandParameter("-Authentication", "Kerberos"));
           remocmd.Parameters.Add(new CommandParameter("-ConfigurationName", "http://schemas.microsoft.com/powershell/Microsoft.Exchange"));
           remocmd.Parameters.Add(new CommandParameter("-Credential", MakePSCredentials( user,  password)));
           return remocmd;
        }

        protected static PSCredential MakePSCredentials(string user, string password)
        {
          // Copies the password one character at a time, since SecureString has no constructor
          // that takes a string.
          SecureString secPW = new SecureString();
          foreach (char chr in password)   
              secPW.AppendChar(chr);
          return new PSCredential(user, secPW);
        }

        /// <summary>
        /// Converts each property to a string with ToString; StorageGroupName may be absent or null
        /// on the result, in which case the group becomes empty.
        /// </summary>
        protected static void SetDefragItemFromPSObject(IExch2k7Store item, PSObject result)
        {
            item.Name = result.Properties["Name"].Value.ToString();
            item.Server = result.Properties["Server"].Value.ToString();
            if ((result.Properties["StorageGroupName"] == null) || (result.Properties["StorageGroupName"].Value == null))
                item.Group = "";
            else
                item.Group = result.Properties["StorageGroupName"].Value.ToString();
            item.Mounted = result.Properties["Mounted"].Value.ToString();
            item.EdbFilePath = result.Properties["EdbFilePath"].Value.ToString();
            item.AvailableNewMailboxSpace = result.Properties["AvailableNewMailboxSpace"].Value.ToString();
        }

        protected static Runspace GetExchangeRunSpace(string server_name)
        {
            RunspaceConfiguration runspace_config = RunspaceConfiguration.Create();

            Runspace runspace = RunspaceFactory.CreateRunspace(runspace_config);

            runspace.Open();

            return runspace;
        }

        protected static RunspaceInvoke GetExchangeRunSpaceInvoke(string server_name)
        {
            return new RunspaceInvoke(GetExchangeRunSpace(server_name));
        }

        /// <summary>
        /// Opens a fresh runspace and pipeline per call, and both are disposed on return; the items
        /// run as one pipeline, so each later command receives the earlier command's output.
        /// </summary>
        protected static Collection<PSObject> RunInExchangePipeline(List<object> commands_to_run, string server_name)
        {
            // The runspace used to run the Exchange Management Shell commands.
            using Runspace runspace = GetExchangeRunSpace(server_name);

            // The pipeline to execute the Exchange Management Shell commands.
            using Pipeline pipeline = runspace.CreatePipeline();

            // Each Exchange Management Shell command is added to the pipeline.
            foreach (object comm in commands_to_run)
            {
                // Entries are matched by their exact runtime type name: Command objects are added
                // as commands, strings as script text, and anything else is skipped.
                if (comm.GetType().ToString().Equals("System.Management.Automation.Runspaces.Command"))
                {
                    pipeline.Commands.Add((Command)comm);
                }
                else
                {
                    if (comm.GetType().ToString().Equals("System.String"))
                    {
                        pipeline.Commands.AddScript((string)comm);
                    }
                }
            }

            // The Exchange Management Shell commands are run.
            Collection<PSObject> results = pipeline.Invoke();

            // Only the first error record is written to the Application event log under this
            // source, which is created if missing; the caller then gets an ArgumentException with
            // no message, and any results are discarded.
            if (pipeline.Error.Count > 0)
            {
                string source = "Exchange";
                string logName = "Application";
                string Error = pipeline.Error.Read().ToString();
                if (!System.Diagnostics.EventLog.SourceExists(source))
                    System.Diagnostics.EventLog.CreateEventSource(source, logName);
                System.Diagnostics.EventLog.WriteEntry(source, Error, EventLogEntryType.Error, 0);
                throw new ArgumentException();
            }
            return results;
        }
        public IExch2k7Store GetStorageItemByName(string command, string server, string group, string name,string type)
        {
            List<object> commands_to_run = new List<object>();
            // The server is asked for all databases with their status, and the Where-Object filter
            // after it runs locally, keeping only objects whose Name equals the requested name
            // (PowerShell's -eq compares strings case-insensitively).
            commands_to_run.Add(MakeCommandIntoRemoteCommand(command + " -Status  -Server '" + QuoteLiteral(server) + "'", server, m_User, m_Password));

            Command wo = new Command("Where-Object");
            wo.Parameters.Add(new CommandParameter("-FilterScript", ScriptBlock.Create("$_.Name -eq '" + QuoteLiteral(name) + "'")));
            commands_to_run.Add(wo);
            Collection<PSObject> result = RunInExchangePipeline(commands_to_run,server);
            // Only the first matching object is used; if nothing matches, the method returns null.
            foreach (PSObject r in result)
            {
                IExch2k7Store defrag = new CExch2k7Store();
                defrag.Type = type;
                Exch2010Interface.SetDefragItemFromPSObject(defrag, r);
                return defrag;
            }
            return null;
        }

        public List<IExch2k7Store> GetAllSubStoreImpl(string command, string server,string type)
        {
            List<IExch2k7Store> ret = new List<IExch2k7Store>();
            List<object> commands_to_run = new List<object>();
            commands_to_run.Add(MakeCommandIntoRemoteCommand(command + " -Status -Server '" + QuoteLiteral(server) + "'", server, m_User, m_Password));
            
            // Sorting runs locally on the returned objects and produces the Name order that
            // GetByNumber indexes through.
            Command sort = new Command("Sort-Object");
            CommandParameter sortproperty = new CommandParameter("-Property", "Name");
            sort.Parameters.Add(sortproperty);

            commands_to_run.Add(sort);
            Collection<PSObject> result = RunInExchangePipeline(commands_to_run, server);
            foreach (PSObject r in result)
            {
                IExch2k7Store defrag = new CExch2k7Store();
                defrag.Type = type;
                Exch2010Interface.SetDefragItemFromPSObject(defrag, r);
                ret.Add(defrag);
            }
            return ret;
        }

    }
}

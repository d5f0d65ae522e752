using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Diagnostics;



namespace Exch2007NetLibrary
{
    /// <summary>
    /// This class is the interface between C# and PowerShell, which is used to call the method in library
    /// and connect with Exchange Server 2007
    /// </summary>
    class Exch2007Interface
    {
        public Exch2007Interface()
        {

        }



        /// <summary>
        /// Dismount a specific sub store
        /// </summary>
        public void DisMountHelper(string command, string server, string group, string  name)
        {
            SwitchParameter swParameter = new SwitchParameter(false);

            List<Command> commands = new List<Command>();
            Command command1 = new Command(command);

            CommandParameter commandParameter;
            // The identity is server, group and name joined by backslashes, e.g. S\G\N.
            commandParameter = new CommandParameter("-Identity", server + "\\" + group + "\\" + name);
            command1.Parameters.Add(commandParameter);

            // Passing a false switch suppresses the confirmation prompt so the dismount runs
            // without user input.
            commandParameter = new CommandParameter("-Confirm", swParameter);
            command1.Parameters.Add(commandParameter);

            commands.Add(command1);

            // Errors raised by the dismount surface as the exception thrown from
            // RunInExchangePipeline; the returned objects are not used.
            RunInExchangePipeline(commands);

        }

        /// <summary>
        /// Get a sub store by it's name
        /// </summary>
        public IExch2k7Store GetStorageItemByName(string command, string server, string group, string name, string type)
        {

            using RunspaceInvoke invoker = GetExchangeRunSpaceInvoke();

            // The script is built as text, so every quoted value passes through
            // EscapeSingleQuoted; the filter matches group and name exactly, e.g. server S, group
            // G, name N gives one store at most.
            string methodStr = command + 
                " -Status "+
                " -Server '"+EscapeSingleQuoted(server)+ 
                "' |Where-Object -filterScript {[string]$_.StorageGroupName -eq '"+ EscapeSingleQuoted(group)+
                "' -and $_.Name -eq '" + EscapeSingleQuoted(name)+
                "' }|Sort-Object -Property Name";

               // Only the first matching store is returned; with no match the loop never runs and
               // the result is null.
               foreach (PSObject result in invoker.Invoke(methodStr))
               {
                   IExch2k7Store item = new CExch2k7Store();
                   item.Type = type;

                   SetDefragItemFromPSObject(item, result);

                   return item;

               }
            return null;
        }

        /// <summary>
        /// Escape a value for use inside a single-quoted PowerShell string
        /// </summary>
        private static string EscapeSingleQuoted(string value)
        {
            // Doubling each quote keeps a value like O'Brien inside the literal as 'O''Brien'
            // instead of ending the string early.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Set an IExch2k7Store object from PSObject
        /// </summary>
        protected void SetDefragItemFromPSObject(IExch2k7Store item, PSObject result)
        {
            // Each property is expected to be present and non-null, or ToString throws; only a null
            // StorageGroupName leaves Group empty.
            item.Name = result.Properties["Name"].Value.ToString();
            item.Server = result.Properties["Server"].Value.ToString();
            item.Group = Convert.ToString(result.Properties["StorageGroupName"].Value);
            item.Mounted = result.Properties["Mounted"].Value.ToString();
            item.EdbFilePath = result.Properties["EdbFilePath"].Value.ToString();
        }

        /// <summary>
        /// Get all sub store list of a specific command for Mailbox, Public or MailPublic
        /// </summary>
        public List<IExch2k7Store> GetAllSubStoreImpl(string command, string server, string type)
        {

            List<IExch2k7Store> items = new List<IExch2k7Store>();
            List<Command> commands = new List<Command>();
            Command command1 = new Command(command);

            CommandParameter commandParameter ;
            commandParameter = new CommandParameter("-Status");
            command1.Parameters.Add(commandParameter);

            commandParameter = new CommandParameter("-Server",server);
            command1.Parameters.Add(commandParameter);

            commands.Add(command1);

            // Sorting by Name runs in the same pipeline, so the list comes back in name order.
            command1 = new Command("Sort-Object");

            commandParameter = new CommandParameter("-Property","Name");
            command1.Parameters.Add(commandParameter);

            commands.Add(command1);

            Collection<PSObject> results = RunInExchangePipeline(commands);

            foreach (PSObject result in results)
            {
                IExch2k7Store item = new CExch2k7Store();

                if (item != null)
                {
                   item.Type = type;

                   SetDefragItemFromPSObject(item,result);

                   items.Add(item);
                }
            }
            return items;

        }

        /// <summary>
        /// Get a RunSpace object for Exchange pipeline
        /// </summary>
        protected Runspace GetExchangeRunSpace()
        {
            RunspaceConfiguration config = RunspaceConfiguration.Create();

            PSSnapInException warning;
            // The Exchange snap-in must be loaded before the runspace is created, otherwise the
            // Exchange cmdlets are not found.
            config.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);


            Runspace runspace = RunspaceFactory.CreateRunspace(config);
                       
            // The runspace is opened here; the caller closes it.
            runspace.Open();

            return runspace;

        
        }

        /// <summary>
        /// Get a runspace invoke object for Exchange pipeline
        /// </summary>
        protected RunspaceInvoke GetExchangeRunSpaceInvoke()
        {
            return new RunspaceInvoke(GetExchangeRunSpace());
        }

        /// <summary>
        /// Run a list of commands in Exchange pipeline
        /// </summary>
        protected Collection<PSObject> RunInExchangePipeline(List<Command> commands_to_run)
        {

            using Runspace runspace =GetExchangeRunSpace();
            using Pipeline pipeline = runspace.CreatePipeline();

            foreach (Command command in commands_to_run)
            {
                pipeline.Commands.Add(command);      
            }
            
            Collection<PSObject> results = pipeline.Invoke();

            if (pipeline.Error.Count > 0)
            {
                string sSource;
                string sLog;
                string sEvent;

                sSource = "Exchange";
                sLog = "Application";
                // Read() takes only the first error record, so only that one is logged even when
                // several were reported.
                sEvent = pipeline.Error.Read().ToString();

                // Creating an event source needs administrative rights; the source is registered
                // under the Application log only the first time.
                if (!EventLog.SourceExists(sSource))
                    EventLog.CreateEventSource(sSource, sLog);

                EventLog.WriteEntry(sSource, sEvent,
                        EventLogEntryType.Error, 0);
                                
                // Throwing after logging means callers never see partial results once any error
                // was written, even if some objects came back.
                throw new System.ArgumentException();


            }

            return results;

        }




    }
}

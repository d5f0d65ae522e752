/*
 * Holds one Exchange database's description as COM-visible string properties, filled in by the
 * library's PowerShell code from each cmdlet result object. Every value, including Mounted and
 * AvailableNewMailboxSpace, is the ToString text of the matching result property, and Type is set
 * by the caller to "folder" or "mailbox". Each property reads and writes its backing field
 * directly, with no checks.
 */
using System;
using System.Runtime.InteropServices;

namespace Exch2007NetLibrary
{
    /// <summary>
    /// ClassInterfaceType.None exposes this object to COM only through IExch2k7Store.
    /// </summary>
    [ProgId("Exch2007NetLibrary.CExch2k7Store")]
    [Guid("3E3373FF-4F7C-3401-B4F4-E950842CC682")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CExch2k7Store : IExch2k7Store
    {
        private string type_str;
        private string name_str;
        private string server_str;
        private string group_str;
        private string mounted_str;
        private string edb_file_path_str;
        private string available_new_mailbox_space_str;

        public CExch2k7Store()
        {
        }
        public string Type
        {
            get { return type_str;}
            set { type_str = value;}
        }
        public string Name
        {
            get { return name_str; }
            set { name_str= value; }
        }
        public string Server
        {
            get { return server_str; }
            set { server_str = value; }
        }
        public string Group
        {
            get { return group_str; }
            set { group_str = value; }
        }
        public string Mounted
        {
            get { return mounted_str; }
            set { mounted_str = value; }
        }
        public string EdbFilePath
        {
            get { return edb_file_path_str; }
            set { edb_file_path_str = value; }
        }
        public string AvailableNewMailboxSpace
        {
            get { return available_new_mailbox_space_str; }
            set { available_new_mailbox_space_str = value; }
        }
    }
}

/*
 * Declares the library's COM contracts: the management operations and the record for one database.
 * Both are dual interfaces, so script clients can call them late-bound through IDispatch while
 * compiled clients bind to the vtable. Database indexes are zero-based and follow the
 * implementation's listing order.
 */
using System;
using System.Runtime.InteropServices;
namespace Exch2007NetLibrary
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExch2k7Interface
    {
        void SetUserNameAndPassword(string user, string password);
        void MountDatabaseByNumber(string server, int index);
        void DismountDatabaseByNumber(string server, int index);
        void DismountDatabaseByName(string server, string group, string name);
        void MountDatabaseByName(string server, string group, string name);
        IExch2k7Store GetByName(string server, string group, string name);
        IExch2k7Store GetByNumber(string server,int index);
        int GetDataStoreCount(string server);
    }
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExch2k7Store
    {
        string Type { get; set; }
        string Name { get; set; }
        string Server { get; set; }
        string Group { get; set; }
        string Mounted { get; set; }
        string EdbFilePath { get; set; }
        string AvailableNewMailboxSpace { get; set; }
    }
}

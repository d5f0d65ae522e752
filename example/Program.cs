/*
 * Mounts or dismounts one database by its list number when asked, then prints each database of the
 * server with its properties. If EXCHANGE_USER is set, credentials from the environment are passed
 * first. The exit code is 2 for bad arguments, 1 for an ArgumentException from the library, and 0
 * otherwise.
 */
using System;
using Exch2007NetLibrary;

/// <summary>
/// Example: Example SERVER [mount|dismount NUMBER]. Mounts or dismounts database NUMBER when
/// asked, then lists every database of SERVER by number, as a COM caller would.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        // The only accepted forms are one argument, or three where the second is exactly "mount"
        // or "dismount" (the match is case-sensitive); two arguments fall through to the usage
        // line.
        if (args.Length != 1 && !(args.Length == 3 && (args[1] == "mount" || args[1] == "dismount")))
        {
            Console.Error.WriteLine("usage: Example SERVER [mount|dismount NUMBER]");
            return 2;
        }
        IExch2k7Interface exchange = new CExch2k7Interface();
        string user = Environment.GetEnvironmentVariable("EXCHANGE_USER");
        // An unset EXCHANGE_PASSWORD is passed as an empty string rather than null.
        if (!string.IsNullOrEmpty(user))
            exchange.SetUserNameAndPassword(user, Environment.GetEnvironmentVariable("EXCHANGE_PASSWORD") ?? "");
        try
        {
            string server = args[0];
            // The argument check has already ruled out any other word, so a three-argument call
            // that is not "mount" must be "dismount".
            if (args.Length == 3 && args[1] == "mount")
                exchange.MountDatabaseByNumber(server, int.Parse(args[2]));
            else if (args.Length == 3)
                exchange.DismountDatabaseByNumber(server, int.Parse(args[2]));
            // The mount or dismount runs before the listing, so the printed Mounted column shows
            // the new state.
            int count = exchange.GetDataStoreCount(server);
            for (int i = 0; i < count; i++)
            {
                IExch2k7Store store = exchange.GetByNumber(server, i);
                Console.WriteLine(i + "  Type=" + store.Type + "  Group=" + store.Group + "  Name=" + store.Name + "  Mounted=" + store.Mounted
                    + "  EdbFilePath=" + store.EdbFilePath + "  AvailableNewMailboxSpace=" + store.AvailableNewMailboxSpace);
            }
        }
        catch (ArgumentException e)
        {
            // Only ArgumentException is turned into exit code 1; any other exception leaves Main
            // uncaught.
            Console.Error.WriteLine("error: " + e.Message);
            return 1;
        }
        return 0;
    }
}

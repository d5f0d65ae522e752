/*
 * Tests run CExch2k7Interface against a private copy of databases.json, which
 * EXCHANGE_STANDIN_DATA points to. xUnit builds a new class instance for each test, so every test
 * starts from an unmodified copy and deletes it afterwards. They check list order, lookup by
 * number and by group plus name, mounting and dismounting, and the same calls with credentials
 * set. Several tests also wrap a call in RunspacesLeftOpen to assert that it closes every runspace
 * it opens.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Exch2007NetLibrary;
using Xunit;

// EXCHANGE_STANDIN_DATA is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Exch2007NetLibrary.Tests
{
    /// <summary>
    /// What the library does, through CExch2k7Interface, on a copy of stubs/Exchange/databases.json.
    /// EXCH1 has storage groups and is served by the local snap-in path; EXCH2 has none.
    /// </summary>
    public class CExch2k7InterfaceTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName already creates an empty file at this path, so the copy in the
        /// constructor has to overwrite it.
        /// </summary>
        private readonly string m_Data = Path.GetTempFileName();
        private readonly CExch2k7Interface m_Exchange = new CExch2k7Interface();

        public CExch2k7InterfaceTests()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "databases.json"), m_Data, true);
            // Because the variable is set anew for each test instance, a mount or dismount made in
            // one test cannot be seen by the next.
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_DATA", m_Data);
        }

        public void Dispose()
        {
            // The variable still names the deleted file, but the next test's constructor points it
            // at a fresh copy.
            File.Delete(m_Data);
        }

        /// <summary>
        /// How many more runspaces are open after the call than before it. No garbage collection
        /// runs in between, so a runspace that the call leaves open is still counted.
        /// </summary>
        private static int RunspacesLeftOpen(Action call)
        {
            // The no-GC region allows 200,000,000 bytes of allocation. If the call goes past that
            // and a collection runs, EndNoGCRegion throws, which fails the test instead of giving
            // a wrong count.
            Assert.True(GC.TryStartNoGCRegion(200000000));
            try
            {
                int before = OpenRunspaces();
                call();
                return OpenRunspaces() - before;
            }
            finally
            {
                // The region is ended in finally, so a failing assertion inside the call cannot
                // leave the process without garbage collection.
                GC.EndNoGCRegion();
            }
        }

        private static int OpenRunspaces()
        {
            using (PowerShell shell = PowerShell.Create())
            {
                // Only runspaces in the Opened state are counted, so runspaces that were closed or
                // disposed do not raise the count.
                return shell.AddCommand("Get-Runspace").Invoke().Count(r => ((Runspace)r.BaseObject).RunspaceStateInfo.State == RunspaceState.Opened);
            }
        }

        [Fact]
        public void ListsFoldersFirstThenMailboxesEachByName()
        {
            // A lowercase server name is used here and the uppercase one below, and both give the
            // same databases. Folder databases come first, then mailbox databases in name order:
            // Executives, Mailbox Database, O'Brien Team.
            var stores = m_Exchange.GetAllDataStores("exch1");

            Assert.Equal(new[] { "Public Folder Database", "Executives", "Mailbox Database", "O'Brien Team" }, stores.Select(s => s.Name));
            Assert.Equal(new[] { "folder", "mailbox", "mailbox", "mailbox" }, stores.Select(s => s.Type));
            Assert.Equal("Second Storage Group", stores[1].Group);
            Assert.Equal(4, m_Exchange.GetDataStoreCount("EXCH1"));
            Assert.Equal(0, RunspacesLeftOpen(() => m_Exchange.GetAllDataStores("EXCH1")));
        }

        [Fact]
        public void ListsAndFindsServerWithoutStorageGroups()
        {
            var stores = m_Exchange.GetAllDataStores("EXCH2");

            Assert.Equal(new[] { "Public Folders 2010", "Archive", "Sales" }, stores.Select(s => s.Name));
            // A server without storage groups reports an empty Group, and GetByName matches it
            // when an empty group is passed.
            Assert.All(stores, s => Assert.Equal("", s.Group));
            Assert.Equal("Sales", m_Exchange.GetByName("EXCH2", "", "Sales").Name);
        }

        [Fact]
        public void GetByNumberCountsAcrossTheList()
        {
            // Index 2 is the third entry in the same order GetAllDataStores returns: index 0 is
            // Public Folder Database, 1 is Executives, 2 is Mailbox Database. Mounted is compared
            // as the string "True".
            IExch2k7Store store = m_Exchange.GetByNumber("EXCH1", 2);

            Assert.Equal("mailbox", store.Type);
            Assert.Equal("First Storage Group", store.Group);
            Assert.Equal("Mailbox Database", store.Name);
            Assert.Equal("True", store.Mounted);
            Assert.Equal("Public Folder Database", m_Exchange.GetByNumber("EXCH1", 0).Name);
        }

        [Fact]
        public void GetByNumberRejectsIndexOutsideList()
        {
            // The list has 4 entries, so the valid indexes are 0 to 3; both -1 and 4 must throw.
            Assert.Throws<ArgumentException>(() => m_Exchange.GetByNumber("EXCH1", -1));
            Assert.Throws<ArgumentException>(() => m_Exchange.GetByNumber("EXCH1", 4));
        }

        [Fact]
        public void GetByNameFindsFolderDatabaseByGroupAndName()
        {
            IExch2k7Store store = m_Exchange.GetByName("EXCH1", "First Storage Group", "Public Folder Database");

            Assert.Equal("folder", store.Type);
            Assert.Equal("EXCH1", store.Server);
            Assert.Equal("True", store.Mounted);
            Assert.Equal(0, RunspacesLeftOpen(() => m_Exchange.GetByName("EXCH1", "First Storage Group", "Public Folder Database")));
        }

        [Fact]
        public void GetByNameWithNoMatchThrows()
        {
            // Executives exists, but in Second Storage Group, so a match needs the group to agree
            // as well as the name.
            Assert.Throws<ArgumentException>(() => m_Exchange.GetByName("EXCH1", "First Storage Group", "Executives"));
        }

        [Fact]
        public void DismountsAndMountsByName()
        {
            m_Exchange.DismountDatabaseByName("EXCH1", "Second Storage Group", "Executives");
            Assert.Equal("False", m_Exchange.GetByName("EXCH1", "Second Storage Group", "Executives").Mounted);

            m_Exchange.MountDatabaseByName("EXCH1", "Second Storage Group", "Executives");
            Assert.Equal("True", m_Exchange.GetByName("EXCH1", "Second Storage Group", "Executives").Mounted);
        }

        [Fact]
        public void NameWithSingleQuoteIsFoundAndMounted()
        {
            // In the data file this database starts dismounted, so the later "True" can only come
            // from the mount call.
            Assert.Equal("False", m_Exchange.GetByName("EXCH1", "Second Storage Group", "O'Brien Team").Mounted);

            m_Exchange.MountDatabaseByName("EXCH1", "Second Storage Group", "O'Brien Team");

            Assert.Equal("True", m_Exchange.GetByName("EXCH1", "Second Storage Group", "O'Brien Team").Mounted);
        }

        [Fact]
        public void MountingUnknownNameThrows()
        {
            // ThrowsAny also accepts types derived from ArgumentException, whereas Throws needs
            // the exact type.
            Assert.ThrowsAny<ArgumentException>(() => m_Exchange.MountDatabaseByName("EXCH1", "First Storage Group", "Nowhere"));
        }

        [Fact]
        public void DismountsAndMountsByNumber()
        {
            // Checking the name again shows that index 0 still refers to the same database after
            // its state has changed.
            m_Exchange.DismountDatabaseByNumber("EXCH1", 0);
            IExch2k7Store store = m_Exchange.GetByNumber("EXCH1", 0);
            Assert.Equal("Public Folder Database", store.Name);
            Assert.Equal("False", store.Mounted);

            m_Exchange.MountDatabaseByNumber("EXCH1", 0);
            Assert.Equal("True", m_Exchange.GetByNumber("EXCH1", 0).Mounted);
        }

        [Fact]
        public void WithCredentialsListsServerWithoutStorageGroups()
        {
            m_Exchange.SetUserNameAndPassword("admin", "secret");

            var stores = m_Exchange.GetAllDataStores("EXCH2");

            Assert.Equal(new[] { "Public Folders 2010", "Archive", "Sales" }, stores.Select(s => s.Name));
            Assert.All(stores, s => Assert.Equal("", s.Group));
            // Available space comes back as display text, for example "7.25 MB" for Archive.
            Assert.Equal("7.25 MB", stores[1].AvailableNewMailboxSpace);
            Assert.Equal(0, RunspacesLeftOpen(() => m_Exchange.GetAllDataStores("EXCH2")));
        }

        [Fact]
        public void WithCredentialsMountsByName()
        {
            m_Exchange.SetUserNameAndPassword("admin", "secret");

            m_Exchange.MountDatabaseByName("EXCH2", "", "Archive");

            Assert.Equal("True", m_Exchange.GetByName("EXCH2", "", "Archive").Mounted);
        }

        [Fact]
        public void WithCredentialsMountingUnknownNameIsLoggedAndThrows()
        {
            m_Exchange.SetUserNameAndPassword("admin", "secret");
            TextWriter error = Console.Error;
            StringWriter log = new StringWriter();
            // Console.Error is redirected so the logged error line can be checked. It is restored
            // in finally so later tests write to the real stream again.
            Console.SetError(log);
            try
            {
                // Even when the mount fails and throws, no runspace may be left open.
                Assert.Equal(0, RunspacesLeftOpen(() => Assert.Throws<ArgumentException>(() => m_Exchange.MountDatabaseByName("EXCH2", "", "Nowhere"))));
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.Contains("Exchange Error: Couldn't find the database 'Nowhere'.", log.ToString());
        }
    }
}

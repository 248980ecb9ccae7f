/*
 * Exercises the running service through ISrvWCF, one area per test: start-up and migration,
 * sessions, users, configuration entities, events, file transfer, backup and restore, licence, and
 * serial ports. Every class in the 'service' collection shares one MainService fixture, so xUnit
 * runs those tests one at a time against the same databases. MainService seeds an old-format event
 * database in the service folder through the delegate it hands to Service. The backup test builds
 * a second Service on another port, so its restore and reset act on that instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Belvofen;
using Belvofen.Nornerex.FenriZo;
using Belvofen.Nornerex.FenriZo.WCF;
using Belvofen.Nornerex.Utils;
using Xunit;

namespace FenriZo.Tests
{
    /// <summary>The service as it starts by default (port 7740), with an old event database to migrate.</summary>
    public class MainService : Service
    {
        /// <summary>
        /// Passing OldEventDatabase to the base lets the seed run with the service's folder.
        /// WaitForTrial runs before any test receives the fixture.
        /// </summary>
        public MainService() : base(OldEventDatabase) { WaitForTrial(); }

        /// <summary>
        /// Creates one SysEvent row in the old single-file layout. The start test later finds it in
        /// its month's file, with EventType 1 read as Alarm.
        /// </summary>
        static void OldEventDatabase(string sDir)
        {
            // In the service's folder (named as the service names its files), not in the working folder.
            Env.Sql(sDir + "\\NornerexDataDB.dat", "CREATE TABLE SysEvent (IdSysEvent INTEGER PRIMARY KEY, EventDateTime DATETIME, EventDateTimeCentral DATETIME," +
                " EventType INTEGER, EventDescription VARCHAR, EventDetails VARCHAR, refSystemCentral INTEGER, SystemCentral VARCHAR," +
                " refSysArea INTEGER, SysArea VARCHAR, refSysDevGroup INTEGER, SysDevGroup VARCHAR, refSysDevice INTEGER, SysDevice VARCHAR," +
                " Location VARCHAR, AckBy VARCHAR, AckAt DATETIME, AuxConfig VARCHAR);" +
                "INSERT INTO SysEvent (EventDateTime, EventType, EventDescription, SystemCentral) VALUES ('2025-03-15 10:00:00', 1, 'Old alarm', 'P1');");
        }
    }

    /// <summary>
    /// xUnit creates one MainService for all classes marked [Collection("service")] and does not
    /// run their tests in parallel.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<MainService> { }

    [Collection("service")]
    public class ServiceTests
    {
        readonly MainService _srv;
        readonly ISrvWCF _c;
        /// <summary>
        /// User 1 'nornerex' is the administrator the database creates at start. The writes below
        /// pass it as the acting user.
        /// </summary>
        static readonly User Admin = new User { Id = 1, Name = "nornerex" };

        public ServiceTests(MainService srv) { _srv = srv; _c = srv.Client; }

        /// <summary>
        /// Builds the stored password form the login test relies on: 16 random salt bytes followed
        /// by a 20-byte Rfc2898DeriveBytes hash at 10000 iterations. That makes 36 bytes, which
        /// Base64 turns into 48 characters.
        /// </summary>
        internal static string HashPassword(string sPassword)
        {
            byte[] salt = new byte[16];
            new Random().NextBytes(salt);
            byte[] hash = new Rfc2898DeriveBytes(sPassword, salt, 10000).GetBytes(20);
            return Convert.ToBase64String(salt.Concat(hash).ToArray());
        }

        /// <summary>
        /// Reads one month of events through WQuerySysEvent and fails the test on any result but
        /// Ok. sFilter narrows the query; an empty filter returns the whole month.
        /// </summary>
        List<SysEvent> Events(DateTime dt, string sFilter = "")
        {
            List<SysEvent> list;
            Assert.Equal(CommunicationResult.Ok, _c.WQuerySysEvent(dt.Year, dt.Month, sFilter, out list));
            return list;
        }

        [Fact]
        public void Start_WritesDefaultSettings_CreatesDatabases_RecordsStart_AndMigratesOldEvents()
        {
            var settings = new SrvCore.SrvSettings();
            // First start writes Settings.xml with defaults: port 7740, debug-to-file on, and a
            // device-status polling value of 3000.
            Assert.True(XmlObjectFile.Load(_srv.File("Settings.xml"), ref settings));
            Assert.Equal(7740, settings.Port);
            Assert.True(settings.DebugToFile);
            Assert.Equal(3000, settings.PoolingDeviceStatus);
            // The debug log already holds lines tagged 'CALM: ' from start-up.
            Assert.Contains("CALM: ", File.ReadAllText(_srv.File("debug.log")));
            Assert.True(File.Exists(_srv.File("NornerexConfigDB.dat")));
            Assert.True(File.Exists(_srv.File(DateTime.Now.ToString("'NornerexDataDB_'yyyyMM'.dat'"))));
            Assert.Contains(Events(DateTime.Now), e => e.Description == "Service Started");

            // The migrated alarm appears under its own month, and the old single file is kept
            // beside the new ones as NornerexDataDB.old.
            Assert.Contains(Events(new DateTime(2025, 3, 1)), e => e.Description == "Old alarm" && e.EventType == SysEventType.Alarm);
            Assert.True(File.Exists(_srv.File("NornerexDataDB.old")));
        }

        [Fact]
        public void Session_VersionCheckKeepAliveAndSubscription()
        {
            string sMin, sServer;
            bool bOK;
            // The minimum client version is 1.4.0.3. A newer client passes, and an older one is
            // flagged through bOK false.
            Assert.Equal(CommunicationResult.Ok, _c.WVersionCheck("1.4.1.0", out sMin, out sServer, out bOK));
            Assert.True(bOK);
            Assert.Equal("1.4.0.3", sMin);
            // The server reports the SrvCore assembly's version.
            Assert.Equal(typeof(SrvCore).Assembly.GetName().Version.ToString(), sServer);
            _c.WVersionCheck("1.3.9.9", out sMin, out sServer, out bOK);
            Assert.False(bOK);
            // Keep-alive, subscribe and unsubscribe each take a client id and return Ok.
            Assert.Equal(CommunicationResult.Ok, _c.WKeepAlive("x"));
            Assert.Equal(CommunicationResult.Ok, _c.WSubscribeCallBacks("x"));
            Assert.Equal(CommunicationResult.Ok, _c.WUnsubscribeCallBacks("x"));
            // Here no cmd.exe is on the service's PATH: the stop cannot start, and the caller hears so.
            Assert.Equal(CommunicationResult.Error, _c.WServiceControlStop(false));
        }

        [Fact]
        public void Users_InsertLoginLogoutUpdateDelete()
        {
            long nId;
            var ri = new RemoteClientInfo { UUID = "pc-7" };
            // Password holds the hashed form, while the login below sends the clear text, which
            // the service must match against the stored hash.
            var u = new User { Name = "ana", Password = HashPassword("s3cret"), AccessLevel = UserAccessLevel.Operator, Active = true };
            Assert.Equal(CommunicationResult.Ok, _c.WInsertUser(u, out nId, Admin));
            u.Id = nId;

            User logged;
            Assert.Equal(CommunicationResult.Ok, _c.WUserLogin("ana", "s3cret", ri, out logged));
            Assert.Equal(nId, logged.Id);
            Assert.Equal(UserAccessLevel.Operator, logged.AccessLevel);
            // A wrong password gives back a user with Id 0.
            _c.WUserLogin("ana", "wrong", ri, out logged);
            Assert.Equal(0, logged.Id);
            Assert.Equal(CommunicationResult.Ok, _c.WUserLogout("ana", ri));
            List<SysEvent> evts = Events(DateTime.Now);
            // Login and logout are logged this month, with details naming the user and the client
            // UUID from RemoteClientInfo.
            Assert.Contains(evts, e => e.Description == "User login" && e.Details == "User: ana logged in with pc-7");
            Assert.Contains(evts, e => e.Description == "User logout" && e.Details == "User: ana logged out with pc-7");

            u.AccessLevel = UserAccessLevel.Engineer;
            Assert.Equal(CommunicationResult.Ok, _c.WUpdateUser(u, Admin));
            List<User> list;
            // Query filters are conditions on the table's own column names, here IdUser.
            _c.WQueryUser("IdUser=" + nId, out list);
            Assert.Equal(UserAccessLevel.Engineer, list.Single().AccessLevel);
            Assert.Equal(CommunicationResult.Ok, _c.WDeleteUser(u, Admin));
            _c.WQueryUser("IdUser=" + nId, out list);
            Assert.Empty(list);
        }

        [Fact]
        public void Configuration_InsertUpdateQueryDeleteEachEntity()
        {
            long nNode, nArea, nPanel, nGroup, nDev, nMap, nIcon;
            // Each insert returns the new id, and the next entity refers to it: node, area, panel,
            // zone, device, map, then an icon on the map pointing at the device.
            Assert.Equal(CommunicationResult.Ok, _c.WInsertSysNode(new SysNode { Description = "Site" }, out nNode, Admin));
            Assert.Equal(CommunicationResult.Ok, _c.WInsertSysArea(new SysArea { RefSysNode = nNode, Number = 3, Description = "Hall" }, out nArea, Admin));
            var sc = new SystemCentral { RefSysNode = nNode, Description = "Panel A", Address = "2", ModbusAddress = "1", CommType = SystemCentralCommType.TCP, TCPCommsParam = "127.0.0.1,1502", Loops = 2 };
            Assert.Equal(CommunicationResult.Ok, _c.WInsertSystemCentral(sc, out nPanel, Admin));
            Assert.Equal(CommunicationResult.Ok, _c.WInsertSysDevGroup(new SysDevGroup { RefSystemCentral = nPanel, RefSysArea = nArea, GroupNr = 4, Description = "Zone 4" }, out nGroup, Admin));
            var dev = new SysDevice { RefSystemCentral = nPanel, RefSysDevGroup = nGroup, DeviceCentralChannel = 1005, Description = "Smoke", DevType = SysDeviceType.OpticalDetector };
            Assert.Equal(CommunicationResult.Ok, _c.WInsertSysDevice(dev, out nDev, Admin));
            Assert.Equal(CommunicationResult.Ok, _c.WInsertMapLocal(new MapLocal { MapName = "Floor", MapImage = "floor.png", Scale = 100 }, out nMap, Admin));
            Assert.Equal(CommunicationResult.Ok, _c.WInsertMapIcon(new MapIcon { RefMap = nMap, RefTo = nDev, TypeRef = MapTypeRef.SysDevice, X = 5, Y = 6 }, out nIcon, Admin));

            // Updates need the id set on the object. The device is changed first, then each other
            // entity is updated and read back.
            dev.Id = nDev;
            dev.Location = "Corridor";
            Assert.Equal(CommunicationResult.Ok, _c.WUpdateSysDevice(dev, Admin));
            List<SysDevice> devs;
            Assert.Equal(CommunicationResult.Ok, _c.WQuerySysDevice("IdSysDevice=" + nDev, out devs));
            Assert.Equal("Corridor", devs.Single().Location);
            Assert.Equal(SysDeviceType.OpticalDetector, devs.Single().DevType);
            sc.Id = nPanel;
            sc.Description = "Panel B";
            Assert.Equal(CommunicationResult.Ok, _c.WUpdateSystemCentral(sc, Admin));
            Assert.Equal(CommunicationResult.Ok, _c.WUpdateSysArea(new SysArea { Id = nArea, RefSysNode = nNode, Number = 3, Description = "Lobby" }, Admin));
            Assert.Equal(CommunicationResult.Ok, _c.WUpdateSysNode(new SysNode { Id = nNode, Description = "Site 2" }, Admin));
            Assert.Equal(CommunicationResult.Ok, _c.WUpdateSysDevGroup(new SysDevGroup { Id = nGroup, RefSystemCentral = nPanel, GroupNr = 4, Description = "Zone four" }, Admin));
            Assert.Equal(CommunicationResult.Ok, _c.WUpdateMapLocal(new MapLocal { Id = nMap, MapName = "Floor 1", MapImage = "floor.png" }, Admin));
            Assert.Equal(CommunicationResult.Ok, _c.WUpdateMapIcon(new MapIcon { Id = nIcon, RefMap = nMap, RefTo = nDev, TypeRef = MapTypeRef.SysDevice, X = 9 }, Admin));
            List<SystemCentral> scs; List<SysArea> areas; List<SysNode> nodes; List<SysDevGroup> groups; List<MapLocal> maps; List<MapIcon> icons;
            _c.WQuerySystemCentral("IdSystemCentral=" + nPanel, out scs);
            // The key column differs by table: Id for areas and nodes, and IdSystemCentral,
            // IdSysDevGroup, IdMap and IdMapIcon for the others.
            _c.WQuerySysArea("Id=" + nArea, out areas);
            _c.WQuerySysNode("Id=" + nNode, out nodes);
            _c.WQuerySysDevGroup("IdSysDevGroup=" + nGroup, out groups);
            _c.WQueryMapLocal("IdMap=" + nMap, out maps);
            _c.WQueryMapIcon("IdMapIcon=" + nIcon, out icons);
            // The icon's X is compared as text so that all six values fit one string array.
            Assert.Equal(new[] { "Panel B", "Lobby", "Site 2", "Zone four", "Floor 1", "9" },
                new[] { scs.Single().Description, areas.Single().Description, nodes.Single().Description, groups.Single().Description, maps.Single().MapName, icons.Single().X.ToString() });

            // Deleting the node takes its panels with their zones, devices and icons, and its areas.
            Assert.Equal(CommunicationResult.Ok, _c.WDeleteSysNode(nodes.Single(), Admin));
            _c.WQuerySystemCentral("IdSystemCentral=" + nPanel, out scs);
            _c.WQuerySysDevice("IdSysDevice=" + nDev, out devs);
            _c.WQuerySysDevGroup("IdSysDevGroup=" + nGroup, out groups);
            _c.WQuerySysArea("Id=" + nArea, out areas);
            _c.WQueryMapIcon("IdMapIcon=" + nIcon, out icons);
            // Casting to object lets the five lists join into one sequence, so a single assertion
            // checks that all of them are empty.
            Assert.Empty(scs.Cast<object>().Concat(devs.Cast<object>()).Concat(groups.Cast<object>()).Concat(areas.Cast<object>()).Concat(icons.Cast<object>()));
            Assert.Equal(CommunicationResult.Ok, _c.WDeleteMapLocal(maps.Single(), Admin));
            _c.WQueryMapLocal("IdMap=" + nMap, out maps);
            Assert.Empty(maps);
        }

        [Fact]
        public void Configuration_DeletesOneOfEach()
        {
            long nPanel, nGroup, nDev, nArea, nIcon;
            // This panel and area are inserted without any RefSysNode.
            _c.WInsertSystemCentral(new SystemCentral { Description = "P", Address = "1", ModbusAddress = "1" }, out nPanel, Admin);
            _c.WInsertSysDevGroup(new SysDevGroup { RefSystemCentral = nPanel, GroupNr = 1 }, out nGroup, Admin);
            _c.WInsertSysDevice(new SysDevice { RefSystemCentral = nPanel, RefSysDevGroup = nGroup, DeviceCentralChannel = 1001 }, out nDev, Admin);
            _c.WInsertSysArea(new SysArea { Number = 9 }, out nArea, Admin);
            _c.WInsertMapIcon(new MapIcon { RefTo = nArea, TypeRef = MapTypeRef.SysArea }, out nIcon, Admin);

            // Deleting a zone keeps its devices and resets their RefSysDevGroup to 0.
            Assert.Equal(CommunicationResult.Ok, _c.WDeleteSysDevGroup(new SysDevGroup { Id = nGroup, RefSystemCentral = nPanel }, Admin));
            List<SysDevice> devs;
            _c.WQuerySysDevice("IdSysDevice=" + nDev, out devs);
            Assert.Equal(0, devs.Single().RefSysDevGroup);
            Assert.Equal(CommunicationResult.Ok, _c.WDeleteSysDevice(devs.Single(), Admin));
            _c.WQuerySysDevice("IdSysDevice=" + nDev, out devs);
            Assert.Empty(devs);
            // Deleting an area also removes the map icons that point at it through TypeRef
            // SysArea.
            Assert.Equal(CommunicationResult.Ok, _c.WDeleteSysArea(new SysArea { Id = nArea }, Admin));
            List<MapIcon> icons;
            _c.WQueryMapIcon("IdMapIcon=" + nIcon, out icons);
            Assert.Empty(icons);
            Assert.Equal(CommunicationResult.Ok, _c.WDeleteSystemCentral(new SystemCentral { Id = nPanel }, Admin));
            List<SystemCentral> scs;
            _c.WQuerySystemCentral("IdSystemCentral=" + nPanel, out scs);
            Assert.Empty(scs);
        }

        [Fact]
        public void Events_InsertAcknowledgeAndQueryByMonth()
        {
            long nId;
            // The event's own DateTime decides which month it is filed under.
            var evt = new SysEvent { DateTime = new DateTime(2026, 2, 3, 4, 5, 6), EventType = SysEventType.Alarm, Description = "Fire", SystemCentral = "P1" };
            Assert.Equal(CommunicationResult.Ok, _c.WInsertSysEvent(evt, out nId, Admin));
            evt.Id = nId;
            evt.AckBy = "ana";
            evt.AckAt = new DateTime(2026, 2, 3, 4, 6, 0);
            // Acknowledging is an update of the same event with AckBy and AckAt set.
            Assert.Equal(CommunicationResult.Ok, _c.WUpdateSysEvent(evt, Admin));

            SysEvent read = Events(new DateTime(2026, 2, 1), "IdSysEvent=" + nId).Single();
            Assert.Equal("Fire", read.Description);
            Assert.Equal("ana", read.AckBy);
            // Both dates come back equal to the second.
            Assert.Equal(evt.AckAt, read.AckAt);
            Assert.Equal(evt.DateTime, read.DateTime);
            // The month before must be empty, so the event is filed only under its own month.
            Assert.Empty(Events(new DateTime(2026, 1, 1)));

            List<SysEvent> active;
            // With all three flags false, no active events come back. The disabled-device query is
            // checked only for Ok.
            Assert.Equal(CommunicationResult.Ok, _c.WGetActiveSysEvents(false, false, false, out active));
            Assert.Empty(active);
            List<SysDevice> disabled;
            Assert.Equal(CommunicationResult.Ok, _c.WGetDisabledSysDevices(out disabled));
        }

        [Fact]
        public void Files_PutAndGetUnderMaps()
        {
            // A put from this client before it has named a file is refused.
            Assert.Equal(CommunicationResult.Error, _c.WPutFile(new MemoryStream(new byte[1])));
            // A map of tens of KB, then a new version of the same map once it has been fetched.
            foreach (byte b in new byte[] { 1, 2 })
            {
                // Each pass sends 70000 bytes of one value. The second pass overwrites the same
                // name with different bytes and must read those back.
                byte[] data = Enumerable.Repeat(b, 70000).ToArray();
                Assert.Equal(CommunicationResult.Ok, _c.WPutFileName(@"Maps\plan.png"));
                Assert.Equal(CommunicationResult.Ok, _c.WPutFile(new MemoryStream(data)));
                var ms = new MemoryStream();
                _c.WGetFile(@"Maps\plan.png").CopyTo(ms);
                Assert.Equal(data, ms.ToArray());
            }
            // Two clients putting at once: each file goes where its own client named it.
            ISrvWCF other = _srv.Connect(new CallBacks());
            // Each client names its own file before either one puts, so each put must land under
            // the name its own client set.
            Assert.Equal(CommunicationResult.Ok, _c.WPutFileName(@"Maps\mine.png"));
            Assert.Equal(CommunicationResult.Ok, other.WPutFileName(@"Maps\other.png"));
            Assert.Equal(CommunicationResult.Ok, _c.WPutFile(new MemoryStream(new byte[] { 1 })));
            Assert.Equal(CommunicationResult.Ok, other.WPutFile(new MemoryStream(new byte[] { 2 })));
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(_srv.File(@"Maps\mine.png")));
            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(_srv.File(@"Maps\other.png")));
            // A name outside the service's folder is refused.
            string sOutside = Path.Combine(Env.NewDir(), "plan.png");
            Assert.Equal(CommunicationResult.Ok, _c.WPutFileName(sOutside));
            // The name is accepted when set, and the refusal comes on the put. Nothing is written
            // at that path.
            Assert.Equal(CommunicationResult.Error, _c.WPutFile(new MemoryStream(new byte[1])));
            Assert.False(File.Exists(sOutside));
        }

        [Fact]
        public void BackupRestoreAndFactoryReset()
        {
            // On a service of its own: restoring deletes every event, also the months it has not opened.
            using (var srv = new Service(sDir => File.WriteAllText(sDir + "\\NornerexDataDB_202501.dat", ""), Env.FreePort()))
            {
                // Before start, the seed creates an empty data file for an earlier month. After
                // the restore, that file must be gone.
                BackupRestoreAndFactoryResetOn(srv.Client);
                Assert.False(File.Exists(srv.File("NornerexDataDB_202501.dat")));
            }
        }

        /// <summary>
        /// The parameter is the second service's client, not the shared fixture's.
        /// </summary>
        static void BackupRestoreAndFactoryResetOn(ISrvWCF _c)
        {
            long nKeep, nLater, nPanel;
            _c.WInsertUser(new User { Name = "kept", Active = true }, out nKeep, Admin);
            string sFile;
            int nRet;
            // nRet 0 marks a good backup. sFile is the backup's path as the service names it,
            // which WGetFile then streams back.
            Assert.Equal(CommunicationResult.Ok, _c.WBackupSystem(out sFile, out nRet, Admin));
            Assert.Equal(0, nRet);
            var bak = new MemoryStream();
            _c.WGetFile(sFile).CopyTo(bak);
            Assert.True(bak.Length > 0);

            _c.WInsertUser(new User { Name = "later" }, out nLater, Admin);
            // Restore takes only the file name, the part after the last backslash: a path ending
            // in \b.bak passes b.bak.
            string sName = sFile.Substring(sFile.LastIndexOf('\\') + 1);
            Assert.Equal(CommunicationResult.Ok, _c.WRestoreSystem(sName, out nRet, Admin));
            Assert.Equal(0, nRet);
            List<User> users;
            _c.WQueryUser("", out users);
            Assert.Contains(users, u => u.Name == "kept");
            // The user added after the backup is gone, and 'kept' is back.
            Assert.DoesNotContain(users, u => u.Name == "later");
            List<SysEvent> evts;
            _c.WQuerySysEvent(DateTime.Now.Year, DateTime.Now.Month, "", out evts);
            Assert.Contains(evts, e => e.Description == "Restore Completed");
            // After the restore, this month's events include 'Restore Completed' but no longer the
            // start event.
            Assert.DoesNotContain(evts, e => e.Description == "Service Started");

            // A backup with more panels than the licence allows (none without a licence) is not restored.
            _c.WInsertSystemCentral(new SystemCentral { Description = "P", Address = "1", ModbusAddress = "1" }, out nPanel, Admin);
            _c.WBackupSystem(out sFile, out nRet, Admin);
            _c.WInsertUser(new User { Name = "after" }, out nLater, Admin);
            _c.WRestoreSystem(sFile.Substring(sFile.LastIndexOf('\\') + 1), out nRet, Admin);
            // -201 marks the refusal, and the database is left as it was: the user added after
            // this backup is still there.
            Assert.Equal(-201, nRet);
            _c.WQueryUser("", out users);
            Assert.Contains(users, u => u.Name == "after");

            // Factory reset: 1 panels, 4 users (all but the administrator).
            Assert.Equal(CommunicationResult.Ok, _c.WFactoryResetSystem(1 | 4, out nRet, Admin));
            List<SystemCentral> scs;
            _c.WQuerySystemCentral("", out scs);
            Assert.Empty(scs);
            _c.WQueryUser("", out users);
            // Only the administrator, Id 1, remains.
            Assert.Equal(new long[] { 1 }, users.Select(u => u.Id));
            _c.WQuerySysEvent(DateTime.Now.Year, DateTime.Now.Month, "", out evts);
            // The reset is logged as a Warning event.
            Assert.Contains(evts, e => e.Description == "Factory Reset" && e.EventType == SysEventType.Warning);
        }

        [Fact]
        public void Licence_TrialRunsActivationIsRefusedAndClientsAreAdmittedUpToTheLimit()
        {
            CALM.LicenceStatus status;
            CALM.LicenceData licence;
            Assert.Equal(CommunicationResult.Ok, _c.WLicenceCurrentStatus(new RemoteClientInfo { UUID = Environment.MachineName }, out status, out licence));
            Assert.Equal(CALM.LicenceStatus.NotLicensedExperimentalPeriod, status);
            // The trial ends between 29 and 30 days from now.
            Assert.InRange(licence.ExperimentalPeriodEnds, DateTime.Now.AddDays(29), DateTime.Now.AddDays(30));

            string sUID;
            Assert.Equal(CommunicationResult.Ok, _c.WLicenceGetHostUID(out sUID));
            // The host UID is 16 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{16}$", sUID);
            bool bResult;
            string sError;
            // Online activation is refused, and file activation fails. Both report the reason
            // through sError while the call itself returns Ok.
            Assert.Equal(CommunicationResult.Ok, _c.WLicenceActivate("APP", "Client", sUID, false, out bResult, out sError));
            Assert.False(bResult);
            Assert.Contains("refused", sError);
            Assert.Equal(CommunicationResult.Ok, _c.WLicenceFileActivate("licence.lic", out bResult, out sError));
            Assert.False(bResult);
            Assert.NotEmpty(sError);

            // Without a licence one PC is admitted: this machine, in AuthClient since the DB was created.
            Assert.Equal(CommunicationResult.ClientRejected, _c.WLicenceCurrentStatus(new RemoteClientInfo { UUID = "other-pc" }, out status, out licence));
            List<AuthorizedClient> clients;
            Assert.Equal(CommunicationResult.Ok, _c.WQueryAuthorizedClient("", out clients));
            Assert.Equal(Environment.MachineName, clients.Single().UUID);
            // Freeing the slot lets other-pc in, and being admitted makes it the only authorized
            // client.
            Assert.Equal(CommunicationResult.Ok, _c.WDeleteAuthorizedClient(clients.Single(), Admin));
            Assert.Equal(CommunicationResult.Ok, _c.WLicenceCurrentStatus(new RemoteClientInfo { UUID = "other-pc" }, out status, out licence));
            _c.WQueryAuthorizedClient("", out clients);
            Assert.Equal("other-pc", clients.Single().UUID);
        }

        [Fact]
        public void SerialPorts_AreListed()
        {
            List<string> ports;
            Assert.Equal(CommunicationResult.Ok, _c.WGetSerialPorts(out ports));
            // Assert.Equal on the sequences checks the same names in the same order as
            // SerialPort.GetPortNames on this host.
            Assert.Equal(System.IO.Ports.SerialPort.GetPortNames(), ports);
        }
    }
}

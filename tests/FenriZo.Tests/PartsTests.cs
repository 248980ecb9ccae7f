using System;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Transactions;
using Belvofen.Nornerex.FenriZo;
using Belvofen.Nornerex.Utils;
using Xunit;

namespace FenriZo.Tests
{
    // The parts below the WCF service, through their own code.
    public class PartsTests
    {
        [Fact]
        public void DataBase_CreatesTablesWithAdminAndTrialStart_AndUpgradesOldTables()
        {
            string sDir = Env.NewDir();
            string sConfig = Path.Combine(sDir, "NornerexConfigDB.dat");
            // An old config DB: SystemCentral without RefSysNode/SoftDisabled and no SysNode table.
            Env.Sql(sConfig, "CREATE TABLE SystemCentral (IdSystemCentral INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, SysDescription VARCHAR DEFAULT '');" +
                "INSERT INTO SystemCentral (SysDescription) VALUES ('Old panel');");

            var db = new SrvDataBase(Path.Combine(sDir, "NornerexDataDB.dat"), sConfig);
            // Mono's WCF client may leave an ambient transaction on this thread, which a new connection would join.
            using (new TransactionScope(TransactionScopeOption.Suppress))
            {
                Assert.True(db.Start());
                db.Stop();
            }

            string[] sc = Env.Sql(sConfig, "SELECT SysDescription, SoftDisabled, RefSysNode FROM SystemCentral")[0].Split('|');
            Assert.Equal(new[] { "Old panel", "0" }, sc.Take(2));
            Assert.Equal("Old panel", Env.Sql(sConfig, "SELECT Description FROM SysNode WHERE Id=" + sc[2])[0]);
            Assert.Equal("nornerex", Env.Sql(sConfig, "SELECT Name FROM User WHERE IdUser=1")[0]);
            string sStart = Crypto.DecryptingString(Env.Sql(sConfig, "SELECT Value FROM Variable WHERE Var='CALMStartDT'")[0]);
            Assert.InRange(DateTime.Parse(sStart, CultureInfo.InvariantCulture), DateTime.Now.AddMinutes(-5), DateTime.Now);
            Assert.True(File.Exists(Path.Combine(sDir, DateTime.Now.ToString("'NornerexDataDB_'yyyyMM'.dat'"))));
        }

        [Fact]
        public void DebugToFile_WritesTracesAndRotatesPast20MB()
        {
            string sFile = Path.Combine(Env.NewDir(), "debug.log");
            var listener = new TraceListnerBase();
            var debug = new SrvDebugToFile(listener, sFile);
            Assert.True(debug.Start());
            listener.WriteLine("first line");
            Assert.Contains(" - first line", File.ReadAllText(sFile));
            listener.WriteLine(new string('x', 21 * 1024 * 1024));
            listener.WriteLine("after rotation");
            debug.Stop();
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(sFile), "debug_*.log"));
            Assert.DoesNotContain("first line", File.ReadAllText(sFile));
            Assert.Contains(" - after rotation", File.ReadAllText(sFile));
        }

        [Fact]
        public void Crypto_RoundTrip()
        {
            string sSecret = Crypto.EncryptingString("2026-12-10 14:00:00");
            Assert.NotEqual("2026-12-10 14:00:00", sSecret);
            Assert.Equal("2026-12-10 14:00:00", Crypto.DecryptingString(sSecret));
        }

        [Fact]
        public void XmlObjectFile_RoundTripsSettings_AndMissingFileIsNotLoaded()
        {
            string sFile = Path.Combine(Env.NewDir(), "Settings.xml");
            var settings = new SrvCore.SrvSettings { Port = 7741, Language = "es", DebugFile = "x.log", PoolingDeviceAV = 5 };
            Assert.True(XmlObjectFile.Save(sFile, settings));
            var loaded = new SrvCore.SrvSettings();
            Assert.True(XmlObjectFile.Load(sFile, ref loaded));
            Assert.Equal(settings, loaded);
            Assert.False(XmlObjectFile.Load(sFile + ".missing", ref loaded));
        }
    }
}

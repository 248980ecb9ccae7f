using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using Belvofen.Nornerex.FenriZo;
using Belvofen.Nornerex.Utils;
using Xunit;

namespace FenriZo.Tests
{
    // The parts below the WCF service, through their own code.
    public class PartsTests
    {
        static DataTable Select(string sDB, string sql)
        {
            using (var con = new SQLiteConnection("Data Source=" + sDB + ";"))
            {
                con.Open();
                var table = new DataTable();
                new SQLiteDataAdapter(new SQLiteCommand(sql, con)).Fill(table);
                return table;
            }
        }

        [Fact]
        public void DataBase_CreatesTablesWithAdminAndTrialStart_AndUpgradesOldTables()
        {
            string sDir = Env.NewDir();
            string sConfig = Path.Combine(sDir, "NornerexConfigDB.dat");
            // An old config DB: SystemCentral without RefSysNode/SoftDisabled and no SysNode table.
            using (var con = new SQLiteConnection("Data Source=" + sConfig + ";"))
            {
                con.Open();
                new SQLiteCommand("CREATE TABLE SystemCentral (IdSystemCentral INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, SysDescription VARCHAR DEFAULT '');" +
                    "INSERT INTO SystemCentral (SysDescription) VALUES ('Old panel');", con).ExecuteNonQuery();
            }

            var db = new SrvDataBase(Path.Combine(sDir, "NornerexDataDB.dat"), sConfig);
            Assert.True(db.Start());
            db.Stop();

            DataTable sc = Select(sConfig, "SELECT * FROM SystemCentral");
            Assert.Equal("Old panel", sc.Rows[0]["SysDescription"]);
            Assert.Equal(0L, Convert.ToInt64(sc.Rows[0]["SoftDisabled"]));
            long nNode = Convert.ToInt64(sc.Rows[0]["RefSysNode"]);
            Assert.Equal("Old panel", Select(sConfig, "SELECT Description FROM SysNode WHERE Id=" + nNode).Rows[0][0]);
            Assert.Equal("nornerex", Select(sConfig, "SELECT Name FROM User WHERE IdUser=1").Rows[0][0]);
            string sStart = Crypto.DecryptingString(Select(sConfig, "SELECT Value FROM Variable WHERE Var='CALMStartDT'").Rows[0][0].ToString());
            Assert.InRange(DateTime.Parse(sStart, CultureInfo.InvariantCulture), DateTime.Now.AddMinutes(-5), DateTime.Now);
            Assert.True(File.Exists(Path.Combine(sDir, DateTime.Now.ToString("'NornerexDataDB_'yyyyMM'.dat'"))));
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

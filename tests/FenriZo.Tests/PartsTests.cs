/*
 * Tests the service's lower-level pieces directly, each on its own folder from Env.NewDir:
 * database start-up that creates and upgrades the SQLite tables, TableManagement's table rebuilds,
 * the size-rotating debug log, string encryption and XML settings files. Tables are seeded and
 * read back through Env.Sql, whose rows come back as column values joined by '|'. Database work
 * runs inside a suppressed TransactionScope so new connections open outside any ambient
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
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

            // The test expects Start to leave a monthly file named after this data file's stem,
            // checked at the end.
            var db = new SrvDataBase(Path.Combine(sDir, "NornerexDataDB.dat"), sConfig);
            // Mono's WCF client may leave an ambient transaction on this thread, which a new connection would join.
            using (new TransactionScope(TransactionScopeOption.Suppress))
            {
                Assert.True(db.Start());
                db.Stop();
            }

            // The upgraded SystemCentral row keeps its description, gets SoftDisabled 0, and gets
            // a RefSysNode pointing at a new SysNode row that copies the description.
            string[] sc = Env.Sql(sConfig, "SELECT SysDescription, SoftDisabled, RefSysNode FROM SystemCentral")[0].Split('|');
            Assert.Equal(new[] { "Old panel", "0" }, sc.Take(2));
            Assert.Equal("Old panel", Env.Sql(sConfig, "SELECT Description FROM SysNode WHERE Id=" + sc[2])[0]);
            // Start also seeds user 1 as 'nornerex', the same account ServiceTests passes as
            // Admin.
            Assert.Equal("nornerex", Env.Sql(sConfig, "SELECT Name FROM User WHERE IdUser=1")[0]);
            // The trial start is stored encrypted under CALMStartDT and must decrypt to an
            // invariant-culture date from within the last five minutes.
            string sStart = Crypto.DecryptingString(Env.Sql(sConfig, "SELECT Value FROM Variable WHERE Var='CALMStartDT'")[0]);
            Assert.InRange(DateTime.Parse(sStart, CultureInfo.InvariantCulture), DateTime.Now.AddMinutes(-5), DateTime.Now);
            // The format string quotes its literal parts, so only yyyyMM is replaced, giving the
            // current month's file.
            Assert.True(File.Exists(Path.Combine(sDir, DateTime.Now.ToString("'NornerexDataDB_'yyyyMM'.dat'"))));
        }

        [Fact]
        public void TableManagement_UpdateKeepsEveryValue_AndOneThatFailsLeavesTheTableAsItWas()
        {
            string sDB = Path.Combine(Env.NewDir(), "tables.dat");
            // A column named with a reserved word and a date never set; two rows that the key of U's new form refuses.
            Env.Sql(sDB, "CREATE TABLE T (Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, [Values] VARCHAR DEFAULT '', AckAt DATETIME);" +
                "INSERT INTO T ([Values]) VALUES ('kept'); CREATE TABLE U (A INTEGER, B VARCHAR); INSERT INTO U VALUES (1, 'x'), (1, 'y');");
            // T's new form keeps the reserved-word column Values and the never-set date AckAt, and
            // adds AuxConfig. U's new form makes A a key, which the two A=1 rows break.
            var id = new ColumnProperties("Id");
            id.KeyAutoIncreement();
            var values = new ColumnProperties("Values");
            values.VarcharColumn("");
            var added = new ColumnProperties("AuxConfig");
            added.VarcharColumn("");
            var tableT = new TableProperties("T", new List<ColumnProperties> { id, values, new ColumnProperties("AckAt") { Type = DataType.DateTime }, added });
            var tableU = new TableProperties("U", new List<ColumnProperties> { new ColumnProperties("A") { Type = DataType.Integer, Key = true }, new ColumnProperties("B"), added });

            using (new TransactionScope(TransactionScopeOption.Suppress))
            using (var db = new SQLiteConnection("Data Source=" + sDB))
            {
                db.Open();
                // The return codes relied on are 2 when an existing table is rebuilt to its new
                // form, 0 when the rebuild fails, and 3 when the table is missing and gets
                // created.
                Assert.Equal(2, TableManagement.MakeAndCompareTable(db, tableT));
                Assert.Equal(0, TableManagement.MakeAndCompareTable(db, tableU));
                // Removing the duplicate lets the same rebuild succeed on the next try.
                new SQLiteCommand("DELETE FROM U WHERE B='y'", db).ExecuteNonQuery();
                Assert.Equal(2, TableManagement.MakeAndCompareTable(db, tableU));
                // A key column named with a reserved word.
                var key = new ColumnProperties("Values") { Type = DataType.Integer, Key = true };
                Assert.Equal(3, TableManagement.MakeAndCompareTable(db, new TableProperties("V", new List<ColumnProperties> { key, new ColumnProperties("B") })));
            }
            // Read after the connection closes. T keeps id 1 and 'kept', the unset date as Env.Sql
            // renders it, and an empty AuxConfig; U keeps the surviving row with its new column
            // empty.
            Assert.Equal("1|kept|None|", Env.Sql(sDB, "SELECT * FROM T")[0]);
            Assert.Equal("1|x|", Env.Sql(sDB, "SELECT * FROM U")[0]);
            // No table whose name ends in TMP remains, after the failed rebuild as well as the
            // successful ones.
            Assert.Equal("0", Env.Sql(sDB, "SELECT count(*) FROM sqlite_master WHERE name LIKE '%TMP'")[0]);
        }

        [Fact]
        public void DebugToFile_WritesTracesAndRotatesPast20MB()
        {
            string sFile = Path.Combine(Env.NewDir(), "debug.log");
            var listener = new TraceListnerBase();
            // Text written to the listener reaches sFile through SrvDebugToFile once Start has
            // run.
            var debug = new SrvDebugToFile(listener, sFile);
            Assert.True(debug.Start());
            listener.Write("first part, ");
            listener.WriteLine("first line");
            // Both the Write and the WriteLine text appear behind ' - '.
            Assert.Contains(" - first part, ", File.ReadAllText(sFile));
            Assert.Contains(" - first line", File.ReadAllText(sFile));
            // One 21 MB line passes the 20 MB limit, so the next write goes to a fresh file and
            // the full one is kept under a debug_ name.
            listener.WriteLine(new string('x', 21 * 1024 * 1024));
            listener.WriteLine("after rotation");
            debug.Stop();
            // Exactly one rotated file exists, and the current file no longer holds the first
            // line.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(sFile), "debug_*.log"));
            Assert.DoesNotContain("first line", File.ReadAllText(sFile));
            Assert.Contains(" - after rotation", File.ReadAllText(sFile));
        }

        [Fact]
        public void Crypto_RoundTrip()
        {
            // The encrypted form must differ from the input and decrypt back to it exactly.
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
            // Assert.Equal passes only if SrvSettings' equality treats the loaded copy as equal to
            // the saved one.
            Assert.Equal(settings, loaded);
            // A missing file makes Load return false.
            Assert.False(XmlObjectFile.Load(sFile + ".missing", ref loaded));
        }
    }
}

/*
 * Keeps the service's SQLite storage: one configuration database and one database file per
 * calendar month that holds only the SysEvent table. Start opens the current month and the
 * configuration file, creates or checks every configuration table, vacuums, and then starts a
 * worker thread; Stop asks that thread to end, waits for it and closes every connection. Writes
 * through ExecuteSQL or ExecuteMonthDataSQL open an explicit transaction lazily and leave it open,
 * and the worker commits it once writes pause for 2 seconds or the transaction is 10 seconds old,
 * so bursts of writes share one commit. Month connections are opened on demand and cached in a
 * dictionary guarded by locking the dictionary itself, which the worker, Stop and the delete
 * routine also take. Start must run before any Execute or Table call, because those use the
 * connections it opens.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.ServiceModel.Description;
using System.Data;
using System.Data.SQLite;
using Belvofen.Nornerex.Utils;

namespace Belvofen.Nornerex.FenriZo
{
    // ********************************************************************
    internal class SrvDataBase : ISrvBase
    {
        /// <summary>
        /// Base path for the monthly files; GetMonthDataBaseName splits it at its last dot to
        /// insert the year and month.
        /// </summary>
        string _sDBData = "";
        /// <summary>
        /// Path of the configuration database; Start creates it as an empty file when it does not
        /// exist.
        /// </summary>
        string _sDBConfig = "";
        /// <summary>
        /// Open month databases keyed by nYear * 100 + nMonth, so year 2000 and month 1 give
        /// 200001. Every reader and writer of this map locks the dictionary object itself.
        /// </summary>
        Dictionary<int, DBMonth> _dicDBData = new Dictionary<int, DBMonth>();
        /// <summary>
        /// Opened in Start and closed in Stop; ExecuteSQL runs every configuration statement on
        /// this one connection.
        /// </summary>
        SQLiteConnection _dbConfig;
        /// <summary>
        /// True while an explicit transaction is open on _dbConfig. It is set by
        /// DBConfigTestBeginTransaction, cleared only after a commit succeeds, and read by the
        /// worker thread to decide whether a commit is due.
        /// </summary>
        bool _bDBConfigCommitActive;
        /// <summary>
        /// _bThreadRun is the stop request the worker loop polls; _bThreadRunning stays true until
        /// the worker has made its final commits, and Stop waits on it.
        /// </summary>
        bool _bThreadRunning, _bThreadRun;
        /// <summary>
        /// Serialises beginning and committing the configuration transaction between writers and
        /// the worker thread.
        /// </summary>
        object _lockCommitDBConfig = new object();
        /// <summary>
        /// Time of the last configuration write and time the open transaction began; the worker
        /// compares them against the 2 second and 10 second limits.
        /// </summary>
        DateTime _dtLastDBConfig = DateTime.Now,
            _dtDBConfigBeginTransaction = DateTime.Now;
        // ****************************************************************
        class DBMonth
        {
            /// <summary>
            /// True while an explicit transaction is open on this month's connection.
            /// </summary>
            internal bool CommitActive = false;
            /// <summary>
            /// Opened in GetMonthDataBase and closed in Stop.
            /// </summary>
            internal SQLiteConnection SqlDB = null;
            /// <summary>
            /// Identify the month file; GetMonthDataBase overwrites these defaults before the entry
            /// is cached.
            /// </summary>
            internal int Month = 1, Year = 2000;
            /// <summary>
            /// Updated on every write attempt, so it measures how long the month has been idle.
            /// </summary>
            internal DateTime LastData = DateTime.Now;
            /// <summary>
            /// Start time of the open transaction, used for the 10 second ceiling.
            /// </summary>
            internal DateTime BeginTransaction = DateTime.Now;
        }
        // ****************************************************************
        public SrvDataBase(string sDBData, string sDBConfig)
        {
            // No file is touched here; both paths are only used once Start runs.
            _sDBData = sDBData;
            _sDBConfig = sDBConfig;
        }
        // ****************************************************************
        public bool Start()
        {
            // Any exception in the steps below is logged and reported as false, and in that case
            // the worker thread is never started.
            try
            {
                // Abre la base de datos del mes actual y la configuración
                GetMonthDataBase(DateTime.Now.Year, DateTime.Now.Month, true);

                // An empty file is a valid empty SQLite database, so the connection below opens it
                // and the table checks fill it.
                if (!File.Exists(_sDBConfig))
                {
                    File.Create(_sDBConfig).Dispose();
                }
                // The path is concatenated straight into the connection string.
                _dbConfig = new SQLiteConnection("Data Source=" + _sDBConfig + ";");
                _dbConfig.Open();

                // Para el rendimiento
                _bDBConfigCommitActive = true;

                // While the flag above is true, DBConfigTestBeginTransaction returns at its first
                // check, so the table checks and seed inserts run without an explicit transaction
                // and no worker exists yet to commit one.
                if (!InitializeDB())
                {
                    _bDBConfigCommitActive = false;
                    return false;
                }

                // Clearing the flag before the worker starts means the first later write opens a
                // real transaction.
                _bDBConfigCommitActive = false;
                _bThreadRun = true;
                // Set here as well as in DoWork so that a Stop called straight after Start still
                // waits, even before the new thread has been scheduled.
                _bThreadRunning = true;
                // Arranca el thread para abrir y cerrar los periodos de Begin Transaction
                Thread th = new Thread(new ThreadStart(DoWork));
                // The thread is a foreground thread by default, so the process keeps running until
                // Stop ends the loop.
                th.Start();
            }
            catch (Exception ex)
            {
                Trace.TraceError("SrvDataBase.Start: Exception " + ex);
                return false;
            }
            return true;
        }
        // ****************************************************************
        public bool IsRunning()
        {
            // Only the configuration connection is checked; month connections do not affect the
            // answer.
            return (_dbConfig.State != ConnectionState.Closed);
        }
        // ****************************************************************
        public bool Stop()
        {
            // The worker sees this within one 50 ms tick and then commits whatever is still open.
            _bThreadRun = false;
            // Waiting here keeps the connections open until the worker's final commits have run.
            while (_bThreadRunning)
            {
                Thread.Sleep(20);
            }

            // Closed only after the worker has finished, so no commit can reach a closed
            // connection.
            _dbConfig.Close();

            // Every cached month connection is closed and the cache emptied; a later call to
            // GetMonthDataBase would open the file again.
            lock (_dicDBData)
            {
                foreach (KeyValuePair<int, DBMonth> kp in _dicDBData)
                {
                    kp.Value.SqlDB.Close();
                }
                _dicDBData.Clear();
            }
            return true;
        }
        // ****************************************************************
        private DBMonth GetMonthDataBase(int nYear, int nMonth, bool bCreate)
        {
            // A tener en cuenta. Un error si no existe la base de datos...
            lock (_dicDBData)
            {
                // Any exception while opening is logged and turned into a null result.
                try
                {
                    DBMonth dbMonth;
                    // Example: nYear 2000 and nMonth 1 give key 200001.
                    int nKey = nYear * 100 + nMonth;
                    // A cached month is returned as it is, so each month file has at most one open
                    // connection at a time.
                    if (!_dicDBData.TryGetValue(nKey, out dbMonth))
                    {
                        // Buscar y abrir la base de datos de ese mes...
                        dbMonth = new DBMonth();
                        dbMonth.Year = nYear;
                        dbMonth.Month = nMonth;

                        // Mirar si existe al archivo
                        string s = GetMonthDataBaseName(nYear, nMonth);
                        // Reads pass bCreate false, so asking about a month with no file returns
                        // null instead of creating an empty file; writes pass true and create it.
                        if (!File.Exists(s))
                        {
                            if (!bCreate)
                                return null;
                            File.Create(s).Dispose();
                        }
                        // The connection is built from the file name, which GetMonthDataBaseName
                        // derives from _sDBData.
                        dbMonth.SqlDB = new SQLiteConnection("Data Source=" + s + ";");
                        dbMonth.SqlDB.Open();
                        // TestTable del SysEvent
                        TestTableSysEvent(dbMonth.SqlDB);
                        // Added only after the open and table check succeed, so an exception above
                        // leaves nothing in the cache.
                        _dicDBData.Add(nKey, dbMonth);
                    }
                    return dbMonth;
                }
                catch (Exception ex)
                {
                    // Falls through to the null return below.
                    Trace.TraceError("SrvDataBase.GetMonthDataBase: " + ex);
                }

                return null;
            }
        }
        // ****************************************************************
        private string GetMonthDataBaseName(int nYear, int nMonth)
        {
            // Example: "data.db" with year 2000 and month 1 gives "data_200001.db", the month
            // always padded to two digits. A path with no dot gives -1, and Substring(0, -1)
            // throws ArgumentOutOfRangeException, which GetMonthDataBase catches and logs.
            int nIndex = _sDBData.LastIndexOf(".");
            return string.Format("{0}_{1}{2:00}.{3}",
                _sDBData.Substring(0, nIndex), nYear, nMonth,
                _sDBData.Substring(nIndex + 1));
        }
        // ****************************************************************
        private void DoWork()
        {
            // Restated in case the flag was cleared between Start setting it and this thread
            // running.
            _bThreadRunning = true;
            while (_bThreadRun)
            {
                // The 50 ms tick bounds both how quickly a due commit happens and how quickly a
                // stop request is seen.
                Thread.Sleep(50);

                // Mirar la base de datos de la configuración
                if (_bDBConfigCommitActive)
                {
                    // A commit is due unless the last write was less than 2 s ago and the
                    // transaction is less than 10 s old. Example: writes every second keep it open
                    // until 10 s after it began; a single write followed by silence is committed
                    // about 2 s later.
                    var ts = DateTime.Now - _dtLastDBConfig;
                    bool bCommit = true;
                    if (ts.TotalMilliseconds < 2000)
                    {
                        ts = DateTime.Now - _dtDBConfigBeginTransaction;
                        if (ts.TotalMilliseconds < 10000)
                        {
                            bCommit = false;
                        }
                    }
                    // DBConfigCommitTransaction takes its own lock and checks the flag again, so a
                    // commit raced by another thread simply returns.
                    if (bCommit)
                        DBConfigCommitTransaction();
                }

                // The dictionary stays locked while months are committed, so GetMonthDataBase
                // callers wait until this pass is done.
                lock (_dicDBData)
                {
                    foreach (KeyValuePair<int, DBMonth> pair in _dicDBData)
                    {
                        var dbMonth = pair.Value;
                        // Same 2 second idle and 10 second ceiling as the configuration database,
                        // judged per month.
                        if (dbMonth.CommitActive)
                        {
                            var tsMonth = DateTime.Now - dbMonth.LastData;
                            if (tsMonth.TotalMilliseconds < 2000)
                            {
                                tsMonth = DateTime.Now - dbMonth.BeginTransaction;
                                if (tsMonth.TotalMilliseconds < 10000)
                                {
                                    continue;
                                }
                            }
                            // If the commit fails, CommitActive stays true and the next tick tries
                            // again.
                            DBDataCommitTransaction(dbMonth);
                        }
                    }
                }
            }

            // Borrar el commit de la base de datos
            DBConfigCommitTransaction();

            // Borrar los commit de la base de datos
            lock (_dicDBData)
            {
                // After the stop request, every still-open month transaction is committed so Stop
                // can close the connections.
                foreach (KeyValuePair<int, DBMonth> pair in _dicDBData)
                {
                    var dbMonth = pair.Value;
                    if (dbMonth.CommitActive)
                    {
                        DBDataCommitTransaction(dbMonth);
                    }
                }
            }
            // Releases Stop's wait loop.
            _bThreadRunning = false;
        }
        // ****************************************************************
        private void DBDataTestBeginTransaction(DBMonth dbMonth)
        {
            // Refreshed before the lock and on every call, even when a transaction is already
            // open, which is what keeps the worker's 2 second idle timer from expiring during a
            // burst.
            dbMonth.LastData = DateTime.Now;
            try
            {
                lock (dbMonth)
                {
                    // A transaction is already open, so this write joins it.
                    if (dbMonth.CommitActive)
                        return;

                    DataTable resultTable;
                    long rowid;
                    // Sent with bSkipTransaction true so the statement does not call back into
                    // this method; GetMonthDataBase returns the cached entry for this month.
                    ExecuteMonthDataSQL(dbMonth.Year, dbMonth.Month, "begin transaction", out resultTable, false, out rowid, true);
                    dbMonth.CommitActive = true;
                    // Starts the 10 second ceiling for this transaction.
                    dbMonth.BeginTransaction = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // The write that called this still runs, but outside an explicit transaction.
                Trace.TraceError("SrvDataBase.DBDataTestBeginTransaction: " + ex);
            }
        }
        // ****************************************************************
        private void DBDataCommitTransaction(DBMonth dbMonth)
        {
            try
            {
                lock (dbMonth)
                {
                    // Nothing is open, so this is a no-op, which lets the worker and
                    // TableDeleteAllSysEvents call it without checking first.
                    if (!dbMonth.CommitActive)
                        return;

                    DataTable resultTable;
                    long rowid;
                    // Goes through the same path as any write, with the transaction step skipped.
                    ExecuteMonthDataSQL(dbMonth.Year, dbMonth.Month, "commit transaction", out resultTable, false, out rowid, true);
                    // Sigue abierta si el commit ha fallado: se reintenta
                    if (!dbMonth.SqlDB.AutoCommit)
                        return;
                    // Cleared only once the connection is back in autocommit, so a failed commit
                    // stays marked and the worker retries it.
                    dbMonth.CommitActive = false;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("SrvDataBase.DBDataCommitTransaction: " + ex);
            }
        }
        // ****************************************************************
        private void DBConfigTestBeginTransaction()
        {
            // Updated on every configuration write, keeping the 2 second idle timer fresh during a
            // burst.
            _dtLastDBConfig = DateTime.Now;
            try
            {
                lock (_lockCommitDBConfig)
                {
                    // Also true during Start's initialization, which makes the table checks run
                    // without an explicit transaction.
                    if (_bDBConfigCommitActive)
                        return;
                    DataTable resultTable;
                    long rowid;
                    // bSkipTransaction true stops ExecuteSQL from calling back into this method.
                    ExecuteSQL("begin transaction", out resultTable, false, out rowid, true);
                    _bDBConfigCommitActive = true;
                    _dtDBConfigBeginTransaction = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("SrvDataBase.DBConfigTestBeginTransaction: " + ex);
            }
        }
        // ****************************************************************
        private void DBConfigCommitTransaction()
        {
            try
            {
                lock (_lockCommitDBConfig)
                {
                    // Nothing open, so the call does nothing.
                    if (!_bDBConfigCommitActive)
                        return;

                    DataTable resultTable;
                    long rowid;
                    // A failed commit leaves the flag set, and the check below decides whether the
                    // transaction really ended.
                    ExecuteSQL("commit transaction", out resultTable, false, out rowid, true);
                    // Sigue abierta si el commit ha fallado: se reintenta
                    if (!_dbConfig.AutoCommit)
                        return;

                    // Cleared only after _dbConfig reports autocommit again.
                    _bDBConfigCommitActive = false;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("SrvDataBase.DBConfigCommitTransaction: " + ex);
            }
        }
        // ****************************************************************
        internal bool TableDeleteAllSysEvents()
        {
            // Borrar las bases de datos con SysEvent
            try
            {
                // Example: "data.db" becomes the pattern "data_*.db", which matches every month
                // file and any other file with that prefix and extension in the same directory.
                string s = Path.GetFileName(_sDBData);
                int index = s.LastIndexOf(".");
                string filepattern =
                    String.Format("{0}_*.{1}", s.Substring(0, index), s.Substring(index + 1));
                // Only the top directory is searched, the one holding _sDBData.
                var files = Directory.EnumerateFiles(Path.GetDirectoryName(_sDBData),
                        filepattern, SearchOption.TopDirectoryOnly);
                // Each deletion has its own catch that drops errors silently, so one locked or
                // missing file does not stop the rest.
                foreach (string filename in files)
                {
                    try
                    {
                        // An open month is emptied below (Windows refuses to delete it; Linux would unlink it under its connection).
                        lock (_dicDBData)
                            if (_dicDBData.Values.Any(m => GetMonthDataBaseName(m.Year, m.Month) == filename))
                                continue;
                        // Files of months not in the cache are removed; cached months are matched
                        // by plain string equality with the name GetMonthDataBaseName builds and
                        // are kept for the second phase.
                        File.Delete(filename);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // A failure while enumerating returns false before any open month is emptied.
                Trace.TraceError("SrvDataBase.TableDeleteAllSysEvents: " + ex);
                return false;
            }

            // Borrar las tablas abiertas
            try
            {
                // Second phase: months with open connections are emptied instead of deleted.
                lock (_dicDBData)
                {
                    foreach (KeyValuePair<int, DBMonth> pair in _dicDBData)
                    {
                        // A pending transaction is committed first so earlier writes are kept
                        // apart from the delete.
                        if (pair.Value.CommitActive)
                        {
                            DBDataCommitTransaction(pair.Value);
                        }
                        // Runs with bSkipTransaction false, so the DELETE opens a new transaction
                        // that the worker commits later. The nested lock on _dicDBData inside
                        // GetMonthDataBase is taken by the same thread, which C# lock allows.
                        ExecuteMonthDataSQL(pair.Value.Year, pair.Value.Month, "DELETE FROM SysEvent");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("SrvDataBase.TableDeleteAllSysEvents: " + ex);
                return false;
            }
            return true;
        }
        // ****************************************************************
        private bool InitializeDB()
        {
            // Comprobar las zonas
            if (!TestTableSysArea())
                return false;
            // Comprobar los sistemas centrales
            if (!TestTableSystemCentral())
                return false;
            // Comprobar los dispositivos
            if (!TestTableSysDevice())
                return false;
            // Comprobar los usuarios
            if (!TestTableUser())
                return false;
            // Comprobar los mapas locales
            if (!TestTableMapLocal())
                return false;
            // Comprobar los Icons del mapa
            if (!TestTableMapIcon())
                return false;
            // Comprobar los grupos de sistemas
            if (!TestTableSysDevGroup())
                return false;
            // Comprobar los MachineName/UUID
            if (!TestTableAuthClient())
                return false;
            // Comprobar los nodos
            if (!TestTableSysNode())
                return false;
            // Comprobar las variables
            if (!TestTableVariable())
                return false;

            // Compactar la base de datos
            DataTable result;
            // SystemCentral is checked before SysNode, and that order matters: the SysNode seed
            // step reads SystemCentral and writes its RefSysNode column.
            long rowid;
            // VACUUM cannot run inside a transaction in SQLite, so it is sent with
            // bSkipTransaction true; its result is not checked and does not affect the return
            // value.
            ExecuteSQL("vacuum", out result, false, out rowid, true);
            return true;
        }
        // ****************************************************************
        //    > sqlite> .schema SysEvent
        //  > CREATE TABLE sysevent (
        //  >    IdSysEvent         INTEGER PRIMARY KEY ON CONFLICT FAIL
        //  >                               ON CONFLICT ABORT
        //  >                               ON CONFLICT ROLLBACK
        //  >                               AUTOINCREMENT,
        //  >    EventDateTime      DATETIME,
        //  >    EventDateTimeCentral     DATETIME,
        //  >    EventType          INTEGER DEFAULT (0),
        //  >    EventDescription   VARCHAR DEFAULT ( '' ),
        //  >    EventDetails       VARCHAR DEFAULT ( '' ),
        //  >    refSystemCentral   INTEGER DEFAULT (0),
        //  >    SystemCentral      VARCHAR DEFAULT ( '' ),
        //  >    refSysArea         INTEGER DEFAULT (0),
        //  >    SysArea            VARCHAR DEFAULT ( '' ),
        //  >    refSysDevGroup INTEGER DEFAULT (0),
        //  >    SysDevGroup        VARCHAR DEFAULT ( '' ),
        //  >    refSysDevice       INTEGER DEFAULT (0),
        //  >    SysDevice          VARCHAR DEFAULT ( '' ),
        //  >    Location           VARCHAR DEFAULT ( '' ),
        //  >    AckBy              VARCHAR DEFAULT ( '' ),
        //  >    AckAt              DATETIME,
        //  >    AuxConfig          VARCHAR   DEFAULT ('')
        //  > );

        private bool TestTableSysEvent(SQLiteConnection sqlDB)
        {
            // Every table check follows the same pattern: build the expected column list, then let
            // TableManagement.MakeAndCompareTable bring the table in line with it. A result of 0
            // means failure.
            List<ColumnProperties> columns = new List<ColumnProperties>();
            ColumnProperties colProperties;

            colProperties = new ColumnProperties("IdSysEvent");
            // The first column is made the auto-increment key through the helper.
            colProperties.KeyAutoIncreement();
            columns.Add(colProperties);

            colProperties = new ColumnProperties("EventDateTime");
            colProperties.Type = DataType.DateTime;
            // The default text is computed once, when this list is built, from the current UTC
            // time.
            colProperties.Default = TableManagement.FormatDateTime(DateTime.UtcNow);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("EventDateTimeCentral");
            colProperties.Type = DataType.DateTime;
            colProperties.Default = TableManagement.FormatDateTime(DateTime.UtcNow);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("EventType");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("EventDescription");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("EventDetails");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("refSystemCentral");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("SystemCentral");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            // Written as RefSysArea here while the schema note shows refSysArea; SQLite compares
            // column names without regard to case.
            colProperties = new ColumnProperties("RefSysArea");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("SysArea");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("refSysDevGroup");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("SysDevGroup");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("refSysDevice");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("SysDevice");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Location");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("AckBy");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            // Unlike the two event times, AckAt gets a DateTime type but no default.
            colProperties = new ColumnProperties("AckAt");
            colProperties.Type = DataType.DateTime;
            columns.Add(colProperties);

            colProperties = new ColumnProperties("AuxConfig");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            TableProperties tableProperties = new TableProperties("SysEvent", columns);
            // Runs on the month connection passed in, not on _dbConfig, since SysEvent lives only
            // in the month files.
            return (TableManagement.MakeAndCompareTable(sqlDB, tableProperties) != 0);
        }

        // ****************************************************************
        //  > sqlite> .schema SystemCentral
        //  > CREATE TABLE systemcentral (
        //  >    IdSystemCentral INTEGER PRIMARY KEY ON CONFLICT FAIL
        //  >                            ON CONFLICT ABORT
        //  >                            ON CONFLICT ROLLBACK
        //  >                            AUTOINCREMENT,
        //  >    RefSysNode      INTEGER DEFAULT (0),
        //  >    PanelType   INTEGER DEFAULT (0),
        //  >    SysDescription  VARCHAR DEFAULT ( '' ),
        //  >    Status          INTEGER DEFAULT (0),
        //  >    Location        VARCHAR DEFAULT ( '' ),
        //  >    Address         Varchar Default '0',
        //  >    ModbusAddress   Varchar Default '0',
        //  >    CommType        INTEGER DEFAULT (0),
        //  >    TCPCommsParam   VARCHAR DEFAULT ( '' ),
        //  >    SerialCommsParam VARCHAR DEFAULT ( '' ),
        //  >    CommTimeOut     INTEGER DEFAULT (0),
        //  >    CommRetries     INTEGER DEFAULT (0),
        //  >    LastUpdate      DATETIME,
        //  >    Loops           INTEGER DEFAULT (0),
        //  >    SoftDisabled    INTEGER DEFAULT (0)
        //  > );

        private bool TestTableSystemCentral()
        {
            List<ColumnProperties> columns = new List<ColumnProperties>();
            ColumnProperties colProperties;

            colProperties = new ColumnProperties("IdSystemCentral");
            colProperties.KeyAutoIncreement();
            columns.Add(colProperties);

            colProperties = new ColumnProperties("RefSysNode");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("PanelType");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("SysDescription");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Status");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Location");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Address");
            // Address and ModbusAddress are text columns whose default is the text "0", not the
            // number zero.
            colProperties.VarcharColumn("0");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("ModbusAddress");
            colProperties.VarcharColumn("0");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("CommType");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("TCPCommsParam");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("SerialCommsParam");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("CommTimeOut");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("CommRetries");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("LastUpdate");
            colProperties.Type = DataType.DateTime;
            // As with SysEvent, the default is the UTC time at which this check ran.
            colProperties.Default = TableManagement.FormatDateTime(DateTime.UtcNow);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Loops");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("SoftDisabled");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            TableProperties tableProperties = new TableProperties("SystemCentral", columns);
            // Nonzero from MakeAndCompareTable counts as success.
            return (TableManagement.MakeAndCompareTable(_dbConfig, tableProperties) != 0);
        }

        //> sqlite> .schema SysDevice
        //> CREATE TABLE sysdevice (
        //>    IdSysDevice        INTEGER PRIMARY KEY ON CONFLICT FAIL
        //>                               ON CONFLICT ABORT
        //>                               ON CONFLICT ROLLBACK
        //>                               AUTOINCREMENT,
        //>    refSystemCentral   INTEGER DEFAULT (0),
        //>    refSysDevGroup     INTEGER DEFAULT (0),
        //>    DeviceCentralChannel             INTEGER DEFAULT (0),
        //>    DeviceName         VARCHAR DEFAULT ( '' ),
        //>    Status             INTEGER DEFAULT (0),
        //>    LkDevType          INTEGER DEFAULT (0),
        //>    Location           VARCHAR DEFAULT ( '' ),
        //>    UrlCCTVDevice      VARCHAR DEFAULT (''),
        //>    DeviceConfig1      VARCHAR DEFAULT ( '' ),
        //>    DeviceConfig2      VARCHAR DEFAULT ( '' ),
        //>    DeviceConfig3      VARCHAR DEFAULT ( '' ),
        //>    DeviceConfig4      VARCHAR DEFAULT ( '' ),
        //>    DeviceConfig5      VARCHAR DEFAULT ( '' )
        //> );

        private bool TestTableSysDevice()
        {
            List<ColumnProperties> columns = new List<ColumnProperties>();
            ColumnProperties colProperties;

            colProperties = new ColumnProperties("IdSysDevice");
            colProperties.KeyAutoIncreement();
            columns.Add(colProperties);

            colProperties = new ColumnProperties("refSystemCentral");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("refSysDevGroup");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("DeviceCentralChannel");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("DeviceName");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Status");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("LkDevType");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Location");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("UrlCCTVDevice");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("DeviceConfig1");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("DeviceConfig2");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("DeviceConfig3");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("DeviceConfig4");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("DeviceConfig5");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            TableProperties tableProperties = new TableProperties("SysDevice", columns);
            // Nonzero from MakeAndCompareTable counts as success.
            return (TableManagement.MakeAndCompareTable(_dbConfig, tableProperties) != 0);
        }
        // ****************************************************************
        //> sqlite> .schema SysDevGroup
        //> CREATE TABLE sysdevgroup (
        //>    IdSysDevGroup          INTEGER PRIMARY KEY ON CONFLICT FAIL
        //>                               ON CONFLICT ABORT
        //>                               ON CONFLICT ROLLBACK
        //>                               AUTOINCREMENT,
        //>    refSystemCentral   INTEGER DEFAULT (0),
        //>    refSysArea         INTEGER DEFAULT (0),
        //>    SysDevGroupName   VARCHAR DEFAULT ( '' ),
        //>    GroupNr            INTEGER DEFAULT (0),
        //>    Status         INTEGER DEFAULT (0),
        //>    Aux1               VARCHAR DEFAULT ( '' ),
        //>    Aux2               VARCHAR DEFAULT ( '' ),
        //>    Location           VARCHAR DEFAULT ( '' )
        //> );

        private bool TestTableSysDevGroup()
        {
            List<ColumnProperties> columns = new List<ColumnProperties>();
            ColumnProperties colProperties;

            colProperties = new ColumnProperties("IdSysDevGroup");
            colProperties.KeyAutoIncreement();
            columns.Add(colProperties);

            colProperties = new ColumnProperties("refSystemCentral");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("RefSysArea");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("SysDevGroupName");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("GroupNr");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Status");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Aux1");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Aux2");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Location");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            TableProperties tableProperties = new TableProperties("SysDevGroup", columns);
            // Nonzero from MakeAndCompareTable counts as success.
            return (TableManagement.MakeAndCompareTable(_dbConfig, tableProperties) != 0);
        }

        //  > sqlite> .schema SysArea
        //  > CREATE TABLE SysArea (
        //  >    Id          INTEGER PRIMARY KEY ON CONFLICT FAIL
        //  >                        ON CONFLICT ABORT
        //  >                        ON CONFLICT ROLLBACK
        //  >                        AUTOINCREMENT,
        //  >    RefSysNode  INTEGER DEFAULT (0),
        //  >    Number      INTEGER DEFAULT (0),
        //  >    Description VARCHAR DEFAULT ( '' ),
        //  >    Status      INTEGER DEFAULT (0)
        //  > );
        private bool TestTableSysArea()
        {
            List<ColumnProperties> columns = new List<ColumnProperties>();
            ColumnProperties colProperties;

            colProperties = new ColumnProperties("Id");
            colProperties.KeyAutoIncreement();
            columns.Add(colProperties);

            colProperties = new ColumnProperties("RefSysNode");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Number");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Description");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Status");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            // --------------------------------------
            TableProperties tableProperties = new TableProperties("SysArea", columns);
            // Nonzero from MakeAndCompareTable counts as success.
            return (TableManagement.MakeAndCompareTable(_dbConfig, tableProperties) != 0);
        }
        // ****************************************************************
        //  > sqlite> .schema SysNode
        //  > CREATE TABLE SysNode (
        //  >    Id          INTEGER PRIMARY KEY ON CONFLICT FAIL
        //  >                        ON CONFLICT ABORT
        //  >                        ON CONFLICT ROLLBACK
        //  >                        AUTOINCREMENT,
        //  >    Description VARCHAR DEFAULT ( '' )
        //  > );
        private bool TestTableSysNode()
        {
            List<ColumnProperties> columns = new List<ColumnProperties>();
            ColumnProperties colProperties;

            colProperties = new ColumnProperties("Id");
            colProperties.KeyAutoIncreement();
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Description");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            // --------------------------------------
            TableProperties tableProperties = new TableProperties("SysNode", columns);
            // The code is kept rather than compared at once because 3 also starts the seeding step
            // below.
            int nCode = TableManagement.MakeAndCompareTable(_dbConfig, tableProperties);

            // Uso para actualizar la relación con la Central
            if (nCode == 3)
            {
                // Code 3 fills SysNode with one row per SystemCentral row and points each central
                // at its new node.
                List<SystemCentral> old = new List<SystemCentral>();
                // Leer todas las centrales y memorizar
                DataTable result;
                ExecuteSQL("SELECT * FROM SystemCentral", out result);
                // ExecuteSQL assigns a new DataTable before any work, so a failed select yields an
                // empty table and nothing is seeded.
                if (result != null)
                {
                    foreach (DataRow row in result.Rows)
                    {
                        SystemCentral read = default(SystemCentral);
                        read.Id = Convert.ToInt64(row["IdSystemCentral"]);
                        // Null columns fall back to 0 and "" so one incomplete row does not throw.
                        read.PanelType = row.IsNull("PanelType") ? 0 : Convert.ToInt32(row["PanelType"]);
                        read.Description = row.IsNull("SysDescription") ? "" : row["SysDescription"].ToString();

                        old.Add(read);
                    }
                }

                // Actualizar
                int nCount = 1;
                List<long> lInsertedIds = new List<long>();
                foreach (SystemCentral sc in old)
                {
                    // A central id seen twice gets only one node.
                    if (lInsertedIds.Contains(sc.Id))
                    {
                        continue;
                    }

                    // Single quotes in the description are doubled, so it's becomes it''s inside
                    // the literal.
                    string sql = "INSERT INTO SysNode (Id, Description) VALUES (" + 
                            nCount.ToString() + ", '" + TestForQuotes(sc.Description) + "')";
                    ExecuteSQL(sql);

                    // Links the central to the node just inserted, using the same nCount.
                    sql = "UPDATE SystemCentral SET RefSysNode=" +
                        nCount.ToString() + " WHERE IdSystemCentral=" + sc.Id.ToString();
                    ExecuteSQL(sql);
                    lInsertedIds.Add(sc.Id);
                    nCount++;
                }
            }

            return (nCode != 0);
        }
        // ****************************************************************
        private bool TestTableUser()
        {
            List<ColumnProperties> columns = new List<ColumnProperties>();
            ColumnProperties colProperties;

            colProperties = new ColumnProperties("IdUser");
            colProperties.KeyAutoIncreement();
            columns.Add(colProperties);

            colProperties = new ColumnProperties("AccessLevel");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Name");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Password");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Observations");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Active");
            // New users default to active, value 1.
            colProperties.IntegerColumn(1);
            columns.Add(colProperties);

            TableProperties tableProperties = new TableProperties("User", columns);
            int nCode = TableManagement.MakeAndCompareTable(_dbConfig, tableProperties);
            // Code 3 adds one initial user row with access level 100; columns not listed take
            // their defaults.
            if (nCode == 3)
            {
                string sql = "INSERT INTO User (Name, AccessLevel, Observations) VALUES ('nornerex', 100, '');";
                ExecuteSQL(sql);
            }
            return (nCode != 0);
        }
        // ****************************************************************
        private bool TestTableVariable()
        {
            List<ColumnProperties> columns = new List<ColumnProperties>();
            ColumnProperties colProperties;

            colProperties = new ColumnProperties("Id");
            colProperties.KeyAutoIncreement();
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Var");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Value");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            TableProperties tableProperties = new TableProperties("Variable", columns);
            int nCode = TableManagement.MakeAndCompareTable(_dbConfig, tableProperties);
            if (nCode == 3)
            {
                // Code 3 stores a single variable row whose value is the current local time string
                // passed through Crypto.EncryptingString.
                string sql = "INSERT INTO Variable (Var, Value) VALUES ('CALMStartDT', '" +
                    Crypto.EncryptingString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "');";
                ExecuteSQL(sql);
            }
            return (nCode != 0);
        }
        // ****************************************************************
        //  > sqlite> .schema MapLocal
        //  > CREATE TABLE MapLocal (
        //  >    IdMap          INTEGER PRIMARY KEY ON CONFLICT FAIL
        //  >                           ON CONFLICT ABORT
        //  >                           ON CONFLICT ROLLBACK
        //  >                           AUTOINCREMENT,
        //  >    MapName        VARCHAR DEFAULT ( '' ),
        //  >    MapImage       VARCHAR DEFAULT ( '' ),
        //  >    IsDefault    INTEGER DEFAULT (0),
        //  >    ParentMapId    INTEGER DEFAULT (0),
        //  >    Scale          INTEGER DEFAULT (100)
        //  > );
        private bool TestTableMapLocal()
        {
            List<ColumnProperties> columns = new List<ColumnProperties>();
            ColumnProperties colProperties;

            colProperties = new ColumnProperties("IdMap");
            colProperties.KeyAutoIncreement();
            columns.Add(colProperties);

            colProperties = new ColumnProperties("MapName");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("MapImage");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("IsDefault");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("ParentMapId");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("Scale");
            // Scale defaults to 100, while the other integer columns default to 0.
            colProperties.IntegerColumn(100);
            columns.Add(colProperties);

            TableProperties tableProperties = new TableProperties("MapLocal", columns);
            return (TableManagement.MakeAndCompareTable(_dbConfig, tableProperties) != 0);
        }
        // ****************************************************************
        //  > sqlite> .schema MapIcon
        //  > CREATE TABLE MapIcon (
        //  >    IdMapIcon   INTEGER PRIMARY KEY,
        //  >    MapIconName VARCHAR DEFAULT ( '' ),
        //  >    refMap       INTEGER DEFAULT (0),
        //  >    refTo       INTEGER DEFAULT (0),
        //  >    typeRef     INTEGER DEFAULT (0),
        //  >    x           INTEGER DEFAULT (0),
        //  >    y           INTEGER DEFAULT (0),
        //  >    scale       INTEGER DEFAULT (100),
        //  >    labelOptions    INTEGER DEFAULT (1)
        //  > );
        private bool TestTableMapIcon()
        {
            List<ColumnProperties> columns = new List<ColumnProperties>();
            ColumnProperties colProperties;

            colProperties = new ColumnProperties("IdMapIcon");
            colProperties.KeyAutoIncreement();
            columns.Add(colProperties);

            colProperties = new ColumnProperties("MapIconName");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("refMap");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("refTo");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("typeRef");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("x");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("y");
            colProperties.IntegerColumn(0);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("scale");
            colProperties.IntegerColumn(100);
            columns.Add(colProperties);

            colProperties = new ColumnProperties("labelOptions");
            // labelOptions defaults to 1.
            colProperties.IntegerColumn(1);
            columns.Add(colProperties);

            TableProperties tableProperties = new TableProperties("MapIcon", columns);
            return (TableManagement.MakeAndCompareTable(_dbConfig, tableProperties) != 0);
        }
        // ****************************************************************
        //  > sqlite> .schema AuthClient
        //  > CREATE TABLE AuthClient (
        //  >    Id            INTEGER PRIMARY KEY ON CONFLICT FAIL
        //  >                          ON CONFLICT ABORT
        //  >                          ON CONFLICT ROLLBACK
        //  >                          AUTOINCREMENT,
        //  >    UUID          VARCHAR DEFAULT ( '' ),
        //  >    LastAccess     DATETIME
        //  > );
        private bool TestTableAuthClient()
        {
            List<ColumnProperties> columns = new List<ColumnProperties>();
            ColumnProperties colProperties;

            colProperties = new ColumnProperties("Id");
            colProperties.KeyAutoIncreement();
            columns.Add(colProperties);

            colProperties = new ColumnProperties("UUID");
            colProperties.VarcharColumn("");
            columns.Add(colProperties);

            colProperties = new ColumnProperties("LastAccess");
            colProperties.Type = DataType.DateTime;
            colProperties.Default = TableManagement.FormatDateTime(DateTime.UtcNow);
            columns.Add(colProperties);

            TableProperties tableProperties = new TableProperties("AuthClient", columns);
            int nCode = TableManagement.MakeAndCompareTable(_dbConfig, tableProperties);
            if (nCode == 3)
            {
                // Inserta el primer valor de la UUID
                string sql = "INSERT INTO AuthClient (UUID) VALUES ('" + TestForQuotes(Environment.MachineName) + "');";
                ExecuteSQL(sql);
            }
            return (nCode != 0);
        }
        // ****************************************************************
        internal int ExecuteMonthDataSQL(int nYear, int nMonth, string sql)
        {
            DataTable result;
            long nLastInsertRowId = 0;
            // Convenience overload for writes that need only the affected row count.
            return ExecuteMonthDataSQL(nYear, nMonth, sql, out result, false, out nLastInsertRowId, false);
        }
        internal int ExecuteMonthDataSQL(int nYear, int nMonth, string sql, out DataTable result)
        {
            long nLastInsertRowId = 0;
            // Overload for reads; the rows come back in result.
            return ExecuteMonthDataSQL(nYear, nMonth, sql, out result, false, out nLastInsertRowId, false);
        }
        internal int ExecuteMonthDataSQL(int nYear, int nMonth, string sql, out long nLastInsertRowId)
        {
            DataTable result;
            // Overload for inserts that need the new row id.
            return ExecuteMonthDataSQL(nYear, nMonth, sql, out result, true, out nLastInsertRowId, false);
        }
        /// <summary>
        /// Core month executor: picks the month connection, starts the shared transaction for
        /// writes and returns affected rows for writes, 0 for reads and for a missing month, and -1
        /// on any exception.
        /// </summary>
        private int ExecuteMonthDataSQL(int nYear, int nMonth, string sql, out DataTable result, bool bGetLastInsertRowId,
            out long nLastInsertRowId, bool bSkipTransaction)
        {
            // result is always a new table, even on failure, so callers never receive null.
            result = new DataTable();
            nLastInsertRowId = 0;
            // Trimming lets statements with leading spaces still match the prefix test below.
            sql = sql.Trim();

            try
            {
                if (sql.ToLower().StartsWith("select") || sql.ToLower().StartsWith("pragma"))
                {
                    // Reads never create a month file; a month without one yields an empty table
                    // and 0.
                    DBMonth dbMonth = GetMonthDataBase(nYear, nMonth, false);
                    if (dbMonth == null)
                        return 0;
                    using (var da = new SQLiteDataAdapter(new SQLiteCommand(sql, dbMonth.SqlDB)
                    { CommandType = CommandType.Text }))
                    {
                        da.Fill(result);
                    }
                }
                else
                {
                    // Writes create the month file and its SysEvent table when missing.
                    DBMonth dbMonth = GetMonthDataBase(nYear, nMonth, true);
                    if (dbMonth == null)
                        return 0;

                    // bSkipTransaction is true only for the begin and commit statements
                    // themselves, which must not recurse into the transaction logic.
                    if (!bSkipTransaction)
                        DBDataTestBeginTransaction(dbMonth);

                    using (var sqlCommand = new SQLiteCommand(sql, dbMonth.SqlDB))
                    {
                        int nRowsAffected = sqlCommand.ExecuteNonQuery();
                        bool bInsert = sql.ToLower().StartsWith("insert");
                        // The row id is fetched only for an INSERT that changed rows and only when
                        // the caller asked, and it also leaves that single row in result.
                        if (nRowsAffected > 0 && bInsert && bGetLastInsertRowId)
                        {
                            using (var da = new SQLiteDataAdapter(new SQLiteCommand("select last_insert_rowid()", dbMonth.SqlDB)
                            { CommandType = CommandType.Text }))
                            {
                                da.Fill(result);
                                if (result.Rows.Count > 0)
                                    nLastInsertRowId = Convert.ToInt64(result.Rows[0][0]);
                            }
                        }
                        return nRowsAffected;
                    }
                }
            }
            catch (Exception ex)
            {
                // Both the SQL text and the exception are logged; -1 tells callers it failed,
                // unlike 0.
                Trace.TraceError("SrvDataBase.ExecuteSQL: SQL " + sql);
                Trace.TraceError("SrvDataBase.ExecuteSQL: Exception " + ex);
                return -1;
            }
            // Reads reach this line, so they return 0 whatever they fetched; their rows are only
            // in result.
            return 0;
        }
        // ****************************************************************
        internal int TableMonthDataSQLInsert(int nYear, int nMonth, List<ColumnValue> list, out long nLastInsertRowId)
        {
            nLastInsertRowId = 0;
            // Month data always goes into the SysEvent table.
            string sSQL = BuildInsertCmd("SysEvent", list);
            return ExecuteMonthDataSQL(nYear, nMonth, sSQL, out nLastInsertRowId);
        }
        // ****************************************************************
        internal int TableMonthDataSQLUpdate(int nYear, int nMonth, List<ColumnValue> list, string sCondition)
        {
            // An empty or null condition produces an UPDATE without WHERE, which affects every
            // row.
            string sSQL = BuildUpdateCmd("SysEvent", list, sCondition);
            return ExecuteMonthDataSQL(nYear, nMonth, sSQL);
        }
        // ****************************************************************
        internal int ExecuteSQL(string sql)
        {
            DataTable result;
            long nLastInsertRowId = 0;
            // Convenience overload for configuration writes that need only the affected row count.
            return ExecuteSQL(sql, out result, false, out nLastInsertRowId, false);
        }
        internal int ExecuteSQL(string sql, out DataTable result)
        {
            long nLastInsertRowId = 0;
            // Overload for configuration reads; the rows come back in result.
            return ExecuteSQL(sql, out result, false, out nLastInsertRowId, false);
        }
        internal int ExecuteSQL(string sql, out long nLastInsertRowId)
        {
            DataTable result;
            // Overload for configuration inserts that need the new row id.
            return ExecuteSQL(sql, out result, true, out nLastInsertRowId, false);
        }
        /// <summary>
        /// Same contract as ExecuteMonthDataSQL, but every statement runs on _dbConfig, and the
        /// transaction logic is DBConfigTestBeginTransaction.
        /// </summary>
        private int ExecuteSQL(string sql, out DataTable result, bool bGetLastInsertRowId, 
            out long nLastInsertRowId, bool bSkipTransaction)
        {
            SQLiteConnection sqlDB = _dbConfig;
            nLastInsertRowId = 0;
            sql = sql.Trim();
            result = new DataTable();

            try
            {
                if (sql.ToLower().StartsWith("select") || sql.ToLower().StartsWith("pragma"))
                {
                    using (var da = new SQLiteDataAdapter(new SQLiteCommand(sql, sqlDB) { CommandType = CommandType.Text}))
                    {
                        da.Fill(result);
                    }
                }
                else
                {
                    // Writes join or open the shared configuration transaction unless the caller
                    // is the begin or commit itself.
                    if (!bSkipTransaction)
                        DBConfigTestBeginTransaction();
                    using (var sqlCommand = new SQLiteCommand(sql, sqlDB))
                    {
                        int nRowsAffected = sqlCommand.ExecuteNonQuery();
                        bool bInsert = sql.ToLower().StartsWith("insert");
                        // The new id is read from the same connection right after the insert.
                        if (nRowsAffected > 0 && bInsert && bGetLastInsertRowId)
                        {
                            using (var da = new SQLiteDataAdapter(new SQLiteCommand("select last_insert_rowid()", sqlDB)
                            { CommandType = CommandType.Text }))
                            {
                                da.Fill(result);
                                if (result.Rows.Count > 0)
                                    nLastInsertRowId = Convert.ToInt64(result.Rows[0][0]);
                            }
                        }
                        return nRowsAffected;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("SrvDataBase.ExecuteSQL: SQL " + sql);
                Trace.TraceError("SrvDataBase.ExecuteSQL: Exception " + ex);
                // -1 on any exception, after logging the SQL text.
                return -1;
            }
            // Reached by reads only, so they always return 0.
            return 0;
        }
        // ****************************************************************
        internal int TableInsert(string sTable, List<ColumnValue> list, out long nLastInsertRowId)
        {
            nLastInsertRowId = 0;
            string sSQL = BuildInsertCmd(sTable, list);
            // Returns rows affected, or -1 on failure; nLastInsertRowId stays 0 when nothing was
            // inserted.
            return ExecuteSQL(sSQL, out nLastInsertRowId);
        }
        // ****************************************************************
        internal int TableUpdate(string sTable, List<ColumnValue> list, string sCondition)
        {
            string sSQL = BuildUpdateCmd(sTable, list, sCondition);
            // With an empty condition every row of the table is updated.
            return ExecuteSQL(sSQL);
        }
        // ****************************************************************
        internal int TableDelete(string sTable, string sCondition)
        {
            // A null or empty condition deletes every row of the table.
            string sSQL = "DELETE FROM " + sTable;
            if (sCondition != null && sCondition.Length > 0)
                sSQL += " WHERE " + sCondition;
            return ExecuteSQL(sSQL);
        }
        // ****************************************************************
        internal class ColumnValue
        {
            /// <summary>
            /// A column name and the value text that the builders below place into SQL.
            /// </summary>
            private string _Name = "";
            private string _Value = "";
            /// <summary>
            /// When false, the value is written into SQL as it stands; when true, it is quoted and
            /// its single quotes are doubled.
            /// </summary>
            private bool _bAsText = false;

            public string Name { get { return this._Name; } set { this._Name = value; } }
            public string Value { get { return this._Value; } set { this._Value = value; } }
            public bool AsText { get { return this._bAsText; } set { this._bAsText = value; } }

            internal ColumnValue(string sName, string sValue, bool bAsText)
            {
                this._Name = sName;
                this._Value = sValue;
                this._bAsText = bAsText;
            }
            /// <summary>
            /// AsText keeps its false default here, so the value is placed unquoted.
            /// </summary>
            internal ColumnValue(string sName, string sValue)
            {
                this._Name = sName;
                this._Value = sValue;
            }
            internal ColumnValue(string sName, double dValue)
            {
                // The decimal separator is fixed to a dot so the text is a valid SQL number in any
                // culture. Example: 2.5 becomes "2.5", never "2,5"; AsText stays false.
                NumberFormatInfo nf = new NumberFormatInfo();
                nf.NumberDecimalSeparator = ".";
                this._Name = sName;
                this._Value = dValue.ToString(nf);
            }
        }
        // ****************************************************************
        internal static string BuildUpdateCmd(string sTable, List<ColumnValue> list, string sCondition)
        {
            // Example: table T, values A as text "x" and B as "3", condition "Id=1" give "UPDATE T
            // SET A='x', B=3 WHERE Id=1". An empty list leaves "UPDATE T SET ", which fails when
            // executed.
            string sSQL = "UPDATE " + sTable + " SET ";
            bool bFirst = true;
            foreach (ColumnValue cv in list)
            {
                // A separator goes before every pair except the first.
                if (!bFirst)
                {
                    sSQL += ", ";
                }
                else
                    bFirst = false;
                sSQL += cv.Name + "=";
                // Text values are quoted and their single quotes doubled; others are placed raw.
                if (cv.AsText)
                    sSQL += "'" + TestForQuotes(cv.Value) + "'";
                else
                    sSQL += cv.Value;
            }
            if (sCondition != null && sCondition.Length > 0)
                sSQL += " WHERE " + sCondition;

            return sSQL;
        }
        // ****************************************************************
        internal static string BuildInsertCmd(string sTable, List<ColumnValue> list)
        {
            // Example: table T, values A as text "x" and B as "3" give "INSERT INTO T (A, B)
            // VALUES('x', 3)".
            string sSQL = "INSERT INTO " + sTable;
            sSQL += " (";
            foreach (ColumnValue cv in list)
            {
                // The comma is skipped while the string still ends with the opening bracket, which
                // is true only before the first item.
                if (sSQL[sSQL.Length - 1] != '(')
                    sSQL += ", ";
                sSQL += cv.Name;
            }
            sSQL += ")";
            sSQL += " VALUES(";
            // The second pass writes values in the same order as the names above, so the two lists
            // line up.
            foreach (ColumnValue cv in list)
            {
                if (sSQL[sSQL.Length - 1] != '(')
                    sSQL += ", ";
                if (cv.AsText)
                    sSQL += "'" + TestForQuotes(cv.Value) + "'";
                else
                    sSQL += cv.Value;
            }
            sSQL += ")";

            return sSQL;
        }
        // ****************************************************************
        internal static string TestForQuotes(string sText)
        {
            // Null and empty both become "", so the builders emit '' for them.
            if (sText == null || sText.Length == 0)
                return "";
            // Doubling each single quote is how SQL writes a quote inside a literal: it's becomes
            // it''s.
            return sText.Replace("'", "''");
        }
    }
}

/*
 * Runs the service core. Start loads Settings.xml, sets the UI culture and tracing, opens the
 * databases, starts the WCF layer and the CALM licence object, then launches the DoWork polling
 * thread and records a start event. Stop records a stop event, ends that thread and shuts the
 * layers down. Incoming panel events pass through NewSysEvent, which fills in names from the
 * configuration tables and stores the event in its month table. It then parks the most severe
 * event under _lockCB until DoWork forwards it to WCF clients. Operator commands reach SrvPanel
 * first and are logged afterwards, while backup, restore and factory reset rebuild the tables in
 * dependency order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Threading;
using Belvofen.Nornerex.FenriZo.WCF;
using Belvofen.Nornerex.Utils;
using System.Globalization;
using Belvofen.Nornerex.FenriZo.Properties;
using System.IO.Compression;

namespace Belvofen.Nornerex.FenriZo
{
    /// <summary>
    /// Implements ISrvBase and owns every service layer. It passes itself to SrvPanel and SrvWCF
    /// when it builds them. Its query methods return a success flag plus rows, and its insert,
    /// update and delete methods map entity fields to SQLite columns through SrvDataBase.
    /// </summary>
    public class SrvCore : ISrvBase
    {
        /// <summary>
        /// Settings persisted in Settings.xml through Utils.XmlObjectFile. LoadConf fills this
        /// struct and writes the file back whenever it had to supply default values.
        /// </summary>
        [Serializable]
        public struct SrvSettings
        {
            public bool DebugToFile;
            /// <summary>
            /// Path of the debug log. A null or empty value is replaced by debug.log in the base
            /// folder, and that value is saved back to the settings file.
            /// </summary>
            public string DebugFile;
            /// <summary>
            /// LoadConf sets this to 7740 when it creates a new settings file.
            /// </summary>
            public int Port;
            /// <summary>
            /// Culture name that Start passes to CultureInfo.GetCultureInfo. An empty value keeps
            /// the system UI culture, and a newly created file gets the installed UI culture's
            /// two-letter code.
            /// </summary>
            public string Language;
            /// <summary>
            /// The three polling values are treated as a group. Only when all three read 0 does
            /// LoadConf set this one to 60000 and the other two to 3000.
            /// </summary>
            public int PoolingDeviceAV;
            public int PoolingPanelStatus;
            public int PoolingDeviceStatus;
        }
        /// <summary>
        /// Filled once by LoadConf at the beginning of Start. Start then reads Language, DebugFile
        /// and DebugToFile from it.
        /// </summary>
        internal SrvCore.SrvSettings _settings;
        /// <summary>
        /// Folder of the entry assembly. Every file this class touches is built from it with a
        /// backslash: settings, both databases, Maps, Backup, the licence file and the debug log.
        /// </summary>
        internal String _sBasePath = "";
        /// <summary>
        /// Added to Trace.Listeners in Start and removed in Stop. It is also handed to
        /// SrvDebugToFile, which is built around it.
        /// </summary>
        internal TraceListnerBase _traceListner;
        internal SrvDebugToFile _srvDebugToFile;
        internal SrvDataBase _srvDataBase;
        internal SrvWCF _srvWCF;
        internal SrvPanel _srvPanel;
        internal CALM _calm;
        /// <summary>
        /// Event database file name. It is passed as the first path to SrvDataBase. If the file
        /// exists at Start, its SysEvent rows are migrated and it is renamed with the .old
        /// extension.
        /// </summary>
        private static String _sDBData = "NornerexDataDB.dat";
        private static String _sDBConfig = "NornerexConfigDB.dat";
        /// <summary>
        /// Guards _evtCBPending, _dtCBLastPendingEvt and the _nEventsRX increment, which are shared
        /// between callers of NewSysEvent and the DoWork thread.
        /// </summary>
        private Object _lockCB = new Object();
        /// <summary>
        /// Start raises this before the thread exists, and DoWork clears it as its last step. Stop
        /// spins until it is false, so raising it early keeps Stop from returning before a
        /// just-created thread has begun.
        /// </summary>
        private bool _bThreadRunning = false;
        /// <summary>
        /// Loop condition of DoWork. Stop clears it to ask the thread to finish its current pass
        /// and exit.
        /// </summary>
        private bool _bThreadRun = false;
        /// <summary>
        /// Set at construction and after each forwarded event, not when an event is queued. The 10
        /// second rule in DoWork therefore measures time since the last flush, or since
        /// construction if nothing has been flushed yet.
        /// </summary>
        private DateTime _dtCBFirstPendingEvt = DateTime.Now;
        /// <summary>
        /// Stamped by NewSysEvent on every arrival. DoWork flushes once 2 seconds have passed
        /// without a new arrival.
        /// </summary>
        private DateTime _dtCBLastPendingEvt = DateTime.Now;      
        /// <summary>
        /// Holds at most one event: the most severe one received since the last flush. An EventType
        /// above zero means an event is waiting to be forwarded.
        /// </summary>
        private SysEvent _evtCBPending = new SysEvent();
        /// <summary>
        /// Number of events received since the last flush. DoWork writes it to the trace and resets
        /// it when it forwards an event.
        /// </summary>
        private int _nEventsRX = 0;   
        
        public SrvCore()
        {
            // GetEntryAssembly gives the hosting executable, so every path resolves next to it
            // whatever the process working directory is.
            _sBasePath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// Steps must stay in this order. Settings are loaded before the culture, debug log and
        /// database paths use them. The database runs before GetVariable reads licence state and
        /// before any event is written. SrvPanel is only constructed here, so panel monitoring
        /// begins when CALM_OnStateChanged starts it. Exceptions are not caught, so a failing step
        /// ends Start at that point.
        /// </summary>
        public Boolean Start()
        {
            // Load the conf file.
            LoadConf(_sBasePath + "\\" + "Settings.xml");

            // Set language.
            if (_settings.Language != null && _settings.Language.Length > 0)
            {
                // Sets the default UI culture for threads that have not set their own, which
                // decides the language of the Resources texts used in event descriptions. An
                // unknown culture name makes GetCultureInfo throw and stops Start here.
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(_settings.Language);
            }

            // Ensure maps directory exists.
            if(!Directory.Exists(_sBasePath + "\\Maps"))
            {
                // Created up front because backup, restore, factory reset and map deletion all
                // list, copy or delete files under Maps.
                Directory.CreateDirectory(_sBasePath + "\\Maps");
            }

            // Start the trace listner.
            _traceListner = new TraceListnerBase();
            // SourceLevels.All lets every trace message, from verbose to critical, through to the
            // listener.
            _traceListner.Filter = new EventTypeFilter(SourceLevels.All);
            System.Diagnostics.Trace.Listeners.Add(_traceListner);

            // Start the Debug to file trace listner.
            _srvDebugToFile = new SrvDebugToFile(_traceListner, _settings.DebugFile);
            // The debug-to-file object is created whether or not DebugToFile is set. Only its
            // Start call depends on the flag, so the Stop method finds an instance either way.
            if (_settings.DebugToFile)
            {
                _srvDebugToFile.Start();
            }

            // Both database files live in the base folder. SrvDataBase must be started before any
            // query or insert below, including the licence variables and the migration.
            _srvDataBase = new SrvDataBase(_sBasePath + "\\" + _sDBData, _sBasePath + "\\" + _sDBConfig);
            _srvDataBase.Start();

            // Only constructed here. In the shown code it is started by CALM_OnStateChanged and by
            // the finally blocks of RestoreSystem and FactoryResetSystem.
            _srvPanel = new SrvPanel(this);

           _srvWCF = new SrvWCF(this);
           _srvWCF.Start(); 
            // Start CALM
            String sVar = "";
            _calm = new CALM();
            // Attached before SetInitialStatus and Start, so any status change those calls report
            // reaches CALM_OnStateChanged.
            _calm.OnStateChanged += CALM_OnStateChanged;
            _calm.SetServerData("license.vendor.example", 3443);
            _calm.SetAppTypeAndVersion(
                "D9",
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            _calm.ExperimentalPeriodDuration = 30;
            // The experimental period start is stored encrypted in the Variable table under
            // CALMStartDT. It is decrypted with Utils.Crypto and parsed with the invariant
            // culture, so the stored text does not depend on the UI culture set above.
            GetVariable("CALMStartDT", out sVar);
            if (sVar.Length > 0)
            {
                sVar = Utils.Crypto.DecryptingString(sVar);
                _calm.ExperimentalPeriodStarted = DateTime.Parse(sVar, CultureInfo.InvariantCulture);
            }
            else
            {
                // Without a stored start, a fixed past moment is used as the period start, and the
                // absence is written to the trace.
                _calm.ExperimentalPeriodStarted = new DateTime(2000, 1, 1, 1, 1, 1);
                Trace.WriteLine("CALM: start data missing!!!");
            }
            _calm.SetLicenceFilePath(_sBasePath + "\\license.lic");

            CALM.LicenceData licData;
            // The same license.lic in the base folder is registered as the licence path and then
            // loaded.
            _calm.LoadLicence(_sBasePath + "\\license.lic", out licData);

            // CALMLastStatus holds the integer form of the last licence status, written by
            // CALM_OnStateChanged.
            GetVariable("CALMLastStatus", out sVar);
            CALM.LicenceStatus nInitialStatus = CALM.LicenceStatus.NotLicensed;
            if (sVar.Length > 0)
            {
                // An empty value keeps NotLicensed as the starting status. A non-numeric stored
                // value makes Convert.ToInt32 throw out of Start.
                nInitialStatus = (CALM.LicenceStatus)Convert.ToInt32(sVar);
            }

            _calm.SetInitialStatus(nInitialStatus);
            _calm.Start();

            // Log the local UID.
            sVar = "";
            // GetLocalUID fills sVar by reference. An empty result is replaced by the last error
            // text, so the trace line below always carries some information.
            _calm.GetLocalUID(ref sVar);
            if (sVar.Length == 0)
            {
                sVar = _calm.GetLastErrorText();
            }
            Trace.WriteLine("CALM: " + sVar + " ### " + _calm.GetLocalHardwareSignature());

            // Panel polling thread to trigger panel CB.       
            _bThreadRun = true;
            _bThreadRunning = true;
            Thread t = new System.Threading.Thread(DoWork);
            // A Thread created this way is a foreground thread by default, so the process cannot
            // end until Stop has made DoWork leave its loop.
            t.Start();

            // If the NornerexDataDB.dat exists - try to migrate the events to the database.
            if (File.Exists(_sBasePath + "\\" + _sDBData))
            {
                // Runs after the database has started, because the migration writes each old row
                // through InsertUpdateSysEvent.
                MigrateEventDatabase();
            }

            // Record service start.
            SysEvent evt = new SysEvent();
            evt.DateTime = DateTime.Now;
            evt.DateTimeCentral = DateTime.Now;
            evt.EventType = SysEventType.Event;
            evt.Description = Resources.SrvCore_ServiceStarted;
            evt.Details = Resources.SrvCore_ServiceStarted;
            evt.Location = Resources.SrvCore_System;
            evt.AckBy = Resources.SrvCore_System;
            // AckAt is set to DateTime.MaxValue on system events. Because it is above MinValue,
            // InsertUpdateSysEvent writes it to the AckAt column.
            evt.AckAt = DateTime.MaxValue;
            long nLastRowInserted;
            // default(User) is passed because no operator triggered this event;
            // InsertUpdateSysEvent does not read the user argument.
            InsertUpdateSysEvent(evt, true, out nLastRowInserted, default(User));

            // Set this pc UID.
            List<SrvDataBase.ColumnValue> listUpd = new List<SrvDataBase.ColumnValue>();
            listUpd.Add(new SrvDataBase.ColumnValue("UUID", Environment.MachineName, true));
            // Row 1 of AuthClient receives this machine's name in its UUID column on every start.
            _srvDataBase.TableUpdate("AuthClient", listUpd, "Id=1");

            return true;
        }

        /// <summary>
        /// The stop event is written first, while the database is still open. The layers are
        /// stopped only after the polling thread has exited, so DoWork cannot forward an event to a
        /// WCF layer that has already stopped.
        /// </summary>
        public Boolean Stop()
        {
            // Record service stop.
            SysEvent evt = new SysEvent();
            evt.DateTime = DateTime.Now;
            evt.DateTimeCentral = DateTime.Now;
            evt.EventType = SysEventType.Event;
            evt.Description = Resources.SrvCore_ServiceStopped;
            evt.Details = Resources.SrvCore_ServiceStopped;
            evt.Location = Resources.SrvCore_System;
            evt.AckBy = Resources.SrvCore_System;
            evt.AckAt = DateTime.MaxValue;
            long nLastRowInserted;
            InsertUpdateSysEvent(evt, true, out nLastRowInserted, default(User));

            // Stop polling thread.
            _bThreadRun = false;
            // Polls every 20 ms. DoWork sleeps 50 ms per pass, so the wait is normally one pass
            // plus any callback that is still in progress.
            while (_bThreadRunning)
            {
                Thread.Sleep(20);
            }
         
            // Stop services.
            _srvWCF.Stop();
            _srvPanel.Stop();
            _srvDataBase.Stop();
            _calm.Stop();
            _calm.OnStateChanged -= CALM_OnStateChanged;

            // Stoping the trace listner.
            System.Diagnostics.Trace.Listeners.Remove(_traceListner);

            // Stopping the Debug to file trace listner.
            if (_srvDebugToFile != null)
            {
                // Checked for null because Stop may run on an instance whose Start did not get as
                // far as creating the debug-to-file object.
                _srvDebugToFile.Stop();
            }
            return true;
        }

        /// <summary>
        /// Copies every SysEvent row of the old event database into the month tables through
        /// InsertUpdateSysEvent, which picks the table from each event's DateTime. The old
        /// IdSysEvent is read, but the insert path writes no id column, so the rows get new ids. On
        /// success the file is renamed to .old so later starts skip migration. Any exception is
        /// only traced and leaves the file in place, so the next Start reads it again from the
        /// first row.
        /// </summary>
        private void MigrateEventDatabase()
        {
            string sDBData = _sBasePath + "\\" + _sDBData;
            if (!File.Exists(sDBData))
            {
                return; // Something went wrong, don't do nothing.
            }
            else
            {
                try
                {
                    // Opens its own connection straight to the file, separate from the connections
                    // that SrvDataBase manages.
                    using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + sDBData + ";"))
                    {
                        connection.Open();

                        DataTable table = new DataTable();
                        SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM SysEvent", connection);
                        cmd.CommandType = CommandType.Text;
                        SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
                        // The whole table is loaded into memory before any row is inserted into
                        // the month tables.
                        da.Fill(table);

                        foreach (DataRow row in table.Rows)
                        {
                            SysEvent evt = new SysEvent();
                            evt.Id = Convert.ToInt64(row["IdSysEvent"]);
                            // NULL dates become DateTime's default value. For the central time and
                            // AckAt, that default equals MinValue, and InsertUpdateSysEvent then
                            // leaves those columns out of the new row.
                            evt.DateTime = row.IsNull("EventDateTime") ? new DateTime() : Convert.ToDateTime(row["EventDateTime"]);
                            evt.DateTimeCentral = row.IsNull("EventDateTimeCentral") ? new DateTime() : Convert.ToDateTime(row["EventDateTimeCentral"]);
                            evt.Description = row.IsNull("EventDescription") ? "" : row["EventDescription"].ToString();
                            evt.Details = row.IsNull("EventDetails") ? "" : row["EventDetails"].ToString();
                            evt.EventType = (SysEventType)(row.IsNull("EventType") ? 0 : Convert.ToInt32(row["EventType"]));
                            evt.RefSystemCentral = row.IsNull("refSystemCentral") ? 0 : Convert.ToInt64(row["refSystemCentral"]);
                            // Read without an IsNull test. A NULL cell gives an empty string
                            // because DBNull.ToString returns one.
                            evt.SystemCentral = row["SystemCentral"].ToString();
                            evt.RefSysArea = row.IsNull("refSysArea") ? 0 : Convert.ToInt64(row["refSysArea"]);
                            evt.SysArea = row.IsNull("SysArea") ? "" : row["SysArea"].ToString();
                            evt.RefSysDevGroup = row.IsNull("refSysDevGroup") ? 0 : Convert.ToInt64(row["refSysDevGroup"]);
                            evt.SysDevGroup = row.IsNull("SysDevGroup") ? "" : row["SysDevGroup"].ToString();
                            evt.RefSysDevice = row.IsNull("refSysDevice") ? 0 : Convert.ToInt64(row["refSysDevice"]);
                            evt.SysDevice = row.IsNull("SysDevice") ? "" : row["SysDevice"].ToString();
                            evt.Location = row.IsNull("Location") ? "" : row["Location"].ToString();
                            evt.AckBy = row.IsNull("AckBy") ? "" : row["AckBy"].ToString();
                            evt.AckAt = row.IsNull("AckAt") ? new DateTime() : Convert.ToDateTime(row["AckAt"]);
                            evt.AuxConfig = row.IsNull("AuxConfig") ? "" : row["AuxConfig"].ToString();

                            long nLastRowInserted;
                            // Each event is routed by its own year and month, so one old file can
                            // spread over several month tables.
                            InsertUpdateSysEvent(evt, true, out nLastRowInserted, default(User));
                        }

                        // Disposed explicitly, before the file is renamed, so that no object from
                        // this method still refers to the connection.
                        table.Dispose();
                        da.Dispose();
                        cmd.Dispose();

                        connection.Close();
                        connection.Dispose();
                    }

                    // Ensure file is closed.
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();

                    // Rename
                    File.Move(sDBData, _sBasePath + "\\" + _sDBData.Replace(".dat",".old"));
                }
                catch (Exception e)
                {
                    Trace.TraceError("SrvDataBase.MigrateEventDatabase: Exception " + e);
                }
            }
        }

        /// <summary>
        /// Decisions use _calm.Status rather than nNewState. The status is saved first so the next
        /// Start can restore it through SetInitialStatus. Values below 90 count as locked: a
        /// warning is built with a detail text per lock reason, and the panel layer is stopped. The
        /// experimental period starts the panel layer and records nothing, while FullLicensed
        /// records an activation event and starts it. An event is inserted only when the two
        /// arguments differ, but the panel start or stop runs either way.
        /// </summary>
        private void CALM_OnStateChanged(CALM.LicenceStatus nOldState, CALM.LicenceStatus nNewState)
        {
            // Store state to reinitilize on startup
            SetVariable("CALMLastStatus", Convert.ToString(Convert.ToInt32(_calm.Status)));

            Trace.WriteLine("Licence status changed from '" + nOldState.ToString() + "' to '" + nNewState.ToString() + "'");

            SysEvent evt = new SysEvent();
            evt.DateTime = DateTime.Now;
            if ((int)_calm.Status < 90)
            {
                evt.EventType = SysEventType.Warning;
                evt.Description = Resources.SrvCore_Activation_Locked;
                // Status 0 gets the no-licence text. It is tested before the named lock reasons.
                if ((int)_calm.Status == 0)
                {
                    evt.Details = Resources.SrvCore_Activation_LockedNoLicense;
                }
                else if (_calm.Status == CALM.LicenceStatus.LockedTamperedFile)
                {
                    evt.Details = Resources.SrvCore_Activation_LockedTampered;
                }
                else if (_calm.Status == CALM.LicenceStatus.LockedInvalidAppType)
                {
                    evt.Details = Resources.SrvCore_Activation_LockedInvalidAppType;
                }
                else if (_calm.Status == CALM.LicenceStatus.LockedInvalidUID)
                {
                    evt.Details = Resources.SrvCore_Activation_LockedInvalidUID;
                }
                else if (_calm.Status == CALM.LicenceStatus.LockedExpired)
                {
                    evt.Details = Resources.SrvCore_Activation_LockedExpired;
                }
                else if (_calm.Status == CALM.LicenceStatus.LockedPartnersRejected)
                {
                    evt.Details = Resources.SrvCore_Activation_LockedPartnersRejected;
                }
                else if (_calm.Status == CALM.LicenceStatus.LockedInvalidAppVersion)
                {
                    evt.Details = Resources.SrvCore_Activation_LockedInvalidAppVer;
                }
                else
                {
                    // Any other value below 90 falls through to the generic locked text.
                    evt.Details = Resources.SrvCore_Activation_LockedUnknwon;
                }
                // Stop panel monitoring.
                _srvPanel.Stop();
            }
            else if (_calm.Status == CALM.LicenceStatus.NotLicensedExperimentalPeriod)
            {
                // Nothing to record.
                _srvPanel.Start();
                // Returns before the logging step, so entering or staying in the experimental
                // period never writes an event.
                return;
            }
            else if (_calm.Status == CALM.LicenceStatus.FullLicensed)
            {
                evt.EventType = SysEventType.Event;
                evt.Description = Resources.SrvCore_Activation_Activated;
                _srvPanel.Start();                
            }

            // A status of 90 or more other than the two handled above reaches this point with only
            // evt.DateTime set.
            if (nOldState != nNewState)
            {
                long nCreatedId;
                InsertUpdateSysEvent(evt, true, out nCreatedId, default(User));              
            }
        }
        
        /// <summary>
        /// If the file exists, it is loaded and given defaults where the polling or debug file
        /// values are absent, and saved back only when something changed. If it is missing, a full
        /// default set is built and written, so the next Start finds a file.
        /// </summary>
        private void LoadConf(String sFileName)
        {
            FileInfo fi = new FileInfo(sFileName);
            if (fi.Exists)
            {
                _settings = new SrvSettings();

                // Load the settings from the config XML file.
                Utils.XmlObjectFile.Load(sFileName, ref _settings);

                // Check for old configuration file.
                bool bNeedsSave = false;

                // Check if the polling attributes have 0 value. If so use the default.
                if (_settings.PoolingPanelStatus == 0 && _settings.PoolingDeviceStatus == 0 && _settings.PoolingDeviceAV == 0)
                {
                    _settings.PoolingPanelStatus = 3000;
                    _settings.PoolingDeviceStatus = 3000;
                    _settings.PoolingDeviceAV = 60000;
                    bNeedsSave = true;
                }

                // Check if the Debug file name has empty value. If so use the default.
                if (_settings.DebugFile is null || _settings.DebugFile == "")
                {
                    _settings.DebugFile = _sBasePath + "\\debug.log";
                    bNeedsSave = true;
                }

                // The file is rewritten only when a default was filled in, so an unchanged
                // settings file is left untouched.
                if (bNeedsSave)
                {
                    // Save de configuration file to disk.
                    Utils.XmlObjectFile.Save(sFileName, _settings);
                }
            }
            else
            {
                // Create a new settings object with default data.
                CultureInfo ci = System.Globalization.CultureInfo.InstalledUICulture;

                _settings = new SrvSettings();
                // A newly created settings file turns on logging to file by default.
                _settings.DebugToFile = true;
                _settings.DebugFile = _sBasePath + "\\debug.log";
                _settings.Port = 7740;
                // Language takes the two-letter code of the installed UI culture; a German install
                // gives "de", which Start then passes to GetCultureInfo.
                _settings.Language = ci.TwoLetterISOLanguageName;
                _settings.PoolingPanelStatus = 3000;
                _settings.PoolingDeviceStatus = 3000;
                _settings.PoolingDeviceAV = 60000;

                // Save de configuration file to disk.
                Utils.XmlObjectFile.Save(sFileName, _settings);
            }
        }

        public Boolean IsRunning()
        {
            // Reports true whether or not Start has run.
            return true;
        }

        /// <summary>
        /// Every 50 ms it checks under _lockCB whether an event is waiting and due. Due means 10
        /// seconds since _dtCBFirstPendingEvt, or 2 seconds since the last arrival. The due event
        /// is swapped out under the lock and forwarded outside it, so callers of NewSysEvent are
        /// not blocked during the WCF callback. Example: after a flush at 0 s, events every second
        /// from 1 s never leave a 2 second gap, so the next flush comes at about 10 s. A first
        /// event at 30 s is forwarded within about 50 ms, because 30 s have already passed since
        /// the last flush.
        /// </summary>
        public void DoWork()
        {
            _bThreadRunning = true;
            // oEvt lives across passes. It is filled only when the swap below happens and is
            // cleared again after sending.
            SysEvent oEvt = new SysEvent();
            while (_bThreadRun)
            {
                // Wait
                System.Threading.Thread.Sleep(50);

                // Check pending events
                lock (_lockCB)
                {
                    // An EventType above zero marks a waiting event. The fresh SysEvent put in the
                    // slot after each swap is treated as empty.
                    if (_evtCBPending.EventType > 0)
                    {
                        // Check if needs to flush.
                        TimeSpan tdFirstEvent = DateTime.Now - _dtCBFirstPendingEvt;
                        TimeSpan tdLastEvent = DateTime.Now - _dtCBLastPendingEvt;
                        // Either rule is enough: the 10 second rule bounds the delay under a
                        // steady stream of events, and the 2 second rule sends quickly once events
                        // stop arriving.
                        if (tdFirstEvent.TotalSeconds >= 10 || tdLastEvent.TotalSeconds >= 2)
                        {
                            // Copy the event.
                            oEvt = _evtCBPending;
                            // Only the single most severe event is forwarded. Other events
                            // received since the last flush are counted in _nEventsRX but are not
                            // sent to clients.
                            _evtCBPending = new SysEvent();
                        }
                    }
                }
                if (oEvt.EventType > 0)
                {
                    System.Diagnostics.Trace.WriteLine(String.Format("{0} Event RX={1}", DateTime.Now.ToLongTimeString(), _nEventsRX));
                    // Reset outside _lockCB, while NewSysEvent increments it under the lock.
                    _nEventsRX = 0;
                    _srvWCF.CallBackNewSysEvent(oEvt);
                    // The 10 second window restarts when the callback returns.
                    _dtCBFirstPendingEvt = DateTime.Now;
                    // Clearing oEvt stops the same event from being sent again on the next pass.
                    oEvt = new SysEvent();
                }
            }
            // Tells Stop that the loop has ended, so it can stop the remaining layers.
            _bThreadRunning = false;
        }

        /// <summary>
        /// Reads the allowed number of PCs from the licence Limits string, a list of entries
        /// separated by '#'. The first entry starting with FZ supplies the number from its fourth
        /// character on; FZ:5 gives 5, and the third character is skipped whatever it is. No Limits
        /// string, no FZ entry or an unparsable number each give 1.
        /// </summary>
        internal int LicenceMaxNumberOfPC()
        {
            string[] strLimits = null;

            // Valid control set ?
            if (_calm.Licence.Limits is null || _calm.Licence.Limits.Length == 0)
            {
                // No posible so we set to minimum value.
                return 1;
            }

            // Entries are split only on '#'. Any spaces inside an entry stay and reach
            // Convert.ToInt32.
            strLimits = _calm.Licence.Limits.Split('#');
            // Valid control set ?
            if (strLimits.Length == 0)
            {
                // No posible so we set to minimum value.
                return 1;
            }

            try
            {
                foreach (string strLimit in strLimits)
                {
                    // Returns on the first FZ entry, so any later FZ entry is ignored.
                    if (strLimit.StartsWith("FZ"))
                        return Convert.ToInt32(strLimit.Substring(3));
                }
            }
            catch
            {
            }

            return 1;
        }

        /// <summary>
        /// Fills the three limits from FB, FL and FC entries, parsed the same way, starting from 0.
        /// A later entry with the same prefix overwrites an earlier one. A parse failure ends the
        /// loop but keeps what was already set: FB:4#FL:x#FC:2 gives panels 4, loops 0 and
        /// conventional panels 0. With no Limits string, all three stay 0, so RestoreSystem rejects
        /// any backup that holds at least one panel.
        /// </summary>
        internal void LicenceGetLimits(ref int nMaxNumOfPanels, ref int nMaxLoops, ref int nMaxConventionalPanels)
        {
            nMaxNumOfPanels = 0;
            nMaxLoops = 0;
            nMaxConventionalPanels = 0;

            // Valid control set ?
            if (_calm.Licence.Limits is null || _calm.Licence.Limits.Length == 0)
            {
                return;
            }

            string[] strLimits = _calm.Licence.Limits.Split('#');
            // Valid control set ?
            if (strLimits.Length == 0)
            {
                return;
            }

            try
            {
                foreach (string strLimit in strLimits)
                {
                    if (strLimit.StartsWith("FB"))
                        nMaxNumOfPanels = Convert.ToInt32(strLimit.Substring(3));
                    else if (strLimit.StartsWith("FL"))
                        nMaxLoops = Convert.ToInt32(strLimit.Substring(3));
                    else if (strLimit.StartsWith("FC"))
                        nMaxConventionalPanels = Convert.ToInt32(strLimit.Substring(3));
                }
            }
            catch
            {
                return;
            }

            return;
        }
        
        /// <summary>
        /// Entry point for incoming events. It completes the text fields from the configuration
        /// tables, stores the event, then offers it to the pending slot that DoWork forwards. The
        /// ref ids drive the lookups in the order area, panel, device, group. The device step
        /// overwrites RefSysDevGroup with the device's own group, so the group step names that
        /// group.
        /// </summary>
        public void NewSysEvent(SysEvent evt)
        {
            Trace.TraceInformation("SrvCore.NewSysEvent:" + evt.Description);
            SystemCentral oSC = new SystemCentral();
            long nCreatedId;

            SysArea oSysArea;
            // RefSysArea is an Int64, so this calls the overload that matches on Id. An int
            // argument would select the overload that matches on Number.
            if (evt.RefSysArea > 0 && QuerySysArea(evt.RefSysArea, out oSysArea))
            {
                evt.SysArea = oSysArea.Description;
            }

            if (evt.RefSystemCentral > 0)
            {
                // oSC is kept for the device step, which reads the panel Address to build the
                // device label.
                QuerySystemCentral(evt.RefSystemCentral, out oSC);
                evt.SystemCentral = oSC.Description;
                // Only an empty, non-null Location is replaced here. A null Location is left for
                // the device step, which accepts null or empty.
                if (evt.Location != null && evt.Location.Length == 0)
                {
                    evt.Location = oSC.Location;
                }
            }

            if (evt.RefSysDevice > 0)
            {
                SysDevice oDev = new SysDevice();
                QuerySysDevice(evt.RefSysDevice, out oDev);
                evt.RefSysDevGroup = oDev.RefSysDevGroup;
                evt.SysDevice = oDev.Description;
                // DeviceCentralChannel packs loop and device as loop*1000 + device. 2045 gives
                // loop 2 and device 45, and with panel Address "3" the label becomes 03:02:045
                // followed by the device name. Address must be numeric text, or Convert.ToInt32
                // throws.
                int nLoop = oDev.DeviceCentralChannel / 1000;
                int nDev = oDev.DeviceCentralChannel - (1000 * nLoop);
                evt.SysDevice = Convert.ToInt32(oSC.Address).ToString("00") + ":" + nLoop.ToString("00") + ":" + nDev.ToString("000") + " " + evt.SysDevice;
                if (evt.Location == null || evt.Location.Length == 0)
                {
                    evt.Location = oDev.Location;
                }
            }

            if (evt.RefSysDevGroup > 0)
            {
                SysDevGroup oDevGroup = new SysDevGroup();
                QuerySysDevGroup(evt.RefSysDevGroup, out oDevGroup);
                // The group description is copied only when the group row was found, which the
                // query marks with an Id above 0.
                if (oDevGroup.Id > 0)
                {
                    evt.SysDevGroup = oDevGroup.Description;
                }
            }

            // Insert event to database
            InsertUpdateSysEvent(evt, true, out nCreatedId, default(User));    
            
            lock (_lockCB)
            {
                _nEventsRX++;
                _dtCBLastPendingEvt = DateTime.Now;
                // An empty slot takes the new event as it is.
                if (_evtCBPending.EventType == SysEventType.Unknown)
                {
                    _evtCBPending = evt;
                }
                else
                {
                    // Only rise to consider the most relevant event.
                    if (evt.EventType >= _evtCBPending.EventType)
                    {
                        _evtCBPending = evt;
                    }
                }
            }
        }
       
        /// <summary>
        /// Writes each configuration table as an XML .dat file into a time-stamped folder under
        /// Backup, copies the Maps files, zips the folder into a .bak beside it and returns that
        /// path in sFileName. nRet is 0 on success. Codes -101 to -108 mean the query of users,
        /// panels, groups, devices, maps, icons, areas or nodes failed, -121 to -128 mean saving
        /// that table failed, and -130 means an exception. The staging folder is deleted in
        /// finally, so only the .bak remains.
        /// </summary>
        internal void BackupSystem(out String sFileName, out int nRet, User user)
        {
            nRet = -1;
            sFileName = "";
            string sBackupDir = _sBasePath + "\\" + "Backup";
            try
            {
                // Create directory
                if (!Directory.Exists(sBackupDir))
                {
                    Directory.CreateDirectory(sBackupDir);
                }

                // Delete all files.
                string[] sFiles = Directory.GetFiles(sBackupDir, "*.*", SearchOption.AllDirectories);
                foreach (String s in sFiles)
                {
                    File.Delete(s);
                }

                DateTime currDate = DateTime.Now;
                // The folder name follows NORNEREX_MM_dd_yyyy#HH_mm_ss, and the archive gets the
                // same name with .bak added.
                sBackupDir = sBackupDir + "\\NORNEREX_" + currDate.ToString("MM_dd_yyyy") + "#" + currDate.ToString("HH_mm_ss");
                // A folder with the same name, which has only one-second resolution, is removed
                // before it is recreated.
                if (Directory.Exists(sBackupDir))
                {
                    Directory.Delete(sBackupDir, true);
                }
                Directory.CreateDirectory(sBackupDir);

                List<User> lstUser;
                // An empty filter selects every user, including the administrator row with Id 1
                // that RestoreSystem treats specially.
                if (!QueryUser("", out lstUser))
                {
                    nRet = -101;
                    return;
                }
                
                if (!Utils.XmlObjectFile.Save(sBackupDir + "\\" + "User.dat", lstUser))
                {
                    nRet = -121;
                    return;
                }

                List<SystemCentral> lstSC;
                if (!QuerySystemCentral("", out lstSC))
                {
                    nRet = -102;
                    return;
                }
                if (!Utils.XmlObjectFile.Save(sBackupDir + "\\" + "SystemCentral.dat", lstSC))
                {
                    nRet = -122;
                    return;
                }

                List<SysDevGroup> lstDevGroup;
                if (!QuerySysDevGroup("", out lstDevGroup))
                {
                    nRet = -103;
                    return;
                }
                if (!Utils.XmlObjectFile.Save(sBackupDir + "\\" + "SysDevGroup.dat", lstDevGroup))
                {
                    nRet = -123;
                    return;
                }
                
                List<SysDevice> lstDevice;
                if (!QuerySysDevice("", out lstDevice))
                {
                    nRet = -104;
                    return;
                }
                if (!Utils.XmlObjectFile.Save(sBackupDir + "\\" + "SysDevice.dat", lstDevice))
                {
                    nRet = -124;
                    return;
                }

                List<MapLocal> lstMapLocal;
                if (!QueryMapLocal("", out lstMapLocal))
                {
                    nRet = -105;
                    return;
                }
                if (!Utils.XmlObjectFile.Save(sBackupDir + "\\" + "MapLocal.dat", lstMapLocal))
                {
                    nRet = -125;
                    return;
                }

                List<MapIcon> lstMapIcon;
                if (!QueryMapIcon("", out lstMapIcon))
                {
                    nRet = -106;
                    return;
                }
                if (!Utils.XmlObjectFile.Save(sBackupDir + "\\" + "MapIcon.dat", lstMapIcon))
                {
                    nRet = -126;
                    return;
                }

                List<SysArea> lstSysArea;
                if (!QuerySysArea("", out lstSysArea))
                {
                    nRet = -107;
                    return;
                }
                if (!Utils.XmlObjectFile.Save(sBackupDir + "\\" + "SysArea.dat", lstSysArea))
                {
                    nRet = -127;
                    return;
                }

                List<SysNode> lstSysNode;
                if (!QuerySysNode("", out lstSysNode))
                {
                    nRet = -108;
                    return;
                }
                if (!Utils.XmlObjectFile.Save(sBackupDir + "\\" + "SysNode.dat", lstSysNode))
                {
                    nRet = -128;
                    return;
                }

                // Maps
                Directory.CreateDirectory(sBackupDir + "\\" + "Maps");
                string[] sMaps = Directory.GetFiles(_sBasePath + "\\" + "Maps", "*.*", SearchOption.AllDirectories);
                foreach (String s in sMaps)
                {
                    // Replacing the base path with the staging folder maps base\Maps\name to
                    // staging\Maps\name, which keeps each file's path relative to Maps.
                    File.Copy(s, s.Replace(_sBasePath, sBackupDir), true);
                }

                // Zip
                ZipFile.CreateFromDirectory(sBackupDir, sBackupDir + ".bak");

                sFileName = sBackupDir + ".bak";
                // Success is set before the completion event is built. If building or writing that
                // event throws, the catch sets -130 even though the archive exists.
                nRet = 0;

                // Saving event
                SysEvent evt = new SysEvent();
                evt.DateTime = DateTime.Now;
                evt.DateTimeCentral = DateTime.Now;
                evt.EventType = SysEventType.Event;
                evt.Description = Resources.SrvCore_BackupCompleted;
                evt.Details = Resources.SrvCore_BackupCompleted + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
                evt.Location = Resources.SrvCore_System;
                evt.AckBy = Resources.SrvCore_System;
                evt.AckAt = DateTime.MaxValue;
                long nLastRowInserted;
                InsertUpdateSysEvent(evt, true, out nLastRowInserted, user);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.BackupSystem: Exception " + e.Message);
                nRet = -130;
            }
            finally
            {
                // Cleaning the directory.
                if (Directory.Exists(sBackupDir))
                {
                    Directory.Delete(sBackupDir, true);
                }
            }
        }
        
        /// <summary>
        /// Rebuilds the configuration from an archive made by BackupSystem. sFileName is a name
        /// inside the Backup folder, and it is extracted to a folder with the same base name. The
        /// panel layer is stopped for the whole run and restarted in finally, where the extracted
        /// folder and the archive are both deleted. Licence limits are checked before anything is
        /// deleted. Tables are then cleared and refilled parents first, so children can be checked
        /// against restored parent ids.
        /// </summary>
        internal void RestoreSystem(String sFileName, out int nRet, User user)
        {
            nRet = -1;
            long nCreatedId;
            string sBackupDir = _sBasePath + "\\" + "Backup";
            string sRestoreDir = sBackupDir + "\\" + Path.GetFileNameWithoutExtension(sFileName);
            string sBackupFileName = sBackupDir + "\\" + sFileName;

            // Translation table from prev file versions.
            List<long> lstDevice = new List<long>();
            List<long> lstDevGroup = new List<long>();
            List<long> lstSystemCentral = new List<long>();

            try
            {
                _srvPanel.Stop();

                // Create directory
                if (Directory.Exists(sRestoreDir))
                {
                    Directory.Delete(sRestoreDir, true);
                }
                // Any earlier folder with the same name is deleted just above, so the extraction
                // starts from an empty folder.
                ZipFile.ExtractToDirectory(sBackupFileName, sRestoreDir);

                List<User> lstUser = new List<User>();
                // User.Dat must load, or the restore ends with -101 before anything is deleted;
                // the same holds for SystemCentral.dat with -102.
                if (!Utils.XmlObjectFile.Load(sRestoreDir + "\\" + "User.dat", ref lstUser))
                {
                    nRet = -101;
                    return;
                }

                // Check if limit was not exceeded
                int nMaxNumOfPanels = 0;
                int nMaxLoops = 0;
                int nMaxConventionalPanels = 0;
                LicenceGetLimits(ref nMaxNumOfPanels, ref nMaxLoops, ref nMaxConventionalPanels);
                List<SystemCentral> lstSC = new List<SystemCentral>();
                if (!Utils.XmlObjectFile.Load(sRestoreDir + "\\" + "SystemCentral.dat", ref lstSC))
                {
                    nRet = -102;
                    return;
                }
                int nPanelsInBCK = 0;
                int nLoopsInBCK = 0;
                int nConvPanelsInBCK = 0;
                // Panels of type 1 count as conventional. Every other panel counts once, plus its
                // loops above two. Panels with 4 and 2 loops plus one type-1 panel give 2 panels,
                // 2 extra loops and 1 conventional panel.
                foreach (SystemCentral obj in lstSC)
                {
                    if (obj.PanelType == 1)
                    {
                        nConvPanelsInBCK++;
                    }
                    else
                    {
                        nPanelsInBCK++;
                        if (obj.Loops > 2)
                        {
                            nLoopsInBCK += obj.Loops - 2;
                        }
                    }
                }

                if (nPanelsInBCK > nMaxNumOfPanels)
                {
                    // The code adds the total number of panels in the file, conventional ones
                    // included, so three panels in SystemCentral.dat give -203.
                    nRet = -(200 + lstSC.Count);
                    return;
                }
                if (nLoopsInBCK > nMaxLoops)
                {
                    // Reports -(3000 + extra loops); the example above gives -3002.
                    nRet = -(3000 + nLoopsInBCK);
                    return;
                }
                if (nConvPanelsInBCK > nMaxConventionalPanels)
                {
                    // Reports -(200 + conventional count); two conventional panels give -202.
                    nRet = -(200 + nConvPanelsInBCK);
                    return;
                }

                // Every user except IdUser 1 is removed. The backup's user with Id 1 updates the
                // existing row, and other users are inserted through the overload without bUseId,
                // so they receive new ids.
                _srvDataBase.TableDelete("User", "IdUser!=1");
                foreach (User obj in lstUser)
                {
                    if (obj.Id == 1) // Handle only one administrator.
                    {
                        InsertUpdateUser(obj, false, out nCreatedId, user);
                    }
                    else
                    {
                        InsertUpdateUser(obj, true, out nCreatedId, user);
                    }
                }

                // Cleared children first: icons and maps, then devices, groups, panels, areas and
                // finally nodes.
                _srvDataBase.TableDelete("MapIcon", "");
                _srvDataBase.TableDelete("MapLocal", "");
                _srvDataBase.TableDelete("SysDevice", "");
                _srvDataBase.TableDelete("SysDevGroup", "");
                _srvDataBase.TableDelete("SystemCentral", "");
                _srvDataBase.TableDelete("SysArea", "");
                _srvDataBase.TableDelete("SysNode", "");

                long nDefaultSysNodeId = -1;
                List<SysNode> lstSysNode = new List<SysNode>();
                // A missing or unreadable SysNode.dat is not an error. A node named Default with
                // Id 1 is created, and its returned row id attaches every restored area and panel
                // below.
                if (Utils.XmlObjectFile.Load(sRestoreDir + "\\" + "SysNode.dat", ref lstSysNode))
                {
                    foreach (SysNode obj in lstSysNode)
                    {
                        InsertUpdateSysNode(obj, true, true, out nCreatedId, user);
                    }
                }
                else
                {
                    SysNode oDefault = new SysNode();
                    oDefault.Id = 1;
                    oDefault.Description = "Default";
                    InsertUpdateSysNode(oDefault, true, true, out nDefaultSysNodeId, user);
                }

                List<SysArea> lstSysArea = new List<SysArea>();
                if (Utils.XmlObjectFile.Load(sRestoreDir + "\\" + "SysArea.dat", ref lstSysArea))
                {
                    foreach (SysArea obj in lstSysArea)
                    {
                        SysArea oNew = obj;
                        // nDefaultSysNodeId stays -1 when SysNode.dat loaded, so areas keep their
                        // own RefSysNode.
                        if (nDefaultSysNodeId != -1) // We need to rearrange all sysareas to the new sysnode
                        {
                            oNew.RefSysNode = nDefaultSysNodeId;
                        }
                        InsertUpdateSysArea(oNew, true, true, out nCreatedId, user);
                    }
                }

                foreach (SystemCentral obj in lstSC)
                {
                    SystemCentral oNew = obj;
                    if (nDefaultSysNodeId != -1) // We need to rearrange all sysareas to the new sysnode
                    {
                        oNew.RefSysNode = nDefaultSysNodeId;
                    }
                    // Panels keep their backup ids because bUseId is true. That is what lets
                    // groups, devices and icons match their RefSystemCentral against
                    // lstSystemCentral.
                    InsertUpdateSystemCentral(oNew, true, true, out nCreatedId, user);
                    // Recorded whatever the insert returns, so later checks only test membership
                    // in this list.
                    lstSystemCentral.Add(oNew.Id);
                }

                List<SysDevGroup> lstSysDevGroup = new List<SysDevGroup>();
                if (!Utils.XmlObjectFile.Load(sRestoreDir + "\\" + "SysDevGroup.dat", ref lstSysDevGroup))
                {
                    nRet = -103;
                    return;
                }
                foreach (SysDevGroup obj in lstSysDevGroup)
                {
                    // Groups whose panel is not among the restored ids are traced and skipped. The
                    // same rule applies to devices below.
                    if (!lstSystemCentral.Contains(obj.RefSystemCentral))
                    {
                        Trace.TraceError("SrvCore.RestoreSystem: SysDevGroup ignored " + obj.Description + ", panel not present.");
                    }
                    else
                    {
                        InsertUpdateSysDevGroup(obj, true, true, out nCreatedId, user);
                        lstDevGroup.Add(obj.Id); 
                    }
                }
                
                List<SysDevice> lstSysDevice = new List<SysDevice>();
                if (!Utils.XmlObjectFile.Load(sRestoreDir + "\\" + "SysDevice.dat", ref lstSysDevice))
                {
                    nRet = -104;
                    return;
                }
                foreach (SysDevice obj in lstSysDevice)
                {
                    if (!lstSystemCentral.Contains(obj.RefSystemCentral))
                    {
                        Trace.TraceError("SrvCore.RestoreSystem: SysDevice ignored " + obj.Description + ", panel not present.");
                    }
                    else
                    {
                        InsertUpdateSysDevice(obj, true, true, out nCreatedId, user);
                        lstDevice.Add(obj.Id);
                    }
                }
                
                List<MapLocal> lstMapLocal = new List<MapLocal>();
                if (!Utils.XmlObjectFile.Load(sRestoreDir + "\\" + "MapLocal.dat", ref lstMapLocal))
                {
                    nRet = -105;
                    return;
                }
                foreach (MapLocal obj in lstMapLocal)
                {
                    InsertUpdateMapLocal(obj, true, true, out nCreatedId, user);
                }
                
                List<MapIcon> lstMapIcon = new List<MapIcon>();
                if (!Utils.XmlObjectFile.Load(sRestoreDir + "\\" + "MapIcon.dat", ref lstMapIcon))
                {
                    nRet = -106;
                    return;
                }
                foreach (MapIcon obj in lstMapIcon)
                {
                    // An icon is restored only if its target was restored: panel, group and device
                    // icons need their RefTo in the matching list. Icons of any other TypeRef,
                    // such as map or area links, are inserted unchecked.
                    if ((obj.TypeRef != MapTypeRef.SystemCentral || lstSystemCentral.Contains(obj.RefTo)) &&
                        (obj.TypeRef != MapTypeRef.SysDevGroup || lstDevGroup.Contains(obj.RefTo)) &&
                        (obj.TypeRef != MapTypeRef.SysDevice || lstDevice.Contains(obj.RefTo)))
                    {
                        InsertUpdateMapIcon(obj, true, true, out nCreatedId, user);
                    }
                }

                // Maps
                string[] sMaps = Directory.GetFiles(sRestoreDir + "\\" + "Maps","*.*", SearchOption.AllDirectories);
                foreach (String s in sMaps)
                {
                    // Map images are copied flat into base\Maps by file name, overwriting any file
                    // with the same name.
                    File.Copy(s, _sBasePath + "\\" + "Maps" + "\\" + Path.GetFileName(s), true);
                }

                // Success is set before the event table is cleared and the completion event is
                // written. An exception in either step turns it into -130 in the catch.
                nRet = 0;

                // Remove all events.
                _srvDataBase.TableDeleteAllSysEvents();

                // Saving event
                SysEvent evt = new SysEvent();
                evt.DateTime = DateTime.Now;
                evt.DateTimeCentral = DateTime.Now;
                evt.EventType = SysEventType.Event;
                evt.Description = Resources.SrvCore_RestoreCompleted;
                evt.Details = Resources.SrvCore_RestoreCompleted + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
                evt.Location = Resources.SrvCore_System;
                evt.AckBy = Resources.SrvCore_System;
                evt.AckAt = DateTime.MaxValue;

                InsertUpdateSysEvent(evt, true, out nCreatedId, user);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.RestoreSystem: Exception " + e.Message);
                nRet = -130;
            }
            finally
            {
                // Cleaning the directory.
                if (Directory.Exists(sRestoreDir))
                {
                    Directory.Delete(sRestoreDir, true);
                }
                if (File.Exists(sBackupFileName))
                {
                    // The archive is deleted whether the restore succeeded, failed or was rejected
                    // by the licence limits.
                    File.Delete(sBackupFileName);
                }

                // Enable panel layer
                _srvPanel.Start();
            }
        }

        /// <summary>
        /// nOptions is a bit mask. Bit 1 clears panels, groups, devices, areas, nodes and their
        /// non-map icons. Bit 2 clears all icons, all maps and the files directly in Maps. Bit 4
        /// removes every user except IdUser 1, and all authorized clients. A value of 5 clears
        /// panels and users but keeps maps. The panel layer is stopped during the work and
        /// restarted in finally. A warning event naming user is written whatever the mask, and nRet
        /// stays 0 unless an exception sets -130.
        /// </summary>
        internal void FactoryResetSystem(int nOptions, out int nRet, User user)
        {
            nRet = 0;
            try
            {
                _srvPanel.Stop();

                if ((nOptions & 1) > 0)
                {
                    // Delete all panel devices.
                    _srvDataBase.TableDelete("SysDevice", "");
                    _srvDataBase.TableDelete("SysDevGroup", "");
                    _srvDataBase.TableDelete("SysArea", "");
                    _srvDataBase.TableDelete("SystemCentral", "");
                    _srvDataBase.TableDelete("SysNode", "");
                    // Deletes only icons whose typeRef is above MapTypeRef.Map. Icons with that
                    // value or lower stay, so links between maps survive when only bit 1 is set.
                    _srvDataBase.TableDelete("MapIcon","typeRef>" + ((int)MapTypeRef.Map).ToString());
                }

                if ((nOptions & 2) > 0)
                {
                    // Delete all maps.
                    _srvDataBase.TableDelete("MapIcon", "");
                    _srvDataBase.TableDelete("MapLocal", "");
                    // GetFiles without a search option lists only files directly in Maps. A failed
                    // delete is traced and the loop moves on to the next file.
                    string[] sMaps = Directory.GetFiles(_sBasePath + "\\" + "Maps");
                    foreach (String s in sMaps)
                    {
                        try
                        {
                            File.Delete(s);
                        }
                        catch (Exception e)
                        {
                            Trace.TraceError("SrvCore.FactoryResetSystem: Exception while deleting file " + e.Message);
                        }
                    }
                }

                if ((nOptions & 4) > 0)
                {
                    _srvDataBase.TableDelete("User", "IdUser!=1");
                    // Clears every authorized client, including row 1, which Start fills with the
                    // machine name.
                    _srvDataBase.TableDelete("AuthClient", "");
                }

                // Saving event
                long nLastRowInserted;
                SysEvent evt = new SysEvent();
                evt.DateTime = DateTime.Now;
                evt.DateTimeCentral = DateTime.Now;
                evt.EventType = SysEventType.Warning;
                evt.Description = Resources.SrvCore_FactoryReset;
                evt.Details = Resources.SrvCore_FactoryResetDetails + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
                evt.Location = Resources.SrvCore_System;
                evt.AckBy = Resources.SrvCore_System;
                evt.AckAt = DateTime.MaxValue;
                InsertUpdateSysEvent(evt, true, out nLastRowInserted, user);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.FactoryResetSystem: Exception " + e.Message);
                nRet = -130;
            }
            finally
            {
                _srvPanel.Start();
            }
        }

        /// <summary>
        /// Sets Status to 0 in the database for the panel and all its devices and groups. Rows
        /// already at 0 are left as they are. Only the database changes: no event is logged and no
        /// client is called.
        /// </summary>
        public void ResetAll(Int64 refSystemCentral)
        {
            Trace.TraceInformation("SrvCore.ResetAll(" + refSystemCentral.ToString() + ")");
            // Reset all devices of specified panel.
            _srvDataBase.ExecuteSQL("UPDATE SysDevice SET Status=0 WHERE Status!=0 AND refSystemCentral = " + refSystemCentral.ToString());
            _srvDataBase.ExecuteSQL("UPDATE SysDevGroup SET Status=0 WHERE Status!=0 AND refSystemCentral = " + refSystemCentral.ToString());
            _srvDataBase.ExecuteSQL("UPDATE SystemCentral SET Status=0 WHERE Status!=0 AND IdSystemCentral = " + refSystemCentral.ToString());
        }

        /// <summary>
        /// Optionally logs a panel-reset event, then always notifies WCF clients through
        /// CallBackResetSystemCentral.
        /// </summary>
        public void ResetSystemCentral(SystemCentral sc, Boolean bGenerateEvent)
        {
            Trace.TraceInformation("SrvCore.ResetSystemCentral(" + sc.Id.ToString() + ")");
            if (bGenerateEvent)
            {
                SysEvent evt = new SysEvent();
                evt.DateTime = DateTime.Now;
                evt.DateTimeCentral = DateTime.Now;
                evt.EventType = SysEventType.Event;
                evt.RefSystemCentral = sc.Id;
                evt.SystemCentral = sc.Description;
                evt.Description = Resources.SrvCore_PanelReset;
                evt.Details = Resources.SrvCore_PanelHasReset;
                evt.Location = sc.Location;
                evt.AckBy = Resources.SrvCore_System;
                evt.AckAt = DateTime.MaxValue;
                long nLastRowInserted;
                InsertUpdateSysEvent(evt, true, out nLastRowInserted, default(User));
            }
            _srvWCF.CallBackResetSystemCentral(sc);
        }

        /// <summary>
        /// Every command except PCMute is sent to the panel. PCMute is only recorded, with bRetVal
        /// left true. A refused command is logged as a Warning with the command-error description,
        /// and an accepted one as an Event with command-specific text. Commands without a branch
        /// return the panel result with no event.
        /// </summary>
        internal Boolean SystemCentralCommand(SystemCentral sc, SystemCentralCmd cmd, User user)
        {
            bool bRetVal = true;
            if (cmd != SystemCentralCmd.PCMute)
            {
                bRetVal = _srvPanel.SystemCentralCommand(sc, cmd);
                Trace.TraceInformation("SrvCore.SystemCentralCommand(" + sc.Id.ToString() + "," + cmd.ToString() + ")=" + bRetVal.ToString());
            }

            SysEvent evt = new SysEvent();
            evt.DateTime = DateTime.Now;
            evt.DateTimeCentral = DateTime.Now;
            evt.EventType = bRetVal ? SysEventType.Event : SysEventType.Warning;
            evt.RefSystemCentral = sc.Id;
            evt.SystemCentral = sc.Description;

            if (!bRetVal)
            {
                // Set before the branches. On failure the branches fill only Details, so this
                // description stays.
                evt.Description = Resources.SrvCore_PanelCmdError;
            }

            if (cmd == SystemCentralCmd.Reset)
            {
                if (bRetVal)
                {
                    evt.Description = Resources.SrvCore_PanelReset;
                    evt.Details = Resources.SrvCore_PanelReset + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
                }
                else
                {
                    evt.Details = String.Format(Resources.SrvCore_PanelCmdResetError, user.Name);
                }
            }
            else if (cmd == SystemCentralCmd.Silence)
            {
                if (bRetVal)
                {
                    evt.Description = Resources.SrvCore_PanelMuted;
                    evt.Details = Resources.SrvCore_PanelMuted + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
                }
                else
                {
                    evt.Details = String.Format(Resources.SrvCore_PanelCmdMuteError, user.Name);
                }
            }
            else if (cmd == SystemCentralCmd.SoundersOff)
            {
                if (bRetVal)
                {
                    evt.Description = Resources.SrvCore_PanelSndOff;
                    evt.Details = Resources.SrvCore_PanelSndOff + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
                }
                else
                {
                    evt.Details = String.Format(Resources.SrvCore_PanelCmdSndOffError, user.Name);
                }
            }
            else if (cmd == SystemCentralCmd.SoundersOn)
            {
                if (bRetVal)
                {
                    evt.Description = Resources.SrvCore_PanelSndOn;
                    evt.Details = Resources.SrvCore_PanelSndOn + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
                }
                else
                {
                    evt.Details = String.Format(Resources.SrvCore_PanelCmdSndOnError, user.Name);
                }
            }
            else if (cmd == SystemCentralCmd.PCMute)
            {
                evt.Description = Resources.SrvCore_PCMuted;
                evt.Details = String.Format(Resources.SrvCore_PCMut_ByUser, user.Name);
            }
            else
            {
                // Commands with no logging branch return here, skipping the event.
                return bRetVal;
            }

            evt.Location = sc.Location;
            // AckBy takes the operator name here, while system-generated events use the System
            // text.
            evt.AckBy = user.Name;
            evt.AckAt = DateTime.MaxValue;
            long nCreatedId;
            InsertUpdateSysEvent(evt, true, out nCreatedId, user);
            return bRetVal;
        }
    
        /// <summary>
        /// Sends the command to the panel first, then logs the outcome. The panel and group are
        /// looked up only to name them in the event. Commands other than Activate and Deactivate
        /// return the panel result without an event.
        /// </summary>
        internal Boolean SysDeviceCommand(SysDevice dev, SysDeviceCmd cmd, User user)
        {
            bool bRetVal = _srvPanel.SysDeviceCommand(dev, cmd);
            Trace.TraceInformation("SrvCore.SysDeviceCommand(" + dev.Id.ToString() + "," + cmd.ToString() + ")=" + bRetVal.ToString());

            SystemCentral sc;
            QuerySystemCentral(dev.RefSystemCentral, out sc);
            SysEvent evt = new SysEvent();
            evt.DateTime = DateTime.Now;
            evt.DateTimeCentral = DateTime.Now;
            evt.EventType = bRetVal ? SysEventType.Event : SysEventType.Warning;
            evt.RefSysDevice = dev.Id;
            evt.SysDevice = dev.Description;
            // Same loop*1000 + device split as in NewSysEvent; channel 1007 on panel Address "12"
            // gives 12:01:007.
            int nLoop = dev.DeviceCentralChannel / 1000;
            int nDev = dev.DeviceCentralChannel - (1000 * nLoop);
            evt.SysDevice = Convert.ToInt32(sc.Address).ToString("00") + ":" + nLoop.ToString("00") + ":" + nDev.ToString("000") + " " + evt.SysDevice;
            evt.RefSystemCentral = dev.RefSystemCentral;
            // The panel name is filled only when its row was found. The label above uses
            // sc.Address either way.
            if (sc.Id > 0)
            {
                evt.SystemCentral = sc.Description;
            }
            evt.RefSysDevGroup = dev.RefSysDevGroup;
            SysDevGroup oGroup;
            QuerySysDevGroup(dev.RefSysDevGroup, out oGroup);
            if (oGroup.Id > 0)
            {
                evt.SysDevGroup = oGroup.Description;
            }

            if (!bRetVal)
            {
                evt.Description = Resources.SrvCore_DevCmdError;
            }

            if (cmd == SysDeviceCmd.Activate)
            {
                if (bRetVal)
                {
                    evt.Description = Resources.SrvCore_DevCmdActivate;
                    evt.Details = Resources.SrvCore_DevCmdActivate + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
                }
                else
                {
                    evt.Details = String.Format(Resources.SrvCore_DevCmdActError, user.Name);
                }
            }
            else if (cmd == SysDeviceCmd.Deactivate)
            {
                if (bRetVal)
                {
                    evt.Description = Resources.SrvCore_DevCmdDeactivated;
                    evt.Details = Resources.SrvCore_DevCmdDeactivated + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
                }
                else
                {
                    evt.Details = String.Format(Resources.SrvCore_DevCmdDeactError, user.Name);
                }
            }
            else
            {
                return bRetVal;
            }

            evt.Location = dev.Location;
            evt.AckBy = user.Name;
            evt.AckAt = DateTime.MaxValue;
            long nCreatedId;
            InsertUpdateSysEvent(evt, true, out nCreatedId, user);
            return bRetVal;
        }
        
        /// <summary>
        /// The panel is asked first. A refusal returns false with no database change and no event.
        /// Otherwise the device Status is saved as Ok or Disabled, and the group row is brought
        /// into line with the panel's view of the group. Returns true once the panel accepts,
        /// whatever the database writes return.
        /// </summary>
        internal Boolean SysDeviceEnable(SysDevice dev, Boolean bEnable, User user, Boolean bGenerateEvent)
        {
            bool bRetVal = _srvPanel.EnableDisableDevice(bEnable, dev);
            Trace.TraceInformation("SrvCore.SysDeviceEnable(" + dev.Id.ToString() + "," + bEnable.ToString() + ")=" + bRetVal.ToString());
            if (!bRetVal)
            {
                return false;
            }

            dev.Status = bEnable ? SysDeviceStatus.Ok : SysDeviceStatus.Disabled;
            long nCreatedId; 
            InsertUpdateSysDevice(dev, false, out nCreatedId, user);

            // Devices group
            SysDevGroup oGroup;
            if (QuerySysDevGroup(dev.RefSysDevGroup, out oGroup))
            {
                SysDeviceStatus nGroupStat = SysDeviceStatus.Ok;
                // nGroupStat starts as Ok and is replaced by the panel layer's status for the
                // group.
                _srvPanel.GetSysDevGroupStatus(oGroup, ref nGroupStat);
                // The group row is written only when it disagrees with the panel about being
                // disabled. Other status values in the row are left alone.
                if (nGroupStat == SysDeviceStatus.Disabled && oGroup.Status != SysDeviceStatus.Disabled)
                {
                    // All devices in group are disabled => set group as disabled.
                    Trace.TraceInformation("SrvCore.SysDeviceEnable() - All devices in Zone are disabled, disabling zone.");
                    oGroup.Status = SysDeviceStatus.Disabled;
                    InsertUpdateSysDevGroup(oGroup, false, out nCreatedId, user);
                }
                else if (nGroupStat != SysDeviceStatus.Disabled && oGroup.Status == SysDeviceStatus.Disabled)
                {
                    // At least one device in group is enabled => set group as enabled.
                    Trace.TraceInformation("SrvCore.SysDeviceEnable() - At lest one devices in Zone is enabled, enabling zone.");
                    oGroup.Status = SysDeviceStatus.Ok;
                    InsertUpdateSysDevGroup(oGroup, false, out nCreatedId, user);
                }
            }

            // bGenerateEvent lets callers change a device's state without adding an entry to the
            // event log.
            if (bGenerateEvent)
            {
                SystemCentral sc;
                QuerySystemCentral(dev.RefSystemCentral, out sc);
                SysEvent evt = new SysEvent();
                evt.DateTime = DateTime.Now;
                evt.DateTimeCentral = DateTime.Now;
                evt.EventType = SysEventType.Event;
                evt.RefSysDevice = dev.Id;
                evt.SysDevice = dev.Description;
                int nLoop = dev.DeviceCentralChannel / 1000;
                int nDev = dev.DeviceCentralChannel - (1000 * nLoop);
                evt.SysDevice = Convert.ToInt32(sc.Address).ToString("00") + ":" + nLoop.ToString("00") + ":" + nDev.ToString("000") + " " + evt.SysDevice;
                evt.RefSystemCentral = dev.RefSystemCentral;
                if (sc.Id > 0)
                {
                    evt.SystemCentral = sc.Description;
                }
                evt.RefSysDevGroup = dev.RefSysDevGroup;
                SysDevGroup oGroup2;
                QuerySysDevGroup(dev.RefSysDevGroup, out oGroup2);
                if (oGroup2.Id > 0)
                {
                    evt.SysDevGroup = oGroup2.Description;
                }

                if (bEnable)
                {
                    evt.Description = Resources.SrvCore_DevCmdEnabled;
                    evt.Details = Resources.SrvCore_DevCmdEnabled + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
                }
                else
                {
                    evt.Description = Resources.SrvCore_DevCmdDisabled;
                    evt.Details = Resources.SrvCore_DevCmdDisabled + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
                }
                evt.Location = dev.Location;
                evt.AckBy = user.Name;
                evt.AckAt = DateTime.MaxValue;
                long nLastRowInserted;
                InsertUpdateSysEvent(evt, true, out nLastRowInserted, user);
            }
            return true;
        }

        /// <summary>
        /// A zone follows the same pattern: the panel call comes first, then the group row's Status
        /// is set to Ok or Disabled, and an event is logged whenever the panel accepts.
        /// </summary>
        internal Boolean SysDevGroupEnable(SysDevGroup dev, Boolean bEnable, User user)
        {
            bool bRetVal = _srvPanel.EnableDisableZone(bEnable, dev);
            Trace.TraceInformation("SrvCore.SysDevGroupEnable(" + dev.Id.ToString() + "," + bEnable.ToString() + ")=" + bRetVal.ToString());
            if (!bRetVal)
            {
                return false;
            }

            dev.Status = bEnable ? SysDeviceStatus.Ok : SysDeviceStatus.Disabled;
            long nCreatedId;
            InsertUpdateSysDevGroup(dev, false, out nCreatedId, user);

            SysEvent evt = new SysEvent();
            evt.DateTime = DateTime.Now;
            evt.DateTimeCentral = DateTime.Now;
            evt.EventType = SysEventType.Event;
            evt.RefSystemCentral = dev.RefSystemCentral;
            SystemCentral oSC;
            // Looked up only for its description. A missing panel leaves SystemCentral unset,
            // while RefSystemCentral is still written.
            QuerySystemCentral(dev.RefSystemCentral, out oSC);
            if (oSC.Id > 0)
            {
                evt.SystemCentral = oSC.Description;
            }
            evt.RefSysDevGroup = dev.Id;
            evt.SysDevGroup = dev.Description;

            if (bEnable)
            {
                evt.Description = Resources.SrvPanel_EnableDesc;
                evt.Details = Resources.SrvPanel_EnableZoneDetails + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
            }
            else
            {
                evt.Description = Resources.SrvPanel_DisabledDesc;
                evt.Details = Resources.SrvPanel_DisabledZoneDetails + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
            }
            evt.Location = dev.Location;
            evt.AckBy = user.Name;
            evt.AckAt = DateTime.MaxValue;
            long nLastRowInserted;
            InsertUpdateSysEvent(evt, true, out nLastRowInserted, user);
            return true;
        }

        /// <summary>
        /// Logs a test event only when the panel accepts the zone test. No table row is changed.
        /// </summary>
        internal Boolean SysDevGroupTest(SysDevGroup dev, User user)
        {
            bool bRetVal = _srvPanel.TestZone(dev);
            Trace.TraceInformation("SrvCore.SysDevGroupTest(" + dev.Id.ToString() + ")=" + bRetVal.ToString());
            if (!bRetVal)
            {
                return false;
            }

            SysEvent evt = new SysEvent();
            evt.DateTime = DateTime.Now;
            evt.DateTimeCentral = DateTime.Now;
            evt.EventType = SysEventType.Event;
            evt.RefSystemCentral = dev.RefSystemCentral;
            SystemCentral oSC;
            QuerySystemCentral(dev.RefSystemCentral, out oSC);
            if (oSC.Id > 0)
            {
                evt.SystemCentral = oSC.Description;
            }
            evt.RefSysDevGroup = dev.Id;
            evt.SysDevGroup = dev.Description;

            evt.Description = Resources.SrvPanel_TestDesc;
            evt.Details = Resources.SrvPanel_TestZoneDetails + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
            evt.Location = dev.Location;
            evt.AckBy = user.Name;
            evt.AckAt = DateTime.MaxValue;
            long nLastRowInserted;
            InsertUpdateSysEvent(evt, true, out nLastRowInserted, user);
            return true;
        }

        /// <summary>
        /// The area's Status column is not changed here. Only the panel call and the event happen.
        /// </summary>
        internal Boolean SysAreaEnable(SysArea dev, Boolean bEnable, User user)
        {
            bool bRetVal = _srvPanel.EnableDisableArea(bEnable, dev);
            Trace.TraceInformation("SrvCore.SysAreaEnable(" + dev.Id.ToString() + "," + bEnable.ToString() + ")=" + bRetVal.ToString());
            if (!bRetVal)
            {
                return false;
            }

            SysEvent evt = new SysEvent();
            evt.DateTime = DateTime.Now;
            evt.DateTimeCentral = DateTime.Now;
            evt.EventType = SysEventType.Event;
            evt.RefSysArea = dev.Id;
            SysArea oArea;
            // Re-reads the area by Id to use its stored description, not the text in the passed
            // object.
            QuerySysArea(dev.Id, out oArea);
            if (oArea.Id > 0)
            {
                evt.SysArea = oArea.Description;
            }

            if (bEnable)
            {
                evt.Description = Resources.SrvPanel_EnableDesc;
                evt.Details = Resources.SrvPanel_EnableAreaDetails + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
            }
            else
            {
                evt.Description = Resources.SrvPanel_DisabledDesc;
                evt.Details = Resources.SrvPanel_DisabledAreaDetails + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
            }
            evt.AckBy = user.Name;
            evt.AckAt = DateTime.MaxValue;
            long nLastRowInserted;
            InsertUpdateSysEvent(evt, true, out nLastRowInserted, user);
            return true;
        }

        /// <summary>
        /// Same as SysAreaTest's zone counterpart: a test event is logged only after the panel
        /// accepts, and no table row is changed.
        /// </summary>
        internal Boolean SysAreaTest(SysArea dev, User user)
        {
            bool bRetVal = _srvPanel.TestArea(dev);
            Trace.TraceInformation("SrvCore.SysAreaTest(" + dev.Id.ToString() + ")=" + bRetVal.ToString());
            if (!bRetVal)
            {
                return false;
            }

            SysEvent evt = new SysEvent();
            evt.DateTime = DateTime.Now;
            evt.DateTimeCentral = DateTime.Now;
            evt.EventType = SysEventType.Event;
            evt.RefSysArea = dev.Id;
            SysArea oArea;
            QuerySysArea(dev.Id, out oArea);
            if (oArea.Id > 0)
            {
                evt.SysArea = oArea.Description;
            }

            evt.Description = Resources.SrvPanel_TestDesc;
            evt.Details = Resources.SrvPanel_TestAreaDetails + " " + String.Format(Resources.SrvCore_ByUser, user.Name);
            evt.AckBy = user.Name;
            evt.AckAt = DateTime.MaxValue;
            long nLastRowInserted;
            InsertUpdateSysEvent(evt, true, out nLastRowInserted, user);
            return true;
        }

        /// <summary>
        /// Maps a SysEvent to the columns of the month table chosen by evt.DateTime's year and
        /// month. An update looks for IdSysEvent in that same month table, so the event's DateTime
        /// must still fall in the month it was stored under. Times are written as yyyy-MM-dd
        /// HH:mm:ss text. Returns true when the database call reports more than zero rows affected.
        /// </summary>
        internal Boolean InsertUpdateSysEvent(SysEvent evt, Boolean bInsert, out Int64 nLastInsertRowId, User user)
        {
            nLastInsertRowId = 0;
            List<SrvDataBase.ColumnValue> listUpd = new List<SrvDataBase.ColumnValue>();
            listUpd.Add(new SrvDataBase.ColumnValue("EventDateTime", evt.DateTime.ToString("yyyy-MM-dd HH:mm:ss"), true));
            // A central time at its default MinValue is left out of the row instead of being
            // stored as a year-1 date.
            if(evt.DateTimeCentral > DateTime.MinValue)
            {
                listUpd.Add(new SrvDataBase.ColumnValue("EventDateTimeCentral", evt.DateTimeCentral.ToString("yyyy-MM-dd HH:mm:ss"), true));
            }
            listUpd.Add(new SrvDataBase.ColumnValue("EventType", ((int)evt.EventType).ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("EventDescription", evt.Description, true));
            listUpd.Add(new SrvDataBase.ColumnValue("EventDetails", evt.Details, true));
            listUpd.Add(new SrvDataBase.ColumnValue("refSystemCentral", evt.RefSystemCentral.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("SystemCentral", evt.SystemCentral, true));
            listUpd.Add(new SrvDataBase.ColumnValue("refSysArea", evt.RefSysArea.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("SysArea", evt.SysArea, true));
            listUpd.Add(new SrvDataBase.ColumnValue("refSysDevGroup", evt.RefSysDevGroup.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("SysDevGroup", evt.SysDevGroup, true));
            listUpd.Add(new SrvDataBase.ColumnValue("refSysDevice", evt.RefSysDevice.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("SysDevice", evt.SysDevice, true));
            listUpd.Add(new SrvDataBase.ColumnValue("Location", evt.Location, true));
            listUpd.Add(new SrvDataBase.ColumnValue("AckBy", evt.AckBy, true));
            // The same rule applies to AckAt. The DateTime.MaxValue used by system events passes
            // the test and is stored.
            if(evt.AckAt > DateTime.MinValue)
            {
                listUpd.Add(new SrvDataBase.ColumnValue("AckAt", evt.AckAt.ToString("yyyy-MM-dd HH:mm:ss"), true));
            }
            listUpd.Add(new SrvDataBase.ColumnValue("AuxConfig", evt.AuxConfig, true));
            if (bInsert)
            {
                // The month data layer receives the event's year and month, so an event dated in a
                // past month goes into that month's table.
                return _srvDataBase.TableMonthDataSQLInsert(evt.DateTime.Year, evt.DateTime.Month, listUpd, out nLastInsertRowId) > 0;
            }
            else
            {
                return _srvDataBase.TableMonthDataSQLUpdate(evt.DateTime.Year, evt.DateTime.Month, listUpd, "IdSysEvent=" + evt.Id.ToString()) > 0;
            }
        }

        /// <summary>
        /// The shorter overloads let the database assign the id. RestoreSystem uses the bUseId form
        /// to keep ids from a backup, because its child checks rely on them.
        /// </summary>
        internal Boolean InsertUpdateSystemCentral(SystemCentral obj, Boolean bInsert, out Int64 nLastInsertRowId, User user)
        {
            return InsertUpdateSystemCentral(obj, bInsert, false, out nLastInsertRowId, user);
        }

        /// <summary>
        /// On update the old row is read first. After a successful update, a change of SoftDisabled
        /// goes to SrvPanel.SoftEnableSystemCentral; otherwise a change in any communication field
        /// makes SrvPanel.LoadSystemCentral reload the panel. When both change, only the
        /// soft-enable call runs. Inserts do not notify the panel layer.
        /// </summary>
        internal Boolean InsertUpdateSystemCentral(SystemCentral obj, Boolean bInsert, Boolean bUseId, out Int64 nLastInsertRowId, User user)
        {
            List<SystemCentral> oldObj = new List<SystemCentral>();
            if (!bInsert)
            {
                // Capture old object to compare if relevant fields need update the panel object.
                QuerySystemCentral("IdSystemCentral=" + obj.Id.ToString(), out oldObj);
            }
            nLastInsertRowId = 0;
            List<SrvDataBase.ColumnValue> listUpd = new List<SrvDataBase.ColumnValue>();
            if (bUseId)
            {
                listUpd.Add(new SrvDataBase.ColumnValue("IdSystemCentral", obj.Id.ToString(), false));
            }
            listUpd.Add(new SrvDataBase.ColumnValue("RefSysNode", obj.RefSysNode.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("PanelType", obj.PanelType.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("SysDescription", obj.Description, true));
            listUpd.Add(new SrvDataBase.ColumnValue("Status", ((int)obj.Status).ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("Address", obj.Address, true));
            listUpd.Add(new SrvDataBase.ColumnValue("ModbusAddress", obj.ModbusAddress, true));
            listUpd.Add(new SrvDataBase.ColumnValue("CommType", ((int)obj.CommType).ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("TCPCommsParam", obj.TCPCommsParam, true));
            listUpd.Add(new SrvDataBase.ColumnValue("SerialCommsParam", obj.SerialCommsParam, true));
            listUpd.Add(new SrvDataBase.ColumnValue("CommTimeOut", obj.CommTimeOut.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("CommRetries", obj.CommRetries.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("LastUpdate", obj.LastUpdate.ToString("yyyy-MM-dd HH:mm:ss"), true));
            listUpd.Add(new SrvDataBase.ColumnValue("Location", obj.Location, true));
            listUpd.Add(new SrvDataBase.ColumnValue("Loops", obj.Loops.ToString(), false));
            // Stored as 1 or 0, which QuerySystemCentral reads back with Convert.ToBoolean.
            listUpd.Add(new SrvDataBase.ColumnValue("SoftDisabled", obj.SoftDisabled ? "1" : "0", false));
            if (bInsert)
            {
                return _srvDataBase.TableInsert("SystemCentral", listUpd, out nLastInsertRowId) > 0;
            }
            else
            {
                // If no row was changed, the method returns false before any call to the panel
                // layer.
                if (_srvDataBase.TableUpdate("SystemCentral", listUpd, "IdSystemCentral=" + obj.Id.ToString()) == 0)
                    return false;
                
                if(oldObj.Count > 0 && oldObj[0].SoftDisabled != obj.SoftDisabled)
                {
                    _srvPanel.SoftEnableSystemCentral(obj);
                }
                else if (oldObj[0].Address != obj.Address || oldObj[0].ModbusAddress != obj.ModbusAddress || oldObj[0].CommType != obj.CommType ||
                    oldObj[0].TCPCommsParam != obj.TCPCommsParam || oldObj[0].SerialCommsParam != obj.SerialCommsParam ||
                    oldObj[0].CommTimeOut != obj.CommTimeOut || oldObj[0].CommRetries != obj.CommRetries)
                {
                    // Reconfigure object if coms are changed.
                    _srvPanel.LoadSystemCentral(obj);
                }
                return true;
            }
        }

        /// <summary>
        /// Icons are deleted first because finding device and group icons needs the device and
        /// group rows that are deleted afterwards. The panel layer is not touched here;
        /// DeleteSysNode unloads the panel before calling this method.
        /// </summary>
        internal Boolean DeleteSystemCentral(SystemCentral obj, User user)
        {
            // Remove all icons.
            List<SysDevice> lstDev;
            QuerySysDevice("refSystemCentral=" + obj.Id.ToString(), out lstDev);
            foreach (SysDevice dev in lstDev)
            {
                _srvDataBase.TableDelete("MapIcon", "typeRef=" + ((int)MapTypeRef.SysDevice).ToString() + " AND refTo=" + dev.Id.ToString());
            }

            List<SysDevGroup> lstDevGrp;
            QuerySysDevGroup("refSystemCentral=" + obj.Id.ToString(), out lstDevGrp);
            foreach (SysDevGroup dev in lstDevGrp)
            {
                _srvDataBase.TableDelete("MapIcon", "typeRef=" + ((int)MapTypeRef.SysDevGroup).ToString() + " AND refTo=" + dev.Id.ToString());
            }

            _srvDataBase.TableDelete("MapIcon", "typeRef=" + ((int)MapTypeRef.SystemCentral).ToString() + " AND refTo=" + obj.Id.ToString());

            _srvDataBase.TableDelete("SysDevice", "refSystemCentral=" + obj.Id.ToString());
            _srvDataBase.TableDelete("SysDevGroup", "refSystemCentral=" + obj.Id.ToString());
            _srvDataBase.TableDelete("SystemCentral", "IdSystemCentral=" + obj.Id.ToString());
            return true;
        }

        internal Boolean InsertUpdateSysArea(SysArea obj, Boolean bInsert, out Int64 nLastInsertRowId, User user)
        {
            return InsertUpdateSysArea(obj, bInsert, false, out nLastInsertRowId, user);
        }

        internal Boolean InsertUpdateSysArea(SysArea obj, Boolean bInsert, Boolean bUseId, out Int64 nLastInsertRowId, User user)
        {
            nLastInsertRowId = 0;
            List<SrvDataBase.ColumnValue> listUpd = new List<SrvDataBase.ColumnValue>();
            if (bUseId)
            {
                listUpd.Add(new SrvDataBase.ColumnValue("Id", obj.Id.ToString(), false));
            }
            listUpd.Add(new SrvDataBase.ColumnValue("RefSysNode", obj.RefSysNode.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("Number", obj.Number.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("Description", obj.Description, true));
            listUpd.Add(new SrvDataBase.ColumnValue("Status", ((int)obj.Status).ToString(), false));
            if (bInsert)
            {
                return _srvDataBase.TableInsert("SysArea", listUpd, out nLastInsertRowId) > 0;
            }
            else
            {
                return _srvDataBase.TableUpdate("SysArea", listUpd, "Id=" + obj.Id.ToString()) > 0;
            }
        }

        /// <summary>
        /// Groups in the area are kept and detached by setting RefSysArea to 0. Only icons pointing
        /// at the area, and the area row itself, are deleted.
        /// </summary>
        internal Boolean DeleteSysArea(SysArea obj, User user)
        {
            _srvDataBase.TableDelete("MapIcon", "typeRef=" + ((int)MapTypeRef.SysArea).ToString() + " AND refTo=" + obj.Id.ToString());
            _srvDataBase.ExecuteSQL("UPDATE SysDevGroup SET RefSysArea=0 WHERE RefSysArea=" + obj.Id.ToString());
            _srvDataBase.TableDelete("SysArea", "Id=" + obj.Id.ToString());
            return true;
        }

        internal Boolean InsertUpdateSysNode(SysNode obj, Boolean bInsert, out Int64 nLastInsertRowId, User user)
        {
            return InsertUpdateSysNode(obj, bInsert, false, out nLastInsertRowId, user);
        }

        internal Boolean InsertUpdateSysNode(SysNode obj, Boolean bInsert, Boolean bUseId, out Int64 nLastInsertRowId, User user)
        {
            nLastInsertRowId = 0;
            List<SrvDataBase.ColumnValue> listUpd = new List<SrvDataBase.ColumnValue>();
            if (bUseId)
            {
                listUpd.Add(new SrvDataBase.ColumnValue("Id", obj.Id.ToString(), false));
            }
            listUpd.Add(new SrvDataBase.ColumnValue("Description", obj.Description, true));
            if (bInsert)
            {
                return _srvDataBase.TableInsert("SysNode", listUpd, out nLastInsertRowId) > 0;
            }
            else
            {
                return _srvDataBase.TableUpdate("SysNode", listUpd, "Id=" + obj.Id.ToString()) > 0;
            }
        }

        /// <summary>
        /// Deletes the node's children by hand. Each panel on the node is unloaded from SrvPanel
        /// and deleted with its devices, groups and icons, and each area is deleted with its groups
        /// detached. The node row goes last.
        /// </summary>
        internal Boolean DeleteSysNode(SysNode obj, User user)
        {
            List<SystemCentral> lstSC;
            QuerySystemCentral("RefSysNode=" + obj.Id.ToString(), out lstSC);
            foreach (SystemCentral sc in lstSC)
            {
                // Unlaod SC from panels layer.
                _srvPanel.UnloadSystemCentral(sc);
                // Delete SC and all childs.
                DeleteSystemCentral(sc, user);
            }

            List<SysArea> lstArea;
            QuerySysArea("RefSysNode=" + obj.Id.ToString(), out lstArea);
            foreach (SysArea area in lstArea)
            {
                DeleteSysArea(area, user);
            }
            _srvDataBase.TableDelete("SysNode", "Id=" + obj.Id.ToString());
            return true;
        }

        internal Boolean InsertUpdateSysDevGroup(SysDevGroup obj, Boolean bInsert, out Int64 nLastInsertRowId, User user)
        {
            return InsertUpdateSysDevGroup(obj, bInsert, false, out nLastInsertRowId, user);
        }

        internal Boolean InsertUpdateSysDevGroup(SysDevGroup obj, Boolean bInsert, Boolean bUseId, out Int64 nLastInsertRowId, User user)
        {
            nLastInsertRowId = 0;
            List<SrvDataBase.ColumnValue> listUpd = new List<SrvDataBase.ColumnValue>();
            if (bUseId)
            {
                listUpd.Add(new SrvDataBase.ColumnValue("IdSysDevGroup", obj.Id.ToString(), false));
            }
            listUpd.Add(new SrvDataBase.ColumnValue("RefSystemCentral", obj.RefSystemCentral.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("RefSysArea", obj.RefSysArea.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("SysDevGroupName", obj.Description, true));
            listUpd.Add(new SrvDataBase.ColumnValue("GroupNr", obj.GroupNr.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("Status", ((int)obj.Status).ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("Aux1", obj.Aux1, true));
            listUpd.Add(new SrvDataBase.ColumnValue("Aux2", obj.Aux2, true));
            listUpd.Add(new SrvDataBase.ColumnValue("Location", obj.Location, true));
            if (bInsert)
            {
                return _srvDataBase.TableInsert("SysDevGroup", listUpd, out nLastInsertRowId) > 0;
            }
            else
            {
                return _srvDataBase.TableUpdate("SysDevGroup", listUpd, "IdSysDevGroup=" + obj.Id.ToString()) > 0;
            }
        }

        /// <summary>
        /// Devices of the group are kept and detached by setting refSysDevGroup to 0. The row
        /// delete also requires the panel to match, so a group passed with the wrong
        /// RefSystemCentral deletes nothing.
        /// </summary>
        internal Boolean DeleteSysDevGroup(SysDevGroup obj, User user)
        {
            _srvDataBase.TableDelete("MapIcon", "typeRef=" + ((int)MapTypeRef.SysDevGroup).ToString() + " AND refTo=" + obj.Id.ToString());
            _srvDataBase.ExecuteSQL("UPDATE SysDevice SET refSysDevGroup=0 WHERE refSysDevGroup=" + obj.Id.ToString());
            _srvDataBase.TableDelete("SysDevGroup", "refSystemCentral=" + obj.RefSystemCentral.ToString() + " AND IdSysDevGroup=" + obj.Id.ToString());
            return true;
        }

        internal Boolean InsertUpdateSysDevice(SysDevice obj, Boolean bInsert, out Int64 nLastInsertRowId, User user)
        {
            return InsertUpdateSysDevice(obj, bInsert, false, out nLastInsertRowId, user);
        }

        internal Boolean InsertUpdateSysDevice(SysDevice obj, Boolean bInsert, Boolean bUseId, out Int64 nLastInsertRowId, User user)
        {
            nLastInsertRowId = 0;
            List<SrvDataBase.ColumnValue> listUpd = new List<SrvDataBase.ColumnValue>();
            if (bUseId)
            {
                listUpd.Add(new SrvDataBase.ColumnValue("IdSysDevice", obj.Id.ToString(), false));
            }
            listUpd.Add(new SrvDataBase.ColumnValue("refSystemCentral", obj.RefSystemCentral.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("refSysDevGroup", obj.RefSysDevGroup.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("DeviceCentralChannel", obj.DeviceCentralChannel.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("DeviceName", obj.Description, true));
            listUpd.Add(new SrvDataBase.ColumnValue("DeviceConfig1", obj.DeviceConfig1, true));
            listUpd.Add(new SrvDataBase.ColumnValue("DeviceConfig2", obj.DeviceConfig2, true));
            listUpd.Add(new SrvDataBase.ColumnValue("DeviceConfig3", obj.DeviceConfig3, true));
            listUpd.Add(new SrvDataBase.ColumnValue("DeviceConfig4", obj.DeviceConfig4, true));
            listUpd.Add(new SrvDataBase.ColumnValue("DeviceConfig5", obj.DeviceConfig5, true));
            listUpd.Add(new SrvDataBase.ColumnValue("Status", ((int)obj.Status).ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("LkDevType", ((int)obj.DevType).ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("Location", obj.Location, true));
            listUpd.Add(new SrvDataBase.ColumnValue("UrlCCTVDevice", obj.UrlCCTVDevice, true));
            if (bInsert)
            {
                return _srvDataBase.TableInsert("SysDevice", listUpd, out nLastInsertRowId) > 0;
            }
            else
            {
                return _srvDataBase.TableUpdate("SysDevice", listUpd, "IdSysDevice=" + obj.Id.ToString()) > 0;
            }
        }

        /// <summary>
        /// Like the group delete, the row delete also requires the panel to match.
        /// </summary>
        internal Boolean DeleteSysDevice(SysDevice obj, User user)
        {
            _srvDataBase.TableDelete("MapIcon", "typeRef=" + ((int)MapTypeRef.SysDevice).ToString() + " AND refTo=" + obj.Id.ToString());
            _srvDataBase.TableDelete("SysDevice", "refSystemCentral=" + obj.RefSystemCentral.ToString() + " AND IdSysDevice=" + obj.Id.ToString());
            return true;
        }

        internal Boolean InsertUpdateMapLocal(MapLocal obj, Boolean bInsert, out Int64 nLastInsertRowId, User user)
        {
            return InsertUpdateMapLocal(obj, bInsert, false, out nLastInsertRowId, user);
        }

        internal Boolean InsertUpdateMapLocal(MapLocal obj, Boolean bInsert, Boolean bUseId, out Int64 nLastInsertRowId, User user)
        {
            nLastInsertRowId = 0;
            List<SrvDataBase.ColumnValue> listUpd = new List<SrvDataBase.ColumnValue>();
            if (bUseId)
            {
                listUpd.Add(new SrvDataBase.ColumnValue("IdMap", obj.Id.ToString(), false));
            }
            listUpd.Add(new SrvDataBase.ColumnValue("MapName", obj.MapName, true));
            listUpd.Add(new SrvDataBase.ColumnValue("MapImage", obj.MapImage, true));
            listUpd.Add(new SrvDataBase.ColumnValue("IsDefault", obj.IsDefault ? "1" : "0", false));
            listUpd.Add(new SrvDataBase.ColumnValue("ParentMapId", obj.ParentMapId.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("Scale", obj.Scale.ToString(), false));
            if (bInsert)
            {
                return _srvDataBase.TableInsert("MapLocal", listUpd, out nLastInsertRowId) > 0;
            }
            else
            {
                return _srvDataBase.TableUpdate("MapLocal", listUpd, "IdMap=" + obj.Id.ToString()) > 0;
            }
        }

        /// <summary>
        /// The image file can be shared by several maps. It is deleted from Maps only when this map
        /// is the single row naming that MapImage. Single quotes are doubled for the SQL literal,
        /// so plan's.png becomes 'plan''s.png'. Icons placed on this map and icons linking to it
        /// are removed before the map row.
        /// </summary>
        internal Boolean DeleteMapLocal(MapLocal obj, User user)
        {
            // Look for image.
            List<MapLocal> oMap;
            QueryMapLocal("MapImage='" + (obj.MapImage ?? "").Replace("'", "''") + "'", out oMap);
            // No match, for example when the row is already gone, also keeps the file.
            if (oMap.Count == 1)
            {
                // Only one, no sub maps that points to the image - it's ok to delete it.
                String sImageFile = _sBasePath + "\\" + "Maps" + "\\" + obj.MapImage;
                if (File.Exists(sImageFile))
                {
                    File.Delete(sImageFile);
                }
            }

            // Remove all icons.
            _srvDataBase.TableDelete("MapIcon", "refMap=" + obj.Id.ToString());
            _srvDataBase.TableDelete("MapIcon", "typeRef=" + ((int)MapTypeRef.Map).ToString() + " AND refTo=" + obj.Id.ToString());
            _srvDataBase.TableDelete("MapLocal", "IdMap=" + obj.Id.ToString());
            return true;
        }

        internal Boolean InsertUpdateMapIcon(MapIcon obj, Boolean bInsert, out Int64 nLastInsertRowId, User user)
        {
            return InsertUpdateMapIcon(obj, bInsert, false, out nLastInsertRowId, user);
        }

        internal Boolean InsertUpdateMapIcon(MapIcon obj, Boolean bInsert, Boolean bUseId, out Int64 nLastInsertRowId, User user)
        {
            nLastInsertRowId = 0;
            List<SrvDataBase.ColumnValue> listUpd = new List<SrvDataBase.ColumnValue>();
            if (bUseId)
            {
                listUpd.Add(new SrvDataBase.ColumnValue("IdMapIcon", obj.Id.ToString(), false));
            }
            listUpd.Add(new SrvDataBase.ColumnValue("MapIconName", obj.MapIconName, true));
            listUpd.Add(new SrvDataBase.ColumnValue("refMap", obj.RefMap.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("refTo", obj.RefTo.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("typeRef", ((int)obj.TypeRef).ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("x", obj.X.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("y", obj.Y.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("scale", obj.Scale.ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("labelOptions", obj.LabelOptions.ToString(), false));
            if (bInsert)
            {
                return _srvDataBase.TableInsert("MapIcon", listUpd, out nLastInsertRowId) > 0;
            }
            else
            {
                return _srvDataBase.TableUpdate("MapIcon", listUpd, "IdMapIcon=" + obj.Id.ToString()) > 0;
            }
        }

        internal Boolean DeleteMapIcon(MapIcon obj, User user)
        {
            _srvDataBase.TableDelete("MapIcon", "IdMapIcon=" + obj.Id.ToString());
            return true;
        }

        internal Boolean InsertUpdateUser(User obj, Boolean bInsert, out Int64 nLastInsertRowId, User user)
        {
            return InsertUpdateUser(obj, bInsert, false, out nLastInsertRowId, user);
        }

        internal Boolean InsertUpdateUser(User obj, Boolean bInsert, Boolean bUseId, out Int64 nLastInsertRowId, User user)
        {
            nLastInsertRowId = 0;
            List<SrvDataBase.ColumnValue> listUpd = new List<SrvDataBase.ColumnValue>();
            if (bUseId)
            {
                listUpd.Add(new SrvDataBase.ColumnValue("IdUser", obj.Id.ToString(), false));
            }
            listUpd.Add(new SrvDataBase.ColumnValue("AccessLevel", ((int)obj.AccessLevel).ToString(), false));
            listUpd.Add(new SrvDataBase.ColumnValue("Name", obj.Name, true));
            listUpd.Add(new SrvDataBase.ColumnValue("Password", obj.Password, true));
            listUpd.Add(new SrvDataBase.ColumnValue("Active", obj.Active ? "1" : "0", false));
            listUpd.Add(new SrvDataBase.ColumnValue("Observations", obj.Observations, true));
            if (bInsert)
            {
                return _srvDataBase.TableInsert("User", listUpd, out nLastInsertRowId) > 0;
            }
            else
            {
                return _srvDataBase.TableUpdate("User", listUpd, "IdUser=" + obj.Id.ToString()) > 0;
            }
        }

        internal Boolean DeleteUser(User obj, User user)
        {
            _srvDataBase.TableDelete("User", "IdUser=" + obj.Id.ToString());
            return true;
        }

        /// <summary>
        /// SrvPanel supplies the disabled devices, then each entry is replaced by its database row
        /// so callers see the stored names and settings. A query that runs but finds no row
        /// replaces the entry with an empty device whose Id is 0. Exceptions are traced and give
        /// false.
        /// </summary>
        public Boolean GetDisabledSysDevices(ref List<SysDevice> list)
        {
            try
            {
                _srvPanel.GetDisabledSysDevices(ref list);
                for (int i = 0; i < list.Count; i++)
                {
                    SysDevice updDev = new SysDevice();
                    if (QuerySysDevice(list[i].Id, out updDev))
                    {
                        list[i] = updDev;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.GetDisabledSysDevices: Exception " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// SrvPanel fills the list with active events for the requested kinds, then each event gets
        /// its area, panel, device and group names. Lookups are cached per call in dictionaries, so
        /// many events on one panel cost one panel query. When a lookup fails, continue skips the
        /// write-back, and that entry keeps what the panel layer produced.
        /// </summary>
        public Boolean GetActiveSysEvents(Boolean bAlarm, Boolean bTechnical, Boolean bFault, ref List<SysEvent> list)
        {
            try
            {
                Dictionary<Int64, SystemCentral> dictSC = new Dictionary<long, SystemCentral>();
                Dictionary<Int64, SysArea> dictArea = new Dictionary<long, SysArea>();
                Dictionary<Int64, SysDevGroup> dictDevGroup = new Dictionary<long, SysDevGroup>();
                _srvPanel.GetActiveSysEvents(bAlarm, bTechnical, bFault, ref list);
                for (int i = 0; i < list.Count; i++)
                {
                    // Set the desc fields.
                    SysEvent oCurrEvt = list[i];
                    SystemCentral oCurrSC = new SystemCentral();
                    SysArea oCurrArea = new SysArea();
                    SysDevGroup oCurrDevGroup = new SysDevGroup();
                    if (oCurrEvt.RefSysArea > 0)
                    {
                        if (!dictArea.TryGetValue(oCurrEvt.RefSysArea, out oCurrArea))
                        {
                            if (!QuerySysArea(oCurrEvt.RefSysArea, out oCurrArea))
                            {
                                continue;
                            }
                            dictArea[oCurrEvt.RefSysArea] = oCurrArea;
                        }
                        oCurrEvt.SysArea = oCurrArea.Description;
                    }
                    if (oCurrEvt.RefSystemCentral > 0)
                    {
                        if (!dictSC.TryGetValue(oCurrEvt.RefSystemCentral, out oCurrSC))
                        {
                            if (!QuerySystemCentral(oCurrEvt.RefSystemCentral, out oCurrSC))
                            {
                                continue;
                            }
                            dictSC[oCurrEvt.RefSystemCentral] = oCurrSC;
                        }
                        oCurrEvt.SystemCentral = oCurrSC.Description;
                    }
                    // Resolved after the panel so the label can use its Address. The device also
                    // supplies RefSysDevGroup for the group step that follows.
                    if (oCurrEvt.RefSysDevice > 0)
                    {
                        SysDevice oDev = new SysDevice();
                        if (!QuerySysDevice(oCurrEvt.RefSysDevice, out oDev))
                        {
                            continue;
                        }
                        oCurrEvt.SysDevice = oDev.Description;
                        oCurrEvt.RefSysDevGroup = oDev.RefSysDevGroup;
                        int nLoop = oDev.DeviceCentralChannel / 1000;
                        int nDev = oDev.DeviceCentralChannel - (1000 * nLoop);
                        oCurrEvt.SysDevice = Convert.ToInt32(oCurrSC.Address).ToString("00") + ":" + nLoop.ToString("00") + ":" + nDev.ToString("000") + " " + oCurrEvt.SysDevice;
                    }
                    if (oCurrEvt.RefSysDevGroup > 0)
                    {
                        if (!dictDevGroup.TryGetValue(oCurrEvt.RefSysDevGroup, out oCurrDevGroup))
                        {
                            if (!QuerySysDevGroup(oCurrEvt.RefSysDevGroup, out oCurrDevGroup))
                            {
                                continue;
                            }
                            dictDevGroup[oCurrEvt.RefSysDevGroup] = oCurrDevGroup;
                        }
                        oCurrEvt.SysDevGroup = oCurrDevGroup.Description;
                    }
                    // Writes the completed event back into the list at the same position.
                    list[i] = oCurrEvt;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.GetActiveSysEvents: Exception " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs SELECT * FROM SysEvent on the month table for nYear and nMonth, with sSqlFilter
        /// appended verbatim after WHERE. A null table counts as success with an empty list. An
        /// exception while mapping returns false with the rows read so far.
        /// </summary>
        public Boolean QuerySysEvent(int nYear, int nMonth, String sSqlFilter, out List<SysEvent> list)
        {
            List<SysEvent> lstSysEvent = new List<SysEvent>();
            DataTable table = null;
            string sql = "SELECT * FROM SysEvent";
            if ((sSqlFilter != null) && (sSqlFilter.Length > 0))
            {
                sql = sql + " WHERE " + sSqlFilter;
            }
            _srvDataBase.ExecuteMonthDataSQL(nYear, nMonth, sql, out table);
            if (table is null)
            {
                list = lstSysEvent;
                return true;
            }

            try
            {
                foreach (DataRow row in table.Rows)
                {
                    SysEvent evt = new SysEvent();
                    evt.Id = Convert.ToInt64(row["IdSysEvent"]);
                    evt.DateTime = row.IsNull("EventDateTime") ? new DateTime() : Convert.ToDateTime(row["EventDateTime"]);
                    evt.DateTimeCentral = row.IsNull("EventDateTimeCentral") ? new DateTime() : Convert.ToDateTime(row["EventDateTimeCentral"]);
                    evt.Description = row.IsNull("EventDescription") ? "" : row["EventDescription"].ToString();
                    evt.Details = row.IsNull("EventDetails") ? "" : row["EventDetails"].ToString();
                    evt.EventType = (SysEventType)(row.IsNull("EventType") ? 0 : Convert.ToInt32(row["EventType"]));
                    evt.RefSystemCentral = row.IsNull("refSystemCentral") ? 0:Convert.ToInt64(row["refSystemCentral"]);
                    // Read without an IsNull test. DBNull.ToString gives an empty string, so a
                    // NULL panel name reads as "".
                    evt.SystemCentral = row["SystemCentral"].ToString();
                    evt.RefSysArea = row.IsNull("refSysArea") ? 0 : Convert.ToInt64(row["refSysArea"]); 
                    evt.SysArea = row.IsNull("SysArea") ? "" : row["SysArea"].ToString();
                    evt.RefSysDevGroup = row.IsNull("refSysDevGroup") ? 0 : Convert.ToInt64(row["refSysDevGroup"]);
                    evt.SysDevGroup = row.IsNull("SysDevGroup") ? "" : row["SysDevGroup"].ToString();
                    evt.RefSysDevice = row.IsNull("refSysDevice") ? 0 : Convert.ToInt64(row["refSysDevice"]);
                    evt.SysDevice = row.IsNull("SysDevice") ? "" : row["SysDevice"].ToString();
                    evt.Location = row.IsNull("Location") ? "" : row["Location"].ToString();
                    evt.AckBy = row.IsNull("AckBy") ? "" : row["AckBy"].ToString();
                    evt.AckAt = row.IsNull("AckAt") ? new DateTime() : Convert.ToDateTime(row["AckAt"]);
                    evt.AuxConfig = row.IsNull("AuxConfig") ? "" : row["AuxConfig"].ToString();
                    lstSysEvent.Add(evt);
                }

            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.QuerySysEvent: Exception " + e.Message);
                list = lstSysEvent;
                return false;
            }

            list = lstSysEvent;
            return true;
        }

        /// <summary>
        /// The return value says whether the query ran, not whether a row was found. Callers test
        /// obj.Id, which stays 0 when nothing matches; with several matches the first row wins.
        /// </summary>
        public Boolean QuerySysDevice(Int64 nId, out SysDevice obj)
        {
            obj = new SysDevice();
            obj.Id = 0;

            List<SysDevice> tmpList;
            Boolean bRet = QuerySysDevice("IdSysDevice=" + nId.ToString(), out tmpList);
            if(tmpList.Count > 0)
            {
                obj = tmpList[0];
            }
            return bRet;
        }

        /// <summary>
        /// Looks a device up by panel and channel, the pair that incoming panel data uses. The
        /// found flag works as in the id overload.
        /// </summary>
        public Boolean QuerySysDevice(Int64 nSystemCentralId, int nDeviceCentralChannel, out SysDevice obj)
        {
            obj = new SysDevice();
            obj.Id = 0;

            List<SysDevice> tmpList;
            Boolean bRet = QuerySysDevice("refSystemCentral=" + nSystemCentralId.ToString() + " AND DeviceCentralChannel=" + nDeviceCentralChannel.ToString(), out tmpList);
            if (tmpList.Count > 0)
            {
                obj = tmpList[0];
            }
            return bRet;
        }

        /// <summary>
        /// A null table counts as success with an empty list. The single-row overloads build their
        /// filters on this method.
        /// </summary>
        public Boolean QuerySysDevice(String sSqlFilter, out List<SysDevice> list)
        {
            List<SysDevice> lstSysDevice = new List<SysDevice>();
            DataTable table = null;
            string sql = "SELECT * FROM SysDevice";
            if ((sSqlFilter != null) && (sSqlFilter.Length > 0))
            {
                sql = sql + " WHERE " + sSqlFilter;
            }
            _srvDataBase.ExecuteSQL(sql, out table);
            if (table is null)
            {
                list = lstSysDevice;
                return true;
            }

            try
            {

                foreach (DataRow row in table.Rows)
                {
                    SysDevice obj = new SysDevice();
                    obj.Id = Convert.ToInt64(row["IdSysDevice"]);
                    obj.RefSystemCentral = row.IsNull("refSystemCentral") ? 0 : Convert.ToInt64(row["refSystemCentral"]);
                    obj.RefSysDevGroup = row.IsNull("refSysDevGroup") ? 0 : Convert.ToInt64(row["refSysDevGroup"]);
                    // A NULL channel reads as 0, which the label code splits into loop 00 and
                    // device 000.
                    obj.DeviceCentralChannel = row.IsNull("DeviceCentralChannel") ? 0 : Convert.ToInt32(row["DeviceCentralChannel"]);
                    obj.Description = row.IsNull("DeviceName") ? "" : row["DeviceName"].ToString();
                    obj.DeviceConfig1 = row.IsNull("DeviceConfig1") ? "" : row["DeviceConfig1"].ToString();
                    obj.DeviceConfig2 = row.IsNull("DeviceConfig2") ? "" : row["DeviceConfig2"].ToString();
                    obj.DeviceConfig3 = row.IsNull("DeviceConfig3") ? "" : row["DeviceConfig3"].ToString();
                    obj.DeviceConfig4 = row.IsNull("DeviceConfig4") ? "" : row["DeviceConfig4"].ToString();
                    obj.DeviceConfig5 = row.IsNull("DeviceConfig5") ? "" : row["DeviceConfig5"].ToString();
                    obj.Status = (SysDeviceStatus)(row.IsNull("Status") ? 0 : Convert.ToInt32(row["Status"]));
                    obj.DevType = (SysDeviceType)(row.IsNull("LkDevType") ? 0 : Convert.ToInt32(row["LkDevType"]));
                    obj.Location = row.IsNull("Location") ? "" : row["Location"].ToString();
                    obj.UrlCCTVDevice = row.IsNull("UrlCCTVDevice") ? "" : row["UrlCCTVDevice"].ToString();

                    lstSysDevice.Add(obj);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.QuerySysDevice: Exception " + e.Message);
                list = lstSysDevice;
                return false;
            }
            list = lstSysDevice;
            return true;
        }

        public Boolean QuerySysDevGroup(Int64 nId, out SysDevGroup obj)
        {
            obj = new SysDevGroup();
            obj.Id = 0;

            List<SysDevGroup> tmpList;
            Boolean bRet = QuerySysDevGroup("IdSysDevGroup=" + nId.ToString(), out tmpList);
            if (tmpList.Count > 0)
            {
                obj = tmpList[0];
            }
            return bRet;
        }

        public Boolean QuerySysDevGroup(Int64 nSystemCentralId, int nGoupNr, out SysDevGroup obj)
        {
            obj = new SysDevGroup();
            obj.Id = 0;

            List<SysDevGroup> tmpList;
            Boolean bRet = QuerySysDevGroup("refSystemCentral=" + nSystemCentralId.ToString() + " AND GroupNr=" + nGoupNr.ToString(), out tmpList);
            if (tmpList.Count > 0)
            {
                obj = tmpList[0];
            }
            return bRet;
        }

        public Boolean QuerySysDevGroup(String sSqlFilter, out List<SysDevGroup> list)
        {
            List<SysDevGroup> lstSysDevGroup = new List<SysDevGroup>();
            DataTable table = null;
            string sql = "SELECT * FROM SysDevGroup";
            if ((sSqlFilter != null) && (sSqlFilter.Length > 0))
            {
                sql = sql + " WHERE " + sSqlFilter;
            }
            _srvDataBase.ExecuteSQL(sql, out table);
            if (table is null)
            {
                list = lstSysDevGroup;
                return true;
            }

            try
            {
                foreach (DataRow row in table.Rows)
                {
                    SysDevGroup obj = new SysDevGroup();
                    obj.Id = Convert.ToInt64(row["IdSysDevGroup"]);
                    obj.RefSystemCentral = row.IsNull("refSystemCentral") ? 0 : Convert.ToInt64(row["refSystemCentral"]);
                    obj.RefSysArea = row.IsNull("RefSysArea") ? 0 : Convert.ToInt64(row["RefSysArea"]);
                    obj.Description = row.IsNull("SysDevGroupName") ? "" : row["SysDevGroupName"].ToString();
                    obj.GroupNr = row.IsNull("GroupNr") ? 0 : Convert.ToInt32(row["GroupNr"]);
                    obj.Status = (SysDeviceStatus)(row.IsNull("Status") ? 0 : Convert.ToInt32(row["Status"]));
                    obj.Aux1 = row.IsNull("Aux1") ? "" : row["Aux1"].ToString();
                    obj.Aux2 = row.IsNull("Aux2") ? "" : row["Aux2"].ToString();
                    obj.Location = row.IsNull("Location") ? "" : row["Location"].ToString();
                    lstSysDevGroup.Add(obj);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.QuerySysDevGroup: Exception " + e.Message);
                list = lstSysDevGroup;
                return false;
            }
            list = lstSysDevGroup;
            return true;
        }

        public Boolean QuerySysNode(String sSqlFilter, out List<SysNode> list)
        {
            List<SysNode> lstSysNode = new List<SysNode>();
            DataTable table = null;
            string sql = "SELECT * FROM SysNode";
            if ((sSqlFilter != null) && (sSqlFilter.Length > 0))
            {
                sql = sql + " WHERE " + sSqlFilter;
            }
            _srvDataBase.ExecuteSQL(sql, out table);
            if (table is null)
            {
                list = lstSysNode;
                return true;
            }

            try
            {
                foreach (DataRow row in table.Rows)
                {
                    SysNode obj = new SysNode();
                    obj.Id = Convert.ToInt64(row["Id"]);
                    obj.Description = row.IsNull("Description") ? "" : row["Description"].ToString();
                    lstSysNode.Add(obj);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.QueryNode: Exception " + e.Message);
                list = lstSysNode;
                return false;
            }
            list = lstSysNode;
            return true;
        }

        /// <summary>
        /// The Int64 overload matches Id and the int overload below matches Number, so the
        /// argument's type selects the column.
        /// </summary>
        public Boolean QuerySysArea(Int64 nId, out SysArea obj)
        {
            obj = new SysArea();
            obj.Id = 0;

            List<SysArea> tmpList;
            Boolean bRet = QuerySysArea("Id=" + nId.ToString(), out tmpList);
            if (tmpList.Count > 0)
            {
                obj = tmpList[0];
            }
            return bRet;
        }
        
        /// <summary>
        /// Passing an int such as an area number from panel data selects this Number lookup.
        /// </summary>
        public Boolean QuerySysArea(int nNumber, out SysArea obj)
        {
            obj = new SysArea();
            obj.Id = 0;

            List<SysArea> tmpList;
            Boolean bRet = QuerySysArea("Number=" + nNumber.ToString(), out tmpList);
            if (tmpList.Count > 0)
            {
                obj = tmpList[0];
            }
            return bRet;
        }

        public Boolean QuerySysArea(String sSqlFilter, out List<SysArea> list)
        {
            List<SysArea> lstSysArea = new List<SysArea>();
            DataTable table = null;
            string sql = "SELECT * FROM SysArea";
            if ((sSqlFilter != null) && (sSqlFilter.Length > 0))
            {
                sql = sql + " WHERE " + sSqlFilter;
            }
            _srvDataBase.ExecuteSQL(sql, out table);
            if (table is null)
            {
                list = lstSysArea;
                return true;
            }

            try
            {
                foreach (DataRow row in table.Rows)
                {
                    SysArea obj = new SysArea();
                    obj.Id = Convert.ToInt64(row["Id"]);
                    obj.RefSysNode = row.IsNull("RefSysNode") ? 0 : Convert.ToInt64(row["RefSysNode"]);
                    obj.Number = row.IsNull("Number") ? 0 : Convert.ToInt32(row["Number"]);
                    obj.Description = row.IsNull("Description") ? "" : row["Description"].ToString();
                    obj.Status = (SysDeviceStatus)(row.IsNull("Status") ? 0 : Convert.ToInt32(row["Status"]));
                    lstSysArea.Add(obj);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.QueryArea: Exception " + e.Message);
                list = lstSysArea;
                return false;
            }
            list = lstSysArea;
            return true;
        }
        
        public Boolean QuerySystemCentral(Int64 nId, out SystemCentral obj)
        {
            obj = new SystemCentral();
            obj.Id = 0;

            List<SystemCentral> tmpList;
            Boolean bRet = QuerySystemCentral("IdSystemCentral=" + nId.ToString(), out tmpList);
            if (tmpList.Count > 0)
            {
                obj = tmpList[0];
            }
            return bRet;
        }

        public Boolean QuerySystemCentral(String sSqlFilter, out List<SystemCentral> list)
        {
            List<SystemCentral> lstSysCentral = new List<SystemCentral>();
            DataTable table = null;
            string sql = "SELECT * FROM SystemCentral";
            if ((sSqlFilter != null) && (sSqlFilter.Length > 0))
            {
                sql = sql + " WHERE " + sSqlFilter;
            }
            _srvDataBase.ExecuteSQL(sql, out table);
            if (table is null)
            {
                list = lstSysCentral;
                return true;
            }

            try
            {
                foreach (DataRow row in table.Rows)
                {

                    SystemCentral obj = new SystemCentral();
                    obj.Id = Convert.ToInt64(row["IdSystemCentral"]);
                    obj.RefSysNode = row.IsNull("RefSysNode") ? 0 : Convert.ToInt64(row["RefSysNode"]);
                    obj.PanelType = row.IsNull("PanelType") ? 0 : Convert.ToInt32(row["PanelType"]);
                    obj.Description = row.IsNull("SysDescription") ? "" : row["SysDescription"].ToString();
                    obj.Status = (SystemCentralStatus)(row.IsNull("Status") ? 0 : Convert.ToInt32(row["Status"]));
                    // NULL Address and ModbusAddress read as "0". The label code elsewhere
                    // converts Address to an integer, and "0" converts where an empty string would
                    // throw.
                    obj.Address = row.IsNull("Address") ? "0" : row["Address"].ToString();
                    obj.ModbusAddress = row.IsNull("ModbusAddress") ? "0" : row["ModbusAddress"].ToString();
                    obj.CommType = (SystemCentralCommType)(row.IsNull("CommType") ? 0 : Convert.ToInt32(row["CommType"]));
                    obj.TCPCommsParam = row.IsNull("TCPCommsParam") ? "" : row["TCPCommsParam"].ToString();
                    obj.SerialCommsParam = row.IsNull("SerialCommsParam") ? "" : row["SerialCommsParam"].ToString();
                    obj.CommTimeOut = row.IsNull("CommTimeOut") ? 0 : Convert.ToInt32(row["CommTimeOut"]);
                    obj.CommRetries = row.IsNull("CommRetries") ? 0 : Convert.ToInt32(row["CommRetries"]);
                    obj.LastUpdate = row.IsNull("LastUpdate") ? new DateTime() : Convert.ToDateTime(row["LastUpdate"]);
                    obj.Location = row.IsNull("Location") ? "" : row["Location"].ToString();
                    obj.Loops = row.IsNull("Loops") ? 0 : Convert.ToInt32(row["Loops"]);
                    obj.SoftDisabled = (row.IsNull("SoftDisabled") ? false : Convert.ToBoolean(row["SoftDisabled"]));

                    lstSysCentral.Add(obj);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.QuerySystemCentral: Exception " + e.Message);
                list = lstSysCentral;
                return false;
            }

            list = lstSysCentral;
            return true;
        }

        public Boolean QueryMapLocal(Int64 nId, out MapLocal obj)
        {
            obj = new MapLocal();
            obj.Id = 0;

            List<MapLocal> tmpList;
            Boolean bRet = QueryMapLocal("IdMap=" + nId.ToString(), out tmpList);
            if (tmpList.Count > 0)
            {
                obj = tmpList[0];
            }
            return bRet;
        }

        public Boolean QueryMapLocal(String sSqlFilter, out List<MapLocal> list)
        {
            List<MapLocal> lstMapLocal = new List<MapLocal>();
            DataTable table = null;
            string sql = "SELECT * FROM MapLocal";
            if ((sSqlFilter != null) && (sSqlFilter.Length > 0))
            {
                sql = sql + " WHERE " + sSqlFilter;
            }
            _srvDataBase.ExecuteSQL(sql, out table);
            if (table is null)
            {
                list = lstMapLocal;
                return true;
            }

            try
            {
                foreach (DataRow row in table.Rows)
                {
                    MapLocal obj = new MapLocal();
                    obj.Id = Convert.ToInt64(row["IdMap"]);
                    obj.MapName = row.IsNull("MapName") ? "" : row["MapName"].ToString();
                    obj.MapImage = row.IsNull("MapImage") ? "" : row["MapImage"].ToString();
                    obj.IsDefault = (row.IsNull("IsDefault") ? false : Convert.ToBoolean(row["IsDefault"]));
                    obj.ParentMapId = Convert.ToInt64(row["ParentMapId"]);
                    // A NULL Scale reads as 100. Icons use the same default, and icon labelOptions
                    // defaults to 1.
                    obj.Scale = row.IsNull("Scale") ? 100 : Convert.ToInt32(row["Scale"]);
                    lstMapLocal.Add(obj);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.QueryMapLocal: Exception " + e.Message);
                list = lstMapLocal;
                return false;
            }
            list = lstMapLocal;
            return true;
        }

        public Boolean QueryMapIcon(Int64 nId, out MapIcon obj)
        {
            obj = new MapIcon();
            obj.Id = 0;

            List<MapIcon> tmpList;
            Boolean bRet = QueryMapIcon("IdMapIcon=" + nId.ToString(), out tmpList);
            if (tmpList.Count > 0)
            {
                obj = tmpList[0];
            }
            return bRet;
        }

        public Boolean QueryMapIcon(String sSqlFilter, out List<MapIcon> list)
        {
            List<MapIcon> lstMapIcon = new List<MapIcon>();
            DataTable table = null;
            string sql = "SELECT * FROM MapIcon";
            if ((sSqlFilter != null) && (sSqlFilter.Length > 0))
            {
                sql = sql + " WHERE " + sSqlFilter;
            }
            _srvDataBase.ExecuteSQL(sql, out table);
            if (table is null)
            {
                // Unlike most list queries here, a null table returns false, as QueryUser does
                // too. BackupSystem then stops with -106 or -101.
                list = lstMapIcon;
                return false;
            }

            try
            {
                foreach (DataRow row in table.Rows)
                {
                    MapIcon obj = new MapIcon();
                    obj.Id = Convert.ToInt64(row["IdMapIcon"]);
                    obj.MapIconName = row.IsNull("MapIconName") ? "" : row["MapIconName"].ToString();
                    obj.RefMap = row.IsNull("refMap") ? 0 : Convert.ToInt64(row["refMap"]);
                    obj.RefTo = row.IsNull("refTo") ? 0 : Convert.ToInt64(row["refTo"]);
                    obj.TypeRef = (MapTypeRef)(row.IsNull("typeRef") ? 0 : Convert.ToInt32(row["typeRef"]));
                    obj.X = row.IsNull("x") ? 0 : Convert.ToInt32(row["x"]);
                    obj.Y = row.IsNull("y") ? 0 : Convert.ToInt32(row["y"]);
                    obj.Scale = row.IsNull("scale") ? 100 : Convert.ToInt32(row["scale"]);
                    obj.LabelOptions = row.IsNull("labelOptions") ? 1 : Convert.ToInt32(row["labelOptions"]);
                    lstMapIcon.Add(obj);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.QueryMapIcon: Exception " + e.Message);
                list = lstMapIcon;
                return false;
            }
            list = lstMapIcon;
            return true;
        }

        public Boolean QueryUser(Int64 nId, out User obj)
        {
            obj = new User();
            obj.Id = 0;

            List<User> tmpList;
            Boolean bRet = QueryUser("IdUser=" + nId.ToString(), out tmpList);
            if (tmpList.Count > 0)
            {
                obj = tmpList[0];
            }
            return bRet;
        }

        public Boolean QueryUser(String sSqlFilter, out List<User> list)
        {
            List<User> lstUser = new List<User>();
            DataTable table = null;
            string sql = "SELECT * FROM User";
            if ((sSqlFilter != null) && (sSqlFilter.Length > 0))
            {
                sql = sql + " WHERE " + sSqlFilter;
            }
            _srvDataBase.ExecuteSQL(sql, out table);
            if (table is null)
            {
                list = lstUser;
                return false;
            }

            try
            {
                foreach (DataRow row in table.Rows)
                {
                    User obj = new User();
                    obj.Id = Convert.ToInt64(row["IdUser"]);
                    obj.AccessLevel = (UserAccessLevel)(row.IsNull("AccessLevel") ? 0 : Convert.ToInt32(row["AccessLevel"]));
                    obj.Name = row.IsNull("Name") ? "" : row["Name"].ToString();
                    obj.Password = row.IsNull("Password") ? "" : row["Password"].ToString();
                    obj.Active = (row.IsNull("Active") ? false : Convert.ToBoolean(row["Active"]));
                    obj.Observations = row.IsNull("Observations") ? "" : row["Observations"].ToString();

                    lstUser.Add(obj);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.QueryUser: Exception " + e.Message);
                list = lstUser;
                return false;
            }

            list = lstUser;
            return true;
        }
        
        /// <summary>
        /// The whole query and mapping sit inside the try, so an exception raised anywhere in it
        /// yields false with the clients read so far.
        /// </summary>
        internal Boolean QueryAuthorizedClient(String sSqlFilter, out List<AuthorizedClient> list)
        {
            List<AuthorizedClient> lstAC = new List<AuthorizedClient>();
            try
            {
                DataTable table = null;
                string sql = "SELECT * FROM AuthClient";
                if ((sSqlFilter != null) && (sSqlFilter.Length > 0))
                {
                    sql = sql + " WHERE " + sSqlFilter;
                }
                _srvDataBase.ExecuteSQL(sql, out table);
                if (table is null)
                {
                    list = lstAC;
                    return true; 
                }

                foreach (DataRow row in table.Rows)
                {
                    AuthorizedClient obj = new AuthorizedClient();
                    obj.Id = Convert.ToInt64(row["Id"]);
                    obj.UUID = row.IsNull("UUID") ? "" : row["UUID"].ToString();
                    obj.LastAccess = row.IsNull("LastAccess") ? new DateTime() : Convert.ToDateTime(row["LastAccess"]);
                    lstAC.Add(obj);
                }
            
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.QuerySysEvent: Exception " + e.Message);
                list = lstAC;
                return false;
            }

            list = lstAC;
            return true;
        }

        internal Boolean DeleteAuthorizedClient(AuthorizedClient obj, User user)
        {
            _srvDataBase.TableDelete("AuthClient", "Id=" + obj.Id.ToString());
            return true;
        }

        /// <summary>
        /// Success is judged by the returned row id, not by the insert call's own result.
        /// </summary>
        internal Boolean InsertAuthorizedClient(AuthorizedClient obj)
        {
            Int64 nRowId = 0;
            List<SrvDataBase.ColumnValue> listUpd = new List<SrvDataBase.ColumnValue>();
            listUpd.Add(new SrvDataBase.ColumnValue("UUID", obj.UUID, true));
            listUpd.Add(new SrvDataBase.ColumnValue("LastAccess", obj.LastAccess.ToString("yyyy-MM-dd HH:mm:ss"), true));
            _srvDataBase.TableInsert("AuthClient",listUpd, out nRowId);
            return nRowId > 0;
        }

        internal Boolean UpdateAuthorizedClient(AuthorizedClient obj)
        {
            List<SrvDataBase.ColumnValue> listUpd = new List<SrvDataBase.ColumnValue>();
            listUpd.Add(new SrvDataBase.ColumnValue("UUID", obj.UUID, true));
            listUpd.Add(new SrvDataBase.ColumnValue("LastAccess", obj.LastAccess.ToString("yyyy-MM-dd HH:mm:ss"), true));
            return _srvDataBase.TableUpdate("AuthClient", listUpd, "Id=" + obj.Id.ToString()) > 0;
        }

        /// <summary>
        /// Reads Value from the first row of Variable whose Var equals sVar. A missing variable
        /// gives an empty string and true, which is why Start tests sValue.Length. Single quotes in
        /// the name are doubled to keep the SQL literal intact, and a null name is treated as
        /// empty.
        /// </summary>
        internal Boolean GetVariable(String sVar, out String sValue)
        {
            sValue = "";

            try
            {
                DataTable table = null;
                string sql = "SELECT Value FROM Variable WHERE Var='" + (sVar ?? "").Replace("'", "''") + "'";
                _srvDataBase.ExecuteSQL(sql, out table);
                if (table is null || table.Rows.Count == 0)
                {
                    return true;
                }

                sValue = table.Rows[0][0].ToString();
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.GetVariable: Exception " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Updates or inserts. It looks up the row id for sVar, updates Var and Value in place when
        /// a row exists, and inserts a new row otherwise. Returns whether a row was changed or
        /// created.
        /// </summary>
        internal Boolean SetVariable(String sVar, String sValue)
        {
            try
            {
                Int64 nRowId = 0;
                DataTable table = null;
                string sql = "SELECT Id FROM Variable WHERE Var='" + (sVar ?? "").Replace("'", "''") + "'";
                _srvDataBase.ExecuteSQL(sql, out table);
                if (!(table is null) && table.Rows.Count > 0)
                {
                    // A duplicate Var would resolve to the first row returned, and only that row
                    // is updated.
                    nRowId = Convert.ToInt64(table.Rows[0]["Id"]);
                }

                List<SrvDataBase.ColumnValue> listUpd = new List<SrvDataBase.ColumnValue>();
                listUpd.Add(new SrvDataBase.ColumnValue("Var", sVar, true));
                listUpd.Add(new SrvDataBase.ColumnValue("Value", sValue, true));
                if (nRowId > 0)
                {
                    return _srvDataBase.TableUpdate("Variable", listUpd, "Id=" + nRowId.ToString()) > 0;
                }
                else
                {
                    Int64 nRetVal=0;
                    _srvDataBase.TableInsert("Variable", listUpd, out nRetVal);
                    return nRetVal > 0; 
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvCore.GetVariable: Exception " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the same quote doubling as GetVariable. It returns true whatever the delete
        /// affected.
        /// </summary>
        internal Boolean DeleteVariable(String sVar)
        {
            _srvDataBase.TableDelete("Variable", "Var='" + (sVar ?? "").Replace("'", "''") + "'");
            return true;
        }
    }
}

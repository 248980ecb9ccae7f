/*
 * Keeps one panel object per system central record, keyed by the record's Id, and translates panel
 * callbacks and panel state into the core's event and status types. Start reads licence limits and
 * the enabled central records from the core. It admits as many records as those limits allow and
 * passes each to LoadSystemCentral, which builds the panel object, hooks its three events, fills
 * it with areas, zones and devices from core queries, applies Modbus and link settings and starts
 * it. Commands and status reads find the panel by the record's RefSystemCentral or Id; area
 * requests instead use the first reachable central on the area's node. The dictionary is also the
 * lock object for lookups and edits, and the event handlers pass every change to GenerateSysEvent,
 * which hands a new SysEvent to the core's NewSysEvent.
 */
using System;
using System.IO.Ports;
using System.Data.SQLite;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;

namespace Belvofen.Nornerex.FenriZo
{
    /// <summary>
    /// Holds the loaded panel objects between Start and Stop; most lookup methods below return
    /// false or do nothing for an Id that is not in the dictionary.
    /// </summary>
    internal class SrvPanel : ISrvBase
    {
        /// <summary>
        /// Core used for database queries, licence limits and licence status, shared settings, and
        /// for publishing events; it is set once in the constructor.
        /// </summary>
        private SrvCore _srvCore;
        /// <summary>
        /// Set by Start after its loading pass and cleared by Stop; it reflects only those calls,
        /// not whether any panel is connected.
        /// </summary>
        private bool _bRunning;

        /// <summary>
        /// Loaded panel objects keyed by SystemCentral Id. The same instance is the monitor for
        /// lock, so the status and command lookups serialize on it. Monitor locks are reentrant, so
        /// a method that holds it can call another method that locks it again on the same thread.
        /// </summary>
        private Dictionary<long, NornerexPanel> _nornerexPanels = new Dictionary<long, NornerexPanel>();

        public SrvPanel(SrvCore core)
        {
            _srvCore = core;
        }

        /// <summary>
        /// Returns false only when an exception escapes the outer try, for example from the licence
        /// or query calls. A single record that throws while loading is traced and skipped, and
        /// Start still returns true.
        /// </summary>
        public bool Start()
        {
            try
            {
                // Stop first unloads any panels still held, so calling Start again reloads from
                // the database instead of adding a second set of panel objects and event
                // subscriptions.
                Stop();

                // Maximum number of panels
                int nMaxSystemCentralCount = 0;
                int nMaxLoopCount = 0;
                int nMaxConventionalPanelCount = 0;
                // The three limits start at zero and are filled by reference from the core's
                // licence; a panel-count limit left at zero admits no panel of that kind.
                _srvCore.LicenceGetLimits(ref nMaxSystemCentralCount, ref nMaxLoopCount, ref nMaxConventionalPanelCount);

                // Load up to maximum number of panels (avoid "Demo" panels)
                int nLoadedSystemCentralCount = 0;
                int nLoadedConventionalPanelsCount = 0;

                List<SystemCentral> systemCentralList;
                // Only records with SoftDisabled=0 are fetched, and they are admitted in the order
                // the query returns them, so once a limit is reached it is the later records that
                // are skipped.
                _srvCore.QuerySystemCentral("SoftDisabled=0", out systemCentralList);

                foreach (SystemCentral sc in systemCentralList)
                {
                    try
                    {
                        // Conventional panels draw on their own count. Every other panel type
                        // shares the system central count and, for each loop beyond the second,
                        // the loop budget.
                        if (sc.PanelType == (int)SystemCentralType.Conventional)
                        {
                            // Example: with a conventional limit of 2, the first two conventional
                            // records are passed to LoadSystemCentral and the third is traced and
                            // left out. If LoadSystemCentral throws, the catch below skips the
                            // increment, so that record uses no slot.
                            if (nLoadedConventionalPanelsCount + 1 <= nMaxConventionalPanelCount)
                            {
                                LoadSystemCentral(sc);
                                ++nLoadedConventionalPanelsCount;
                            }
                            else
                            {
                                Trace.TraceInformation("SrvPanel.Start: Maximum number of allowed convetional panels reached. Not loading: " + sc.Description);
                            }
                        }
                        else
                        {
                            if (nLoadedSystemCentralCount + 1 <= nMaxSystemCentralCount)
                            {
                                bool bLoadPanel = true;

                                // One Vesta panel is equal to two loops
                                if (sc.Loops > 2)
                                {
                                    // Each loop beyond the second is charged to the shared loop
                                    // budget, for every non-conventional type. Example: with a
                                    // budget of 4, a 5-loop panel costs 3 and leaves 1. A later
                                    // 4-loop panel costs 2, and 1 - 2 is negative, so it is
                                    // skipped without using a panel slot. A 2-loop panel costs
                                    // nothing.
                                    if (nMaxLoopCount - (sc.Loops-2) < 0)
                                    {
                                        bLoadPanel = false;
                                        Trace.TraceInformation("SrvPanel.Start: Maximum number of allowed loops reached. Not loading: " + sc.Description);
                                    }
                                    else
                                    {
                                        nMaxLoopCount -= (sc.Loops - 2);
                                    }
                                }

                                if (bLoadPanel)
                                {
                                    LoadSystemCentral(sc);
                                    ++nLoadedSystemCentralCount;
                                }
                            }
                            else
                            {
                                Trace.TraceInformation("SrvPanel.Start: Maximum number of allowed panels reached. Not loading: " + sc.Description);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A panel that cannot be loaded does not keep the others from loading.
                        Trace.TraceError("SrvPanel.Start: Unable to load panel " + sc.Description + ": " + ex.Message);
                    }
                }
                // The flag is set even when some or all records failed or were skipped; problems
                // with individual records show up only in the trace.
                _bRunning = true;
                return true;
            }
            catch (Exception ex)
            {
                Trace.TraceError("SrvPanel.Start: Exception " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Unloads every loaded panel, which stops each one and publishes a stop event for it, then
        /// clears the dictionary and the running flag. Always returns true.
        /// </summary>
        public bool Stop()
        {
            // Enumerates a copy of the keys because UnloadSystemCentral removes entries, and
            // removing from a Dictionary while enumerating its Keys throws
            // InvalidOperationException.
            foreach (long nPanelId in new List<long>(_nornerexPanels.Keys))
            {
                UnloadSystemCentral(nPanelId);
            }

            lock (_nornerexPanels)
            {
                // Empties any entry the unload loop did not remove, such as one added after the
                // key copy was taken.
                _nornerexPanels.Clear();
            }

            _bRunning = false;
            return true;
        }

        public bool IsRunning()
        {
            return _bRunning;
        }

        /// <summary>
        /// Builds, configures and starts the panel object for one record; it is called from Start
        /// and SoftEnableSystemCentral. The panel is stored in the dictionary before devices are
        /// loaded, because LoadSysDevice finds it there by RefSystemCentral and silently skips
        /// devices of unknown panels. Start is called last, once areas, zones, devices, Modbus,
        /// link and polling settings are in place.
        /// </summary>
        internal void LoadSystemCentral(SystemCentral sc)
        {
            Trace.TraceInformation("SrvPanel.LoadSystemCentral: {0} - {1}", sc.Id, sc.Description);

            // Id 0 is treated as an unusable record and nothing is loaded for it.
            if (sc.Id == 0)
            {
                Trace.TraceError("SrvPanel.LoadSystemCentral: Unable do load Panel {0} - NO TCP/IP data.", sc.Id);
                return;
            }

            // Rejects soft-disabled records even when a caller passes one in directly; only Start
            // filters them out in its query.
            if (sc.SoftDisabled)
            {
                Trace.TraceWarning("SrvPanel.LoadSystemCentral: Unable do load Panel {0} - Panel is disabled.", sc.Id);
                return;
            }

            NornerexPanel oOldPanel;
            // Reloading an Id that is already loaded first unloads the old object. That detaches
            // this class's handlers, stops it, publishes a stop event and removes its entry, so
            // the new object never shares the Id with a running one.
            if (_nornerexPanels.TryGetValue(sc.Id, out oOldPanel))
            {
                UnloadSystemCentral(sc);
            }

            _srvCore.ResetAll(sc.Id);

            NornerexPanel nornerexPanel = null;

            // Vesta and Conventional get their own classes; any other PanelType value gets the
            // addressable class, so an unexpected type still loads as addressable.
            if (sc.PanelType == (int)SystemCentralType.Vesta)
            {
                nornerexPanel = new NornerexVestaPanel(sc.Id);
            }
            else if (sc.PanelType == (int)SystemCentralType.Conventional)
            {
                nornerexPanel = new NornerexConventionalPanel(sc.Id);
            }
            else
            {
                nornerexPanel = new NornerexAddressablePanel(sc.Id);
            }

            // Handlers are attached before Start is called at the end of this method.
            // UnloadSystemCentral removes them using new delegates with the same target and
            // method; those compare equal, so the removal matches these subscriptions.
            nornerexPanel.OnEventConnection += new NornerexPanel.EventConnection_Delegate(OnEventConnection);
            nornerexPanel.OnEventElementsChangedStatus += new NornerexPanel.EventElementChangedStatus_Delegate(OnEventElementsChangedStatus);
            nornerexPanel.OnEventPanelChangedStatus += new NornerexPanel.EventPanelChangedStatus_Delegate(OnEventPanelChangedStatus);

            lock (_nornerexPanels)
            {
                // The indexer adds or replaces, so a duplicate Id never throws here.
                _nornerexPanels[sc.Id] = nornerexPanel;
            }

            List<SysArea> sysAreaList;
            // Areas are fetched by the record's node, not by its Id, so every central on the same
            // node receives the same areas. The area commands below route through one reachable
            // central of that node.
            _srvCore.QuerySysArea("RefSysNode=" + sc.RefSysNode.ToString(), out sysAreaList);

            foreach (SysArea sa in sysAreaList)
            {
                nornerexPanel.AddArea(sa);
            }

            // Zones (device groups) are loaded only for Vesta panels; other types receive their
            // devices without any AddZone calls.
            if (sc.PanelType == (int)SystemCentralType.Vesta)
            {
                List<SysDevGroup> sysDevGroupList;
                _srvCore.QuerySysDevGroup("refSystemCentral=" + sc.Id.ToString(), out sysDevGroupList);

                foreach (SysDevGroup sdg in sysDevGroupList)
                {
                    nornerexPanel.AddZone(sdg);
                }
            }

            List<SysDevice> sysDevList;
            // Devices whose Status is SoftDisabled are left out; the enum's integer value is built
            // into the query text.
            _srvCore.QuerySysDevice("refSystemCentral=" + sc.Id.ToString() + " AND Status!=" + Convert.ToInt32(SysDeviceStatus.SoftDisabled).ToString(), out sysDevList);

            foreach (SysDevice sd in sysDevList)
            {
                LoadSysDevice(sd);
            }

            // The defaults are 3 retries and 3000 ms; the record's values replace them only when
            // in range: timeout 500 to 30000 ms inclusive, retries 0 to 14. Example: CommTimeOut
            // 100 keeps 3000, CommTimeOut 800 gives 800, and CommRetries 15 keeps 3.
            int nModbusRetries = 3;
            int nModbusTimeOut = 3000;   //miliseconds
            if(sc.CommTimeOut >= 500 && sc.CommTimeOut <= 30000)
            {
                nModbusTimeOut = sc.CommTimeOut;
            }
            if (sc.CommRetries >= 0 && sc.CommRetries < 15)
            {
                nModbusRetries = sc.CommRetries;
            }

            // Only the first character of ModbusAddress is used, as its digit value: "7" gives 7
            // and "12" gives 1. A character below '0' produces a negative int, which
            // Convert.ToByte rejects with OverflowException, and an empty string throws
            // IndexOutOfRangeException. Either exception propagates to the caller; in Start that
            // is the per-record catch.
            nornerexPanel.SetModbusProperties(Convert.ToByte(sc.ModbusAddress[0] - '0'), nModbusTimeOut, nModbusRetries);
            // TCP parameters are "host,port" with one comma, for example "panelhost,502"; a
            // non-numeric port throws FormatException from Convert.ToInt32. With any other number
            // of parts, or a CommType other than TCP or Serial, no link settings are applied, but
            // the panel is still started below.
            if (sc.CommType == SystemCentralCommType.TCP)
            {
                if (sc.TCPCommsParam != null && sc.TCPCommsParam.Length > 0)
                {
                    string[] sParams = sc.TCPCommsParam.Split(",".ToCharArray());
                    if (sParams.Length == 2)
                    {
                        nornerexPanel.SetTCPCommProperties(sParams[0], Convert.ToInt32(sParams[1]));
                    }
                }
                else
                {
                    // A TCP record without parameters returns here, so the panel object is never
                    // started.
                    Trace.TraceError("SrvPanel.LoadSystemCentral: Unable do load Panel {0} - No TCP/IP data.", sc.Id);
                    return;
                }
            }
            else if (sc.CommType==SystemCentralCommType.Serial)
            {
                // Serial parameters are "port,baud", for example "COM3,9600". Data bits 8, no
                // parity and one stop bit are fixed here rather than read from the record. Wrong
                // part counts and empty values behave as in the TCP branch.
                if (sc.SerialCommsParam != null && sc.SerialCommsParam.Length > 0)
                {
                    string[] sParams = sc.SerialCommsParam.Split(",".ToCharArray());
                    if (sParams.Length == 2)
                    {
                        nornerexPanel.SetRTUCommProperties(sParams[0], Convert.ToInt32(sParams[1]), 8, Parity.None, StopBits.One);
                    }
                }
                else
                {
                    Trace.TraceError("SrvPanel.LoadSystemCentral: Unable do load Panel {0} - No serial port oncfiguration data.", sc.Id);
                    return;
                }
            }

            // The three polling settings come from the core's shared settings, so every panel gets
            // the same values.
            nornerexPanel.PoolingDeviceAV = _srvCore._settings.PoolingDeviceAV;
            nornerexPanel.PoolingPanelStatus = _srvCore._settings.PoolingPanelStatus;
            nornerexPanel.PoolingDeviceStatus = _srvCore._settings.PoolingDeviceStatus;

            // Started last, after every setting above, and only on paths that did not return
            // early.
            nornerexPanel.Start();
        }

        /// <summary>
        /// Convenience overload; only the record's Id is used.
        /// </summary>
        internal void UnloadSystemCentral(SystemCentral sc)
        {
            UnloadSystemCentral(sc.Id);
        }

        /// <summary>
        /// Does nothing and publishes nothing for an Id that is not loaded. For a loaded one,
        /// handlers are detached before Stop, so events the object raises while stopping no longer
        /// reach this class. A stop event is then published and the entry is removed under the
        /// lock.
        /// </summary>
        internal void UnloadSystemCentral(long nId)
        {
            Trace.TraceInformation("SrvPanel.UnloadSystemCentral: {0}", nId);
            NornerexPanel oNornerexPanel;
            if (_nornerexPanels.TryGetValue(nId, out oNornerexPanel))
            {
                // Remove event handlers
                oNornerexPanel.OnEventConnection -= new NornerexPanel.EventConnection_Delegate(OnEventConnection);
                oNornerexPanel.OnEventElementsChangedStatus -= new NornerexPanel.EventElementChangedStatus_Delegate(OnEventElementsChangedStatus);
                oNornerexPanel.OnEventPanelChangedStatus -= new NornerexPanel.EventPanelChangedStatus_Delegate(OnEventPanelChangedStatus);

                // Stop
                oNornerexPanel.Stop();

                // The stop event names only the central; the area, zone and device references are
                // 0.
                GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_ProcessStopDesc, Properties.Resources.SrvPanel_ProcessStopDetails, SysEventType.Event);

                lock (_nornerexPanels)
                {
                    _nornerexPanels.Remove(nId);
                }
            }
        }

        /// <summary>
        /// DeviceCentralChannel packs loop and address as loop * 1000 + address: 2015 gives loop 2,
        /// address 15, and 15 alone gives loop 0, address 15. Devices of a central that is not
        /// loaded are skipped without a trace.
        /// </summary>
        internal void LoadSysDevice(SysDevice sd)
        {
            lock (_nornerexPanels)
            {
                NornerexPanel oPanel;
                if (_nornerexPanels.TryGetValue(sd.RefSystemCentral, out oPanel) == false)
                    return;
                int nLoopID = sd.DeviceCentralChannel / 1000;
                int nAddress = sd.DeviceCentralChannel % 1000;

                oPanel.AddElement(sd.Id, sd.RefSysDevGroup, nLoopID, nAddress);
            }
        }

        /// <summary>
        /// Removes the device, by its Id, from its central's panel; a central that is not loaded is
        /// ignored.
        /// </summary>
        internal void UnloadSysDevice(SysDevice sd)
        {
            lock (_nornerexPanels)
            {
                NornerexPanel oPanel;
                if (_nornerexPanels.TryGetValue(sd.RefSystemCentral, out oPanel) == false)
                    return;

                oPanel.RemoveElement(sd.Id);
            }
        }

        /// <summary>
        /// Only Activate and Deactivate reach the panel, as true and false; any other command
        /// returns true without doing anything. Returns false when the central is not loaded, and
        /// otherwise whatever ElementActivation reports.
        /// </summary>
        internal bool SysDeviceCommand(SysDevice dev, SysDeviceCmd cmd)
        {
            bool bState;
            if (cmd == SysDeviceCmd.Activate)
                bState = true;
            else if (cmd == SysDeviceCmd.Deactivate)
                bState = false;
            else
                return true;

            lock (_nornerexPanels)
            {
                NornerexPanel oPanel;
                if (_nornerexPanels.TryGetValue(dev.RefSystemCentral, out oPanel))
                {
                    Debug.WriteLine("SrvPanel.SysDeviceCommand. " + dev.DeviceCentralChannel + " on node " + dev.RefSysNode);
                    return oPanel.ElementActivation(dev.Id, bState);
                }
           }
            return false;
        }

        /// <summary>
        /// Passes the device Id and the requested state to the panel; returns false when the
        /// central is not loaded.
        /// </summary>
        internal bool EnableDisableDevice(bool bEnable, SysDevice dev)
        {
            lock (_nornerexPanels)
            {
                NornerexPanel oPanel;
                if (_nornerexPanels.TryGetValue(dev.RefSystemCentral, out oPanel))
                {
                    return oPanel.ElementEnable(dev.Id, bEnable);
                }
            }
            return false;
        }

        /// <summary>
        /// Zones are addressed on the panel by GroupNr, while GetSysDevGroupStatus looks them up by
        /// the group's Id. Returns false when the central is not loaded.
        /// </summary>
        internal bool EnableDisableZone(bool bEnable, SysDevGroup dev)
        {
            lock (_nornerexPanels)
            {
                NornerexPanel oPanel;
                if (_nornerexPanels.TryGetValue(dev.RefSystemCentral, out oPanel))
                {
                    return oPanel.ZoneEnable(dev.GroupNr, bEnable);
                }
            }
            return false;
        }

        /// <summary>
        /// Same lookup as EnableDisableZone, asking the panel to test zone GroupNr.
        /// </summary>
        internal bool TestZone(SysDevGroup dev)
        {
            lock (_nornerexPanels)
            {
                NornerexPanel oPanel;
                if (_nornerexPanels.TryGetValue(dev.RefSystemCentral, out oPanel))
                {
                    return oPanel.ZoneTest(dev.GroupNr);
                }
            }
            return false;
        }

        /// <summary>
        /// Areas belong to a node rather than a central, so the command goes to the first central
        /// of the node that GetSystemCentralOnlineForNode reports as loaded and neither
        /// disconnected nor soft-disabled. That helper takes this same lock again through
        /// GetSystemCentralStatus, which works because the monitor is reentrant. Returns false,
        /// with a warning, when no such central exists.
        /// </summary>
        internal bool EnableDisableArea(bool bEnable, SysArea dev)
        {
            lock (_nornerexPanels)
            {
                SystemCentral sc;
                if (!GetSystemCentralOnlineForNode(dev.RefSysNode, out sc))
                {
                    Trace.TraceWarning("No System Central available to send command to area {0} - {1}", dev.Number, dev.Description);
                    return false;
                }
                NornerexPanel oPanel;
                if (_nornerexPanels.TryGetValue(sc.Id, out oPanel))
                {
                    return oPanel.AreaEnable(dev.Number, bEnable);
                }
            }
            return false;
        }

        /// <summary>
        /// Same routing as EnableDisableArea, asking the chosen panel to test area Number.
        /// </summary>
        internal bool TestArea(SysArea dev)
        {
            lock (_nornerexPanels)
            {
                SystemCentral sc;
                if (!GetSystemCentralOnlineForNode(dev.RefSysNode, out sc))
                {
                    Trace.TraceWarning("No System Central available to send command to area {0} - {1}", dev.Number, dev.Description);
                    return false;
                }
                NornerexPanel oPanel;
                if (_nornerexPanels.TryGetValue(sc.Id, out oPanel))
                {
                    return oPanel.AreaTest(dev.Number);
                }
            }
            return false;
        }

        /// <summary>
        /// Queries every central of the node, including soft-disabled records, since the filter is
        /// only on RefSysNode. Returns the first one whose status call succeeds with a status other
        /// than NoConnection or SoftDisabled. Centrals that are not loaded make
        /// GetSystemCentralStatus return false and are passed over. When the licence check reports
        /// NoConnection, no central qualifies. On false, sc is a new, empty SystemCentral.
        /// </summary>
        private bool GetSystemCentralOnlineForNode(long nSysNodeId, out SystemCentral sc)
        {
            sc = new SystemCentral();
            List<SystemCentral> sysCList;
            _srvCore.QuerySystemCentral("RefSysNode=" + nSysNodeId.ToString(), out sysCList);
            foreach (SystemCentral s in sysCList)
            {
                // The initial Ok is never read, because GetSystemCentralStatus writes the status
                // on every path before it returns.
                SystemCentralStatus st = SystemCentralStatus.Ok;
                if (GetSystemCentralStatus(s, ref st))
                {
                    if (st != SystemCentralStatus.NoConnection && st != SystemCentralStatus.SoftDisabled)
                    {
                        sc = s;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Maps the command to a front-panel key: Reset to Reset, Silence to Mute, SoundersOff to
        /// SounderOff, SoundersOn to SoundersOn. Any other command, or a central that is not
        /// loaded, returns false.
        /// </summary>
        internal bool SystemCentralCommand(SystemCentral sc, SystemCentralCmd cmd)
        {
            lock (_nornerexPanels)
            {
                NornerexPanel oPanel;
                if (_nornerexPanels.TryGetValue(sc.Id, out oPanel))
                {
                    NornerexPanel.PanelKey btn;
                    if (cmd == SystemCentralCmd.Reset)
                        btn = NornerexPanel.PanelKey.Reset;
                    else if (cmd == SystemCentralCmd.Silence)
                        btn = NornerexPanel.PanelKey.Mute;
                    else if (cmd == SystemCentralCmd.SoundersOff)
                        btn = NornerexPanel.PanelKey.SounderOff;
                    else if (cmd == SystemCentralCmd.SoundersOn)
                        btn = NornerexPanel.PanelKey.SoundersOn;
                    else
                        return false;

                    bool bReturn = (oPanel.ButtonActionKey(btn));
                    // Only a Reset the panel accepted is followed by the core's
                    // ResetSystemCentral, which runs while this lock is still held.
                    if (bReturn && cmd == SystemCentralCmd.Reset)
                        _srvCore.ResetSystemCentral(sc, false);
                    return bReturn;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the panel's indicator flags into a new status object. On false the caller gets a
        /// fresh, unfilled object. Each flag is the Status of the matching panel member, all read
        /// from one loaded object under the lock.
        /// </summary>
        internal bool GetSystemCentralLedStatus(long nId, out SystemCentralLedStatus status)
        {
            status = new SystemCentralLedStatus();
            lock (_nornerexPanels)
            {
                NornerexPanel oPanel;
                if (!_nornerexPanels.TryGetValue(nId, out oPanel))
                {
                    return false;
                }
                status.PanelType = oPanel.PanelType;
                status.PanelMuted = oPanel.PanelMuted.Status;
                status.SoundersOn = oPanel.SoundersOn.Status;
                status.SoundersDisabled = oPanel.SoundersDisabled.Status;
                status.OutputDisabled = oPanel.OutputDisabled.Status;
                status.SoundersMuted = oPanel.SoundersMuted.Status;
                status.GeneralFault = oPanel.GeneralFault.Status;
                status.SoundersDelayed = oPanel.SoundersDelayed.Status;
                status.PowerSupplyFault = oPanel.PowerSupplyFault.Status;
            }
            return true;
        }

        /// <summary>
        /// status is set to Ok first, so a false return leaves Ok rather than the caller's value.
        /// The area is routed like EnableDisableArea. The panel's mode for area Number then becomes
        /// Test, Disabled or Ok, and any other mode reads as Ok.
        /// </summary>
        internal bool GetSysAreaStatus(SysArea dev, ref SysDeviceStatus status)
        {
            status = SysDeviceStatus.Ok;
            lock (_nornerexPanels)
            {

                SystemCentral sc;
                if (!GetSystemCentralOnlineForNode(dev.RefSysNode, out sc))
                {
                    Trace.TraceWarning("No System Central available to send command to area {0} - {1}", dev.Number, dev.Description);
                    return false;
                }

                NornerexPanel oPanel;
                if (_nornerexPanels.TryGetValue(sc.Id, out oPanel))
                {
                    NornerexPanel.ElementMode mode;
                    if (!oPanel.GetAreaStatus(dev.Number, out mode))
                        return false;

                    if (mode == NornerexPanel.ElementMode.Test)
                        status = SysDeviceStatus.Test;
                    else if (mode == NornerexPanel.ElementMode.Disabled)
                        status = SysDeviceStatus.Disabled;
                    else
                        status = SysDeviceStatus.Ok;

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Derives one summary status for a central. The licence check comes first: a licence
        /// status ordered below NotLicensedExperimentalPeriod reports NoConnection and returns true
        /// without touching panels. Otherwise a central that is not loaded returns false with
        /// SoftDisabled. For a loaded central, the first matching rule wins: no communication,
        /// alarms, technical events, faults or tests, general fault, then Ok.
        /// </summary>
        internal bool GetSystemCentralStatus(SystemCentral sc, ref SystemCentralStatus status)
        {
            if (_srvCore._calm.Status < CALM.LicenceStatus.NotLicensedExperimentalPeriod)
            {
                status = SystemCentralStatus.NoConnection;
                return true;
            }
            status = SystemCentralStatus.SoftDisabled;
            lock (_nornerexPanels)
            {
                NornerexPanel oPanel;
                if (!_nornerexPanels.TryGetValue(sc.Id, out oPanel))
                {
                    return false;
                }
                int alarms;
                int technicals;
                int faults;
                int disableds;
                int test;
                int total;
                oPanel.GetPanelElementStatus(out total, out alarms, out technicals, out faults, out disableds, out test);
                Trace.TraceInformation("Panel {0}: InAlarm: {1}, InTechincal: {2}, InFault: {3}, Disabled: {4}, InTest: {5}, GeneralFault: {6}, Connected:{7}", sc.Description, alarms, technicals, faults, disableds, test, oPanel.GeneralFault.Status, oPanel.CommStatus.Status);

                // Example: connected, 0 alarms, 1 technical and 3 faults gives TechnicalEvent.
                // Connected with only a general fault gives Warning. Disconnected with 5 alarms
                // still gives NoConnection.
                if (oPanel.CommStatus.Status == false)
                    status = SystemCentralStatus.NoConnection;
                else if (alarms > 0)
                    status = SystemCentralStatus.Alarm;
                else if (technicals > 0)
                    status = SystemCentralStatus.TechnicalEvent;
                else if (faults + test > 0)
                    status = SystemCentralStatus.Warning;
                else if (oPanel.GeneralFault.Status == true)
                    status = SystemCentralStatus.Warning;
                else
                    status = SystemCentralStatus.Ok;
            }
            return true;
        }

        internal bool GetSysDevGroupStatus(SysDevGroup sd, ref SysDeviceStatus status)
        {
            // SoftDisabled is the result left in place when the zone's central is not loaded.
            status = SysDeviceStatus.SoftDisabled;
            lock (_nornerexPanels)
            {
                NornerexPanel oPanel;
                if (_nornerexPanels.TryGetValue(sd.RefSystemCentral, out oPanel) == false)
                {
                    return false;
                }
                int total, disableds, test;
                int alarms, technicals, faults;
                // The zone is looked up by the group's Id here, not by GroupNr.
                oPanel.GetZoneElementsStatus(sd.Id, out total, out alarms, out technicals, out faults, out disableds, out test);
                Trace.TraceInformation("Zone {0}: InAlarm: {1}, Technical: {2}, InFault: {3}, Disabled: {4}, InTest: {5}.", sd.Description, alarms, technicals, faults, disableds, test);

                // Priority is alarm, technical, test, fault, then all-disabled; unlike the central
                // summary, test outranks faults and maps to its own status. Example: 4 elements,
                // all 4 disabled and none active, gives Disabled, while 4 elements with 1 disabled
                // gives Ok. If the panel reports 0 elements and 0 disabled, the two counts are
                // equal, so the zone also reads as Disabled.
                if(alarms > 0)
                {
                    status = SysDeviceStatus.Alarm;
                }
                else if(technicals > 0)
                {
                    status = SysDeviceStatus.TechnicalEvent;
                }
                else if (test > 0)
                {
                    status = SysDeviceStatus.Test;
                }
                else if (faults > 0)
                {
                    status = SysDeviceStatus.Warning;
                }
                else if (disableds == total)
                {
                    status = SysDeviceStatus.Disabled;
                }
                else
                {
                    status = SysDeviceStatus.Ok;
                }
            }
            return true;
        }

        /// <summary>
        /// Fills sdx.Device.Status from the panel's view of one device, plus sdx.AV for
        /// non-conventional panels. SoftDisabled is left in place, with false returned, when the
        /// central is not loaded. Conventional and other panels report different data, so each
        /// branch has its own mapping, and both trace the device under a panel:loop:address name.
        /// </summary>
        internal bool GetSysDeviceStatus(ref SysDeviceExt sdx)
        {
            sdx.Device.Status = SysDeviceStatus.SoftDisabled;
            lock (_nornerexPanels)
            {
                NornerexPanel oPanel;
                if (_nornerexPanels.TryGetValue(sdx.Device.RefSystemCentral, out oPanel) == false)
                {
                    return false;
                }
                bool bAlarm;
                bool bFault;

                bool bTechnical;
                NornerexPanel.ElementMode nMode;
                DateTime tm;
                int loopId;
                int address;
                string name;
                // Conventional panels report a numeric state: 1 and 2 are the two alarm kinds, and
                // 3 or Test mode gives Warning. Disabled mode overrides all of them.
                if (oPanel.PanelType == (int)SystemCentralType.Conventional)
                {
                    int sta;
                    oPanel.GetConvetionalElementStatus(sdx.Device.Id, out sta, out nMode, out tm);
                    // Print device trace
                    loopId = sdx.Device.DeviceCentralChannel / 1000;
                    address = sdx.Device.DeviceCentralChannel % 1000;
                    // Example: ModbusAddress 3, channel 2015 and description Hall give "03:02:015
                    // Hall".
                    name = Convert.ToInt32(oPanel.ModbusAddress).ToString("00") + ":" + loopId.ToString("00") + ":" + address.ToString("000") + " " + sdx.Device.Description;
                    Trace.TraceInformation("Device {0}: Status: {1}, Mode: {2}, LastChange: {3}.", name, sta, nMode, tm.ToString());

                    if (nMode == NornerexPanel.ElementMode.Disabled)
                        sdx.Device.Status = SysDeviceStatus.Disabled;
                    else if (sta == 1) // MCP alarm
                        sdx.Device.Status = SysDeviceStatus.AlarmMCP;
                    else if (sta == 2) // Detector alarm
                        sdx.Device.Status = SysDeviceStatus.AlarmDetetor;
                    else if (sta == 3 || nMode == NornerexPanel.ElementMode.Test)
                        sdx.Device.Status = SysDeviceStatus.Warning;
                    else
                        sdx.Device.Status = SysDeviceStatus.Ok;
                }
                else
                { 
                    // AV is written straight into sdx through the out argument. Mode is checked
                    // before the event flags, so a disabled or test device reports that mode even
                    // while its alarm flag is set. Among the flags, technical outranks alarm,
                    // which outranks fault.
                    oPanel.GetElementStatus(sdx.Device.Id, out bAlarm, out bTechnical, out bFault, out nMode, out tm, out sdx.AV);

                    // Print device trace
                    loopId = sdx.Device.DeviceCentralChannel / 1000;
                    address = sdx.Device.DeviceCentralChannel % 1000;
                    name = Convert.ToInt32(oPanel.ModbusAddress).ToString("00") + ":" + loopId.ToString("00") + ":" + address.ToString("000") + " " + sdx.Device.Description;
                    Trace.TraceInformation("Device {0}: Technical: {1}, InAlarm: {2}, InFault: {3}, Mode: {4}, LastChange: {5}, AV: {6}.", name, bTechnical, bAlarm, bFault, nMode, tm.ToString(), sdx.AV);

                    if (nMode == NornerexPanel.ElementMode.Disabled)
                        sdx.Device.Status = SysDeviceStatus.Disabled;
                    else if (nMode == NornerexPanel.ElementMode.Test)
                        sdx.Device.Status = SysDeviceStatus.Test;
                    else if (bTechnical)
                        sdx.Device.Status = SysDeviceStatus.TechnicalEvent;
                    else if (bAlarm)
                        sdx.Device.Status = SysDeviceStatus.Alarm;
                    else if (bFault)
                        sdx.Device.Status = SysDeviceStatus.Warning;
                    else
                        sdx.Device.Status = SysDeviceStatus.Ok;
                }
            }
            return true;
        }

        /// <summary>
        /// Appends one SysDeviceExt per device of a central, optionally limited to one zone,
        /// without clearing the list first. The element snapshot is taken under the lock and mapped
        /// after the lock is released. Each added device carries only Id, Status and AV; its other
        /// SysDevice fields keep their defaults.
        /// </summary>
        internal bool GetSysDevicesStatus(long nPanelId, long nZoneId, ref List<SysDeviceExt> list)
        {
            NornerexPanel oPanel;

            List<NornerexPanel.ElementData> elements = new List<NornerexPanel.ElementData>();

            lock (_nornerexPanels)
            {
                if (_nornerexPanels.TryGetValue(nPanelId, out oPanel) == false)
                {
                    return false;
                }
                // All five filter flags are false here, while GetActiveSysEvents and
                // GetDisabledSysDevices pass true as the first one.
                oPanel.GetElementsStatus(false, false, false, false, false, ref elements);
            }
            SysDeviceExt sdx;
            foreach(NornerexPanel.ElementData ed in elements)
            {
                // Entries with Id 0 carry no device record and are skipped.
                if (ed.Id == 0)
                {
                    continue;
                }
                // nZoneId 0 means all zones; otherwise only elements whose ZoneId equals it are
                // kept.
                if (nZoneId != 0 && nZoneId != ed.ZoneId) // Check if device is in desired zone
                    continue;

                sdx = new SysDeviceExt();
                sdx.Device = new SysDevice();
                sdx.Device.Id = ed.Id;
                sdx.AV = ed.AV;
                // Conventional mapping order is Disabled, call-point alarm, detector alarm, Test,
                // fault, so a Test-mode element reports Test here.
                if (oPanel.PanelType == (int)SystemCentralType.Conventional)
                {
                    if (ed.Mode == NornerexPanel.ElementMode.Disabled)
                        sdx.Device.Status = SysDeviceStatus.Disabled;
                    else if (ed.ConvCallPointAlarm == true) // MCP alarm
                        sdx.Device.Status = SysDeviceStatus.AlarmMCP;
                    else if (ed.ConvDetectorAlarm == true) // Detector alarm
                        sdx.Device.Status = SysDeviceStatus.AlarmDetetor;
                    else if (ed.Mode == NornerexPanel.ElementMode.Test)
                        sdx.Device.Status = SysDeviceStatus.Test;
                    else if (ed.Fault == true || ed.Mode == NornerexPanel.ElementMode.Test)
                        sdx.Device.Status = SysDeviceStatus.Warning;
                    else
                        sdx.Device.Status = SysDeviceStatus.Ok;
                }
                else
                {
                    // Non-conventional mapping checks modes first (Disabled, Test, Activated),
                    // then the technical, alarm and fault flags. Example: an element in Activated
                    // mode with its fault flag set reports Activated.
                    if (ed.Mode == NornerexPanel.ElementMode.Disabled)
                        sdx.Device.Status = SysDeviceStatus.Disabled;
                    else if (ed.Mode == NornerexPanel.ElementMode.Test)
                        sdx.Device.Status = SysDeviceStatus.Test;
                    else if (ed.Mode == NornerexPanel.ElementMode.Activated)
                        sdx.Device.Status = SysDeviceStatus.Activated;
                    else if (ed.TechnicalEvent)
                        sdx.Device.Status = SysDeviceStatus.TechnicalEvent;
                    else if (ed.Alarm)
                        sdx.Device.Status = SysDeviceStatus.Alarm;
                    else if (ed.Fault)
                        sdx.Device.Status = SysDeviceStatus.Warning;
                    else
                        sdx.Device.Status = SysDeviceStatus.Ok;
                }
                list.Add(sdx);
            }
            return true;
        }

        /// <summary>
        /// The record already carries the new SoftDisabled value. True unloads the central; false
        /// loads it through LoadSystemCentral, which reloads it if it is already loaded.
        /// </summary>
        internal void SoftEnableSystemCentral(SystemCentral obj)
        {
            Trace.TraceWarning("Panel " + obj.Description + (obj.SoftDisabled ? " disabled from software." : " enabled in software."));
            if (obj.SoftDisabled)
            {
                UnloadSystemCentral(obj.Id);
            }
            else
            {
                LoadSystemCentral(obj);
            }
        }
        /// <summary>
        /// Turns each panel-level event into one or more published events, all naming only the
        /// central. For power, PCB sounder, loop and network events, the panel object is asked for
        /// its current fault list and one event is published per fault. So a single PowerFault
        /// event with two active causes yields two warnings.
        /// </summary>
        private void OnEventPanelChangedStatus(long nId, List<NornerexPanel.PanelEvent> lPanelEvents)
        {
            foreach (NornerexPanel.PanelEvent evt in lPanelEvents)
            {
                if (evt == NornerexPanel.PanelEvent.PanelOk)
                {
                    GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_NoFaultsDesc, Properties.Resources.SrvPanel_NoFaultsDetails, SysEventType.Event);
                }
                else if (evt == NornerexPanel.PanelEvent.GeneralFault)
                {
                    GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_GeneralFaultDesc, Properties.Resources.SrvPanel_GeneralFaultDetails, SysEventType.Warning);
                }
                else if (evt == NornerexPanel.PanelEvent.PowerFault)
                {
                    List<NornerexPanel.PowerFaultType> pfl;
                    _nornerexPanels[nId].GetPowerSupplyFaults(out pfl);
                    foreach (NornerexPanel.PowerFaultType pf in pfl)
                    {
                        if (pf == NornerexPanel.PowerFaultType.MainSupply)
                        {
                            GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_MainSupply, SysEventType.Warning);
                        }
                        else if (pf == NornerexPanel.PowerFaultType.Ground)
                        {
                            GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_Ground, SysEventType.Warning);
                        }
                        else if (pf == NornerexPanel.PowerFaultType.FuseFault)
                        {
                            GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_FuseFault, SysEventType.Warning);
                        }
                        else if (pf == NornerexPanel.PowerFaultType.VoltageLow)
                        {
                            GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_VoltageLow, SysEventType.Warning);
                        }
                        else if (pf == NornerexPanel.PowerFaultType.BatteryMissing)
                        {
                            GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_BatteryMissing, SysEventType.Warning);
                        }
                        else if (pf == NornerexPanel.PowerFaultType.BatteryFault)
                        {
                            GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_BatteryFault, SysEventType.Warning);
                        }
                        else if (pf == NornerexPanel.PowerFaultType.BatteryNoCharge)
                        {
                            GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_BatteryNoCharge, SysEventType.Warning);
                        }
                    }
                }
                else if (evt == NornerexPanel.PanelEvent.PCBSoundersFault)
                {
                    bool[] bl;
                    _nornerexPanels[nId].GetPCBSoundersFaults(out bl);
                    for (int i = 0; i < bl.Length;++i)
                    {
                        if(bl[i])
                        {
                            // Sounder numbers are 1-based: a true at index 0 is reported as
                            // sounder 1 through the resource format string.
                            GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_PCBFault, String.Format (Properties.Resources.SrvPanel_PCBSounder, (i+1)), SysEventType.Warning);
                        }
                    }
                }
                else if (evt == NornerexPanel.PanelEvent.LoopsFault)
                {
                    List<NornerexPanel.LoopFaultType>[] fl;
                    _nornerexPanels[nId].GetLoopsFaults(out fl);
                    for (int i = 0; i < fl.Length; ++i)
                    {
                        foreach (NornerexPanel.LoopFaultType lf in fl[i])
                        {
                            // Each array index is a loop and is reported 1-based by appending i +
                            // 1 to the text, so faults in fl[1] mention loop 2. CACCFault and
                            // Disabled share the OpenShort text, and other loop fault kinds
                            // publish nothing.
                            if (lf == NornerexPanel.LoopFaultType.CACCFault || lf == NornerexPanel.LoopFaultType.Disabled)
                            {
                                GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_Loop, Properties.Resources.SrvPanel_OpenShort + (i+1).ToString(), SysEventType.Warning);
                            }
                            else if (lf == NornerexPanel.LoopFaultType.COMMFault)
                            {
                                GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_Loop, Properties.Resources.SrvPanel_CommFault + (i + 1).ToString(), SysEventType.Warning);
                            }
                        }
                    }
                }
                else if (evt == NornerexPanel.PanelEvent.NetworkFault)
                {
                    List<NornerexPanel.NetworkFaultType> nfl;
                    _nornerexPanels[nId].GetNetworkFaults(out nfl);
                    foreach (NornerexPanel.NetworkFaultType nf in nfl)
                    {
                        if (nf == NornerexPanel.NetworkFaultType.NetworkFault)
                        {
                            GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_Network, Properties.Resources.SrvPanel_NetworkFault, SysEventType.Warning);
                        }
                        else if (nf == NornerexPanel.NetworkFaultType.NodeLost)
                        {
                            GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_Network, Properties.Resources.SrvPanel_TokenLost, SysEventType.Warning);
                        }
                        else if (nf == NornerexPanel.NetworkFaultType.Topology)
                        {
                            GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_Network, Properties.Resources.SrvPanel_Topology, SysEventType.Warning);
                        }
                    }
                }
                else if (evt == NornerexPanel.PanelEvent.Muted)
                {
                    // Mute and sounder changes use the same resource for both description and
                    // details.
                    GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvCore_PanelMuted, Properties.Resources.SrvCore_PanelMuted, SysEventType.Event);
                }
                else if (evt == NornerexPanel.PanelEvent.SoundersOn)
                {
                    GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvCore_PanelSndOn, Properties.Resources.SrvCore_PanelSndOn, SysEventType.Event);
                }
                else if (evt == NornerexPanel.PanelEvent.SoundersOff)
                {
                    GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvCore_PanelSndOff, Properties.Resources.SrvCore_PanelSndOff, SysEventType.Event);
                }
            }
        }

        /// <summary>
        /// Publishes one event per element change, carrying the element's area, zone and Id. For
        /// Disabled and Test, the text depends on scope: a positive AreaId means an area, a
        /// positive ZoneId with Id 0 means a zone, and anything else a device. An exception stops
        /// processing of the rest of this list and is only traced.
        /// </summary>
        private void OnEventElementsChangedStatus(long nId, List<NornerexPanel.ElementChange> lElementsChanged)
        {
            try
            {
                foreach (NornerexPanel.ElementChange ecChange in lElementsChanged)
                {
                    if (ecChange.Event == NornerexPanel.ElementEvent.Disabled)
                    {
                        if (ecChange.Element.AreaId > 0)
                        {
                            GenerateSysEvent(ecChange.Element.AreaId, nId, ecChange.Element.ZoneId, ecChange.Element.Id, Properties.Resources.SrvPanel_DisabledDesc, Properties.Resources.SrvPanel_DisabledAreaDetails, SysEventType.Event);
                        }
                        else if (ecChange.Element.ZoneId > 0 && ecChange.Element.Id == 0)
                        {
                            GenerateSysEvent(ecChange.Element.AreaId, nId, ecChange.Element.ZoneId, ecChange.Element.Id, Properties.Resources.SrvPanel_DisabledDesc, Properties.Resources.SrvPanel_DisabledZoneDetails, SysEventType.Event);
                        }
                        else
                        {
                            GenerateSysEvent(ecChange.Element.AreaId, nId, ecChange.Element.ZoneId, ecChange.Element.Id, Properties.Resources.SrvPanel_DevDisabled, Properties.Resources.SrvPanel_DevDisabledBy, SysEventType.Event);
                        }
                    }
                    else if (ecChange.Event == NornerexPanel.ElementEvent.TechnicalEvent)
                    {
                        GenerateSysEvent(ecChange.Element.AreaId, nId, ecChange.Element.ZoneId, ecChange.Element.Id, Properties.Resources.SrvPanel_TechnicalDesc, Properties.Resources.SrvPanel_TechnicalDetails, SysEventType.TechnicalEvent);
                    }
                    else if (ecChange.Event == NornerexPanel.ElementEvent.Alarm || ecChange.Event == (NornerexPanel.ElementEvent.AlarmMCP) || ecChange.Event == (NornerexPanel.ElementEvent.AlarmDetetor))
                    {
                        // The generic alarm and both conventional alarm kinds are all published as
                        // SysEventType.Alarm.
                        GenerateSysEvent(ecChange.Element.AreaId, nId, ecChange.Element.ZoneId, ecChange.Element.Id, Properties.Resources.SrvPanel_AlarmDesc, Properties.Resources.SrvPanel_AlarmDetails, SysEventType.Alarm);
                    }
                    else if (ecChange.Event == NornerexPanel.ElementEvent.Fault)
                    {
                        GenerateSysEvent(ecChange.Element.AreaId, nId, ecChange.Element.ZoneId, ecChange.Element.Id, Properties.Resources.SrvPanel_WarningDesc, Properties.Resources.SrvPanel_WarningDetails, SysEventType.Warning);
                    }
                    else if (ecChange.Event == NornerexPanel.ElementEvent.Test)
                    {
                        if (ecChange.Element.AreaId > 0)
                        {
                            GenerateSysEvent(ecChange.Element.AreaId, nId, ecChange.Element.ZoneId, ecChange.Element.Id, Properties.Resources.SrvPanel_TestDesc, Properties.Resources.SrvPanel_TestAreaDetails, SysEventType.Test);
                        }
                        else if (ecChange.Element.ZoneId > 0 && ecChange.Element.Id == 0)
                        {
                            GenerateSysEvent(ecChange.Element.AreaId, nId, ecChange.Element.ZoneId, ecChange.Element.Id, Properties.Resources.SrvPanel_TestDesc, Properties.Resources.SrvPanel_TestZoneDetails, SysEventType.Test);
                        }
                        else
                        {
                            GenerateSysEvent(ecChange.Element.AreaId, nId, ecChange.Element.ZoneId, ecChange.Element.Id, Properties.Resources.SrvPanel_TestDesc, Properties.Resources.SrvPanel_TestDetails, SysEventType.Test);
                        }
                    }
                    else if (ecChange.Event == NornerexPanel.ElementEvent.Enabled)
                    {
                        GenerateSysEvent(ecChange.Element.AreaId, nId, ecChange.Element.ZoneId, ecChange.Element.Id, Properties.Resources.SrvPanel_DevEnabledDesc, Properties.Resources.SrvPanel_DevEnabledDetail, SysEventType.Event);
                    }
                    else if (ecChange.Event == NornerexPanel.ElementEvent.Activated)
                    {
                        GenerateSysEvent(ecChange.Element.AreaId, nId, ecChange.Element.ZoneId, ecChange.Element.Id, Properties.Resources.SrvPanel_DevActivedDesc, Properties.Resources.SrvPanel_DevActivedDetail, SysEventType.Event);
                    }
                    else if (ecChange.Event == NornerexPanel.ElementEvent.Ok && ecChange.Element.Id > 0)
                    {
                        // A return to Ok is published only for devices (Id above 0); areas and
                        // zones going back to Ok publish nothing. Event kinds not listed here are
                        // ignored.
                        GenerateSysEvent(ecChange.Element.AreaId, nId, ecChange.Element.ZoneId, ecChange.Element.Id, Properties.Resources.SrvPanel_NoFaultsDesc, Properties.Resources.SrvPanel_DeviceNoFaultsDetails, SysEventType.Event);
                    }
                }
            }
            catch(Exception ex)
            {
                Trace.TraceError("SrvPanel.OnEventElementsChangedStatus: Exception " + ex.Message);
            }
        }
                
        /// <summary>
        /// Started and Reconnected share the start description and differ only in details, while
        /// lost and unable-to-connect are warnings. Other connection values publish nothing.
        /// </summary>
        private void OnEventConnection(long nId, NornerexPanel.EventConnection ev)
        {
            try
            {
                if (ev == NornerexPanel.EventConnection.StartedLoop)
                {
                    GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_CommStartDesc, Properties.Resources.SrvPanel_CommStartDetails, SysEventType.Event);
                }
                else if (ev == NornerexPanel.EventConnection.ConnetionLost)
                {
                    GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_CommFailDesc, Properties.Resources.SrvPanel_CommFailDetails, SysEventType.Warning);
                }
                else if (ev == NornerexPanel.EventConnection.Reconnected)
                {
                    GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_CommStartDesc, Properties.Resources.SrvPanel_CommRecovDetails, SysEventType.Event);
                }
                else if (ev == NornerexPanel.EventConnection.UnableToConnect)
                {
                    GenerateSysEvent(0, nId, 0, 0, Properties.Resources.SrvPanel_CommFailDesc, Properties.Resources.SrvPanel_CommFailUnableToConnect, SysEventType.Warning);
                }
            }
            catch(Exception ex)
            {
                Trace.TraceError("SrvPanel.OnEventConnection: Exception " + ex.Message);
            }
        }
        // Main function to generate an event
        private bool GenerateSysEvent(long nRefSysArea, long nRefSysCentral, long nRefSysDevGroup, long nRefSysDevice, String sEvtDescription, String sEvtDetails, SysEventType evtType)
        {
            try
            {
                // Builds and publishes one event stamped with the local time for both its own and
                // the central's timestamp, and marks it as acknowledged by "System" at creation.
                // Returns false only if building it or NewSysEvent throws; the callers in this
                // class ignore the result.
                SysEvent sysEvent = new SysEvent();
                sysEvent.EventType = evtType;
                sysEvent.DateTime = DateTime.Now;
                sysEvent.DateTimeCentral = DateTime.Now;

                sysEvent.Description = sEvtDescription;
                sysEvent.Details = sEvtDetails;
                sysEvent.RefSysArea = nRefSysArea;
                sysEvent.RefSystemCentral = nRefSysCentral;
                sysEvent.RefSysDevGroup = nRefSysDevGroup;
                sysEvent.RefSysDevice = nRefSysDevice;

                sysEvent.AckBy = "System";
                sysEvent.AckAt = DateTime.Now;

                _srvCore.NewSysEvent(sysEvent);

                return true;
            }
            catch (Exception ex)
            {
                Trace.TraceError("SrvPanel.GenerateSysEvent: Exception " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds, without publishing, events for conditions active right now (alarms, technical
        /// events and faults, as requested) and appends them to list. Panel-level faults are added
        /// only when bFault is set; element entries come from the panel, filtered by the three
        /// flags. Timestamps are each condition's LastChange, so they show when its status last
        /// changed rather than when it was queried.
        /// </summary>
        public void GetActiveSysEvents(bool bAlarm, bool bTechnical, bool bFault, ref List<SysEvent> list)
        {
            if (!bAlarm && !bFault && !bTechnical) // Nothing to return; performance
                return;

            lock (_nornerexPanels)
            {
                foreach(long panelID in new List<long>(_nornerexPanels.Keys))
                {
                    NornerexPanel oPanel = _nornerexPanels[panelID];
                    if (bFault)
                    {
                        // A central without communication is reported with the unable-to-connect
                        // details.
                        if (!oPanel.CommStatus.Status)
                        {
                            list.Add(MakeSysEvent(oPanel.CommStatus.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_CommFailDesc, Properties.Resources.SrvPanel_CommFailUnableToConnect, SysEventType.Warning));
                        }
                        if (oPanel.GeneralFault.Status)
                        {
                            list.Add(MakeSysEvent(oPanel.GeneralFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_GeneralFaultDesc, Properties.Resources.SrvPanel_GeneralFaultDetails, SysEventType.Warning));
                        }
                        // The power fault list is read when either the power flag or the earth
                        // flag is set, and every entry, Ground included, is dated by
                        // PowerSupplyFault.LastChange.
                        if (oPanel.PowerSupplyFault.Status || oPanel.EarthFault.Status)
                        {
                            List<NornerexPanel.PowerFaultType> pfl;
                            _nornerexPanels[panelID].GetPowerSupplyFaults(out pfl);
                            foreach (NornerexPanel.PowerFaultType pf in pfl)
                            {
                                if (pf == NornerexPanel.PowerFaultType.MainSupply)
                                {
                                    list.Add(MakeSysEvent(oPanel.PowerSupplyFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_MainSupply, SysEventType.Warning));
                                }
                                if (pf == NornerexPanel.PowerFaultType.Ground)
                                {
                                    list.Add(MakeSysEvent(oPanel.PowerSupplyFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_Ground, SysEventType.Warning));
                                }
                                if (pf == NornerexPanel.PowerFaultType.FuseFault)
                                {
                                    list.Add(MakeSysEvent(oPanel.PowerSupplyFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_FuseFault, SysEventType.Warning));
                                }
                                if (pf == NornerexPanel.PowerFaultType.VoltageLow)
                                {
                                    list.Add(MakeSysEvent(oPanel.PowerSupplyFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_VoltageLow, SysEventType.Warning));
                                }
                                if (pf == NornerexPanel.PowerFaultType.BatteryMissing)
                                {
                                    list.Add(MakeSysEvent(oPanel.PowerSupplyFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_BatteryMissing, SysEventType.Warning));
                                }
                                if (pf == NornerexPanel.PowerFaultType.BatteryFault)
                                {
                                    list.Add(MakeSysEvent(oPanel.PowerSupplyFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_BatteryFault, SysEventType.Warning));
                                }
                                if (pf == NornerexPanel.PowerFaultType.BatteryNoCharge)
                                {
                                    list.Add(MakeSysEvent(oPanel.PowerSupplyFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_PowerFault, Properties.Resources.SrvPanel_BatteryNoCharge, SysEventType.Warning));
                                }
                            }
                        }
                        // One entry per faulty sounder, numbered from 1 as in the change handler
                        // and dated by PCBSoundersFault.LastChange.
                        if (oPanel.PCBSoundersFault.Status)
                        {
                            bool[] bl;
                            _nornerexPanels[panelID].GetPCBSoundersFaults(out bl);
                            for (int i = 0; i < bl.Length; ++i)
                            {
                                if (bl[i])
                                {
                                    list.Add(MakeSysEvent(oPanel.PCBSoundersFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_PCBFault, string.Format(Properties.Resources.SrvPanel_PCBSounder, (i + 1)), SysEventType.Warning));
                                }
                            }
                        }
                        // Loop faults are listed per loop with the same texts and 1-based loop
                        // numbers as in the change handler, each dated by LoopsFault.LastChange.
                        if (oPanel.LoopsFault.Status)
                        {
                            List<NornerexPanel.LoopFaultType>[] fl;
                            _nornerexPanels[panelID].GetLoopsFaults(out fl);
                            for ( int i = 0; i < fl.Length; ++i)
                            {
                                foreach (NornerexPanel.LoopFaultType lf in fl[i])
                                {
                                    if (lf == NornerexPanel.LoopFaultType.CACCFault || lf == NornerexPanel.LoopFaultType.Disabled)
                                    {
                                        list.Add(MakeSysEvent(oPanel.LoopsFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_Loop, Properties.Resources.SrvPanel_OpenShort + (i + 1).ToString(), SysEventType.Warning));
                                    }
                                    else if (lf == NornerexPanel.LoopFaultType.COMMFault)
                                    {
                                        list.Add(MakeSysEvent(oPanel.LoopsFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_Loop, Properties.Resources.SrvPanel_CommFault + (i + 1).ToString(), SysEventType.Warning));
                                    }
                                }
                            }
                        }
                        if (oPanel.NetworkFault.Status)
                        {
                            List<NornerexPanel.NetworkFaultType> nfl;
                            _nornerexPanels[panelID].GetNetworkFaults(out nfl);
                            foreach (NornerexPanel.NetworkFaultType nf in nfl)
                            {
                                if (nf == NornerexPanel.NetworkFaultType.NetworkFault)
                                {
                                    list.Add(MakeSysEvent(oPanel.NetworkFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_Network, Properties.Resources.SrvPanel_NetworkFault, SysEventType.Warning));
                                }
                                else if (nf == NornerexPanel.NetworkFaultType.NodeLost)
                                {
                                    list.Add(MakeSysEvent(oPanel.NetworkFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_Network, Properties.Resources.SrvPanel_TokenLost, SysEventType.Warning));
                                }
                                else if (nf == NornerexPanel.NetworkFaultType.Topology)
                                {
                                    list.Add(MakeSysEvent(oPanel.NetworkFault.LastChange, 0, panelID, 0, 0, Properties.Resources.SrvPanel_Network, Properties.Resources.SrvPanel_Topology, SysEventType.Warning));
                                }
                            }
                        }
                    }

                    List<NornerexPanel.ElementData> elements = new List<NornerexPanel.ElementData>();
                    // Passes true followed by the three request flags; the last flag is false here
                    // and true only in GetDisabledSysDevices.
                    oPanel.GetElementsStatus(true, bAlarm, bTechnical, bFault, false, ref elements);
                    foreach (NornerexPanel.ElementData ed in elements)
                    {
                        // One event per element, and the first match wins: technical, then any
                        // alarm kind, then fault, then Test mode. Example: an element with both
                        // its alarm and fault flags set yields only an alarm entry. Test entries
                        // use the same area, zone or device scope rule as the change handler.
                        if (ed.TechnicalEvent)
                            {
                                list.Add(MakeSysEvent(ed.LastChange, ed.AreaId, panelID, ed.ZoneId, ed.Id, Properties.Resources.SrvPanel_TechnicalDesc, Properties.Resources.SrvPanel_TechnicalDetails, SysEventType.TechnicalEvent));
                            }
                            else if (ed.Alarm || ed.ConvCallPointAlarm || ed.ConvDetectorAlarm)
                            {
                                list.Add(MakeSysEvent(ed.LastChange, ed.AreaId, panelID, ed.ZoneId, ed.Id, Properties.Resources.SrvPanel_AlarmDesc, Properties.Resources.SrvPanel_AlarmDetails, SysEventType.Alarm));
                            }
                            else if (ed.Fault)
                            {
                                list.Add(MakeSysEvent(ed.LastChange, ed.AreaId, panelID, ed.ZoneId, ed.Id, Properties.Resources.SrvPanel_WarningDesc, Properties.Resources.SrvPanel_WarningDetails, SysEventType.Warning));
                            }
                            else if (ed.Mode == NornerexPanel.ElementMode.Test)
                            {
                                if (ed.AreaId > 0)
                                {
                                    list.Add(MakeSysEvent(ed.LastChange, ed.AreaId, panelID, ed.ZoneId, ed.Id, Properties.Resources.SrvPanel_TestDesc, Properties.Resources.SrvPanel_TestAreaDetails, SysEventType.Test));
                                }
                                else if (ed.ZoneId > 0 && ed.Id==0)
                                {
                                    list.Add(MakeSysEvent(ed.LastChange, ed.AreaId, panelID, ed.ZoneId, ed.Id, Properties.Resources.SrvPanel_TestDesc, Properties.Resources.SrvPanel_TestZoneDetails, SysEventType.Test));
                                }
                                else
                                {
                                    list.Add(MakeSysEvent(ed.LastChange, ed.AreaId, panelID, ed.ZoneId, ed.Id, Properties.Resources.SrvPanel_TestDesc, Properties.Resources.SrvPanel_TestDetails, SysEventType.Test));
                                }
                            }
                    }
                }
            }
        }

        
        /// <summary>
        /// Unlike GenerateSysEvent, takes the timestamp from the caller, leaves DateTimeCentral and
        /// the acknowledgement fields at their defaults, and does not pass the event to the core.
        /// </summary>
        private SysEvent MakeSysEvent(DateTime dt, long nRefSysArea, long nRefSysCentral, long nRefSysDevGroup, long nRefSysDevice, String sEvtDescription, String sEvtDetails, SysEventType evtType)
        {
            return new SysEvent(){
                DateTime = dt,
                EventType = evtType,
                Description = sEvtDescription,
                Details = sEvtDetails,
                RefSysArea = nRefSysArea,
                RefSystemCentral = nRefSysCentral,
                RefSysDevGroup = nRefSysDevGroup,
                RefSysDevice = nRefSysDevice,
            };
        }

        /// <summary>
        /// Appends a minimal SysDevice (RefSystemCentral and Id only) for each device entry that
        /// the loaded panels return with the last filter flag set. Entries with Id 0 are skipped,
        /// and the list is not cleared first.
        /// </summary>
        public void GetDisabledSysDevices(ref List<SysDevice> list)
        {
            lock (_nornerexPanels)
            {
                foreach (long panelID in new List<long>(_nornerexPanels.Keys))
                {
                    NornerexPanel oPanel = _nornerexPanels[panelID];
                    List<NornerexPanel.ElementData> elements = new List<NornerexPanel.ElementData>();
                    oPanel.GetElementsStatus(true, false, false, false, true, ref elements);
                    foreach (NornerexPanel.ElementData ed in elements)
                    {
                        if(ed.Id!=0)
                        {
                            SysDevice sd;
                            sd = new SysDevice();
                            sd.RefSystemCentral = panelID;
                            sd.Id = ed.Id;
                            list.Add(sd);
                        }
                    }
                }
            }
        }
    }
}

/*
 * Drives a conventional fire panel over Modbus. A background loop in DoWork keeps the link open,
 * reconnecting over TCP or serial, and on two separate timers reads panel registers through
 * PoolPanelStats and zone and expansion registers through PoolElementStats. Each poll compares
 * fresh register values with the cached status flags and with the element dictionaries, one keyed
 * by id and one by Loop*1000+Address, updates them, and reports only the differences as panel or
 * element events. ButtonActionKey, ElementActivation and ElementEnable write single registers from
 * the caller's thread, so each register read and write in this class is made under a lock on
 * _modbus, which the polling loop shares. GetPowerSupplyFaults decodes the power fault byte that
 * the panel poll stores.
 */
using Belvofen.Nornerex.Diagnostic;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Belvofen.Nornerex.FenriZo
{    
    /// <summary>
    /// Panel variant whose constructor fixes the panel type to conventional; the Modbus link,
    /// element dictionaries and _bs* status flags it works on are declared outside this class.
    /// </summary>
    public class NornerexConventionalPanel : NornerexPanel
    {
        public NornerexConventionalPanel (long nId)
            : base(nId)
        {
            // Set Panel Tyoe to Conventional
            _nPanelType = (int)SystemCentralType.Conventional;
        }

        /// <summary>
        /// Writes the key to holding register 12 with function code 16 (write multiple registers),
        /// returning false without writing when the link is down; the result is the write's success
        /// even if the follow-up poll finds nothing or fails.
        /// </summary>
        public override bool ButtonActionKey(NornerexPanel.PanelKey key)
        {
            if (!_modbus.Connected)
                return false;

            TraceMsg(eVerbosity.eDebug, "MODBUS[{1}] - Panel button action - {0}", key.ToString(), TraceId());

            short[] buffer = new short[1];
            // Convert.ToInt16 on an enum value uses its underlying number, so the register
            // receives the key's numeric code.
            buffer[0] = Convert.ToInt16(key);

            bool result = false;

            List<PanelEvent> lPanelEvents = new List<PanelEvent>();

            // The polling thread reads and sets the same status meanwhile: reset and pool under the same lock
            lock (_modbus)
            {
                // The write, the reset of cached state and the immediate poll run under one lock
                // so the polling thread cannot read the panel between them and report a state from
                // before the key press.
                result = _modbus.SendFc16(_nModbusAddress, 12, buffer);

                if (key == NornerexPanel.PanelKey.Reset)
                {
                    // ResetInternalStatus(true) runs before the poll below, so that poll compares
                    // register values against the state the reset leaves.
                    ResetInternalStatus(true);
                }

                // Pool panel status now!
                if (_nPoolingPanelStatus > 0)
                {
                    // The immediate poll only happens when periodic panel polling is enabled
                    // (_nPoolingPanelStatus > 0); it passes bJustConnected as false, so only real
                    // differences are reported.
                    PoolPanelStats(false,ref lPanelEvents);
                }
            }
            if (lPanelEvents.Count > 0)
            {
                // Events are raised after the lock is released, so handlers never run while
                // _modbus is held by this call.
                InvokeOnEventPanelChangedStatus(_nId, lPanelEvents);
            }
            
            return result;
        }

        /// <summary>
        /// Switches the output of an expansion element on or off; returns false when disconnected
        /// or when the id has no entry in _dicelDataById.
        /// </summary>
        public override bool ElementActivation(long nId, bool bActivate)
        {
            NornerexPanel.ElementData eData;

            if (!_modbus.Connected)
                return false;

            // Try to find element in dictionary and get all data associated
            if (!_dicelDataById.TryGetValue(nId, out eData))
                return false;

            // Calc Modbus address from element position
            ushort usAddress = Convert.ToUInt16(0x20 + (eData.Loop - 1) * 4 + (eData.Address - 1));

            // The register address above is 0x20 plus four registers per loop: loop 2, address 3
            // gives 0x20 + 4 + 2 = 0x26, the same slot PoolElementStats reads as index 6.
            TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Device Expansion {1}/{2} - {3}", TraceId(), eData.Loop, eData.Address, bActivate ? "activated" : "deactivated");

            short[] buffer  = new short[1];
            // Convert.ToInt16 of a bool gives 1 for true and 0 for false.
            buffer[0]       = Convert.ToInt16(bActivate);

            lock (_modbus)
            {
                return (_modbus.SendFc16(_nModbusAddress, usAddress, buffer));
            }
        }

        /// <summary>
        /// Enables or disables a zone (Loop 0) or an expansion element. Zones take 1 to enable at
        /// 0x10 + Address - 1, while expansion registers take the inverse, 0 to enable, at the
        /// address formula ElementActivation uses. Returns false when disconnected, when the id is
        /// unknown or when the write fails.
        /// </summary>
        public override bool ElementEnable(long nId, bool bEnable)
        {
            NornerexPanel.ElementData eData;

            if (!_modbus.Connected)
                return false;

            // Try to find element in dictionary and get all data associated
            if (!_dicelDataById.TryGetValue(nId, out eData))
                return false;

            bool bResult        = true;
            short[] buffer      = new short[1];
            ushort usAddress    = 0;

            // Loop 0 marks a zone: zone 5 maps to register 0x10 + 4 = 0x14.
            if (eData.Loop == 0)
            {
                // Address is a zone

                // Prepare buffert according device type and current status on element data
                buffer[0] = Convert.ToInt16(bEnable);

                // Calc Modbus address from element position
                usAddress = Convert.ToUInt16(0x10 + (eData.Address - 1));

                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Device Zone {1} - {2}", TraceId(), eData.Address, bEnable ? "enabled" : "disabled");
            }
            else
            {
                // Address is a Element in Expasion

                // Prepare buffert according device type and current status on element data
                buffer[0] = Convert.ToInt16(!bEnable);

                // Calc Modbus address from element position
                usAddress = Convert.ToUInt16(0x20 + (eData.Loop - 1) * 4 + (eData.Address - 1));

                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Device Expansion {1}/{2} - {3}", TraceId(), eData.Loop, eData.Address, bEnable ? "enabled" : "disabled");
            }

            // Unless _bCOSMO is set, a successful write updates the cached Mode at once so readers
            // see it before the next poll; the lookup key Loop*1000+Address is the element's own
            // key, zones being keyed by their address alone since their Loop is 0.
            lock (_modbus)
            {
                bResult = _modbus.SendFc16(_nModbusAddress, usAddress, buffer);
                if (!_bCOSMO && bResult)
                {
                    if (_dicelDataByAddress.TryGetValue((eData.Loop * 1000) + (eData.Address), out eData))
                    {
                        eData.Mode = bEnable ? NornerexPanel.ElementMode.Enabled : NornerexPanel.ElementMode.Disabled;
                        // Both dictionaries are written back so the by-address and by-id views
                        // hold the same data.
                        _dicelDataByAddress[(eData.Loop * 1000) + (eData.Address)] = eData;
                        _dicelDataById[eData.Id] = eData;
                    }
                }
            }

            return bResult;
        }

        /// <summary>
        /// Decodes the stored power fault byte into a list, which stays empty while the power
        /// supply fault flag is off. Bits 0x20 and 0x40 are not mapped, so 0x09 yields MainSupply
        /// and BatteryMissing while 0x20 alone yields nothing.
        /// </summary>
        public override void GetPowerSupplyFaults(out List<NornerexPanel.PowerFaultType> lFaults)
        {
            lFaults = new List<NornerexPanel.PowerFaultType>();

            if (!_bsPowerSupplyFault.Status)
                return;

            if ((_byPowerFaultValue & 0x01) > 0)
                lFaults.Add(NornerexPanel.PowerFaultType.MainSupply);
            if ((_byPowerFaultValue & 0x02) > 0)
                lFaults.Add(NornerexPanel.PowerFaultType.FuseFault);
            if ((_byPowerFaultValue & 0x04) > 0)
                lFaults.Add(NornerexPanel.PowerFaultType.VoltageLow);
            if ((_byPowerFaultValue & 0x08) > 0)
                lFaults.Add(NornerexPanel.PowerFaultType.BatteryMissing);
            if ((_byPowerFaultValue & 0x10) > 0)
                lFaults.Add(NornerexPanel.PowerFaultType.BatteryFault);
            if ((_byPowerFaultValue & 0x80) > 0)
                lFaults.Add(NornerexPanel.PowerFaultType.BatteryNoCharge);
        }

        /* Inner Methods */
        protected override void DoWork ()
        {
            // Both poll timestamps start at DateTime.MinValue so the first connected cycle polls
            // panel and elements immediately.
            DateTime dtPanelPooling         = DateTime.MinValue;
            DateTime dtDevicesPooling       = DateTime.MinValue;
            // bNoError lets UnableToConnect fire only for the first failed attempt after start or
            // after a successful open; later failures stay silent until an open succeeds and sets
            // it back.
            bool bNoError                   = true;

            // bFirtTime picks Connected for the first successful open and ConnetionRestored for
            // every later one.
            bool bFirtTime                      = true;
            // bJustConnected is set on each successful open and cleared at the end of the first
            // connected cycle that completes; with _bCOSMO set it makes both polls report current
            // state even without a change.
            bool bJustConnected                 = false;
            bool bReadOk                        = true;
            List<PanelEvent> lPanelEvents       = new List<PanelEvent>();
            List<ElementChange> lElementChanged = new List<ElementChange>();

            // Indicate that thread is running
            _bThreadRunning = true;

            // The loop runs until _bThreadRun is cleared elsewhere; the 15 ms sleep bounds how
            // often the timers and the connection are checked.
            while (_bThreadRun)
            {
                // Give the the resources to other processes
                System.Threading.Thread.Sleep(15);

                // Check if modbus is connected
                if (!_modbus.Connected)
                {
                    // Reconnect attempts are spaced at least 30 seconds apart, measured from
                    // _dtLastComLost, which is stamped after every attempt and whenever a poll
                    // finds the link lost.
                    if ((DateTime.Now - _dtLastComLost).TotalSeconds < 30)
                        continue;

                    // Panel is not connected, check if panel connected by TCP and try to connect
                    if (_modbus.ConnectionType == Modbus.ConnType.TCP)
                    {
                        // TCP is tried only when an address and a positive port are configured;
                        // otherwise nothing is opened but the attempt is still timestamped.
                        if (_sTcpIpAddress.Length > 0 && _nTcpIpPort > 0)
                        {
                            if (_modbus.Open(_sTcpIpAddress, _nTcpIpPort))
                            {
                                _bsCommStatus.Status = true;
                                bJustConnected = true;

                                InvokeOnEventConnection(_nId, bFirtTime ? EventConnection.Connected : EventConnection.ConnetionRestored);

                                bFirtTime = false;
                                bNoError = true;

                                // ResetInternalStatus(true) runs after each successful open so the
                                // first polls compare against the reset state.
                                ResetInternalStatus(true);
                            }
                            else if (bNoError)
                            {
                                InvokeOnEventConnection(_nId, EventConnection.UnableToConnect);

                                bNoError = false;
                            }
                        }
                    }
                    else if (_modbus.ConnectionType == Modbus.ConnType.RTU)
                    {
                        // The serial path mirrors the TCP path, using the configured port name and
                        // line settings, and is tried only when a port name is set.
                        if (_sSerialPort.Length > 0)
                        {
                            if (_modbus.Open(_sSerialPort, _nBaudRate, _nDataBits, _parity, _stopBits))
                            {
                                _bsCommStatus.Status = true;
                                bJustConnected = true;

                                InvokeOnEventConnection(_nId, bFirtTime ? EventConnection.Connected : EventConnection.ConnetionRestored);

                                bFirtTime = false;
                                bNoError = true;

                                ResetInternalStatus(true);
                            }
                            else if (bNoError)
                            {
                                InvokeOnEventConnection(_nId, EventConnection.UnableToConnect);

                                bNoError = false;
                            }
                        }
                    }

                    // Save last reconnect date/time
                    _dtLastComLost = DateTime.Now;
                }
                else
                {
                    // Pool consulted panel
                    if (_nPoolingPanelStatus > 0)
                    {
                        // Elapsed time is compared in milliseconds with _nPoolingPanelStatus; a
                        // value of 0 or less disables panel polling entirely.
                        if ((DateTime.Now - dtPanelPooling).TotalMilliseconds >= _nPoolingPanelStatus)
                        {
                            dtPanelPooling = DateTime.Now;

                            lPanelEvents.Clear();
                            lock (_modbus)
                            {
                                // bJustConnected is passed only when _bCOSMO is set, forcing
                                // PoolPanelStats to emit state events even when no flag changed.
                                bReadOk = PoolPanelStats(_bCOSMO && bJustConnected,ref lPanelEvents);
                            }

                            if (!bReadOk)
                            {
                                // A failed read counts as connection loss only if the Modbus layer
                                // also reports disconnected; otherwise it is retried at the next
                                // interval. The continue skips element polling and leaves
                                // bJustConnected set for the next cycle.
                                if (!_modbus.Connected)
                                {
                                    _bsCommStatus.Status = false;
                                    InvokeOnEventConnection(_nId, EventConnection.ConnetionLost);
                                    _dtLastComLost = DateTime.Now;
                                    continue;
                                }
                            }
                            else
                            {
                                if (lPanelEvents.Count > 0)
                                {
                                    // The list is reused across cycles, cleared before each poll
                                    // and again after the handlers run.
                                    InvokeOnEventPanelChangedStatus(_nId, lPanelEvents);
                                    lPanelEvents.Clear();
                                }
                            }
                        }
                    }

                    // Pool devices
                    if (_nPoolingDeviceStatus > 0)
                    {
                        if ((DateTime.Now - dtDevicesPooling).TotalMilliseconds >= _nPoolingDeviceStatus)
                        {
                            dtDevicesPooling = DateTime.Now;

                            // Element polling holds the lock on _dicelDataById for the whole scan,
                            // while PoolElementStats takes _modbus separately for each read.
                            lock (_dicelDataById)
                            {
                                lElementChanged.Clear();
                                bReadOk = PoolElementStats(_bCOSMO && bJustConnected, ref lElementChanged);
                            }

                            if (!bReadOk)
                            {
                                if (!_modbus.Connected)
                                {
                                    _bsCommStatus.Status = false;
                                    InvokeOnEventConnection(_nId, EventConnection.ConnetionLost);
                                    _dtLastComLost = DateTime.Now;
                                    continue;
                                }
                            }
                            else
                            {
                                if (lElementChanged.Count > 0)
                                {
                                    // As for panel events, the reused list is cleared once the
                                    // handlers have been given it.
                                    InvokeOnEventElementsChangedStatus(_nId, lElementChanged);
                                    lElementChanged.Clear();
                                }
                            }
                        }
                    }

                    // Unmark status always at the end of the cycle
                    if (bJustConnected)
                        bJustConnected = false;
                }
            }

            // The link is closed only after the loop exits, and _bThreadRunning is cleared last so
            // other code can tell the thread has finished.
            _modbus.Close();

            _bThreadRunning = false;
        }
  
        /// <summary>
        /// Reads six holding registers starting at 6 with function code 3, turns them into status
        /// flags, updates the cached _bs* flags that changed and appends the resulting events to
        /// lPanelEvents. Returns false only when the read fails; a reply shorter than six registers
        /// counts as success with no changes.
        /// </summary>
        private bool PoolPanelStats(bool bJustConnected, ref List<PanelEvent> lPanelEvents)
        {
            short[] buffer = null;

            lock (this._modbus)
            {
                // Read panel status
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Reading panel status.",TraceId());
                if (!_modbus.SendFc3(_nModbusAddress, 6, 6, out buffer))
                {
                    TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(),_modbus.LastError);
                    return false;
                }
            }

            if (buffer.Length < 6)
                return true;

            // Previous flag values are captured first because the comparisons below overwrite the
            // cached flags one by one.
            bool bOldPowerSupplyFault = this._bsPowerSupplyFault.Status;
            bool bOldGeneralFault = this._bsGeneralFault.Status;
            bool bOldSoundersOn = this._bsSoundersOn.Status;
            bool bOldSoundersMuted = this._bsSoundersMuted.Status;
            bool bOldSoundersDisabled = this._bsSoundersDisabled.Status;
            bool bOldSoundersDelayed = this._bsSoundersDelayed.Status;
            bool bOldPCBSoundersFault = this._bsPCBSoundersFault.Status;

            /* Flags status on the panel */
            bool bPowerSupplyFault = buffer[0] > 0;

            /* Calculating new statues */
            byte bySounderModeA = Convert.ToByte(buffer[4] >> 8);
            // Registers 4 and 5 describe two sounder outputs, A and B: the high byte is a mode
            // code (5 muted, 4 on, 3 delayed, 1 disabled) and each flag is true if either side has
            // it. For example 0x0401 on A gives mode 4, sounders on, with low byte 1.
            // Convert.ToByte accepts only 0..255, so a negative register raises OverflowException.
            byte bySounderModeB = Convert.ToByte(buffer[5] >> 8);
            bool bSoundersMuted = bySounderModeA == 5 || bySounderModeB == 5;
            bool bSoundersOn = bySounderModeA == 4 || bySounderModeB == 4;
            bool bSoundersDelayed = bySounderModeA == 3 || bySounderModeB == 3;
            bool bSoundersDisabled = bySounderModeA == 1 || bySounderModeB == 1;
            // The low byte is a fault code per output; 0 or 2 on either side sets
            // bPCBSoundersFault.
            byte byPCBFaultValueA = Convert.ToByte(buffer[4] & 0xFF);
            byte byPCBFaultValueB = Convert.ToByte(buffer[5] & 0xFF);
            bool bPCBSoundersFault = byPCBFaultValueA == 2 || byPCBFaultValueA == 0 || byPCBFaultValueB == 0 || byPCBFaultValueB == 2;

            /* Get element numbers */
            int nElements = 0;
            int nInAlarm = 0;
            int nInTechnicalEvent = 0;
            int nInFault = 0;
            int nDisabled = 0;
            int nInTest = 0;
            GetPanelElementStatus(out nElements, out nInAlarm, out nInTechnicalEvent, out nInFault, out nDisabled, out nInTest);

            // General fault combines the power supply fault, the sounder output fault and the
            // element fault count from GetPanelElementStatus.
            bool bGeneralFault = bPowerSupplyFault || bPCBSoundersFault || (nInFault > 0);

            /* Look for events */
            bool bSomeThingChanged = false;
            // Only a change of SoundersOn adds an event here (SoundersOn or SoundersOff); the
            // other flag changes just update the cache and mark that something changed.
            if (bSoundersOn != bOldSoundersOn)
            {
                this._bsSoundersOn.Status = bSoundersOn;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Sounders On status changed to: {1}.", TraceId(), _bsSoundersOn.Status);

                if (bSoundersOn)
                    lPanelEvents.Add(PanelEvent.SoundersOn);
                else
                    lPanelEvents.Add(PanelEvent.SoundersOff);

                bSomeThingChanged = true;
            }
            if (bSoundersMuted != bOldSoundersMuted)
            {
                this._bsSoundersMuted.Status = bSoundersMuted;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Sounders Muted status changed to: {1}.", TraceId(), _bsSoundersMuted.Status);
                bSomeThingChanged = true;
            }
            if (bSoundersDisabled != bOldSoundersDisabled)
            {
                this._bsSoundersDisabled.Status = bSoundersDisabled;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Sounders Disabled status changed to: {1}.", TraceId(), _bsSoundersDisabled.Status);
                bSomeThingChanged = true;
            }
            if (bSoundersDelayed != bOldSoundersDelayed)
            {
                this._bsSoundersDelayed.Status = bSoundersDelayed;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Sounders Delayed status changed to: {1}.", TraceId(), _bsSoundersDelayed.Status);
                bSomeThingChanged = true;
            }
            if (bGeneralFault != bOldGeneralFault)
            {
                this._bsGeneralFault.Status = bGeneralFault;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel General Fault status changed to: {1}.", TraceId(), _bsGeneralFault.Status);
                bSomeThingChanged = true;
            }
            if (bPowerSupplyFault != bOldPowerSupplyFault)
            {
                this._bsPowerSupplyFault.Status = bPowerSupplyFault;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Power Supply fault status changed to: {1}.", TraceId(), _bsPowerSupplyFault.Status);
                bSomeThingChanged = true;
            }
            if (bPCBSoundersFault != bOldPCBSoundersFault)
            {
                this._bsPCBSoundersFault.Status = bPCBSoundersFault;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - PCB Sounders Fault status changed to: {1}.", TraceId(), _bsPCBSoundersFault.Status);
                bSomeThingChanged = true;
            }

            /* If something changed ... */
            if (bSomeThingChanged || bJustConnected)
            {
                // Fault events are built only when something changed or a report after connecting
                // is forced. With no fault at all, PanelOk is added unless the only event is a
                // sounder on or off, and stored fault values are zeroed so a later fault is
                // compared against 0.
                if (!bGeneralFault && !bPowerSupplyFault && !bPCBSoundersFault)
                {
                    // Normal operation, remove everithing on values
                    if (!(lPanelEvents.Count == 1 && (lPanelEvents.Contains(PanelEvent.SoundersOn) || lPanelEvents.Contains(PanelEvent.SoundersOff))))
                        lPanelEvents.Add(PanelEvent.PanelOk);

                    _bsGeneralFault.Status = false;
                    _bsPowerSupplyFault.Status = false;
                    _bsPCBSoundersFault.Status = false;

                    _byPowerFaultValue = 0;
                    for (int i = 0; i < 2; i++)
                        _byPCBFaultValue[i] = 0;
                }
                else
                {
                    // 1. Power Supplies fault
                    byte byPSFaults = Convert.ToByte(buffer[0]);
                    // PowerFault is added whenever the fault byte differs from the stored one,
                    // including a change between two non-zero values: stored 0x01 and new 0x03
                    // gives an event.
                    if (byPSFaults != _byPowerFaultValue)
                        lPanelEvents.Add(PanelEvent.PowerFault);

                    // The stored byte is the one GetPowerSupplyFaults decodes. Below, GeneralFault
                    // is reported only on its rising edge, and a single PCBSoundersFault is added
                    // even if both outputs changed.
                    _byPowerFaultValue = byPSFaults;

                    // 2. General Faults on panel
                    if (bGeneralFault != bOldGeneralFault && bGeneralFault)
                        lPanelEvents.Add(PanelEvent.GeneralFault);

                    // 3. Sounders faults
                    if (byPCBFaultValueA != _byPCBFaultValue[0])
                        lPanelEvents.Add(PanelEvent.PCBSoundersFault);
                    else if (byPCBFaultValueB != _byPCBFaultValue[1])
                        lPanelEvents.Add(PanelEvent.PCBSoundersFault);

                    // Stored codes are updated after the comparison so the next poll reports only
                    // further changes.
                    _byPCBFaultValue[0] = byPCBFaultValueA;
                    _byPCBFaultValue[1] = byPCBFaultValueB;
                }
            }

            // Reaching here means the read succeeded, whether or not any event was produced.
            return true;
        }

        /// <summary>
        /// Reads twelve zone registers from 0x10 and, if any element is keyed as an expansion,
        /// twelve expansion registers from 0x20, each with function code 3. For every register with
        /// a known element it stores the decoded mode, fault and alarm state and appends one
        /// ElementChange chosen by priority. Returns false only when a read fails; clearing
        /// _bThreadRun ends the scan early with true.
        /// </summary>
        private bool PoolElementStats(bool bJustConnected, ref List<ElementChange> lElementChanged)
        {
            lock (_modbus)
            {
                short[] buffer = null;

                // Read zones status
                if (!_modbus.SendFc3(_nModbusAddress, 0x10, 12, out buffer))
                {
                    TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(),_modbus.LastError);
                    return false;
                }

                // Compare with actual
                ElementChange eCh = new ElementChange();
                // Register index i maps to zone key i + 1, so the twelve registers cover zones 1
                // to 12; registers without a dictionary entry are skipped.
                for (int i = 0; (buffer != null && i < buffer.Length) && this._bThreadRun; i++)
                {
                    NornerexPanel.ElementData eData;

                    // Try to find element
                    if (!_dicelDataByAddress.TryGetValue(i + 1, out eData))
                        continue;

                    bool bSomeThingChanged          = false;

                    // The high byte is cast straight to ElementMode; register value 0x04 or 0x00
                    // counts as fault, 0x02 as detector alarm and 0x01 as manual call point alarm.
                    NornerexPanel.ElementMode nMode     = (NornerexPanel.ElementMode)(buffer[i] >> 8);
                    bool bFault                         = ((buffer[i] == 0x04) || (buffer[i] == 0x00));
                    bool bConvDetectorAlarm             = buffer[i] == 0x02;
                    bool bConvCallPointAlarm            = buffer[i] == 0x01;

                    // Old values are kept so the event choice below can detect rising edges. A
                    // mode change is ignored while the cached mode is still Unknown, so the first
                    // read does not report a mode change on its own.
                    NornerexPanel.ElementMode nModeBak      = eData.Mode;
                    bool bFaultBak                          = eData.Fault;
                    bool bConvDetectorAlarmBak              = eData.ConvDetectorAlarm;
                    bool bConvCallPointAlarmBak             = eData.ConvCallPointAlarm;

                    // Check if something has changed
                    if ((nMode != eData.Mode && eData.Mode != NornerexPanel.ElementMode.Unknown) ||
                        (eData.Fault != bFault) ||
                        (eData.ConvDetectorAlarm != bConvDetectorAlarm) ||
                        (eData.ConvCallPointAlarm != bConvCallPointAlarm))
                    {
                        bSomeThingChanged = true;
                    }

                    // Set new values
                    eData.Mode = nMode;
                    eData.Fault = bFault;
                    eData.ConvDetectorAlarm = bConvDetectorAlarm;
                    eData.ConvCallPointAlarm = bConvCallPointAlarm;

                    // Dictionaries are written back only when something changed or a forced report
                    // after connecting is requested.
                    if ((bSomeThingChanged || bJustConnected))
                    {
                        eData.LastChange = DateTime.Now;

                        _dicelDataByAddress[i + 1] = eData;
                        _dicelDataById[eData.Id] = eData;

                        eCh.Element = eData;

                        // One event is reported per element, in priority order: newly disabled,
                        // new detector alarm, new call point alarm, new fault, entered test,
                        // re-enabled, then Ok for an enabled element with nothing active. A zone
                        // going from Enabled to Disabled while also in fault reports only
                        // Disabled. A change matching none, such as an alarm clearing while in
                        // test, is only logged.
                        if (nMode == NornerexPanel.ElementMode.Disabled && nModeBak != NornerexPanel.ElementMode.Disabled)
                            eCh.Event = NornerexPanel.ElementEvent.Disabled;
                        else if (bConvDetectorAlarm && !bConvDetectorAlarmBak)
                            eCh.Event = NornerexPanel.ElementEvent.AlarmDetetor;
                        else if (bConvCallPointAlarm && !bConvCallPointAlarmBak)
                            eCh.Event = NornerexPanel.ElementEvent.AlarmMCP;
                        else if (bFault && !bFaultBak)
                            eCh.Event = NornerexPanel.ElementEvent.Fault;
                        else if (nMode == NornerexPanel.ElementMode.Test && nModeBak != NornerexPanel.ElementMode.Test)
                            eCh.Event = NornerexPanel.ElementEvent.Test;
                        else if (nMode == NornerexPanel.ElementMode.Enabled && nModeBak != NornerexPanel.ElementMode.Enabled)
                            eCh.Event = NornerexPanel.ElementEvent.Enabled;
                        else if (!bFault && !bConvDetectorAlarm && !bConvCallPointAlarm && nMode == NornerexPanel.ElementMode.Enabled)
                            eCh.Event = NornerexPanel.ElementEvent.Ok;
                        else
                        {
                            TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Device change ignored: Zone {1} - Fault: {2} - MCP Alarm: {3} - Detetor Alarm: {4} - Mode: {5}", TraceId(), i + 1, eData.Fault, eData.ConvCallPointAlarm, eData.ConvDetectorAlarm, eData.Mode);
                            continue;
                        }

                        TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Device changed: Zone {1} - Fault: {2} - MCP Alarm: {3} - Detetor Alarm: {4} - Mode: {5}", TraceId(), i + 1, eData.Fault, eData.ConvCallPointAlarm, eData.ConvDetectorAlarm, eData.Mode);

                        lElementChanged.Add(eCh);
                    }
                }
            }

            // The _modbus lock is released between the zone and expansion reads, so other callers
            // can write in between.
            if (!this._bThreadRun)
                return true;

            // Check if have expansions to be polled else simple return
            if (!_dicelDataByAddress.Keys.Any(p => p >= 1000))
                return true;

            // The expansion read runs only when some key is 1000 or more, meaning some element has
            // Loop 1 or higher.
            lock (_modbus)
            {

                short[] buffer = null;

                // Read expansions status
                if (!_modbus.SendFc3(_nModbusAddress, 0x20, 12, out buffer))
                {
                    TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(),_modbus.LastError);
                    return false;
                }

                // Compare with actual
                ElementChange eCh = new ElementChange();
                for (int i = 0; (buffer != null && i < buffer.Length) && this._bThreadRun; i++)
                {
                    // Index i maps to four addresses per loop: i = 6 gives loop 2, address 3, key
                    // 2003, matching register 0x26 written by ElementActivation and ElementEnable.
                    int loop = (i / 4) + 1;
                    int address = (i % 4) + 1;

                    NornerexPanel.ElementData eData;

                    // Try to find element
                    if (!_dicelDataByAddress.TryGetValue((loop * 1000) + address, out eData))
                        continue;

                    bool bSomeThingChanged = false;

                    NornerexPanel.ElementMode nMode = (NornerexPanel.ElementMode)(buffer[i] >> 8);
                    // For expansions, fault and alarm are bits 0x01 and 0x02 of the register, so
                    // both can be set at once.
                    bool bFault = (buffer[i] & 0x01) > 0;
                    bool bAlarm =  (buffer[i] & 0x02) > 0;

                    NornerexPanel.ElementMode nModeBak = eData.Mode;
                    bool bFaultBak = eData.Fault;
                    bool bAlarmBak = eData.Alarm;

                    // Check if something has changed
                    if ((nMode != eData.Mode && eData.Mode != NornerexPanel.ElementMode.Unknown) ||
                        (eData.Fault != bFault) ||
                        (eData.Alarm != bAlarm))
                    {
                        bSomeThingChanged = true;
                    }

                    // Set new values
                    eData.Mode = nMode;
                    eData.Fault = bFault;
                    eData.Alarm = bAlarm;

                    if ((bSomeThingChanged || bJustConnected))
                    {
                        eData.LastChange = DateTime.Now;

                        _dicelDataByAddress[(loop * 1000) + address] = eData;
                        _dicelDataById[eData.Id] = eData;

                        eCh.Element = eData;

                        // Same priority as for zones, with a single Alarm event in place of the
                        // two zone alarm kinds.
                        if (nMode == NornerexPanel.ElementMode.Disabled && nModeBak != NornerexPanel.ElementMode.Disabled)
                            eCh.Event = NornerexPanel.ElementEvent.Disabled;
                        else if (bAlarm && !bAlarmBak)
                            eCh.Event = NornerexPanel.ElementEvent.Alarm;
                        else if (bFault && !bFaultBak)
                            eCh.Event = NornerexPanel.ElementEvent.Fault;
                        else if (nMode == NornerexPanel.ElementMode.Test && nModeBak != NornerexPanel.ElementMode.Test)
                            eCh.Event = NornerexPanel.ElementEvent.Test;
                        else if (nMode == NornerexPanel.ElementMode.Enabled && nModeBak != NornerexPanel.ElementMode.Enabled)
                            eCh.Event = NornerexPanel.ElementEvent.Enabled;
                        else if (!bFault && !bAlarm && nMode == NornerexPanel.ElementMode.Enabled)
                            eCh.Event = NornerexPanel.ElementEvent.Ok;
                        else
                        {
                            TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Device change ignored: Expansion {1}/{2} - Fault: {3} - Alarm: {4} - Mode: {5}", TraceId(), loop, address, eData.Fault, eData.Alarm, eData.Mode);
                            continue;
                        }

                        TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Device changed: Expansion {1}/{2} - Fault: {3} - Alarm: {4} - Mode: {5}", TraceId(), loop, address, eData.Fault, eData.Alarm, eData.Mode);

                        lElementChanged.Add(eCh);
                    }
                }
            }

            // True means both reads succeeded or the scan ended early; the caller raises the
            // events.
            return true;
        }

    }
}

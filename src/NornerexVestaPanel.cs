/*
 * Drives a VESTA fire panel over Modbus, using either TCP or a serial RTU link. The public command
 * methods each write one register with function 16 and report whether the write succeeded. DoWork
 * runs on the polling thread. While disconnected it retries the link at most every 30 seconds.
 * While connected it reads panel status, then per-loop element status, then areas and zones with
 * function 4, compares each reply with cached state and raises panel or element events. Callers
 * and the polling thread serialise all traffic with a lock on _modbus. ElementEnable and the
 * element poll both write into the element dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text;
using System.Timers;
using System.Xml.Serialization;
using System.IO.Ports;
using System.Diagnostics;
using Belvofen.Nornerex.Diagnostic;

namespace Belvofen.Nornerex.FenriZo
{
    // Class that implements VESTA protocol
    //
    public class NornerexVestaPanel : NornerexPanel
    {
        /// <summary>
        /// Passes the id to the base panel and records the panel type as Vesta in the inherited
        /// type field.
        /// </summary>
        public NornerexVestaPanel(long nId) : base(nId)
        {
            _nPanelType = (int)SystemCentralType.Vesta;
        }

        /// <summary>
        /// Maps one of four keys to a command code and writes it to register 0x20. Returns false
        /// without sending when the link is down or the key is not one of the four. Otherwise it
        /// returns the result of the single write.
        /// </summary>
        public override bool ButtonActionKey(PanelKey key)
        {
            // We need a connetion...
            if (!_modbus.Connected)
                return false;

            TraceMsg(eVerbosity.eDebug, "MODBUS[{1}] - Panel button action - {0}", key.ToString(), TraceId());

            // Set Key action values
            //
            Int16[] Values = new Int16[1];
            // Codes 1 to 4 are sounders on, sounders off, mute and reset; for example Mute writes
            // the single value 3.
            if (key == PanelKey.SoundersOn)
                Values[0] = 1;
            else if (key == PanelKey.SounderOff)
                Values[0] = 2;
            else if (key == PanelKey.Mute)
                Values[0] = 3;
            else if (key == PanelKey.Reset)
                Values[0] = 4;
            else
                return false;       // Key not supported...

            // Starts false and is replaced by the result of the write, so an unsupported key never
            // reaches it.
            bool bRet = false;

            // The polling thread reads and sets the same status meanwhile: reset under its lock
            lock (_modbus)
            {
                // Send action message
                bRet = _modbus.SendFc16(_nModbusAddress, 0x20, Values);

                // On reset clear internal states...
                if (key == PanelKey.Reset)
                    ResetInternalStatus(true, false);
            }
            // On Reset, ResetInternalStatus runs inside the same lock whatever the write returned,
            // so the polling thread cannot read a reply between the write and the clearing of
            // cached state.
            return bRet;
        }

        // Device activation/deactivation
        public override bool ElementActivation(long nId, bool bActivate)
        {
            // We need a connetion...
            if (!_modbus.Connected)
                return false;

            // An id missing from the dictionary returns false before anything is sent.
            ElementData ed;
            if (!_dicelDataById.TryGetValue(nId, out ed))
                return false;

            // Calculate address
            UInt16 nRegister = (UInt16)(0x2000 + (ed.Address - 1) + (ed.Loop - 1) * 250);

            // Each loop owns a block of 250 registers starting at 0x2000, with addresses counted
            // from 1; for example loop 2 address 5 gives 0x2000 + 4 + 250 = 0x20FE.
            // PoolElementStats reads status from the same registers.
            TraceMsg(eVerbosity.eDebug, "MODBUS[{4}] - Element at Loop[{0}] - Address = 0x{1:X}/{2} - {3}", ed.Loop, nRegister, ed.Address, bActivate ? "activated" : "deactivated", TraceId());

            Int16[] nValues = new Int16[1];
            // Value 2 activates and value 1 deactivates. No cached state changes here; the poll
            // later sees the new mode through bit 4 of the status word.
            nValues[0] = Convert.ToInt16(bActivate ? 0x2 : 0x1);

            // The write runs under the shared link lock so it cannot interleave with a polling
            // request.
            lock (_modbus)
            {
                // Send activation/deavtivation message
                return (_modbus.SendFc16(_nModbusAddress, nRegister, nValues));
            }
        }

        // Device enable/disable
        public override bool ElementEnable(long nId, bool bEnable)
        {
            // We need a connetion...
            if (!_modbus.Connected)
                return false;

            // Same lookup as activation: an unknown id returns false without touching the panel.
            ElementData ed;
            if (!_dicelDataById.TryGetValue(nId, out ed))
                return false;

            // Calculate address
            UInt16 nRegister = (UInt16)(0x2000 + (ed.Address - 1) + (ed.Loop - 1) * 250);

            // Uses the same register formula as ElementActivation: 0x2000 + (Address - 1) + (Loop
            // - 1) * 250.
            TraceMsg(eVerbosity.eDebug, "MODBUS[{4}] - Element at Loop[{0}] - Address = 0x{1:X}/{2} - {3}", ed.Loop, nRegister, ed.Address, bEnable ? "enabled" : "disabled", TraceId());

            // Set to true here, but the write result always replaces it inside the lock.
            bool bRet = true;

            Int16[] nValues = new Int16[1];
            // Code 3 enables and code 4 disables; AreaEnable and ZoneEnable send the same codes to
            // their own register blocks.
            nValues[0] = Convert.ToInt16(bEnable ? 0x3 : 0x4);

            // The lock covers both the write and the cache update, so the poll cannot overwrite
            // the entry in between.
            lock (_modbus)
            {
                // Send enable/disable message
                bRet = _modbus.SendFc16(_nModbusAddress, nRegister, nValues);

                // Don't have notifications about enable/disable, therfore have to force local mode change...
                if (!_bCOSMO && bRet)
                {
                    // Without _bCOSMO the mode is forced locally after a successful write. The
                    // address dictionary is keyed Loop * 1000 + Address, so loop 3 address 17 is
                    // key 3017.
                    ElementData foundEd;
                    if (_dicelDataByAddress.TryGetValue(ed.Loop * 1000 + ed.Address, out foundEd))
                    {
                        // Enable sets Normal and disable sets Disabled, whatever the previous mode
                        // was; an Activated element that is enabled becomes Normal.
                        foundEd.Mode = bEnable ? ElementMode.Normal : ElementMode.Disabled;
                        // The modified entry goes back into both the address-keyed and the
                        // id-keyed dictionaries so that both views agree.
                        _dicelDataByAddress[ed.Loop * 1000 + ed.Address] = foundEd;
                        _dicelDataById[foundEd.Id] = foundEd;
                    }
                }
            }

            // Reports only the write result; the cache update does not change it.
            return bRet;
        }

        // Area Enable/Disable
        //
        public override bool AreaEnable(int nAreaNumber, bool bEnable)
        {
            // We need a connetion...
            if (!_modbus.Connected)
                return false;

            // Areas occupy registers from 0x100, one per area counted from 1, so area 1 is 0x100
            // and area 10 is 0x109. PoolAreasStats reads the same registers.
            UInt16 nRegister = (UInt16)(0x100 + nAreaNumber - 1);

            TraceMsg(eVerbosity.eDebug, "MODBUS[{3}] - Area {0}, Address=0x{1:X} - {2}", nAreaNumber, nRegister, bEnable ? "enable" : "disable", TraceId());

            Int16[] nValues = new Int16[1];
            // Same enable/disable codes as elements. No cached area state changes here; the area
            // poll picks up the change through bit 2.
            nValues[0] = Convert.ToInt16(bEnable ? 0x3 : 0x4);

            // Returns the write result directly from inside the lock.
            lock (_modbus)
            {
                // Send enable/disable message
                return _modbus.SendFc16(_nModbusAddress, nRegister, nValues);
            }
        }

        // Area Test
        //
        public override bool AreaTest(int nAreaNumber)
        {
            // We need a connetion...
            if (!_modbus.Connected)
                return false;

            // Same register as AreaEnable for this area.
            UInt16 nRegister = (UInt16)(0x100 + nAreaNumber - 1);

            TraceMsg(eVerbosity.eDebug, "MODBUS[{3}] - Area {0}, Address=0x{1:X} - {2}", nAreaNumber, nRegister, "test", TraceId());

            Int16[] nValues = new Int16[1];
            // Code 5 starts a test; the poll reports it when bit 3 of the area word is set.
            nValues[0] = Convert.ToInt16(0x5);

            lock (_modbus)
            {
                // Send test message
                return _modbus.SendFc16(_nModbusAddress, nRegister, nValues);
            }
        }

        // Zone Enable/Disable
        //
        public override bool ZoneEnable(int nZoneNumber, bool bEnable)
        {
            // We need a connetion...
            if (!_modbus.Connected)
                return false;

            // Zones occupy registers from 0x200, one per zone counted from 1; for example zone 3
            // is 0x202.
            UInt16 nRegister = (UInt16)(0x200 + nZoneNumber - 1);

            TraceMsg(eVerbosity.eDebug, "MODBUS[{3}] - Zone {0}, Address=0x{1:X} - {2}", nZoneNumber, nRegister, bEnable ? "enable" : "disable", TraceId());

            Int16[] nValues = new Int16[1];
            // Codes 3 and 4 as for areas and elements; zone state is only updated later by
            // PoolZonesStats.
            nValues[0] = Convert.ToInt16(bEnable ? 0x3 : 0x4);

            lock (_modbus)
            {
                // Send enable/disable message
                return _modbus.SendFc16(_nModbusAddress, nRegister, nValues);
            }
        }

        // Zone Test
        //
        public override bool ZoneTest(int nZoneNumber)
        {
            // We need a connetion...
            if (!_modbus.Connected)
                return false;

            // Same register as ZoneEnable for this zone.
            UInt16 nRegister = (UInt16)(0x200 + nZoneNumber - 1);

            TraceMsg(eVerbosity.eDebug, "MODBUS[{3}] - Zone {0}, Address=0x{1:X} - {2}", nZoneNumber, nRegister, "test", TraceId());

            Int16[] nValues = new Int16[1];
            // Code 5 starts a zone test.
            nValues[0] = Convert.ToInt16(0x5);

            lock (_modbus)
            {
                // Send test message
                return _modbus.SendFc16(_nModbusAddress, nRegister, nValues);
            }
        }

        // Get fault messages
        //
        public override void GetPowerSupplyFaults(out List<PowerFaultType> lFaults)
        {
            // A fresh list is returned on every call. It stays empty when neither the power-supply
            // flag nor the earth flag is set, even if _byPowerFaultValue still holds bits.
            lFaults = new List<PowerFaultType>();
            if (!_bsPowerSupplyFault.Status && !_bsEarthFault.Status)
                return;

            // Decodes the detail byte that PoolPanelStats builds from the low byte of register
            // 0x22, plus bit 0x80 for earth. For example 0x86 yields BatteryFault, BatteryNoCharge
            // and Ground. Bits 0x20 and 0x40 map to nothing.
            if ((_byPowerFaultValue & 0x01) > 0)
                lFaults.Add(PowerFaultType.MainSupply);
            // Either of two bits gives BatteryFault, and it is added once even when both are set.
            if ((_byPowerFaultValue & 0x02) > 0 || (_byPowerFaultValue & 0x10) > 0)
                lFaults.Add(PowerFaultType.BatteryFault);
            // Either 0x04 or 0x08 gives BatteryNoCharge.
            if ((_byPowerFaultValue & 0x04) > 0 || (_byPowerFaultValue & 0x08) > 0)
                lFaults.Add(PowerFaultType.BatteryNoCharge);
            // PoolPanelStats sets bit 0x80 whenever the earth-fault register is non-zero.
            if ((_byPowerFaultValue & 0x80) > 0)
                lFaults.Add(PowerFaultType.Ground);
        }

        /// <summary>
        /// Body of the polling thread. It runs until _bThreadRun is cleared and then closes the
        /// link. Connection events, panel events and element events are all raised from here.
        /// </summary>
        protected override void DoWork()
        {
            // Lets other code see that the loop is active until the final line clears it.
            _bThreadRunning = true;
            // The minimum value makes both polls fire on the first connected pass.
            DateTime lastPanelStat = DateTime.MinValue;
            DateTime lastDeviceStat = DateTime.MinValue;
            // UnableToConnect is raised only on the first failed attempt of a streak. A successful
            // connect re-arms it.
            bool bNoConnErrorSend = true;
            // True until the first successful connect, so the first connect reports Connected and
            // later ones report ConnectionResumed.
            bool bNoConnRestore = true;
            // Set after each connect and cleared after one full device pass. Combined with
            // _bCOSMO, it makes the first polls report every state rather than only changes.
            bool bJustConnected = false;

            bool bPanelStatOk = true;

            List<PanelEvent> lPanelEvents = new List<PanelEvent>();
            List<ElementChange> lElementChanged = new List<ElementChange>();

            while (_bThreadRun)
            {
                // A 15 ms pause keeps the loop from spinning between the millisecond poll timers.
                Thread.Sleep(15);

                if (!_modbus.Connected)
                {
                    // Reconnection is attempted at most once per 30 seconds. The timestamp is
                    // refreshed after every attempt, whether it succeeds or fails.
                    if ((DateTime.Now - _dtLastComLost).TotalSeconds >= 30)
                    {
                        // A TCP attempt needs a non-empty address and a positive port. Otherwise
                        // no attempt is made, but the 30 second timer still restarts.
                        if (_modbus.ConnectionType == Modbus.ConnType.TCP)
                        {
                            // Try to connect.
                            if (_sTcpIpAddress.Length > 0 && _nTcpIpPort > 0)
                            {
                                // On success the comm status is raised, the connection event is
                                // sent and cached panel status is cleared, so the next poll
                                // compares against fresh values.
                                if (_modbus.Open(_sTcpIpAddress, _nTcpIpPort))
                                {
                                    _bsCommStatus.Status = true;
                                    bJustConnected = true;
                                    InvokeOnEventConnection(_nId, bNoConnRestore ? EventConnection.Connected : EventConnection.ConnectionResumed);
                                    bNoConnRestore = false;
                                    bNoConnErrorSend = true;
                                    // Clears cached state after the event, so polls following a
                                    // reconnect start from a reset baseline.
                                    ResetInternalStatus(true, false);
                                }
                                else if (bNoConnErrorSend)
                                {
                                    // Report only the first time...
                                    InvokeOnEventConnection(_nId, EventConnection.UnableToConnect);
                                    bNoConnErrorSend = false;
                                }
                            }
                        }
                        else if (_modbus.ConnectionType == Modbus.ConnType.RTU)
                        {
                            // An RTU attempt needs a serial port name; baud rate, data bits,
                            // parity and stop bits come from fields.
                            if (_sSerialPort.Length > 0)
                            {
                                // Try to connect.
                                if (_modbus.Open(_sSerialPort, _nBaudRate, _nDataBits, _parity, _stopBits))
                                {
                                    _bsCommStatus.Status = true;
                                    bJustConnected = true;
                                    InvokeOnEventConnection(_nId, bNoConnRestore ? EventConnection.Connected : EventConnection.ConnectionResumed);
                                    bNoConnRestore = false;
                                    bNoConnErrorSend = true;
                                    // Same post-connect steps as the TCP branch.
                                    ResetInternalStatus(true, false);
                                }
                                else if (bNoConnErrorSend)
                                {
                                    // Report only the first time...
                                    InvokeOnEventConnection(_nId, EventConnection.UnableToConnect);
                                    bNoConnErrorSend = false;
                                }
                            }
                        }
                        // Restarts the 30 second wait measured from this attempt.
                        _dtLastComLost = DateTime.Now;
                    }
                }
                else
                {
                    // A panel status interval of zero or below turns panel polling off.
                    if (_nPoolingPanelStatus > 0)
                    {
                        // Intervals are measured from the start of the previous poll, because the
                        // timestamp is taken before the reads.
                        if ((DateTime.Now - lastPanelStat).TotalMilliseconds >= _nPoolingPanelStatus)
                        {
                            lastPanelStat = DateTime.Now;

                            // Clear panel events list
                            lPanelEvents.Clear();

                            // PoolPanelStats takes this same lock again inside; the C# lock is
                            // reentrant on one thread, so this does not block.
                            lock (_modbus)
                            {
                                // Full reporting is requested only on the first poll after a
                                // connect, and only with _bCOSMO.
                                bPanelStatOk = PoolPanelStats(_bCOSMO && bJustConnected, ref lPanelEvents);
                            }

                            // A failed read counts as a lost link only when the Modbus object also
                            // reports disconnected. Otherwise the pass goes on and the read is
                            // retried at the next interval. The continue skips device polling for
                            // this pass.
                            if (!bPanelStatOk && !_modbus.Connected)
                            {
                                _bsCommStatus.Status = false;
                                InvokeOnEventConnection(_nId, EventConnection.ConnetionLost);
                                _dtLastComLost = DateTime.Now;
                                continue;
                            }
                            // Send Panel events
                            else if (bPanelStatOk && lPanelEvents.Count > 0)
                            {
                                // Events go out only when the read succeeded, so the events of a
                                // partial pass are never sent.
                                InvokeOnEventPanelChangedStatus(_nId, lPanelEvents);
                                lPanelEvents.Clear();
                            }
                        }
                    }

                    // A device interval of zero or below turns element, area and zone polling off
                    // together.
                    if (_nPoolingDeviceStatus > 0)
                    {
                        if ((DateTime.Now - lastDeviceStat).TotalMilliseconds >= _nPoolingDeviceStatus)
                        {
                            // Stamped before the three reads, so slow reads shorten the wait
                            // before the next pass.
                            lastDeviceStat = DateTime.Now;

                            // Devices read
                            lock (_dicelDataById)
                            {
                                // Clear Device state change list
                                lElementChanged.Clear();

                                // Holding the id dictionary lock keeps other users of that lock
                                // out while entries are rewritten. PoolElementStats also takes the
                                // link lock for each request.
                                bPanelStatOk = PoolElementStats(_bCOSMO && bJustConnected, ref lElementChanged);
                            }
                            // Same loss rule as the panel poll. A continue here skips the area and
                            // zone reads and leaves bJustConnected set for the next pass.
                            if (!bPanelStatOk && !_modbus.Connected)
                            {
                                _bsCommStatus.Status = false;
                                InvokeOnEventConnection(_nId, EventConnection.ConnetionLost);
                                _dtLastComLost = DateTime.Now;
                                continue;
                            }
                            // Send Device status change events
                            else if (bPanelStatOk && lElementChanged.Count > 0)
                            {
                                // Element events are sent before the list is reused for areas.
                                InvokeOnEventElementsChangedStatus(_nId, lElementChanged);
                                lElementChanged.Clear();
                            }

                            // Areas read
                            lock (_dicAreaData)
                            {
                                // Clear Device state change list
                                lElementChanged.Clear();

                                // Area polling takes the area dictionary lock and only reports
                                // mode changes, so it needs no just-connected flag.
                                bPanelStatOk = PoolAreasStats(ref lElementChanged);
                            }

                            // A loss here skips the zone read for this pass.
                            if (!bPanelStatOk && !_modbus.Connected)
                            {
                                _bsCommStatus.Status = false;
                                InvokeOnEventConnection(_nId, EventConnection.ConnetionLost);
                                _dtLastComLost = DateTime.Now;
                                continue;
                            }
                            // Send Device status change events
                            else if (bPanelStatOk && lElementChanged.Count > 0)
                            {
                                InvokeOnEventElementsChangedStatus(_nId, lElementChanged);
                                lElementChanged.Clear();
                            }

                            // Zones read
                            lock (_dicZoneData)
                            {
                                // Clear Device state change list
                                lElementChanged.Clear();

                                // Zones are read last, under their own dictionary lock.
                                bPanelStatOk = PoolZonesStats(ref lElementChanged);
                            }
                            // A loss here also leaves bJustConnected set, because the clearing
                            // below is not reached.
                            if (!bPanelStatOk && !_modbus.Connected)
                            {
                                _bsCommStatus.Status = false;
                                InvokeOnEventConnection(_nId, EventConnection.ConnetionLost);
                                _dtLastComLost = DateTime.Now;
                                continue;
                            }
                            // Send Device status change events
                            else if (bPanelStatOk && lElementChanged.Count > 0)
                            {
                                InvokeOnEventElementsChangedStatus(_nId, lElementChanged);
                                lElementChanged.Clear();
                            }

                            // Cleared only after all three device reads completed without a lost
                            // link.
                            if (bJustConnected)
                                bJustConnected = false;
                        }
                    }
                }
            }

            // Runs once the loop exits, so the link is closed before the running flag drops.
            _modbus.Close();
            _bThreadRunning = false;
        }

        // Pool panel status
        //
        private bool PoolPanelStats(bool bJustConnected, ref List<PanelEvent> lPanelEvents)
        {
            // Makes two reads: five words from 0x21 and 32 loop words from 0x50. It returns false
            // only when a read fails. Otherwise it updates the cached status objects and appends
            // panel events to the list supplied by DoWork.
            short[] Values = null;
            bool bPanelMuted;
            bool bSoundersMuted;
            bool bSoundersOn;
            bool bSoundersDelayed;
            bool bSoundersDisabled;
            bool bOutputDisabled;
            bool bGeneralFault;
            bool bNewPanelMuted;
            bool bNewSoundersMuted;
            bool bNewSoundersOn;
            bool bNewSoundersDelayed;
            bool bNewSoundersDisabled;
            bool bNewOutputDisabled;
            bool bNewGeneralFault;

            bool bPowerSupplyFault;
            bool bNewPowerSupplyFault;
            byte bytePowerFaultValue = 0x00;        // 0x01=MainFail; 0x02=AuxFail; 0x04=ChargeFault; 0x08=DisconnetcBattery; Extra: 0x10=AuxFail 0x80=PSUEarthFault

            bool bEarthFault;
            bool bNewEarthFault;

            bool bPCBSoundersFault;
            bool bNewPCBSoundersFault;

            bool bLoopsFault;
            bool bNewLoopsFault;
            bool bNewLoopFaultValues;

            lock (_modbus)
            {
                // Read register 0x21 => 0x25
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Reading panel status: 0x21 -> 0x25.", TraceId());
                // Function 4 reads five input registers. Word 0 holds status bits, word 1 the
                // power-supply detail, word 2 earth fault, and words 3 and 4 the PCB sounder fault
                // bytes.
                if (!_modbus.SendFc4(_nModbusAddress, 0x21, 5, out Values))
                {
                    TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(), _modbus.LastError);
                    return false;
                }
                // Dumps the raw reply bytes, each word in BitConverter byte order, to the debug
                // trace.
                Trace.WriteLine("TX: 0x21->0x25  ->  RX: " + (Values != null ? BitConverter.ToString(Values.SelectMany(x => BitConverter.GetBytes(x)).ToArray()) : "<null>"));
            }

            // Set Default values
            bPanelMuted = _bsPanelMuted.Status;
            bSoundersMuted = _bsSoundersMuted.Status;
            bSoundersOn = _bsSoundersOn.Status;
            bSoundersDelayed = _bsSoundersDelayed.Status;
            bSoundersDisabled = _bsSoundersDisabled.Status;
            bOutputDisabled = _bsOutputDisabled.Status;
            bGeneralFault = _bsGeneralFault.Status;
            // The new values start equal to the cached ones, so words missing from a short reply
            // cause no change.
            bNewPanelMuted = _bsPanelMuted.Status;
            bNewSoundersMuted = _bsSoundersMuted.Status;
            bNewSoundersOn = _bsSoundersOn.Status;
            bNewSoundersDelayed = _bsSoundersDelayed.Status;
            bNewSoundersDisabled = _bsSoundersDisabled.Status;
            bNewOutputDisabled = _bsOutputDisabled.Status;
            bNewGeneralFault = _bsGeneralFault.Status;

            // For example word 0 = 0x0405 sets panel muted, sounders on and general fault, and
            // clears the other flags.
            if (Values.Length >= 1)
            {
                bNewPanelMuted = (Values[0] & 0x01) > 0;
                bNewSoundersMuted = (Values[0] & 0x2) > 0;
                bNewSoundersOn = (Values[0] & 0x04) > 0;
                bNewSoundersDelayed = (Values[0] & 0x8) > 0;
                bNewGeneralFault = (Values[0] & 0x400) > 0;
                // Either of two bits marks sounders disabled.
                bNewSoundersDisabled = (Values[0] & 0x800) > 0 || (Values[0] & 0x1000) > 0;
                bNewOutputDisabled = (Values[0] & 0x2000) > 0;
            }

            bPowerSupplyFault = _bsPowerSupplyFault.Status;
            bNewPowerSupplyFault = _bsPowerSupplyFault.Status;
            if (Values.Length >= 2)
            {
                // Any non-zero word sets the power fault, but only its low byte is kept as detail;
                // 0x0100 sets the fault with detail 0.
                bNewPowerSupplyFault = Values[1] > 0;
                bytePowerFaultValue = Convert.ToByte(Values[1] & 0xFF);
            }
            bEarthFault = _bsEarthFault.Status;
            bNewEarthFault = _bsEarthFault.Status;
            if (Values.Length >= 3)
            {
                // Earth fault is folded into bit 0x80 of the same detail byte that
                // GetPowerSupplyFaults decodes.
                bNewEarthFault = Values[2] > 0;
                if (bNewEarthFault)
                    bytePowerFaultValue |= 0x80;
            }

            bPCBSoundersFault = _bsPCBSoundersFault.Status;
            bNewPCBSoundersFault = _bsPCBSoundersFault.Status;
            // All five words are needed. The two PCB bytes are stored even when the flag does not
            // change.
            if (Values.Length >= 5)
            {
                byte byPCBFault0 = Convert.ToByte(Values[3] & 0xFF);
                byte byPCBFault1 = Convert.ToByte(Values[4] & 0xFF);
                bNewPCBSoundersFault = (byPCBFault0 > 0 || byPCBFault1 > 0);
                _byPCBFaultValue[0] = byPCBFault0;
                _byPCBFaultValue[1] = byPCBFault1;
            }

            // Read Loop & PSU faults
            bLoopsFault = _bsLoopsFault.Status;
            // Unlike the other flags, this one is rebuilt from the loop words each time, so a
            // reply shorter than 32 words leaves it false.
            bNewLoopsFault = false;
            lock (_modbus)
            {
                // Read register 0x50 => 0x6F 
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Reading loop faults: 0x50 -> 0x6F", TraceId());
                // 0x20 is 32 registers, one per loop, from 0x50 to 0x6F.
                if (!_modbus.SendFc4(_nModbusAddress, 0x50, 0x20, out Values))
                {
                    TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(), _modbus.LastError);
                    return false;
                }
                Trace.WriteLine("TX: 0x50->0x6F  ->  RX: " + (Values != null ? BitConverter.ToString(Values.SelectMany(x => BitConverter.GetBytes(x)).ToArray()) : "<null>"));
            }

            // Check for loop faults
            bNewLoopFaultValues = false;
            if (Values.Length >= 32)
            {
                for (int n = 0; n < 32; n++)
                {
                    // Only the low byte is compared with the cached per-loop byte. Any difference
                    // raises the LoopsFault event later, even if no bit 2 changed.
                    byte byLoopFaultValue = Convert.ToByte(Values[n] & 0xFF);
                    if (byLoopFaultValue != _byLoopFaultValue[n])
                        bNewLoopFaultValues = true;
                    _byLoopFaultValue[n] = byLoopFaultValue;
                    // The loop fault flag is the OR of bit 2 over all 32 loops.
                    bNewLoopsFault |= (Values[n] & 0x4) > 0;            // Bit 2: Disconnected Loop
                }
            }

            // Detect changes
            bool bChanged = false;
            // Each flag is compared with its old value. A difference updates the cached status and
            // marks a change, but only mute and sounders on/off add their own events here.
            if (bNewPanelMuted != bPanelMuted)
            {
                _bsPanelMuted.Status = bNewPanelMuted;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Mutued status changed to: {1}.", TraceId(), _bsPanelMuted.Status);

                // Log event
                lPanelEvents.Add(PanelEvent.Muted);
                // A Muted event is added both when muting starts and when it ends.
                bChanged = true;

            }

            if (bNewSoundersOn != bSoundersOn)
            {
                _bsSoundersOn.Status = bNewSoundersOn;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Sounders On status changed to: {1}.", TraceId(), _bsSoundersOn.Status);
                // The sounders state gives SoundersOn or SoundersOff according to its new value.
                if(bNewSoundersOn)
                    lPanelEvents.Add(PanelEvent.SoundersOn);
                else
                    lPanelEvents.Add(PanelEvent.SoundersOff);
                bChanged = true;
            }

            if (bNewSoundersMuted != bSoundersMuted)
            {
                _bsSoundersMuted.Status = bNewSoundersMuted;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Sounders Muted status changed to: {1}.", TraceId(), _bsSoundersMuted.Status);
                bChanged = true;
            }

            if (bNewSoundersDelayed != bSoundersDelayed)
            {
                _bsSoundersDelayed.Status = bNewSoundersDelayed;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Sounders Delayed status changed to: {1}.", TraceId(), _bsSoundersDelayed.Status);
                bChanged = true;
            }

            if (bNewSoundersDisabled != bSoundersDisabled)
            {
                _bsSoundersDisabled.Status = bNewSoundersDisabled;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Sounders Disabled status changed to: {1}.", TraceId(), _bsSoundersDisabled.Status);
                bChanged = true;
            }

            if (bNewOutputDisabled != bOutputDisabled)
            {
                _bsOutputDisabled.Status = bNewOutputDisabled;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Output Disabled status changed to: {1}.", TraceId(), _bsOutputDisabled.Status);
                bChanged = true;
            }

            if (bNewGeneralFault != bGeneralFault)
            {
                _bsGeneralFault.Status = bNewGeneralFault;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel General Fault status changed to: {1}.", TraceId(), _bsGeneralFault.Status);
                bChanged = true;
            }

            if (bNewPowerSupplyFault != bPowerSupplyFault)
            {
                _bsPowerSupplyFault.Status = bNewPowerSupplyFault;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Power Supply fault status changed to: {1}.", TraceId(), _bsPowerSupplyFault.Status);
                bChanged = true;
            }

            if (bNewPCBSoundersFault != bPCBSoundersFault)
            {
                _bsPCBSoundersFault.Status = bNewPCBSoundersFault;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - PCB Sounders Fault status changed to: {1}.", TraceId(), _bsPCBSoundersFault.Status);
                bChanged = true;
            }

            if (bNewLoopsFault != bLoopsFault)
            {
                _bsLoopsFault.Status = bNewLoopsFault;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Loops Fault status changed to: {1}.", TraceId(), _bsLoopsFault.Status);
                bChanged = true;
            }

            if (bNewEarthFault != bEarthFault)
            {
                _bsEarthFault.Status = bNewEarthFault;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Earth Fault status changed to: {1}.", TraceId(), _bsEarthFault.Status);
                bChanged = true;
            }

            // When something changed, or on a forced first poll, and no fault flag remains, the
            // panel counts as healthy. All fault flags and detail bytes are cleared and the method
            // returns early, so no fault events are added.
            if ((bChanged || bJustConnected) && !bNewGeneralFault && !bNewPowerSupplyFault && !bNewPCBSoundersFault && !bNewLoopsFault && !bNewEarthFault)
            {
                // PanelOk is left out only when the list holds exactly one of Muted, SoundersOn or
                // SoundersOff. For example [Muted] gets no PanelOk, while [Muted, SoundersOn] or
                // an empty list does.
                if (lPanelEvents.Count > 1 || !(lPanelEvents.Contains(PanelEvent.Muted) || lPanelEvents.Contains(PanelEvent.SoundersOn) || lPanelEvents.Contains(PanelEvent.SoundersOff)))
                    lPanelEvents.Add(PanelEvent.PanelOk);

                // Zeroing the detail bytes means the next loop-fault read compares against zeros,
                // so any new loop byte raises LoopsFault.
                _bsGeneralFault.Status = false;
                _bsPowerSupplyFault.Status = false;
                _bsPCBSoundersFault.Status = false;
                _bsLoopsFault.Status = false;
                _bsEarthFault.Status = false;
                _byPowerFaultValue = 0x00;
                for (int n = 0; n < 2; n++)
                    _byPCBFaultValue[n] = 0x00;
                for (int n = 0; n < 32; n++)
                    _byLoopFaultValue[n] = 0x00;
                return true;
            }

            // send general fault event
            if (bNewGeneralFault != bGeneralFault && bNewGeneralFault)
            {
                // GeneralFault is raised only on the edge from clear to set.
                lPanelEvents.Add(PanelEvent.GeneralFault);
            }

            if(bytePowerFaultValue != _byPowerFaultValue)
            {
                // Any difference in the detail byte raises PowerFault, including a drop from two
                // fault bits to one.
                lPanelEvents.Add(PanelEvent.PowerFault);
            }
            // Stored after the comparison, so the next poll compares against this reply.
            _byPowerFaultValue = bytePowerFaultValue;

            // Raised whenever any loop's low byte differed from the cached value.
            if (bNewLoopFaultValues)
                lPanelEvents.Add(PanelEvent.LoopsFault);

            return true;
        }

        // Pool element statuses
        //
        private bool PoolElementStats(bool bJustConnected, ref List<ElementChange> lElementChanged)
        {
            // Poll for each Loop (we discover that we have to read a max of 125)
            foreach (KeyValuePair<int, AddressRange> ar in _dicMaxAddressByLoop)
            {
                // Calculate address
                UInt16 nAddress = (UInt16)(ar.Value.First - 1);
                // Each loop's range is read in chunks of at most 125 registers, the Modbus limit
                // for one read. For First=1 and Last=200: nAddress=0 with range 125, then
                // nAddress=125 with range 75, then the range is 0 and the loop ends.
                UInt16 nRange = Math.Min((UInt16)(ar.Value.Last - nAddress), (UInt16)125);
                while (nRange > 0)
                {
                    // Same register formula as the element commands; loop 2 at offset 125 gives
                    // 0x2000 + 125 + 250 = 0x2177.
                    UInt16 nRegister = (UInt16)(0x2000 + nAddress + (ar.Key - 1) * 250);
                    // Besides the debug trace, each chunk request is also written to the console.
                    Console.WriteLine("Reading status: Loop[{0}] - Address = {1}/{2} - Range = {3}", ar.Key, nRegister, nAddress + 1, nRange);
                    TraceMsg(eVerbosity.eDebug, "MODBUS[{4}] - Reading status: Loop[{0}] - Address = 0x{1:X}/{2} - Range = {3}", ar.Key, nRegister, nAddress + 1, nRange, TraceId());

                    Int16[] RegValues = null;
                    // Read status registers: Start => End
                    lock (_modbus)
                    {
                        // Send Request
                        if (!_modbus.SendFc4(_nModbusAddress, nRegister, nRange, out RegValues))
                        {
                            TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(), _modbus.LastError);
                            return false;
                        }

                        ElementChange eEv;
                        // Word n belongs to address nAddress + n + 1 on this loop. Words with no
                        // configured element under that key are skipped.
                        for (int n = 0; RegValues != null && n < RegValues.Length; n++)
                        {
                            ElementData ElementFound;
                            if (_dicelDataByAddress.TryGetValue((ar.Key * 1000) + nAddress + n + 1, out ElementFound))
                            {
                                // Value changed ?
                                bool bChanged = false;
                                try
                                {
                                    // The high byte of the word is kept in AV. An exception is
                                    // traced and the status bits below are still processed.
                                    ElementFound.AV = Convert.ToByte((RegValues[n] >> 8) & 0xFF);
                                }
                                catch (Exception exp)
                                {
                                    TraceMsg(eVerbosity.eError, "NornerexVestaPanel.PoolElementStats: Exception " + exp.Message);
                                }
                                bool bStatusFT = (RegValues[n] & 0x01) > 0; // Bit 0 => Alarm
                                bool bStatusFS = (RegValues[n] & 0x02) > 0; // Bit 1 => Fault
                                bool bStatusDI = (RegValues[n] & 0x04) > 0; // Bit 2 => Device disabled
                                bool bStatusDT = (RegValues[n] & 0x08) > 0; // Bit 3 => Test mode
                                bool bStatusAV = (RegValues[n] & 0x10) > 0; // Bit 4 => Activated output
                                bool bStatusTM = (RegValues[n] & 0x20) > 0; // Bit 5 => Technical event
                                ElementMode oldMode = ElementFound.Mode;
                                bool bOldFault = ElementFound.Fault;
                                bool bOldAlarm = ElementFound.Alarm;
                                bool bOldTechnical = ElementFound.TechnicalEvent;

                                // Test takes precedence over Disabled, which takes precedence over
                                // Activated; word 0x0C, for example, gives Test even though the
                                // disabled bit is set.
                                ElementMode newMode = ElementMode.Normal;
                                if (bStatusDT)
                                    newMode = ElementMode.Test;
                                else if (bStatusDI)
                                    newMode = ElementMode.Disabled;
                                else if (bStatusAV)
                                    newMode = ElementMode.Activated;

                                // A mode change from Unknown is not counted on its own, so the
                                // first read reports an element only if its fault, alarm or
                                // technical bit differs.
                                if ((newMode != ElementFound.Mode && ElementFound.Mode != ElementMode.Unknown) ||               // Mode changed
                                    ElementFound.TechnicalEvent != bStatusTM ||   // Technical changed
                                    ElementFound.Fault != bStatusFS ||           // Fault changed
                                    ElementFound.Alarm != bStatusFT) // Alarm changed
                                    bChanged = true;

                                ElementFound.Mode = newMode;
                                ElementFound.Fault = bStatusFS;
                                ElementFound.Alarm = bStatusFT;
                                ElementFound.TechnicalEvent = bStatusTM;

                                // Notificar canvis al panell
                                if (bChanged || bJustConnected)
                                {
                                    ElementFound.LastChange = DateTime.Now;
                                    _dicelDataByAddress[(ar.Key * 1000) + nAddress + n + 1] = ElementFound;
                                    _dicelDataById[ElementFound.Id] = ElementFound;
                                    eEv = new ElementChange();
                                    eEv.Element = ElementFound;
                                    // The first matching rule wins, in the order Disabled,
                                    // Technical, Alarm, Fault, Test, Enabled, Activated, Ok. An
                                    // element that gains alarm and fault together reports only
                                    // Alarm.
                                    if (newMode == ElementMode.Disabled && oldMode != ElementMode.Disabled)
                                        eEv.Event = ElementEvent.Disabled;
                                    else if (bStatusTM && !bOldTechnical)
                                        eEv.Event = ElementEvent.TechnicalEvent;
                                    else if (bStatusFT && !bOldAlarm)
                                        eEv.Event = ElementEvent.Alarm;
                                    else if (bStatusFS && !bOldFault)
                                        eEv.Event = ElementEvent.Fault;
                                    else if (newMode == ElementMode.Test && oldMode != ElementMode.Test)
                                        eEv.Event = ElementEvent.Test;
                                    else if (newMode == ElementMode.Normal && (oldMode == ElementMode.Disabled))
                                        eEv.Event = ElementEvent.Enabled;
                                    else if (newMode == ElementMode.Activated && oldMode != ElementMode.Activated)
                                        eEv.Event = ElementEvent.Activated;
                                    else if(!bStatusFS && !bStatusFT && newMode == ElementMode.Normal)
                                        eEv.Event = ElementEvent.Ok;
                                    else
                                    {
                                        // Reached when no rule matches, for example an Activated
                                        // element clearing a fault. The entry is already stored
                                        // but no event is queued.
                                        TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Device change ignored: 0x{1:X}/{2} - Fault: {3} - Alarm: {4} - Technical: {5}  Mode: {6}", 
                                            TraceId(), (nRegister + n), (nAddress + n + 1), 
                                            ElementFound.Fault, 
                                            ElementFound.Alarm, 
                                            ElementFound.TechnicalEvent,
                                            ElementFound.Mode);
                                        continue;
                                    }
                                    TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Device changed: 0x{1:X}/{2} - Fault: {3} - Alarm: {4} - Technical: {5}  Mode: {6}", 
                                        TraceId(), (nRegister + n), 
                                        (nAddress + n + 1), 
                                        ElementFound.Fault, 
                                        ElementFound.Alarm, 
                                        ElementFound.TechnicalEvent,
                                        ElementFound.Mode);
                                    // One event per changed element, added in register order.
                                    lElementChanged.Add(eEv);
                                }
                            }
                        }
                    }

                    // Moves the window past the chunk just read; the new range shrinks to whatever
                    // remains up to Last.
                    nAddress += nRange;
                    nRange = Math.Min((UInt16)(ar.Value.Last - nAddress), (UInt16)125);
                }
            }
            return true;
        }

        // Calculates mini ranges of address to pool global objects
        private void GetAddressRanges(int[] nElements, int nMaxRange, ref List<AddressRange> listAddressRanges)
        {
            // Sorts the numbers in place, then groups them into ranges whose span from First stays
            // below nMaxRange. For [1,5,130,131] with 125: 130 − 1 = 129 ≥ 125 closes {1..5}, and
            // {130..131} is added at the end.
            bool bFirst = true;
            AddressRange ar = new AddressRange();
            Array.Sort(nElements);
            for (int n = 0; n < nElements.Length; n++)
            {
                if (bFirst)
                {
                    ar.First = nElements[n];
                    ar.Last = nElements[n];
                    bFirst = false;
                }
                else
                {
                    if (nElements[n] >= ar.Last)
                    {
                        // Measured from the range's first number, so a gap inside the range still
                        // counts toward the limit.
                        if (nElements[n] - ar.First >= nMaxRange)
                        {
                            listAddressRanges.Add(ar);
                            ar = new AddressRange();
                            ar.First = nElements[n];
                            ar.Last = nElements[n];
                        }
                        else
                            ar.Last = nElements[n];
                    }
                }
            }
            // Last range
            if (ar.Last > 0)
                listAddressRanges.Add(ar);
        }

        // Pool area statuses
        //
        private bool PoolAreasStats(ref List<ElementChange> lElementChanged)
        {
            // Something to read...
            if (_dicAreaData.Count == 0)
                return true;

            // Package the area reads
            List<AddressRange> lARanges = new List<AddressRange>();
            // Keys are the area numbers counted from 1, matching the 0x100 + number − 1 registers
            // used by AreaEnable.
            int[] nElements = _dicAreaData.Keys.ToArray();
            // Grouping keeps each block within one 125-register read.
            GetAddressRanges(nElements, 125, ref lARanges);

            // Poll for each block of elements
            foreach (AddressRange ar in lARanges)
            {
                // Calculate address
                UInt16 nAddress = (UInt16)(ar.First - 1);
                // Covers every register from First to Last, including unconfigured numbers in
                // between; for block {3..10} the read starts at 0x102 for 8 registers.
                UInt16 nRange = (UInt16)(ar.Last - nAddress);
                UInt16 nRegister = (UInt16)(0x100 + nAddress);
                Console.WriteLine("Reading status: Areas - Address = {0}/{1} - Range = {2}", nRegister, nAddress + 1, nRange);

                Int16[] RegValues = null;
                // Read status registers: Start => End
                lock (_modbus)
                {
                    // Send Request
                    if (!_modbus.SendFc4(_nModbusAddress, nRegister, nRange, out RegValues))
                    {
                        // A failed block returns at once and leaves later blocks unread for this
                        // pass.
                        TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(), _modbus.LastError);
                        return false;
                    }
                    TraceMsg(eVerbosity.eDebug, "MODBUS[{3}] - Areas - Address = 0x{0:X}/{1} - Range = {2} ->  RX: {4}", nRegister, nAddress + 1, nRange, TraceId(), RegValues != null ? BitConverter.ToString(RegValues.SelectMany(x => BitConverter.GetBytes(x)).ToArray()) : "<null>");

                    ElementChange eEv = new ElementChange();
                    for (int n = 0; RegValues != null && n < RegValues.Length; n++)
                    {
                        ElementData ElementFound;
                        // Word n belongs to area nAddress + n + 1. Numbers in the block with no
                        // configured area are skipped.
                        if (_dicAreaData.TryGetValue(nAddress + n + 1, out ElementFound))
                        {
                            // Value changed ?
                            bool bChanged = false;
                            // Only bits 2 and 3 are used; test mode takes precedence over
                            // disabled.
                            bool bStatusFD = (RegValues[n] & 0x04) > 0; // Bit 2 => Disabled
                            bool bStatusDT = (RegValues[n] & 0x08) > 0; // Bit 3 => Test mode

                            ElementMode old_mode = ElementFound.Mode;
                            ElementMode new_mode = ElementMode.Normal;
                            if (bStatusDT)
                                new_mode = ElementMode.Test;
                            else if (bStatusFD)
                                new_mode = ElementMode.Disabled;

                            // Unlike element polling, a cached Unknown mode also counts as a
                            // change, so the first successful read reports every area.
                            if (new_mode != ElementFound.Mode)
                            {
                                bChanged = true;
                                ElementFound.Mode = new_mode;
                            }

                            // Notify panel changes
                            if (bChanged)
                            {
                                ElementFound.LastChange = DateTime.Now;
                                _dicAreaData[nAddress + n + 1] = ElementFound;
                                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Area changed: 0x{1:X}/{2} - Mode: {3}", TraceId(), (nRegister + n), (nAddress + n + 1), new_mode);
                                eEv.Element = ElementFound;
                                // Reports Disabled, Test, or Ok on a return to Normal.
                                if (new_mode == ElementMode.Disabled && old_mode != ElementMode.Disabled)
                                    eEv.Event = ElementEvent.Disabled;
                                else if (new_mode == ElementMode.Test && old_mode != ElementMode.Test)
                                    eEv.Event = ElementEvent.Test;
                                else if (new_mode == ElementMode.Normal && old_mode != ElementMode.Normal)
                                    eEv.Event = ElementEvent.Ok;
                                // Queued only for areas whose mode changed.
                                lElementChanged.Add(eEv);
                            }
                        }
                    }
                }
            }
            return true;
        }

        // Pool zone statuses
        //
        private bool PoolZonesStats(ref List<ElementChange> lElementChanged)
        {
            // Something to read...
            if (_dicZoneData.Count == 0)
                return true;

            // Package the zone reads
            List<AddressRange> lARanges = new List<AddressRange>();
            // Keys are zone numbers counted from 1, matching the 0x200 + number − 1 registers used
            // by ZoneEnable.
            int[] nElements = _dicZoneData.Keys.ToArray();
            GetAddressRanges(nElements, 125, ref lARanges);

            // Poll for each block of elements
            foreach (AddressRange ar in lARanges)
            {
                // Calculate address
                UInt16 nAddress = (UInt16)(ar.First - 1);
                // As for areas, the read spans every register from First to Last of the block.
                UInt16 nRange = (UInt16)(ar.Last - nAddress);
                UInt16 nRegister = (UInt16)(0x200 + nAddress);
                Console.WriteLine("Reading status: Zones - Address = {0}/{1} - Range = {2}", nRegister, nAddress + 1, nRange);

                Int16[] RegValues = null;
                // Read status registers: Start => End
                lock (_modbus)
                {
                    // Send Request
                    if (!_modbus.SendFc4(_nModbusAddress, nRegister, nRange, out RegValues))
                    {
                        // A failed block returns at once, leaving later blocks unread.
                        TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(), _modbus.LastError);
                        return false;
                    }
                    TraceMsg(eVerbosity.eDebug, "MODBUS[{3}] - Zones - Address = 0x{0:X}/{1} - Range = {2} ->  RX: {4}", nRegister, nAddress + 1, nRange, TraceId(), RegValues != null ? BitConverter.ToString(RegValues.SelectMany(x => BitConverter.GetBytes(x)).ToArray()) : "<null>");

                    ElementChange eEv = new ElementChange();
                    for (int n = 0; RegValues != null && n < RegValues.Length; n++)
                    {
                        ElementData ElementFound;
                        // Word n belongs to zone nAddress + n + 1.
                        if (_dicZoneData.TryGetValue(nAddress + n + 1, out ElementFound))
                        {
                            // Value changed ?
                            bool bChanged = false;
                            // Test mode takes precedence over the disabled bit, as for areas.
                            bool bStatusFD = (RegValues[n] & 0x04) > 0; // Bit 2 => Disable/Enable
                            bool bStatusDT = (RegValues[n] & 0x08) > 0; // Bit 3 => Test mode

                            ElementMode old_mode = ElementFound.Mode;
                            ElementMode new_mode = ElementMode.Normal;
                            if (bStatusDT)
                                new_mode = ElementMode.Test;
                            else if (bStatusFD)
                                new_mode = ElementMode.Disabled;

                            // Any difference from the cached mode, including Unknown, counts as a
                            // change.
                            if (new_mode != ElementFound.Mode)
                            {
                                bChanged = true;
                                ElementFound.Mode = new_mode;
                            }

                            // Notify panel changes
                            if (bChanged)
                            {
                                ElementFound.LastChange = DateTime.Now;
                                _dicZoneData[nAddress + n + 1] = ElementFound;
                                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Zone changed: 0x{1:X}/{2} - Mode: {3}", TraceId(), (nRegister + n), (nAddress + n + 1), new_mode);
                                eEv.Element = ElementFound;
                                // The same event rules as for areas: Disabled, Test, or Ok on a
                                // return to Normal.
                                if (new_mode == ElementMode.Disabled && old_mode != ElementMode.Disabled)
                                    eEv.Event = ElementEvent.Disabled;
                                else if (new_mode == ElementMode.Test && old_mode != ElementMode.Test)
                                    eEv.Event = ElementEvent.Test;
                                else if (new_mode == ElementMode.Normal && old_mode != ElementMode.Normal)
                                    eEv.Event = ElementEvent.Ok;
                                // Zone events follow area events in the list DoWork sends.
                                lElementChanged.Add(eEv);
                            }
                        }
                    }
                }
            }
            return true;
        }
    }
}

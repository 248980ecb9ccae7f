/*
 * Talks to one addressable panel over a MODBUS link. The public overrides write a single register
 * with function code 16 to press a panel key or to activate or enable a loop element. DoWork runs
 * a background loop that retries a lost connection every 30 seconds and, while connected, runs
 * three polls on separate intervals. PoolPanelStats reads the general status words, updates the
 * shared _bs… flags and fault detail bytes, and collects PanelEvent values. PoolElementStats and
 * PoolElementAV read per-loop blocks of element registers and keep _dicelDataByAddress and
 * _dicelDataById in step, and PoolElementStats also builds ElementChange records. Bus access is
 * serialised by locking _modbus, which ButtonActionKey and the polling thread both take, so no
 * poll request runs between a key write and its follow-up status read.
 */
using Belvofen.Nornerex.Diagnostic;

using System;
using System.Threading;

using System.Collections.Generic;

using System.Xml.Serialization;

namespace Belvofen.Nornerex.FenriZo
{
    /// <summary>
    /// Class that manages Nornerex Addressable Panels using MODBUS Protocol
    /// </summary>
    public class NornerexAddressablePanel : NornerexPanel
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="nId"></param>
        public NornerexAddressablePanel(long nId)
            : base(nId)
        {
            // Records the instance as the Addressable central type, storing the enum as its int
            // value in the inherited _nPanelType field.
            _nPanelType = (int)SystemCentralType.Addressable;
        }

        #region Inherited Members

        /// <summary>
        /// Modbus command to manage panel button activation - Function code 16
        /// </summary>
        /// <param name="key">Key to be actived</param>
        /// <returns>Status</returns>
        public override bool ButtonActionKey(PanelKey key)
        {
            // Check if connection is active
            if (!_modbus.Connected)
                return false;

            // Reached only while connected; a closed link returns false before anything is traced
            // or sent.
            TraceMsg(eVerbosity.eDebug, "MODBUS[{1}] - Panel button action - {0}",
                                 key.ToString(), TraceId());

			// Convert.ToInt16 takes the key enum's underlying numeric value and throws
			// OverflowException if that value does not fit in a short.
			short[] lValues = { Convert.ToInt16(key) };
            bool bRet = false;

            // The polling thread reads and sets the same status meanwhile: reset and pool under the same lock
            List<PanelEvent> lPanelEvents = new List<PanelEvent>();

            // Call MODBUS function code 16
            lock (_modbus)
            {
                // The write and the follow-up poll run under one lock on _modbus, the same object
                // the polling thread locks, so no thread poll can slip in between. The write
                // result is kept and returned, but the steps below run even when the write fails.
                bRet = _modbus.SendFc16(_nModbusAddress, 0x24, lValues);

                //Cuando el pulsador sea Reset reseteo los valores de Estados Generales
                if (key == PanelKey.Reset) ResetInternalStatus(true, false);

                // A Reset key first runs ResetInternalStatus(true, false), so the immediate
                // re-poll compares the panel words against the state that reset leaves and reports
                // any difference as events. The re-poll happens only when panel polling is enabled
                // (_nPoolingPanelStatus above zero), and its own success flag is ignored here.
                if (_nPoolingPanelStatus > 0)
                    PoolPanelStats(false, ref lPanelEvents);
            }
            // Events are raised after the lock is released, so handlers never run while holding
            // the bus lock. A poll that failed partway can still leave events in the list, and
            // those are raised too.
            if (lPanelEvents.Count > 0)
                InvokeOnEventPanelChangedStatus(_nId, lPanelEvents);

            // Reports only the outcome of the function code 16 write, not of the re-poll.
            return bRet;
        }

        /// <summary>
        /// Modbus command to activate or deactivate one panel element - Function code 16
        /// </summary>
        /// <param name="nId">Element identifier</param>
        /// <param name="bActivate">Activate / Deactivate</param>
        /// <returns></returns>
        public override bool ElementActivation(long nId, bool bActivate)
        {
            // Check if connection is active
            if (!_modbus.Connected)
                return false;


            ElementData pData;
            // Ids missing from _dicelDataById return false without bus traffic. For a known
            // element the register is 0x3000 + (Address − 1) + (Loop − 1) × 256, which gives each
            // loop a 256-register block; for example loop 2, address 5 yields 0x3000 + 4 + 256 =
            // 0x3104.
            if (!_dicelDataById.TryGetValue(nId, out pData))
                return false;

            // Priority area 'Activation of element' 
            ushort nRegister = (ushort)(0x3000 + (pData.Address - 1) + ((pData.Loop - 1) * 256));

            TraceMsg(eVerbosity.eDebug, "MODBUS[{4}] - Element at Loop[{0}] - Address = 0x{1:X}/{2} - {3}", 
                                 pData.Loop, 
                                 nRegister, pData.Address, 
                                 bActivate ? "activated" : "deactivated",
								 TraceId());

			// Convert.ToInt16 maps true to 1 and false to 0, the single value written to the
			// element register.
			short[] lValues = { Convert.ToInt16(bActivate) };

            // Call MODBUS function code 16
            lock (_modbus)
            {
                // Returning inside the lock releases it as the method exits. This method leaves
                // _dicelDataById and _dicelDataByAddress unchanged.
                return _modbus.SendFc16(_nModbusAddress, nRegister, lValues);
            }
        }

        /// <summary>
        /// Modbus command to enable or disable one panel element - Function code 16
        /// </summary>
        /// <param name="nId">Element identifier</param>
        /// <param name="bEnable">Enable/ Disable</param>
        /// <returns></returns>
        public override bool ElementEnable(long nId, bool bEnable)
        {
            // Check if connection is active
            if (!_modbus.Connected)
                return false;

            ElementData pData;
            // Same lookup and register layout as ElementActivation, but based at 0x4000; loop 2,
            // address 5 gives 0x4000 + 4 + 256 = 0x4104.
            if (!_dicelDataById.TryGetValue(nId, out pData))
                return false;

            // Priority area 'Start read of element'
            ushort nRegister = (ushort)(0x4000 + (pData.Address - 1) + ((pData.Loop - 1) * 256));

            TraceMsg(eVerbosity.eDebug, "MODBUS[{4}] - Element at Loop[{0}] - Address = 0x{1:X}/{2} - {3}",
                                 pData.Loop,
                                 nRegister, pData.Address,
                                 bEnable ? "enabled" : "disabled",
								 TraceId());
            
            bool bRet = true;

			short[] lValues = { Convert.ToInt16(bEnable) };

            // Call MODBUS function code 16
            lock (_modbus)
            {
                // When _bCOSMO is false and the write succeeded, the cached mode is updated right
                // away. When _bCOSMO is true, the cache keeps its current mode until
                // PoolElementStats reads a different one.
                bRet = _modbus.SendFc16(_nModbusAddress, nRegister, lValues);
                if (!_bCOSMO && bRet)
                {
                    // Do in memory changes
                    ElementData pdataOrg;
                    // Elements are keyed by Loop × 1000 + Address, so loop 2, address 5 is entry
                    // 2005.
                    if (bRet && _dicelDataByAddress.TryGetValue(pData.Loop * 1000 + pData.Address, out pdataOrg))
                    {
                        // Enable maps to Normal and disable to Disabled. The updated entry is
                        // stored under both its address key and its Id so the two maps agree. Both
                        // writes happen under the _modbus lock, which PoolElementStats also holds
                        // while it writes these maps.
                        pdataOrg.Mode = bEnable ? ElementMode.Normal : ElementMode.Disabled;
                        _dicelDataByAddress[pData.Loop * 1000 + pData.Address] = pdataOrg;
                        _dicelDataById[pdataOrg.Id] = pdataOrg;
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// See details in base class, but this class implement all types of power supply
        /// </summary>
        /// <param name="lFaults"></param>
        public override void GetPowerSupplyFaults(out List<PowerFaultType> lFaults)
        {
            // A fresh list is always assigned, so callers get an empty, non-null list when the
            // power supply fault flag is not set.
            lFaults = new List<PowerFaultType>();

            // Check if fault is active
            if (!_bsPowerSupplyFault.Status)
                return;

            // _byPowerFaultValue is the byte PoolPanelStats last read from register 0x25. Bit 0x01
            // adds MainSupply and bit 0x02 adds Ground, so a value of 3 yields both entries, and
            // all other bits are ignored.
            if ((_byPowerFaultValue & 0x01) > 0)
               lFaults.Add(PowerFaultType.MainSupply);
            if ((_byPowerFaultValue & 0x02) > 0)
               lFaults.Add(PowerFaultType.Ground);
        }
        #endregion
        
        #region Private Members
        
        /// <summary>
        /// Method executed on thread of class (MODBUS)
        /// </summary>
        protected override void DoWork()
        {
            // Set flag
            _bThreadRunning = true;

            // Varibles locales
            DateTime dtPoolingPanelStatus = DateTime.MinValue;
            // The panel and device status timestamps start at MinValue, so both polls fire on the
            // first connected pass. The AV timestamp starts at Now, so the first AV read waits one
            // full _nPoolingDeviceAV interval after the thread starts.
            DateTime dtPoolingDeviceStatus = DateTime.MinValue;
            DateTime dtPoolingDeviceAV = DateTime.Now;

            // bFirstTry limits UnableToConnect to one notification per run of failed attempts. It
            // is set back to true after each successful open.
            bool bFirstTry = true;
            // bFirstTimeConnect selects ConnetionEstablished for the first successful open of this
            // thread and ConnetionEstablishedBack for every later one.
            bool bFirstTimeConnect = true;
            // bJustConnected is set on a successful open. It is cleared at the end of the first
            // connected pass that does not end early on a lost connection. Combined with _bCOSMO,
            // it makes both status polls treat their current readings as changes.
            bool bJustConnected = false;

            bool bReadOk = true;

            // Lista de eventos a lanzar en la recepción de Estados
            List<PanelEvent> lPanelEvents = new List<PanelEvent>();
            // Lista de cambios de estado a lanzar en la recepción de Estados
            List<ElementChange> lElementChanged = new List<ElementChange>();

            // Each pass sleeps 15 ms, then either attempts a reconnect or runs the polls that are
            // due. Clearing _bThreadRun ends the loop, after which the link is closed and
            // _bThreadRunning is cleared.
            while (_bThreadRun)
            {
                // 'Sleep' to reduce CPU workload here
                Thread.Sleep(15);

                // If connection was lost, it tries to re-connect every 30 sec.
                if (!_modbus.Connected)
                {
                    // Comprueba si hace mas de 30 segundos desde la última pérdida de comunicación
                    if ((DateTime.Now - _dtLastComLost).TotalSeconds < 30.0)
                        continue;

                    // Try to connect depending of connection type 
                    if (_modbus.ConnectionType == Modbus.ConnType.TCP)
                    {
                        // A TCP reconnect needs a non-empty address and a positive port; if either
                        // is missing, nothing is attempted. _dtLastComLost is still refreshed
                        // below, so the next check waits another 30 seconds.
                        if (_sTcpIpAddress.Length > 0 && _nTcpIpPort > 0)
                            if (_modbus.Open(_sTcpIpAddress, _nTcpIpPort))
                            {
                                // _bsCommStatus is raised and bJustConnected is set before the
                                // event. ResetInternalStatus(true, false) runs after the event, so
                                // the first polls compare against the reset state.
                                _bsCommStatus.Status = true;
                                bJustConnected = true;
                                // Notify 'Connection Established'
                                InvokeOnEventConnection(_nId, bFirstTimeConnect ? (EventConnection.ConnetionEstablished) :
                                                                                  (EventConnection.ConnetionEstablishedBack));
                                // Mark as already connected - first time
                                bFirstTimeConnect = false;
                                bFirstTry = true;
                                // Reset all states to ensure sync
                                ResetInternalStatus(true, false);
                            }
                            else
                                // Notify 'Unable to connect'
                                if (bFirstTry)
                                {
                                    // Only the first failure after a success, or after the thread
                                    // starts, is reported. Later failures stay silent until a
                                    // connection succeeds again.
                                    InvokeOnEventConnection(_nId, EventConnection.UnableToConnect);
                                    // Mark as already tried
                                    bFirstTry = false;
                                }
                    }
                    else if (_modbus.ConnectionType == Modbus.ConnType.RTU)
                    {
                        // The serial reconnect mirrors the TCP branch, using the port name, baud
                        // rate, data bits, parity and stop bits; a blank port name skips the
                        // attempt.
                        if (_sSerialPort.Length > 0)
                            if (_modbus.Open(_sSerialPort, _nBaudRate, _nDataBits, _parity, _stopBits))
                            {
                                _bsCommStatus.Status = true;
                                bJustConnected = true;
                                // Notify 'Connection Established'
                                InvokeOnEventConnection(_nId, bFirstTimeConnect ? (EventConnection.ConnetionEstablished) :
                                                                                  (EventConnection.ConnetionEstablishedBack));
                                // Mark as already connected - first time
                                bFirstTimeConnect = false;
                                bFirstTry = true;
                                // Reset all states to ensure sync
                                ResetInternalStatus(true, false);
                            }
                            else
                                // Notify 'Unable to connect'
                                if (bFirstTry)
                                {
                                    InvokeOnEventConnection(_nId, EventConnection.UnableToConnect);
                                    // Mark as already tried
                                    bFirstTry = false;
                                }
                    }
                    // Set last com lost time
                    _dtLastComLost = DateTime.Now;
              }
                else
                {
                    // Check if pooling needed
                    if (_nPoolingPanelStatus > 0)
                       if ((DateTime.Now - dtPoolingPanelStatus).TotalMilliseconds >= _nPoolingPanelStatus)
                       {
                           // Update pooling timestamp
                           dtPoolingPanelStatus = DateTime.Now;

                           // Call to pool panel status - mas Estados Generales
                           lPanelEvents.Clear();
                           // The panel poll holds the _modbus lock here and again inside
                           // PoolPanelStats. C# lock is re-entrant on the same thread, so the
                           // nesting does not block. bJustConnected is passed only when _bCOSMO is
                           // set.
                           lock (_modbus)
                           {
                               bReadOk = PoolPanelStats((_bCOSMO && bJustConnected), ref lPanelEvents);
                           }
                           // A failed read counts as a lost connection only when the Modbus object
                           // itself reports it is disconnected. A failure on a live link is
                           // dropped, and the next poller still runs.
                           if (!bReadOk)
                           {
                               if (!_modbus.Connected)
                               {
                                   _bsCommStatus.Status = false;
                                   InvokeOnEventConnection(_nId, EventConnection.ConnetionLost);
                                   // Set last com lost time
                                   _dtLastComLost = DateTime.Now;
                                   // continue skips the remaining polls and the bJustConnected
                                   // reset. The next pass takes the reconnect branch, which waits
                                   // 30 seconds from _dtLastComLost.
                                   continue;
                               }
                           }
                           else
                           {
                               // Events are raised outside the lock and only after a successful
                               // poll; the list is then cleared so the next poll can reuse it.
                               if (lPanelEvents.Count > 0)
                               {
                                   InvokeOnEventPanelChangedStatus(_nId, lPanelEvents);
                                   lPanelEvents.Clear();
                               }
                           }
                       }

                    // Check if pooling needed
                    if (_nPoolingDeviceStatus > 0)
                       if ((DateTime.Now - dtPoolingDeviceStatus).TotalMilliseconds >= _nPoolingDeviceStatus)
                       {
                           // Update pooling timestamp
                           dtPoolingDeviceStatus = DateTime.Now;

                           // Call to pool device status
                           lock (_dicelDataById)
                           {
                               // The element poll holds _dicelDataById as a lock for the whole
                               // scan. Each chunk inside takes _modbus only for its own read, so
                               // ButtonActionKey can reach the bus between chunks.
                               lElementChanged.Clear();
                               bReadOk = PoolElementStats((_bCOSMO && bJustConnected), ref lElementChanged);
                           }
                           if (!bReadOk)
                           {
                               if (!_modbus.Connected)
                               {
                                   _bsCommStatus.Status = false;
                                   InvokeOnEventConnection(_nId, EventConnection.ConnetionLost);
                                   // Set last com lost time
                                   _dtLastComLost = DateTime.Now;
                                   continue;
                               }
                           }
                           else
                           {
                               if (lElementChanged.Count > 0)
                               {
                                   // The collected ElementChange records go out in one call per
                                   // poll, outside both locks.
                                   InvokeOnEventElementsChangedStatus(_nId, lElementChanged);
                                   lElementChanged.Clear();
                               }
                           }
                       }
                    // Check if pooling needed
                    if (_nPoolingDeviceAV > 0)
                        if ((DateTime.Now - dtPoolingDeviceAV).TotalMilliseconds >= _nPoolingDeviceAV)
                        {
                            // Update pooling timestamp
                            dtPoolingDeviceAV = DateTime.Now;

                            // Call to pool device AV
                            lock (_dicelDataById)
                            {
                                // PoolElementAV produces no events; only its result matters here,
                                // and a failure is handled like the other polls.
                                bReadOk = PoolElementAV();
                            }
                            if (!bReadOk)
                            {
                                if (!_modbus.Connected)
                                {
                                    _bsCommStatus.Status = false;
                                    InvokeOnEventConnection(_nId, EventConnection.ConnetionLost);
                                    // Set last com lost time
                                    _dtLastComLost = DateTime.Now;
                                    continue;
                                }
                            }
                        }
                    // Reset Flag
                    if (bJustConnected) bJustConnected = false;
               }
            }

            // Close connections
            _modbus.Close();

            // Unset flag
            _bThreadRunning = false;
        }

        /// <summary>
        /// Pool panel status
        /// </summary>
        /// <returns></returns>
        private bool PoolPanelStats(bool bJustConnected, ref List<PanelEvent> lPanelEvents)
        {
            short[] lRetValues = null;

            // Reads two registers starting at 0x20. Word 0 carries the mute, sounder and output
            // flags, and word 1 the fault summary flags. On a read error nothing is changed and
            // false is returned.
            lock (_modbus)
            {
                // Modbus command to read multiple registers
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Reading panel status: 0x20 and 0x21.", TraceId());
                if (!_modbus.SendFc3(_nModbusAddress, 0x20, 2, out lRetValues))
                {
                    TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(), _modbus.LastError);
                    return false;
                }
            }

            //Antes de realizar los cambios, me guardo los que había antes para poder detectar que se han producido cambios
            bool bOldPanelMuted = _bsPanelMuted.Status;
            bool bOldSoundersOn = _bsSoundersOn.Status;
            bool bOldSoundersMuted = _bsSoundersMuted.Status;
            bool bOldOutputDisabled = _bsOutputDisabled.Status;
            bool bOldSoundersDisabled = _bsSoundersDisabled.Status;
            bool bOldSoundersDelayed = _bsSoundersDelayed.Status;

            // The new values start as the current ones, so a reply shorter than two words leaves
            // the missing flags unchanged rather than cleared.
            bool bNewPanelMuted = _bsPanelMuted.Status;
            bool bNewSoundersOn = _bsSoundersOn.Status;
            bool bNewSoundersMuted = _bsSoundersMuted.Status;
            bool bNewOutputDisabled = _bsOutputDisabled.Status;
            bool bNewSoundersDisabled = _bsSoundersDisabled.Status;
            bool bNewSoundersDelayed = _bsSoundersDelayed.Status;

            // Primer Grupo de Estados Generales
            if (lRetValues.Length >= 1)
            {
                // Word 0 bits: 0x01 panel muted, 0x02 sounders on, 0x04 sounders muted, 0x20
                // output disabled, 0x40 sounders disabled, 0x80 sounders delayed; bits 0x08 and
                // 0x10 are not read. For example, 0x0083 sets panel muted, sounders on and
                // sounders delayed.
                bNewPanelMuted = (lRetValues[0] & 0x01) > 0;
                bNewSoundersOn = (lRetValues[0] & 0x02) > 0;
                bNewSoundersMuted = (lRetValues[0] & 0x04) > 0;
                bNewOutputDisabled = (lRetValues[0] & 0x20) > 0;
                bNewSoundersDisabled = (lRetValues[0] & 0x40) > 0;
                bNewSoundersDelayed = (lRetValues[0] & 0x80) > 0;
            }

            //Antes de realizar los cambios, me guardo los que había antes para poder detectar que se han producido cambios
            bool bOldGeneralFault = _bsGeneralFault.Status;
            bool bOldPowerSupplyFault = _bsPowerSupplyFault.Status;
            bool bOldPCBSoundersFault = _bsPCBSoundersFault.Status;
            bool bOldLoopsFault = _bsLoopsFault.Status;
            bool bOldNetworkFault = _bsNetworkFault.Status;

            bool bNewGeneralFault = _bsGeneralFault.Status;
            bool bNewPowerSupplyFault = _bsPowerSupplyFault.Status;
            bool bNewPCBSoundersFault = _bsPCBSoundersFault.Status;
            bool bNewLoopsFault = _bsLoopsFault.Status;
            bool bNewNetworkFault = _bsNetworkFault.Status;

            // Segundo Grupo de Estados Generales
            if (lRetValues.Length >= 2)
            {
                // Word 1 bits: 0x01 general fault, 0x02 power supply fault, 0x04 PCB sounders
                // fault, 0x08 loops fault, 0x10 network fault.
                bNewGeneralFault = (lRetValues[1] & 0x01) > 0;
                bNewPowerSupplyFault = (lRetValues[1] & 0x02) > 0;
                bNewPCBSoundersFault = (lRetValues[1] & 0x04) > 0;
                bNewLoopsFault = (lRetValues[1] & 0x08) > 0;
                bNewNetworkFault = (lRetValues[1] & 0x10) > 0;
            }
            // Set when any flag below changes. Together with bJustConnected, it decides whether
            // the PanelOk path is taken.
            bool bChangesInGeneralStatus = false;
            //Si se ha producido un cambio activo el flag de cambios en los estados generales y genero el evento correspondiente
            if (bNewPanelMuted != bOldPanelMuted)
            {
                _bsPanelMuted.Status = bNewPanelMuted;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Mutued status changed to: {1}.",
                                   TraceId(), _bsPanelMuted.Status);
                // Only the mute and sounders on/off changes add an event directly, and Muted is
                // added on both rising and falling edges. The other flag changes are stored and
                // traced, and they drive the PanelOk and fault-detail logic further down.
                lPanelEvents.Add(PanelEvent.Muted);
                bChangesInGeneralStatus = true;
            }

            if (bNewSoundersOn != bOldSoundersOn)
            {
                _bsSoundersOn.Status = bNewSoundersOn;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Sounders On status changed to: {1}.",
                                   TraceId(), _bsSoundersOn.Status);
                if (bNewSoundersOn) lPanelEvents.Add(PanelEvent.SoundersOn);
                else lPanelEvents.Add(PanelEvent.SoundersOff);
                bChangesInGeneralStatus = true;
            }

            if (bNewSoundersMuted != bOldSoundersMuted)
            {
                _bsSoundersMuted.Status = bNewSoundersMuted;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Sounders Muted status changed to: {1}.",
                                   TraceId(), _bsSoundersMuted.Status);
                bChangesInGeneralStatus = true;
            }

            if (bNewOutputDisabled != bOldOutputDisabled)
            {
                _bsOutputDisabled.Status = bNewOutputDisabled;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Output Disabled status changed to: {1}.",
                                   TraceId(), _bsOutputDisabled.Status);
                bChangesInGeneralStatus = true;
            }

            if (bNewSoundersDisabled != bOldSoundersDisabled)
            {
                _bsSoundersDisabled.Status = bNewSoundersDisabled;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Sounders Disabled status changed to: {1}.",
                                   TraceId(), _bsSoundersDisabled.Status);
                bChangesInGeneralStatus = true;
            }

            if (bNewSoundersDelayed != bOldSoundersDelayed)
            {
                _bsSoundersDelayed.Status = bNewSoundersDelayed;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Sounders Delayed status changed to: {1}.",
                                   TraceId(), _bsSoundersDelayed.Status);
                bChangesInGeneralStatus = true;
            }

            if (bNewGeneralFault != bOldGeneralFault)
            {
                _bsGeneralFault.Status = bNewGeneralFault;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel General Fault status changed to: {1}.",
                                   TraceId(), _bsGeneralFault.Status);
                bChangesInGeneralStatus = true;
            }

            if (bNewPowerSupplyFault != bOldPowerSupplyFault)
            {
                _bsPowerSupplyFault.Status = bNewPowerSupplyFault;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Panel Power Supply fault status changed to: {1}.",
                                   TraceId(), _bsPowerSupplyFault.Status);
                bChangesInGeneralStatus = true;
            }

            if (bNewPCBSoundersFault != bOldPCBSoundersFault)
            {
                _bsPCBSoundersFault.Status = bNewPCBSoundersFault;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - PCB Sounders Fault status changed to: {1}.",
                                   TraceId(), _bsPCBSoundersFault.Status);
                bChangesInGeneralStatus = true;
            }

            if (bNewLoopsFault != bOldLoopsFault)
            {
                _bsLoopsFault.Status = bNewLoopsFault;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Loops Fault status changed to: {1}.",
                                   TraceId(), _bsLoopsFault.Status);
                bChangesInGeneralStatus = true;
            }

            if (bNewNetworkFault != bOldNetworkFault)
            {
                _bsNetworkFault.Status = bNewNetworkFault;
                TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Network Fault status changed to: {1}.",
                                   TraceId(), _bsNetworkFault.Status);
                bChangesInGeneralStatus = true;
            }

            // Genero el evento PanelOK si se ha producido (bChangesInGeneralStatus == true) o acaba de hacerse la conexión con
            //  el panel (Justconnected = true) y
            //              no hay ninguna condición de fallo ( ninguno de los estados generales de fallo activo )

            if (( bChangesInGeneralStatus || bJustConnected) &&
                (!bNewGeneralFault && !bNewPowerSupplyFault && !bNewPCBSoundersFault && !bNewLoopsFault && !bNewNetworkFault))
            {
                // Si el único evento de cambio en los estados generales 
                if (lPanelEvents.Count != 1 || (!lPanelEvents.Contains(PanelEvent.Muted) &&
                                               !lPanelEvents.Contains(PanelEvent.SoundersOn) &&
                                               !lPanelEvents.Contains(PanelEvent.SoundersOff)))
                {
                    // The PanelOk path is taken when something changed or the link is fresh, and
                    // none of the five new fault bits is set. PanelOk is added unless the list
                    // holds exactly one event that is Muted, SoundersOn or SoundersOff, so a lone
                    // mute toggle on a healthy panel reports only Muted. A power fault clearing
                    // with nothing else changed leaves the list empty and adds PanelOk.
                    lPanelEvents.Add(PanelEvent.PanelOk);
                }
                
                // Reset Fault Flag
                _bsGeneralFault.Status = false;
                // Clears the fault flags and zeroes the stored fault detail bytes, so the next
                // fault the panel reports is compared against zero and raises its detail event.
                _bsPowerSupplyFault.Status = false;
                _bsPCBSoundersFault.Status = false;
                _bsLoopsFault.Status = false;
                _bsNetworkFault.Status = false;

                // Reset fault values
                _byPowerFaultValue = 0;
                // Both PCB bytes and all 32 loop bytes are cleared, although the loop read below
                // fills only the first 8. The return that follows skips every detail register
                // read.
                for (int nI = 0; nI < 2; nI++) _byPCBFaultValue[nI] = 0;
                for (int nI = 0; nI < 32; nI++) _byLoopFaultValue[nI] = 0;
                _byNetworkFaultValue = 0;

                // Sale
                return true;
            }

            // GeneralFault is raised only on a rising edge; a general fault that clears raises
            // nothing by itself.
            if ((bNewGeneralFault != bOldGeneralFault) && bNewGeneralFault)
            {
                lPanelEvents.Add(PanelEvent.GeneralFault);
            }

            // Status changed?
            if ((bNewPowerSupplyFault != bOldPowerSupplyFault) || (bNewPCBSoundersFault != bOldPCBSoundersFault))
            {
                // Chooses the smallest read that covers the changed fault groups. If both power
                // and PCB changed, three registers are read from 0x25; power only reads one at
                // 0x25; PCB only reads two from 0x26. nRegister and nRegLength then tell the
                // parsing below which words are present.
                ushort nRegister = 0;
                ushort nRegLength = 0x01;

                if ((bNewPowerSupplyFault != bOldPowerSupplyFault) && (bNewPCBSoundersFault != bOldPCBSoundersFault))
                {
                    TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Reading panel power faults and PCB sounders faults: 0x25 -> 0x27.", TraceId());
                    nRegister = 0x25;
                    nRegLength = 0x03;
                }
                else if (bNewPowerSupplyFault != bOldPowerSupplyFault)
                {
                    TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Reading panel power faults: 0x25.", TraceId());
                    nRegister = 0x25;
                    nRegLength = 0x01;
                }
                else if (bNewPCBSoundersFault != bOldPCBSoundersFault)
                {
                    TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Reading panel PCB sounders faults: 0x26 -> 0x27.", TraceId());
                    nRegister = 0x26;
                    nRegLength = 0x02;
                }

                // Read Fault information
                lock (_modbus)
                {
                    // Modbus command to read multiple registers
                    if (!_modbus.SendFc3(_nModbusAddress, nRegister, nRegLength, out lRetValues))
                    {
                        TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(), _modbus.LastError);
                        return false;
                    }
                }

                if (nRegister == 0x25)
                {
                    // Has value for power fault
                    byte byPowerFaultValue = Convert.ToByte(lRetValues[0]);
                    // Convert.ToByte throws OverflowException for a word outside 0–255, unlike the
                    // masked conversions further down. PowerFault is raised when the detail byte
                    // differs from the stored one, whether the fault set or cleared. A summary bit
                    // change that leaves the byte the same raises nothing.
                    if (byPowerFaultValue != _byPowerFaultValue)
                    {
                        lPanelEvents.Add(PanelEvent.PowerFault);
                    }
                    _byPowerFaultValue = byPowerFaultValue;
                }

                if ((nRegister == 0x26) || (nRegLength == 0x03))
                {
                    // Has any or both value for pcb fault
                    int iDelta = (nRegister == 0x25) ? 1 : 0;
                    // This branch runs for the PCB-only read (start 0x26) and the combined read
                    // (length 3). In the combined read the PCB words sit at indexes 1 and 2
                    // (iDelta 1); in the PCB-only read they sit at 0 and 1. Only the low byte of
                    // each word is kept.
                    byte byPCBFaultValueA = Convert.ToByte(lRetValues[iDelta] & 0xFF);
                    byte byPCBFaultValueB = Convert.ToByte(lRetValues[iDelta + 1] & 0xFF);
                    // At most one PCBSoundersFault event is added, even when both bytes changed;
                    // both stored bytes are updated afterwards either way.
                    if (byPCBFaultValueA != _byPCBFaultValue[0])
                    {
                        lPanelEvents.Add(PanelEvent.PCBSoundersFault);
                    }
                    else if (byPCBFaultValueB != _byPCBFaultValue[1])
                    {
                        lPanelEvents.Add(PanelEvent.PCBSoundersFault);
                    }
                    _byPCBFaultValue[0] = byPCBFaultValueA;
                    _byPCBFaultValue[1] = byPCBFaultValueB;
                }
            }

            // Status changed?
            if (bNewLoopsFault != bOldLoopsFault)
            {
                lock (_modbus)
                {
                    // Modbus command to read multiple registers
                    TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Reading loop faults: 0x50 -> 0x57", TraceId());
                    if (!_modbus.SendFc3(_nModbusAddress, 0x50, 8, out lRetValues))
                    {
                        TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(), _modbus.LastError);
                        return false;
                    }
                }
                // bChangesInGeneralStatus is reused here as a "some loop byte changed" flag. Its
                // earlier value is no longer needed once the PanelOk path has been passed.
                bChangesInGeneralStatus = false;
                // Eight registers from 0x50 fill _byLoopFaultValue[0..7] with their low bytes. One
                // LoopsFault event is added if any of them differs from the stored value.
                for (int nI = 0; nI < 8; nI++)
                {
                    // Has value for loop fault
                    byte byLoopFaultValue = Convert.ToByte(lRetValues[nI] & 0xFF);
                    if (byLoopFaultValue != _byLoopFaultValue[nI])
                    {
                        bChangesInGeneralStatus = true;
                    }
                    _byLoopFaultValue[nI] = byLoopFaultValue;
                }
                if (bChangesInGeneralStatus) lPanelEvents.Add(PanelEvent.LoopsFault);
            }

            // Status changed?
            if (bNewNetworkFault != bOldNetworkFault)
            {
                lock (_modbus)
                {
                    // Modbus command to read multiple registers
                    TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Reading network faults: 0x81", TraceId());
                    if (!_modbus.SendFc3(_nModbusAddress, 0x81, 1, out lRetValues))
                    {
                        TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(), _modbus.LastError);
                        return false;
                    }
                }

                // Has value for fault
                byte byNetworkFaultValue = Convert.ToByte(lRetValues[0]);
                // The network detail is one register at 0x81, converted with Convert.ToByte as for
                // power. NetworkFault is raised only when that byte differs from the stored one.
                if (byNetworkFaultValue != _byNetworkFaultValue)
                {
                    lPanelEvents.Add(PanelEvent.NetworkFault);
                }
                _byNetworkFaultValue = byNetworkFaultValue;
            }
            // A detail read failure above returns false after the summary flags were already
            // stored and some events added. Each caller decides whether to raise those events.
            return true;
        }

        /// <summary>
        /// Pool element status
        /// </summary>
        /// <returns></returns>
        private bool PoolElementStats(bool bJustConnected, ref List<ElementChange> lElementChanged)
        {
            // Scans every loop in _dicMaxAddressByLoop, reading the element status area in chunks
            // of at most 120 registers. A failed chunk returns false at once, so later chunks and
            // loops go unread for this poll. Elements already processed keep their updates, and
            // their entries stay in lElementChanged.
            foreach (KeyValuePair<int, AddressRange> pLoop in _dicMaxAddressByLoop)
            {
                // nAddress is zero-based (First − 1), and the chunk length is Last − nAddress + 1
                // capped at 120. With First 1 and Last 200, the reads are 120 registers at
                // nAddress 0, then 81 at nAddress 120. nAddress then equals 201, the length
                // computes to 0, and the loop stops.
                ushort nAddress = (ushort)(pLoop.Value.First - 1);
                ushort nRange = Math.Min((ushort)(pLoop.Value.Last - nAddress + 1), (ushort)120);

                while (nRange > 0)
                {
                    // Each loop owns a 256-register block above 0x200; loop 3 with nAddress 0
                    // starts at 0x200 + 512 = 0x400.
                    ushort nRegister = (ushort)(0x200 + nAddress + ((pLoop.Key - 1) * 256));
                    TraceMsg(eVerbosity.eDebug, "MODBUS[{4}] - Reading status: Loop[{0}] - Address = 0x{1:X}/{2} - Range = {3}", pLoop.Key, nRegister, nAddress + 1, nRange, TraceId());

                    short[] lRetValues = null;

                    // The _modbus lock covers both the read and the cache updates for this chunk,
                    // and it is released between chunks.
                    lock (_modbus)
                    {
                        // Modbus command to read multiple registers
                        if (!_modbus.SendFc3(_nModbusAddress, nRegister, nRange, out lRetValues))
                        {
                            TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(), _modbus.LastError);
                            return false;
                        }

                        // Deliver bus again to check events
                        ElementChange pElementChange = new ElementChange();
                        for (int nI = 0; ((lRetValues != null) && (nI < lRetValues.Length)); nI++)
                        {
                            ElementData pData;
                            // Word nI of the chunk belongs to the element at 1-based address
                            // nAddress + nI + 1 on this loop, looked up with the Loop × 1000 +
                            // Address key. For loop 2, nAddress 120 and nI 5, the key is 2126.
                            // Addresses with no configured element are skipped.
                            if (_dicelDataByAddress.TryGetValue(pLoop.Key * 1000 + nAddress + nI + 1, out pData))
                            {
                                bool bChanges = false;
                                ElementMode nOldMode = pData.Mode;
                                // Each status word holds the mode in its high byte, and fault
                                // (0x01), alarm (0x02) and technical event (0x04) in its low bits.
                                // For example, 0x0103 gives mode value 1 with fault and alarm set.
                                ElementMode nMode = (ElementMode)(lRetValues[nI] >> 8);
                                bool bFault = ((lRetValues[nI] & 0x01) > 0);
                                bool bAlarm = ((lRetValues[nI] & 0x02) > 0);
                                bool bTechnicalEvent = ((lRetValues[nI] & 0x04) > 0);
                                bool bOldFault = pData.Fault;
                                bool bOldAlarm = pData.Alarm;
                                bool bOldTechnicalEvent = pData.TechnicalEvent;

                                // Check changes
                                if ((nMode != pData.Mode &&
                                      pData.Mode != ElementMode.Unknown) ||
                                    (pData.TechnicalEvent != bTechnicalEvent ||
                                     pData.Fault != bFault ||
                                     pData.Alarm != bAlarm))
                                {
                                    // A mode difference counts as a change only when the stored
                                    // mode is not Unknown, so leaving Unknown does not by itself
                                    // mark a change. Any difference in the three flags does count.
                                    bChanges = true;
                                }
                                // Update data
                                pData.Mode = nMode;
                                // The new values are applied to pData but written back into both
                                // maps only when a change was found or bJustConnected is set.
                                pData.Fault = bFault;
                                pData.Alarm = bAlarm;
                                pData.TechnicalEvent = bTechnicalEvent;
                                if (bChanges || bJustConnected)
                                {
                                    // LastChange is stamped with the time of this poll, not a time
                                    // reported by the panel.
                                    pData.LastChange = DateTime.Now;
                                    _dicelDataByAddress[pLoop.Key * 1000 + nAddress + nI + 1] = pData;
                                    _dicelDataById[pData.Id] = pData;

                                    // The event is the first match in this priority order: newly
                                    // Disabled, newly technical event, newly alarm, newly fault,
                                    // newly Test, newly Normal (Enabled), then Ok for a Normal
                                    // element with neither fault nor alarm. An element that gains
                                    // both alarm and fault in one poll reports Alarm.
                                    pElementChange.Element = pData;
                                    if (nMode == ElementMode.Disabled && nOldMode != ElementMode.Disabled)
                                    {
                                        pElementChange.Event = ElementEvent.Disabled;
                                    }
                                    else if (bTechnicalEvent && !bOldTechnicalEvent)
                                    {
                                        pElementChange.Event = ElementEvent.TechnicalEvent;
                                    }
                                    else if (bAlarm && !bOldAlarm)
                                    {
                                        pElementChange.Event = ElementEvent.Alarm;
                                    }
                                    else if (bFault && !bOldFault)
                                    {
                                        pElementChange.Event = ElementEvent.Fault;
                                    }
                                    else if (nMode == ElementMode.Test && nOldMode != ElementMode.Test)
                                    {
                                        pElementChange.Event = ElementEvent.Test;
                                    }
                                    else if (nMode == ElementMode.Normal && nOldMode != ElementMode.Normal)
                                    {
                                        pElementChange.Event = ElementEvent.Enabled;
                                    }
                                    else if (!bFault && !bAlarm && nMode == ElementMode.Normal)
                                    {
                                        pElementChange.Event = ElementEvent.Ok;
                                    }
                                    else
                                    {
                                        // No rule matched, for example when a fault clears while
                                        // the element stays in Test mode. The new data is still
                                        // stored in both maps, but only a trace is written and no
                                        // change is added.
                                        TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Device change ignored: 0x{1:X}/{2} - Fault: {3} - Alarm: {4} - Technical: {5}  Mode: {6}",
                                                TraceId(),
                                                nRegister + nI,
                                                nAddress + nI + 1,
                                                pData.Fault, pData.Alarm, pData.TechnicalEvent, pData.Mode);
                                        continue;
                                    }
                                    TraceMsg(eVerbosity.eDebug, "MODBUS[{0}] - Device changed: 0x{1:X}/{2} - Fault: {3} - Alarm: {4} - Technical: {5}  Mode: {6}",
                                                        TraceId(),
                                                        nRegister + nI,
                                                        nAddress + nI + 1,
                                                        pData.Fault, pData.Alarm, pData.TechnicalEvent, pData.Mode);
                                    lElementChanged.Add(pElementChange);
                                }
                            }
                        }
                    }

                    // Moves past the registers just read and recomputes the remaining length the
                    // same way as the initial calculation.
                    nAddress += nRange;
                    nRange = Math.Min((ushort)(pLoop.Value.Last - nAddress + 1), (ushort)120);
                }
            }
            // true means every chunk of every loop was read.
            return true;
        }

        /// <summary>
        /// Pool AV element value 
        /// </summary>
        /// <returns></returns>
        private bool PoolElementAV()
        {
            // Walks the same per-loop chunks as PoolElementStats but in the block above 0x1000;
            // loop 2 with nAddress 0 starts at 0x1000 + 256 = 0x1100. It does no change detection
            // and raises no events.
            foreach (KeyValuePair<int, AddressRange> pLoop in _dicMaxAddressByLoop)
            {
                ushort nAddress = (ushort)(pLoop.Value.First - 1);
                ushort nRange = Math.Min((ushort)(pLoop.Value.Last - nAddress + 1), (ushort)120);

                while (nRange > 0)
                {
                    ushort nRegister = (ushort)(0x1000 + nAddress + ((pLoop.Key - 1) * 256));
                    TraceMsg(eVerbosity.eDebug, "MODBUS[{4}] - Reading AV: Loop[{0}] - Address = 0x{1:X}/{2} - Range = {3}", pLoop.Key, nRegister, nAddress + 1, nRange, TraceId());

                    short[] lRetValues = null;

                    lock (_modbus)
                    {
                        // Modbus command to read multiple registers
                        if (!_modbus.SendFc3(_nModbusAddress, nRegister, nRange, out lRetValues))
                        {
                            TraceMsg(eVerbosity.eError, "MODBUS[{0}] - Error: {1}.", TraceId(), _modbus.LastError);
                            // A failed chunk returns false at once, so the remaining loops get no
                            // fresh AV values in this poll.
                            return false;
                        }

                        // Deliver bus again to check events
                        for (int nI = 0; ((lRetValues != null) && (nI < lRetValues.Length)); nI++)
                        {
                            ElementData pData;
                            if (_dicelDataByAddress.TryGetValue(pLoop.Key * 1000 + nAddress + nI + 1, out pData))
                            {
                                // Update data
                                pData.AV = (byte)(lRetValues[nI] & 0xff);
                                // The low byte of each word becomes the element's AV value. It is
                                // written back under both keys on every read, whatever the
                                // previous value was.
                                _dicelDataByAddress[pLoop.Key * 1000 + nAddress + nI + 1] = pData;
                                _dicelDataById[pData.Id] = pData;
                            }
                        }
                    }

                    nAddress += nRange;
                    nRange = Math.Min((ushort)(pLoop.Value.Last - nAddress + 1), (ushort)120);
                }
            }
            return true;
        }
        #endregion
    }
}

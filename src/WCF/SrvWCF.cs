/*
 * Exposes the server's core to remote clients over a single net.tcp WCF endpoint. Each public W*
 * operation forwards to SrvCore, its _srvPanel or its _calm, and turns the outcome, or any
 * exception it catches, into a CommunicationResult. One instance serves all clients at once, so
 * client callback channels and pending upload names are kept in concurrent dictionaries, keyed by
 * client guid and by WCF session id. Clients subscribe through WSubscribeCallBacks so that
 * CallBackNewSysEvent and CallBackResetSystemCentral can push changes to them. An upload takes two
 * calls from the same session, in order: WPutFileName and then WPutFile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Belvofen.Nornerex.FenriZo.WCF
{
    /// <summary>
    /// A single shared instance is needed because Start passes this object straight to ServiceHost.
    /// Multiple concurrency lets client calls run in parallel on it, which is why the shared state
    /// below uses concurrent collections.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    class SrvWCF : ISrvWCF
    {
        /// <summary>
        /// A new host is created by each Start. Stop closes it but leaves the reference set.
        /// </summary>
        private ServiceHost _host;
        /// <summary>
        /// Callback channels keyed by the guid each client passes to WSubscribeCallBacks.
        /// Subscribing again with the same guid replaces the earlier channel.
        /// </summary>
        private ConcurrentDictionary<string, ISrvWCFCallBack> _dicCBRegistered = new ConcurrentDictionary<string, ISrvWCFCallBack>();
        private SrvCore _srvCore;
        /// <summary>
        /// Set only after Open succeeds and cleared by Stop. IsRunning reports nothing else.
        /// </summary>
        private bool _bRunning;
        /// <summary>
        /// Holds the target name between WPutFileName and WPutFile. The entry is removed when an
        /// upload uses it.
        /// </summary>
        private ConcurrentDictionary<string, string> _dicNextPutFileName = new ConcurrentDictionary<string, string>(); // By client session

        public SrvWCF(SrvCore core)
        {
            _srvCore = core;
        }

        /// <summary>
        /// Stop runs first so that a restart closes any earlier host before a new one opens on the
        /// configured port. Failures are traced and reported as false rather than thrown.
        /// </summary>
        public bool Start()
        {
            try
            {
                Stop();
                _host = new ServiceHost(this);
                // The address is built from the port in the core's settings, with a fixed service
                // path appended.
                string url = "net.tcp://localhost:" + _srvCore._settings.Port + "/NornerexService";
                _host.AddServiceEndpoint(typeof(ISrvWCF), GetBindings(), url);

                _host.Credentials.WindowsAuthentication.AllowAnonymousLogons = true;
                _host.Open();
                // Mono's ServiceHost.Open leaves an ambient transaction on this thread, which new SQLite connections would join.
                System.Transactions.Transaction.Current = null;

                _bRunning = true;
                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.Start: Exception " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Builds a binding without transport security that buffers whole messages. Every size
        /// limit and reader quota is raised to its maximum, so whole files and long status lists
        /// fit in one message. Sends and receives time out after 10 minutes. Reliable session
        /// settings are touched only when the binding exposes that object.
        /// </summary>
        NetTcpBinding GetBindings()
        {
            var retVal = new NetTcpBinding();

            retVal.Security.Mode = SecurityMode.None;
            retVal.TransferMode = TransferMode.Buffered;
            retVal.MaxBufferSize = Int32.MaxValue;
            retVal.MaxBufferPoolSize = Int32.MaxValue;
            retVal.MaxReceivedMessageSize = Int32.MaxValue;
            retVal.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            if (retVal.ReliableSession != null) retVal.ReliableSession.Enabled = false;
            retVal.ReceiveTimeout = new TimeSpan(0, 10, 0);
            retVal.SendTimeout = new TimeSpan(0, 10, 0);
            if (retVal.ReliableSession != null) retVal.ReliableSession.InactivityTimeout = TimeSpan.MaxValue;

            return retVal;
        }
        /// <summary>
        /// Does nothing before the first Start. Otherwise it waits up to 5 seconds for the host to
        /// close.
        /// </summary>
        public void Stop()
        {
            if (_host == null) return;
            _host.Close(new TimeSpan(0, 0, 5));
            _bRunning = false;
        }
        public bool IsRunning()
        {
            return _bRunning;
        }
        /// <summary>
        /// Pushes the event to each subscribed client in turn. A client whose call throws is
        /// collected and removed after the loop, so one dead connection neither stops the others
        /// nor is retried on the next event.
        /// </summary>
        internal void CallBackNewSysEvent(SysEvent evt)
        {
            List<String> lstDel = new List<string>();
            foreach (KeyValuePair<string, ISrvWCFCallBack> cb in _dicCBRegistered)
            {
                try
                {
                    cb.Value.WCBNewSysEvent(evt);
                }
                catch (Exception)
                {
                    lstDel.Add(cb.Key);
                    Trace.TraceWarning("Connection lost with client.");
                }
            }
            foreach (string s in lstDel)
            {
                _dicCBRegistered.TryRemove(s, out _);
            }
        }
        /// <summary>
        /// Uses the same broadcast and pruning as CallBackNewSysEvent, here to announce the reset
        /// of a system central.
        /// </summary>
        internal void CallBackResetSystemCentral(SystemCentral sc)
        {
            List<String> lstDel = new List<string>();
            foreach (KeyValuePair<string, ISrvWCFCallBack> cb in _dicCBRegistered)
            {
                try
                {
                    cb.Value.WCBResetSystemCentral(sc);
                }
                catch (Exception)
                {
                    lstDel.Add(cb.Key);
                    Trace.TraceWarning("Connection lost with client.");
                }
            }
            foreach (string s in lstDel)
            {
                _dicCBRegistered.TryRemove(s, out _);
            }
        }
        #region Callback WCF
        /// <summary>
        /// Takes the callback channel of the calling session, so this only works when it is called
        /// over the duplex contract. The guid is the key later used by WUnsubscribeCallBacks.
        /// </summary>
        public CommunicationResult WSubscribeCallBacks(String guid)
        {
            _dicCBRegistered[guid] = OperationContext.Current.GetCallbackChannel<ISrvWCFCallBack>();
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// An unknown guid is ignored and still returns Ok.
        /// </summary>
        public CommunicationResult WUnsubscribeCallBacks(String guid)
        {
            _dicCBRegistered.TryRemove(guid, out _);
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Does no work. A successful round trip is the whole answer.
        /// </summary>
        public CommunicationResult WKeepAlive(String guid)
        {
            return CommunicationResult.Ok;
        }
        #endregion CallBack
        #region ISrvWCF
        /// <summary>
        /// Launches a hidden, elevated shell that stops the service; when restarting, it then
        /// starts the service again. The &amp; runs the start command whatever the stop command
        /// returned. Ok only means the shell was launched, because the call returns before the
        /// service actually stops.
        /// </summary>
        public CommunicationResult WServiceControlStop(bool bRestart)
        {
            Trace.TraceInformation("SrvWCF.WServiceControlStop(" + bRestart + ")");
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = "cmd.exe";
                startInfo.Verb = "runas";
                startInfo.UseShellExecute = true;
                if (bRestart)
                {
                    startInfo.Arguments = "/C net stop fenrizo & sc start fenrizo";
                }
                else
                {
                    startInfo.Arguments = "/C net stop fenrizo";
                }

                Process.Start(startInfo);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWCF.WServiceControlStop(" + bRestart + ")=" + e.Message);
                return CommunicationResult.Error;
            }

            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Paths that begin with Maps\ or Backup\ are taken relative to the service folder; any
        /// other path is used as given. In both cases the full path must lie under _sBasePath
        /// followed by a backslash. The whole file is read into memory. Any failure, including a
        /// refused path, returns null instead of an error code.
        /// </summary>
        public Stream WGetFile(string sPath)
        {
            Stream retVal = null;
            try
            {
                string sFilePath = sPath;
                // For example, with _sBasePath "C:\Srv", "Maps\a.png" becomes "C:\Srv\Maps\a.png".
                if (sPath.StartsWith(@"Maps\") || sPath.StartsWith(@"Backup\")) sFilePath = _srvCore._sBasePath + "\\" + sPath;
                // Only files inside the service folder.
                if (!Path.GetFullPath(sFilePath).StartsWith(_srvCore._sBasePath + "\\")) throw new UnauthorizedAccessException(sPath);

                retVal = new MemoryStream(File.ReadAllBytes(sFilePath));
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WGetFile: Exception " + e.Message);
                return null;
            }
            return retVal;
        }
        /// <summary>
        /// First half of an upload. Stores the name for the caller's WCF session, replacing any
        /// earlier name that has not been used yet.
        /// </summary>
        public CommunicationResult WPutFileName(string sFileName)
        {
            _dicNextPutFileName[OperationContext.Current.SessionId] = sFileName;
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Second half of an upload, which must come from the same session as WPutFileName. The
        /// stored name is taken and removed, so each WPutFileName covers exactly one upload.
        /// </summary>
        public CommunicationResult WPutFile(System.IO.Stream ft)
        {
            string sNextPutFileName;
            // A missing or empty name returns Error without a trace entry, and nothing is written.
            if (!_dicNextPutFileName.TryRemove(OperationContext.Current.SessionId, out sNextPutFileName) || sNextPutFileName.Length == 0) return CommunicationResult.Error;
            try
            {
                string sFilePath = sNextPutFileName;
                if (sNextPutFileName.StartsWith(@"Maps\") || sNextPutFileName.StartsWith(@"Backup\")) sFilePath = _srvCore._sBasePath + "\\" + sNextPutFileName;
                else if(sNextPutFileName.StartsWith(@".\")) {
                    // Strips the ".\" prefix, so ".\cfg\a.xml" is written to _sBasePath +
                    // "\cfg\a.xml".
                    sNextPutFileName = sNextPutFileName.Substring(2);
                    sFilePath = _srvCore._sBasePath + "\\" + sNextPutFileName;
                }

                // Only files inside the service folder.
                if (!Path.GetFullPath(sFilePath).StartsWith(_srvCore._sBasePath + "\\")) throw new UnauthorizedAccessException(sNextPutFileName);
                // Missing folders are created before writing. File.Create overwrites any existing
                // file.
                Directory.CreateDirectory(Path.GetDirectoryName(sFilePath));
                using (FileStream outputFile = File.Create(sFilePath))
                {
                    ft.CopyTo(outputFile);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WPutFile: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// The out values start as empty and -1, so they are defined even if the core throws. Error
        /// reports only an exception; nRet carries the core's own result code.
        /// </summary>
        public CommunicationResult WBackupSystem(out string sFileName, out int nRet, User user)
        {
            sFileName = "";
            nRet = -1;
            try
            {
                _srvCore.BackupSystem(out sFileName, out nRet, user);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WBackupSystem: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Same pattern as WBackupSystem. nRet stays -1 if the core throws.
        /// </summary>
        public CommunicationResult WRestoreSystem(String sFileName, out int nRet, User user)
        {
            nRet = -1;
            try
            {
                _srvCore.RestoreSystem(sFileName, out nRet, user);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WRestoreSystem: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// nOptions is passed to the core unchanged. Error only reports an exception.
        /// </summary>
        public CommunicationResult WFactoryResetSystem(int nOptions, out int nRet, User user)
        {
            nRet = -1;
            try
            {
                _srvCore.FactoryResetSystem(nOptions, out nRet, user);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WFactoryResetSystem: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        public CommunicationResult WVersionCheck(String sClientVersion, out String sMinClientVersion, out String sServerVersion, out bool bOK)
        {
            bOK = false;
            sMinClientVersion = "1.4.0.3";
            sServerVersion = "";
            try
            {
                sServerVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                bOK = true;
                String[] sClt = sClientVersion.Split('.');
                String[] sMin = sMinClientVersion.Split('.');
                for (int n = 0; n < sClt.Length; n++)
                {
                    // A non-numeric field throws, and so does a fifth client field reached after
                    // four equal ones, because the minimum has only four fields. Both cases return
                    // Error.
                    if (Convert.ToInt32(sClt[n]) != Convert.ToInt32(sMin[n]))
                    {
                        if (Convert.ToInt32(sClt[n]) < Convert.ToInt32(sMin[n]))
                        {
                            bOK = false;
                        }
                        break;
                    }
                }
                if (!bOK)
                {
                    Trace.TraceWarning("Client version {0} not sported by server version {1}, minimum version {2}!", sClientVersion, sServerVersion, sMinClientVersion);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WVersionCheck: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// bOK carries the core's answer. Error only means the core threw.
        /// </summary>
        public CommunicationResult WSystemCentralCommand(SystemCentral sc, SystemCentralCmd cmd, User user, out bool bOK)
        {
            bOK = false;
            try
            {
                bOK = _srvCore.SystemCentralCommand(sc, cmd, user);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WSystemCentralCommand: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Enable and Disable are routed to SysDeviceEnable with its last argument true, the same
        /// call WSysDeviceEnable makes. Every other command goes to SysDeviceCommand.
        /// </summary>
        public CommunicationResult WSysDeviceCommand(SysDevice dev, SysDeviceCmd cmd, User user, out bool bOK)
        {
            bOK = false;
            try
            {
                if (cmd == SysDeviceCmd.Enable || cmd == SysDeviceCmd.Disable)
                    bOK = _srvCore.SysDeviceEnable(dev, cmd == SysDeviceCmd.Enable, user, true);
                else
                    bOK = _srvCore.SysDeviceCommand(dev, cmd, user);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WSysDeviceCommand: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Only Enable, Disable and Test act on the area. Any other command leaves bOK false but
        /// still returns Ok.
        /// </summary>
        public CommunicationResult WSysAreaCommand(SysArea area, SysDeviceCmd cmd, User user, out bool bOK)
        {
            bOK = false;
            try
            {
                if (cmd == SysDeviceCmd.Enable || cmd == SysDeviceCmd.Disable)
                    bOK = _srvCore.SysAreaEnable(area, cmd == SysDeviceCmd.Enable, user);
                else if(cmd == SysDeviceCmd.Test)
                    bOK = _srvCore.SysAreaTest(area, user);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WSysAreaCommand: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Makes the same core call as the Enable and Disable commands of WSysDeviceCommand.
        /// </summary>
        public CommunicationResult WSysDeviceEnable(SysDevice dev, bool bEnable, User user, out bool bOK)
        {
            bOK = false;
            try
            {
                bOK = _srvCore.SysDeviceEnable(dev, bEnable, user, true);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.SysDeviceEnable: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Follows the same routing as WSysAreaCommand: only Enable, Disable and Test act on the
        /// group, and any other command returns Ok with bOK false.
        /// </summary>
        public CommunicationResult WSysDevGroupCommand(SysDevGroup dev, SysDeviceCmd cmd, User user, out bool bOK)
        {
            bOK = false;
            try
            {
                if (cmd == SysDeviceCmd.Enable || cmd == SysDeviceCmd.Disable)
                    bOK = _srvCore.SysDevGroupEnable(dev, cmd == SysDeviceCmd.Enable, user);
                else if (cmd == SysDeviceCmd.Test)
                    bOK = _srvCore.SysDevGroupTest(dev, user);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WSysDevGroupEnable: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Passes the central to the panel layer. Any exception becomes Error.
        /// </summary>
        public CommunicationResult WLoadSystemCentral(SystemCentral sc)
        {
            try
            {
                _srvCore._srvPanel.LoadSystemCentral(sc);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WLoadSystemCentral: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        public CommunicationResult WUnloadSystemCentral(SystemCentral sc)
        {
            try
            {
                _srvCore._srvPanel.UnloadSystemCentral(sc);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WUnloadSystemCentral: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Same wrapper shape as the central load and unload calls, applied to a single device.
        /// </summary>
        public CommunicationResult WLoadSysDevice(SysDevice sc)
        {
            try
            {
                _srvCore._srvPanel.LoadSysDevice(sc);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WLoadSysDevice: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        public CommunicationResult WUnloadSysDevice(SysDevice sc)
        {
            try
            {
                _srvCore._srvPanel.UnloadSysDevice(sc);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WUnloadSysDevice: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// status starts as a new instance, so a value is returned even when the panel throws.
        /// </summary>
        public CommunicationResult WGetSystemCentralLedStatus(long nId, out SystemCentralLedStatus status)
        {
            status = new SystemCentralLedStatus();
            try
            {
                _srvCore._srvPanel.GetSystemCentralLedStatus(nId, out status);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WGetSystemCentralLedStatus: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Lists serial ports through the WMI MSSerial_PortName class. A WMI error returns Error.
        /// NotImplementedException falls back to SerialPort.GetPortNames and still returns Ok.
        /// Other exceptions are not caught here.
        /// </summary>
        public CommunicationResult WGetSerialPorts(out List<string> list)
        {
            list = new List<string>();
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSSerial_PortName"))
                using (System.Management.ManagementObjectCollection queryCollection = searcher.Get())
                {
                    foreach (System.Management.ManagementObject queryObj in queryCollection)
                    {
                        list.Add(queryObj["PortName"].ToString());
                    }
                }
            }
            catch (System.Management.ManagementException e)
            {
                Trace.TraceError("SrvWcf.WGetSerialPorts: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            catch (NotImplementedException)
            {
                // No WMI on this platform (Mono): the serial ports it knows.
                list.AddRange(System.IO.Ports.SerialPort.GetPortNames());
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// No exception is caught in this method. An unknown id still returns Ok, with an empty
        /// device and AV left at int.MaxValue, so callers must inspect the contents.
        /// </summary>
        public CommunicationResult WGetSysDeviceStatus(long nId, out SysDeviceExt sdx)
        {
            sdx = new SysDeviceExt();
            sdx.Device = new SysDevice();
            sdx.AV = int.MaxValue;
            if (!_srvCore.QuerySysDevice(nId, out sdx.Device)) return CommunicationResult.Ok;

            // The status starts as Ok. A soft-disabled central then forces SoftDisabled without
            // asking the panel; otherwise the panel updates sdx in place.
            sdx.Device.Status = SysDeviceStatus.Ok;
            SystemCentral sc;
            _srvCore.QuerySystemCentral(sdx.Device.RefSystemCentral, out sc);
            if (sc.SoftDisabled)
            {
                sdx.Device.Status = SysDeviceStatus.SoftDisabled;
            }
            else
            {
                _srvCore._srvPanel.GetSysDeviceStatus(ref sdx);
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// The panel supplies the status entries. Each entry is then replaced by the full device
        /// record from the database, keeping only the panel's Status.
        /// </summary>
        public CommunicationResult WGetSysDevicesStatus(long nRefSystemCentral, long nRefSysDevGroup, out List<SysDeviceExt> list)
        {
            list = new List<SysDeviceExt>();
            try
            {
                
                List<SysDevice> devs = new List<SysDevice>();
                // Both ids zero means every central. Only a group id means the group's own central
                // is used. Otherwise the given central is used, and the device query is filtered
                // by that central alone.
                if (nRefSystemCentral == 0 && nRefSysDevGroup == 0)
                {
                    List<SystemCentral> lstSC;
                    _srvCore.QuerySystemCentral("", out lstSC);
                    foreach (SystemCentral sc in lstSC)
                    {
                        _srvCore._srvPanel.GetSysDevicesStatus(sc.Id, 0, ref list);
                        _srvCore.QuerySysDevice("", out devs);
                    }
                }
                else if (nRefSystemCentral == 0 && nRefSysDevGroup != 0)
                {
                    SysDevGroup sdg;
                    _srvCore.QuerySysDevGroup(nRefSysDevGroup, out sdg);
                    _srvCore._srvPanel.GetSysDevicesStatus(sdg.RefSystemCentral, nRefSysDevGroup, ref list);
                    _srvCore.QuerySysDevice("refSysDevGroup=" + nRefSysDevGroup, out devs);
                }
                else
                {
                    _srvCore._srvPanel.GetSysDevicesStatus(nRefSystemCentral, nRefSysDevGroup, ref list);
                    _srvCore.QuerySysDevice("refSystemCentral=" + nRefSystemCentral, out devs);
                }
                
                // Duplicate device ids throw here. A panel entry whose id has no database record
                // throws at the lookup below. Both cases return Error.
                var dicDevices = devs.ToDictionary(x => x.Id);
                // Each element is written back after it is changed, which keeps the change when
                // the element type is a value type.
                for(int n=0; n<list.Count; n++)
                {
                    SysDeviceExt ext = list[n];
                    ext.Device = dicDevices[list[n].Device.Id];
                    ext.Device.Status = list[n].Device.Status;
                    list[n] = ext;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WGetSysDevicesStatus: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// An unknown id returns Ok with a new SysDevGroup. A soft-disabled central overrides the
        /// group's status. A group already marked Disabled keeps that status without asking the
        /// panel. Otherwise the panel updates Status in place.
        /// </summary>
        public CommunicationResult WGetSysDevGroupStatus(long nId, out SysDevGroup sd)
        {
            sd = new SysDevGroup();
            try
            {
                if (!_srvCore.QuerySysDevGroup(nId, out sd)) return CommunicationResult.Ok;
                SystemCentral sc;
                _srvCore.QuerySystemCentral(sd.RefSystemCentral, out sc);
                if (sc.SoftDisabled)
                {
                    sd.Status = SysDeviceStatus.SoftDisabled;
                }
                else if(sd.Status != SysDeviceStatus.Disabled)
                {
                    _srvCore._srvPanel.GetSysDevGroupStatus(sd, ref sd.Status);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WGetSysDevGroupStatus: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        public CommunicationResult WGetSysDevGroupsStatus(long nRefSystemCentral, out List<SysDevGroup> list)
        {
            list = new List<SysDevGroup>();
            try
            {
                List<SysDevGroup> gs;
                // "refSystemCentral = refSystemCentral" is true for every row that has a value, so
                // the filter only adds the ordering by name.
                if (nRefSystemCentral == 0) _srvCore.QuerySysDevGroup("refSystemCentral = refSystemCentral ORDER BY SysDevGroupName", out gs);
                else _srvCore.QuerySysDevGroup("refSystemCentral=" + nRefSystemCentral + " ORDER BY SysDevGroupName", out gs);
                // Each group is reloaded by id through WGetSysDevGroupStatus. Its result code is
                // ignored, so a failing group is still added in whatever state it was left.
                foreach (SysDevGroup sd in gs)
                {
                    SysDevGroup sdx;
                    WGetSysDevGroupStatus(sd.Id, out sdx);
                    list.Add(sdx);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WGetSysDevGroupsStatus: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// There is no found check here. Whatever QuerySystemCentral leaves in sc is used, and the
        /// soft-disabled flag takes precedence over the panel status.
        /// </summary>
        public CommunicationResult WGetSystemCentralStatus(long nId, out SystemCentral sc)
        {
            sc = new SystemCentral();
            try
            {
                _srvCore.QuerySystemCentral(nId, out sc);
                if (sc.SoftDisabled)
                {
                    sc.Status = SystemCentralStatus.SoftDisabled;
                }
                else
                {
                    _srvCore._srvPanel.GetSystemCentralStatus(sc, ref sc.Status);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WGetSystemCentralStatus: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        public CommunicationResult WGetSystemsCentralStatus(out List<SystemCentral> list)
        {
            list = new List<SystemCentral>();
            try
            {
                // Uses the same always-true filter as the group list, here only to sort by
                // description. Each entry is written back after its status is set.
                _srvCore.QuerySystemCentral("IdSystemCentral=IdSystemCentral ORDER BY SysDescription", out list);
                for (int n = 0; n < list.Count; n++)
                {
                    SystemCentral sc = list[n];
                    if(sc.SoftDisabled)
                    {
                        sc.Status = SystemCentralStatus.SoftDisabled;
                    }
                    else
                    {
                        _srvCore._srvPanel.GetSystemCentralStatus(sc, ref sc.Status);
                    }
                    list[n] = sc;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WGetSystemsCentralStatus: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Areas are sorted by Number and reloaded one by one. Status errors for individual areas
        /// are not reported.
        /// </summary>
        public CommunicationResult WGetSysAreasStatus(out List<SysArea> list)
        {
            list = new List<SysArea>();
            try
            {
                List<SysArea> lstA;
                _srvCore.QuerySysArea("Id = Id ORDER BY Number", out lstA);
                foreach (SysArea sa in lstA)
                {
                    SysArea sdx;
                    WGetSysAreaStatus(sa.Id, out sdx);
                    list.Add(sdx);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WGetSysAreasStatus: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        public CommunicationResult WGetSysAreaStatus(long nId, out SysArea sa)
        {
            sa = new SysArea();
            try
            {
                // A missing area returns Ok with a new SysArea. Unlike centrals and groups, the
                // status comes from the panel without a soft-disabled check.
                if (!_srvCore.QuerySysArea(nId, out sa)) return CommunicationResult.Ok;

                _srvCore._srvPanel.GetSysAreaStatus(sa, ref sa.Status);
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvWcf.WGetSysAreaStatus: Exception " + e.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// There is no try block. An exception from the core reaches the WCF layer instead of
        /// becoming Error.
        /// </summary>
        public CommunicationResult WGetDisabledSysDevices(out List<SysDevice> list)
        {
            list = new List<SysDevice>();
            _srvCore.GetDisabledSysDevices(ref list);
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// The three flags are passed to the core unchanged. As above, exceptions are not caught.
        /// </summary>
        public CommunicationResult WGetActiveSysEvents(bool bAlarm, bool bTechnical, bool bFault, out List<SysEvent> list)
        {
            list = new List<SysEvent>();
            _srvCore.GetActiveSysEvents(bAlarm, bTechnical, bFault, ref list);
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Starts as the placeholder text, which reaches the client if GetLocalUID leaves the value
        /// unchanged.
        /// </summary>
        public CommunicationResult WLicenceGetHostUID(out String sHostUID)
        {
            sHostUID = "<ERROR>";
            _srvCore._calm.GetLocalUID(ref sHostUID);
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// bResult is _calm's answer, and the error text is read only on failure. Ok is returned
        /// either way.
        /// </summary>
        public CommunicationResult WLicenceActivate(String sAppId, String sClientName, String sHostUID, bool bUpgrade, out bool bResult, out String sLastError)
        {
            sLastError = "";
            bResult = _srvCore._calm.Activate(sAppId, sClientName, sHostUID, bUpgrade);
            if (!bResult)
            {
                sLastError = _srvCore._calm.GetLastErrorText();
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// The file name is taken relative to the service folder. Afterwards the status is polled
        /// every 500 ms, up to 10 times (about 5 seconds), until it differs from the value before
        /// activation. If it never changes, bResult and sLastError stay as FileActivate left them.
        /// </summary>
        public CommunicationResult WLicenceFileActivate(String sFile, out bool bResult, out String sLastError)
        {
            CALM.LicenceStatus prevStatus = _srvCore._calm.Status;
            sLastError = "";
            bResult = _srvCore._calm.FileActivate(_srvCore._sBasePath + @"\" + sFile);
            if (!bResult)
            {
                sLastError = _srvCore._calm.GetLastErrorText();
            }
            //Wait for CALM to change status
            for (int n = 0; n < 10; n++)
            {
                System.Threading.Thread.Sleep(500);
                CALM.LicenceStatus ls = _srvCore._calm.Status;
                if (prevStatus != ls)
                {
                    // The first change decides the result. This relies on the declaration order of
                    // LicenceStatus placing licensed states at or above FullLicensed.
                    bResult = ls >= CALM.LicenceStatus.FullLicensed;
                    if (bResult)
                    {
                        break;
                    }
                    else
                    {
                        // Maps each locked state to its resource message. Any state not listed
                        // gets the generic text.
                        if (ls == CALM.LicenceStatus.NotLicensed)
                        {
                            sLastError = Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_Activation_LockedNoLicense;
                        }
                        else if (ls == CALM.LicenceStatus.LockedTamperedFile)
                        {
                            sLastError = Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_Activation_LockedTampered;
                        }
                        else if (ls == CALM.LicenceStatus.LockedInvalidAppType)
                        {
                            sLastError = Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_Activation_LockedInvalidAppType;
                        }
                        else if (ls == CALM.LicenceStatus.LockedInvalidUID)
                        {
                            sLastError = Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_Activation_LockedInvalidUID;
                        }
                        else if (ls == CALM.LicenceStatus.LockedExpired)
                        {
                            sLastError = Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_Activation_LockedExpired;
                        }
                        else if (ls == CALM.LicenceStatus.LockedPartnersRejected)
                        {
                            sLastError = Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_Activation_LockedPartnersRejected;
                        }
                        else if (ls == CALM.LicenceStatus.LockedInvalidAppVersion)
                        {
                            sLastError = Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_Activation_LockedInvalidAppVer;
                        }
                        else
                        {
                            sLastError = Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_Activation_LockedUnknwon;
                        }
                        break;
                    }
                }
            }
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Registers the calling machine before it receives licence data. A known UUID has its
        /// LastAccess refreshed. A new UUID is inserted only while the stored count is below
        /// LicenceMaxNumberOfPC. For example, with a limit of 3 and 3 stored clients, a fourth UUID
        /// gets ClientRejected, while the three known ones still pass.
        /// </summary>
        public CommunicationResult WLicenceCurrentStatus(RemoteClientInfo ri, out CALM.LicenceStatus status, out CALM.LicenceData licence)
        {
            licence = new CALM.LicenceData();
            status = CALM.LicenceStatus.NotLicensed;
            AuthorizedClient ac = new AuthorizedClient();
            List<AuthorizedClient> lAC;
            _srvCore.QueryAuthorizedClient("", out lAC);
            foreach (AuthorizedClient a in lAC)
            {
                // UUIDs are compared without regard to case, using the current culture.
                if (string.Equals(a.UUID, ri.UUID, StringComparison.CurrentCultureIgnoreCase))
                {
                    ac = a;
                    break;
                }
            }
            // This relies on a fresh AuthorizedClient having Id 0 when no stored client matched.
            if (ac.Id == 0)
            {//new client
                if (lAC.Count >= _srvCore.LicenceMaxNumberOfPC())
                {//max number of client
                    // On rejection the out values keep NotLicensed and an empty licence.
                    return CommunicationResult.ClientRejected;
                }
                ac = new AuthorizedClient();
                ac.UUID = ri.UUID;
                ac.LastAccess = DateTime.Now;
                _srvCore.InsertAuthorizedClient(ac);
            }
            else
            {
                ac.LastAccess = DateTime.Now;
                _srvCore.UpdateAuthorizedClient(ac);
            }
            status = _srvCore._calm.Status;
            licence = _srvCore._calm.Licence;
            return CommunicationResult.Ok;
        }
        /// <summary>
        /// The filter goes to the core unchanged. Error only when the core returns false;
        /// exceptions are not caught. The other query wrappers below follow the same shape.
        /// </summary>
        public CommunicationResult WQueryAuthorizedClient(String sSqlFilter, out List<AuthorizedClient> list)
        {
            if (_srvCore.QueryAuthorizedClient(sSqlFilter, out list)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WDeleteAuthorizedClient(AuthorizedClient obj, User user)
        {
            if (_srvCore.DeleteAuthorizedClient(obj, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        /// <summary>
        /// The year and month are passed along with the filter.
        /// </summary>
        public CommunicationResult WQuerySysEvent(int nYear, int nMonth, String sSqlFilter, out List<SysEvent> list)
        {
            if (_srvCore.QuerySysEvent(nYear, nMonth, sSqlFilter, out list)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WQuerySysDevice(string sSqlFilter, out List<SysDevice> list)
        {
            if (_srvCore.QuerySysDevice(sSqlFilter, out list)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WQuerySysDevGroup(string sSqlFilter, out List<SysDevGroup> list)
        {
            if (_srvCore.QuerySysDevGroup(sSqlFilter, out list)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WQuerySysArea(string sSqlFilter, out List<SysArea> list)
        {
            if (_srvCore.QuerySysArea(sSqlFilter, out list)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WQuerySysNode(string sSqlFilter, out List<SysNode> list)
        {
            if (_srvCore.QuerySysNode(sSqlFilter, out list)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WQuerySystemCentral(string sSqlFilter, out List<SystemCentral> list)
        {
            if (_srvCore.QuerySystemCentral(sSqlFilter, out list)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WQueryMapLocal(string sSqlFilter, out List<MapLocal> list)
        {
            if (_srvCore.QueryMapLocal(sSqlFilter, out list)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WQueryMapIcon(string sSqlFilter, out List<MapIcon> list)
        {
            if (_srvCore.QueryMapIcon(sSqlFilter, out list)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WQueryUser(string sSqlFilter, out List<User> list)
        {
            if (_srvCore.QueryUser(sSqlFilter, out list)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        /// <summary>
        /// Looks the user up by name, with single quotes doubled for the SQL string literal. An
        /// empty password matches only a user stored without a password.
        /// </summary>
        public CommunicationResult WUserLogin(string sUser, string sPassword, RemoteClientInfo ri, out User user)
        {
            user = new User();
            List<User> list;
            if (!_srvCore.QueryUser("name='" + (sUser ?? "").Replace("'", "''") + "'", out list)) return CommunicationResult.Error;

            if(list.Count>0)
            {
                if (sPassword.Length == 0 && list[0].Password.Length == 0) {//Unprotected user
                    user = list[0];
                }
                else if (list[0].Password.Length > 0)
                {
                    // The stored value is Base64 of a 16-byte salt followed by a 20-byte hash. For
                    // example, a 36-byte value gives the salt in bytes 0 to 15 and the expected
                    // hash in bytes 16 to 35.
                    byte[] pbPass = Convert.FromBase64String(list[0].Password);
                    byte[] salt = new byte[16];
                    Array.Copy(pbPass, 0, salt, 0, 16);
                    // Derives 20 bytes with PBKDF2 (HMAC-SHA1 by default in this class) over 10000
                    // iterations, using the stored salt.
                    Rfc2898DeriveBytes hasher = new Rfc2898DeriveBytes(sPassword, salt, 10000);
                    byte[] pbHash = hasher.GetBytes(20);
                    for (int n = 0; n < 20; n++)
                    {
                        if (pbPass[n + 16] != pbHash[n])
                        {
                            // On a mismatch, user stays the new User() and the result is still Ok.
                            // The same happens for an unknown name, or for a password given to a
                            // user stored without one. Callers tell success from failure by the
                            // returned user.
                            return CommunicationResult.Ok;
                        }
                    }
                    user = list[0];
                }
            }

            // Only a successful login is logged. The event gets AckBy set to the system text,
            // AckAt at DateTime.MaxValue, and an empty User as the actor.
            if (user.Id > 0)
            {
                SysEvent evt = new SysEvent();
                evt.DateTime = DateTime.Now;
                evt.DateTimeCentral = DateTime.Now;
                evt.EventType = SysEventType.Event;
                evt.Description = Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_UserLoginDesc;
                evt.Details = string.Format(Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_UserLoginDetails, sUser, ri.UUID);
                evt.AckBy = Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_System;
                evt.AckAt = DateTime.MaxValue;
                long nId;
                _srvCore.InsertUpdateSysEvent(evt, true, out nId, new User());
            }

            return CommunicationResult.Ok;
        }
        /// <summary>
        /// Logs the logout whether or not that user logged in. The event has the same shape as the
        /// login event.
        /// </summary>
        public CommunicationResult WUserLogout(string sUser, RemoteClientInfo ri)
        {
            SysEvent evt = new SysEvent();
            evt.DateTime = DateTime.Now;
            evt.DateTimeCentral = DateTime.Now;
            evt.EventType = SysEventType.Event;
            evt.Description = Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_UserLogoutDesc;
            evt.Details = string.Format(Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_UserLogoutDetails, sUser, ri.UUID);
            evt.AckBy = Belvofen.Nornerex.FenriZo.Properties.Resources.SrvCore_System;
            evt.AckAt = DateTime.MaxValue;
            long nId;
            _srvCore.InsertUpdateSysEvent(evt, true, out nId, new User());
            return CommunicationResult.Ok;
        }
        #endregion ISrvWCF
        #region Entities
        /// <summary>
        /// The insert wrappers pass true to the core's InsertUpdate method and return the new id.
        /// The update wrappers pass false and discard the id. The delete wrappers forward directly.
        /// Each returns Error only when the core returns false; exceptions are not caught.
        /// </summary>
        public CommunicationResult WInsertSystemCentral(SystemCentral obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateSystemCentral(obj, true, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WUpdateSystemCentral(SystemCentral obj, User user)
        {
            long nId = 0;
            if (_srvCore.InsertUpdateSystemCentral( obj, false, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WDeleteSystemCentral(SystemCentral obj, User user)
        {
            if (_srvCore.DeleteSystemCentral(obj, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        /// <summary>
        /// Events added here go through the same InsertUpdateSysEvent call that login and logout
        /// logging use.
        /// </summary>
        public CommunicationResult WInsertSysEvent(SysEvent obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateSysEvent(obj, true, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WUpdateSysEvent(SysEvent obj, User user)
        {
            long nId = 0;
            if (_srvCore.InsertUpdateSysEvent(obj, false, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WInsertSysDevice(SysDevice obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateSysDevice(obj, true, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WUpdateSysDevice(SysDevice obj, User user)
        {
            long nId = 0;
            if (_srvCore.InsertUpdateSysDevice(obj, false, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WDeleteSysDevice(SysDevice obj, User user)
        {
            if (_srvCore.DeleteSysDevice(obj, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WInsertSysArea(SysArea obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateSysArea(obj, true, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WUpdateSysArea(SysArea obj, User user)
        {
            long nId = 0;
            if (_srvCore.InsertUpdateSysArea(obj, false, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WDeleteSysArea(SysArea obj, User user)
        {
            if (_srvCore.DeleteSysArea(obj, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WInsertSysNode(SysNode obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateSysNode(obj, true, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WUpdateSysNode(SysNode obj, User user)
        {
            long nId = 0;
            if (_srvCore.InsertUpdateSysNode(obj, false, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WDeleteSysNode(SysNode obj, User user)
        {
            if (_srvCore.DeleteSysNode(obj, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WInsertSysDevGroup(SysDevGroup obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateSysDevGroup(obj, true, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WUpdateSysDevGroup(SysDevGroup obj, User user)
        {
            long nId = 0;
            if (_srvCore.InsertUpdateSysDevGroup(obj, false, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WDeleteSysDevGroup(SysDevGroup obj, User user)
        {
            if (_srvCore.DeleteSysDevGroup(obj, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WInsertMapIcon(MapIcon obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateMapIcon(obj, true, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WUpdateMapIcon(MapIcon obj, User user)
        {
            long nId = 0;
            if (_srvCore.InsertUpdateMapIcon(obj, false, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WDeleteMapIcon(MapIcon obj, User user)
        {
            if (_srvCore.DeleteMapIcon(obj, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WInsertMapLocal(MapLocal obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateMapLocal(obj, true, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WUpdateMapLocal(MapLocal obj, User user)
        {
            long nId = 0;
            if (_srvCore.InsertUpdateMapLocal(obj, false, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WDeleteMapLocal(MapLocal obj, User user)
        {
            if (_srvCore.DeleteMapLocal(obj, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        /// <summary>
        /// Both arguments are User objects. The first is the record to write; the second is passed
        /// on as the core's user argument.
        /// </summary>
        public CommunicationResult WInsertUser(User obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateUser(obj, true, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WUpdateUser(User obj, User user)
        {
            long nId = 0;
            if (_srvCore.InsertUpdateUser(obj, false, out nId, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        public CommunicationResult WDeleteUser(User obj, User user)
        {
            if (_srvCore.DeleteUser(obj, user)) return CommunicationResult.Ok;
            else return CommunicationResult.Error;
        }
        #endregion
    }
}

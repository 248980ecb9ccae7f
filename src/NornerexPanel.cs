/*
 * Keeps a cached picture of a panel's state (panel flags, fault bytes, areas, zones and addressed
 * loop elements), answers queries from that cache, and leaves panel commands and polling to
 * virtual hooks. A caller sets the link with SetModbusProperties and then SetTCPCommProperties or
 * SetRTUCommProperties, registers areas, zones and elements, and calls Start, which runs DoWork on
 * a new thread until Stop. Elements sit in two dictionaries, one by id and one by a loop/address
 * key, and a lock on _dicelDataById guards both. ElementData is a struct, so each dictionary holds
 * its own copy and every writer has to store the changed value in both. Changes go out through
 * three events raised by the protected Invoke helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;

// Code implements xFace panel communication protocol in modbus RTU

namespace Belvofen.Nornerex.FenriZo
{
  public class NornerexPanel
  {
    /// <summary>
    /// A flag paired with the time it last changed. Because this is a struct, the public properties
    /// below return copies, so a caller who sets Status on one of them does not touch the panel's
    /// own field.
    /// </summary>
    public struct BoolStatus
    {
      public BoolStatus(bool bVal, DateTime dt)
      {
        bStatus = bVal;
        LastChange = dt;
      }

      private bool bStatus;
      public bool Status
      {
        get { return bStatus; }
        // Every assignment stamps DateTime.Now, even when the value is unchanged.
        // ResetInternalStatus therefore refreshes LastChange on all flags it clears.
        set
        {
          bStatus = value;
          LastChange = DateTime.Now;
        }
      }
      public DateTime LastChange;
    }

    public delegate void EventConnection_Delegate(long nId, EventConnection ev);
    /// <summary>
    /// Several names share a value. StartedLoop and both ConnetionEstablished names equal Connected
    /// (0), and the Reconnected group all equal 2, so a handler sees only the number and cannot
    /// tell the aliases apart.
    /// </summary>
    public enum EventConnection : int
    {
      Connected = 0,
      ConnetionLost,
      Reconnected,
      UnableToConnect,
      StartedLoop = Connected,
      ConnetionEstablished = Connected,
      ConnetionEstablishedBack = Reconnected,
      ConnetionRestored = Reconnected,
      ConnectionResumed = Reconnected
    }

    public enum PanelEvent : int
    {
      PanelOk = 1,
      GeneralFault,
      PowerFault,
      PCBSoundersFault,
      LoopsFault,
      NetworkFault,
      Muted,
      SoundersOn,
      SoundersOff
    }
    public enum PowerFaultType : int
    {
      MainSupply = 1,
      Ground,
      FuseFault,
      VoltageLow,
      BatteryMissing,
      BatteryFault,
      BatteryNoCharge
    }
    public enum LoopFaultType : int
    {
      Disabled = 1,
      CACCFault,
      COMMFault
    }
    public enum NetworkFaultType : int
    {
      NetworkFault = 1,
      NodeLost,
      Topology
    }
    public delegate void EventPanelChangedStatus_Delegate(long nId, List<PanelEvent> lPanelEvents);

    public struct ElementData
    {
      public long Id;
      public long ZoneId;
      public long AreaId;
      public ElementMode Mode;
      public bool Alarm;
      public bool Fault;
      public bool TechnicalEvent;
      public byte AV;
      public int Loop;
      public int Address;
      public DateTime LastChange;
      public bool ConvDetectorAlarm;
      public bool ConvCallPointAlarm;
    }
    /// <summary>
    /// Enabled is another name for Normal. Unknown (65535) is what the getters report for an id
    /// that is not registered and what ResetInternalStatus gives devices.
    /// </summary>
    public enum ElementMode : int
    {
      Normal = 0,
      Enabled = Normal,
      Disabled = 1,
      Test = 2,
      Activated = 3,
      Unknown = 65535
    }
    public struct ElementChange
    {
      public ElementData Element;
      public ElementEvent Event;
    }
    public delegate void EventElementChangedStatus_Delegate(long nId, List<ElementChange> lElementsChanged);
    public enum ElementEvent : int
    {
      Ok = 1,
      Alarm,
      Fault,
      Disabled,
      Enabled,
      Test,
      AV,
      AlarmMCP,
      AlarmDetetor,
      TechnicalEvent,
      Activated
    }
    public enum PanelKey : int
    {
      Reset = 1,
      Mute,
      SoundersOn,
      SounderOff
    }

    /// <summary>
    /// The lowest and highest address seen on one loop, widened as elements are added.
    /// </summary>
    protected struct AddressRange
    {
      public int First;
      public int Last;
    }

    protected long _nId;
    protected int _nPanelType;
    protected bool _bThreadRunning;
    protected bool _bThreadRun;
    protected byte _nModbusAddress;
    protected Parity _parity;
    protected bool _bCOSMO;
    protected byte _byPowerFaultValue;
    protected byte _byNetworkFaultValue;

    /// <summary>
    /// Any one panel talks through this single instance. The Set*Properties methods change its
    /// settings and close it when the link settings differ.
    /// </summary>
    protected Modbus _modbus = new Modbus();
    protected int _nPoolingDeviceStatus = 5000;
    protected int _nPoolingDeviceAV = 10000;
    protected int _nPoolingPanelStatus = 5000;
    protected DateTime _dtLastComLost = DateTime.Now - new TimeSpan(0, 0, 25);
    /// <summary>
    /// Elements keyed by their id. This dictionary is also the lock object for the element and
    /// range dictionaries.
    /// </summary>
    protected Dictionary<long, ElementData> _dicelDataById = new Dictionary<long, ElementData>();
    /// <summary>
    /// The same elements keyed by Loop * 1000 + Address, so loop 2, address 15 gives 2015. Keys
    /// stay distinct only while addresses are below 1000.
    /// </summary>
    protected Dictionary<int, ElementData> _dicelDataByAddress = new Dictionary<int, ElementData>();
    protected Dictionary<int, AddressRange> _dicMaxAddressByLoop = new Dictionary<int, AddressRange>();
    /// <summary>
    /// Keyed by area number. Each entry carries only AreaId and status fields; Id stays 0.
    /// </summary>
    protected Dictionary<int, ElementData> _dicAreaData = new Dictionary<int, ElementData>();
    /// <summary>
    /// Keyed by zone group number. Each entry carries only ZoneId and status fields.
    /// </summary>
    protected Dictionary<int, ElementData> _dicZoneData = new Dictionary<int, ElementData>();

    protected string _sTcpIpAddress = "";
    protected int _nTcpIpPort = 502;
    protected string _sSerialPort = "";
    protected int _nBaudRate = 9600;
    protected int _nDataBits = 8;
    protected StopBits _stopBits = StopBits.One;

    public byte ModbusAddress
    {
      get { return _nModbusAddress; }
    }

    public string TcpIpAddress
    {
      get { return _sTcpIpAddress; }
    }

    public int TcpIpPort
    {
      get { return _nTcpIpPort; }
    }

    public string SerialPort
    {
      get { return _sSerialPort; }
    }

    public int PoolingDeviceStatus
    {
      get { return _nPoolingDeviceStatus; }
      set { _nPoolingDeviceStatus = value; }
    }

    public int PoolingDeviceAV
    {
      get { return _nPoolingDeviceAV; }
      set { _nPoolingDeviceAV = value; }
    }

    public int PoolingPanelStatus
    {
      get { return _nPoolingPanelStatus; }
      set { _nPoolingPanelStatus = value; }
    }

    public int PanelType
    {
      get
      {
        return _nPanelType;
      }
    }

    protected BoolStatus _bsCommStatus = new BoolStatus(false, DateTime.Now);
    public BoolStatus CommStatus
    {
      get { return _bsCommStatus; }
    }
    protected BoolStatus _bsPanelMuted = new BoolStatus(false, DateTime.Now);
    public BoolStatus PanelMuted
    {
      get { return _bsPanelMuted; }
    }
    protected BoolStatus _bsSoundersOn = new BoolStatus(false, DateTime.Now);
    public BoolStatus SoundersOn
    {
      get { return _bsSoundersOn; }
    }
    protected BoolStatus _bsSoundersDisabled = new BoolStatus(false, DateTime.Now);
    public BoolStatus SoundersDisabled
    {
      get { return _bsSoundersDisabled; }
    }
    protected BoolStatus _bsOutputDisabled = new BoolStatus(false, DateTime.Now);
    public BoolStatus OutputDisabled
    {
      get { return _bsOutputDisabled; }
    }
    protected BoolStatus _bsSoundersMuted = new BoolStatus(false, DateTime.Now);
    public BoolStatus SoundersMuted
    {
      get { return _bsSoundersMuted; }
    }
    protected BoolStatus _bsSoundersDelayed = new BoolStatus(false, DateTime.Now);
    public BoolStatus SoundersDelayed
    {
      get { return _bsSoundersDelayed; }
    }
    protected BoolStatus _bsGeneralFault = new BoolStatus(false, DateTime.Now);
    public BoolStatus GeneralFault
    {
      get { return _bsGeneralFault; }
    }
    protected BoolStatus _bsPowerSupplyFault = new BoolStatus(false, DateTime.Now);
    public BoolStatus PowerSupplyFault
    {
      get { return _bsPowerSupplyFault; }
    }
    protected BoolStatus _bsPCBSoundersFault = new BoolStatus(false, DateTime.Now);
    public BoolStatus PCBSoundersFault
    {
      get { return _bsPCBSoundersFault; }
    }
    protected BoolStatus _bsLoopsFault = new BoolStatus(false, DateTime.Now);
    public BoolStatus LoopsFault
    {
      get { return _bsLoopsFault; }
    }
    protected BoolStatus _bsNetworkFault = new BoolStatus(false, DateTime.Now);
    public BoolStatus NetworkFault
    {
      get { return _bsNetworkFault; }
    }
    protected BoolStatus _bsEarthFault = new BoolStatus(false, DateTime.Now);
    public BoolStatus EarthFault
    {
      get { return _bsEarthFault; }
    }

    /// <summary>
    /// Two raw fault bytes, read by GetPCBSoundersFaults.
    /// </summary>
    protected byte[] _byPCBFaultValue = new byte[2];

    /// <summary>
    /// One raw fault byte per loop. GetLoopsFaults reads all 32 by index 0 to 31.
    /// </summary>
    protected byte[] _byLoopFaultValue = new byte[32];
    public bool COSMO
    {
      get
      {
        return _bCOSMO;
      }
      set
      {
        _bCOSMO = value;
      }
    }

    // events
    public event EventConnection_Delegate OnEventConnection;
    public event EventElementChangedStatus_Delegate OnEventElementsChangedStatus;
    public event EventPanelChangedStatus_Delegate OnEventPanelChangedStatus;

    protected virtual void InvokeOnEventConnection(long nId, EventConnection ev)
    {
      // The null-conditional invoke reads the delegate once, so a handler removed at that moment
      // does not cause a null call. Handlers run on the thread that raised the event.
      OnEventConnection?.Invoke(nId, ev);
    }

    protected virtual void InvokeOnEventElementsChangedStatus(long nId, List<ElementChange> lElementsChanged)
    {
      OnEventElementsChangedStatus?.Invoke(nId, lElementsChanged);
    }

    protected virtual void InvokeOnEventPanelChangedStatus(long nId, List<PanelEvent> lPanelEvents)
    {
      OnEventPanelChangedStatus?.Invoke(nId, lPanelEvents);
    }

    public NornerexPanel(long nId)
    {
      _nId = nId;
    }

    public void SetModbusProperties(byte nModbusAddress, int nTimeOut, int nRetries)
    {
      _nModbusAddress = nModbusAddress;
      _modbus.TimeOut = nTimeOut;
      _modbus.MaxRetries = nRetries;
    }

    public void SetTCPCommProperties(string sIpAddress, int nPort)
    {
      bool bClosePort = false;
      // A null sIpAddress compares as different, because string.CompareTo(null) returns a positive
      // value.
      if (_sTcpIpAddress.CompareTo(sIpAddress) != 0 || _nTcpIpPort != nPort)
      {
        _sTcpIpAddress = sIpAddress;
        _nTcpIpPort = nPort;
        bClosePort = true;
      }

      // The open connection is closed only when the address or port really changed. The connection
      // type is switched to TCP either way.
      if (_modbus.Connected == true && bClosePort)
        _modbus.Close();
      _modbus.ConnectionType = Modbus.ConnType.TCP;
    }

    public void SetRTUCommProperties(string portName, int baudRate, int databits, Parity parity, StopBits stopBits)
    {
      bool bClosePort = false;
      // Any one differing setting counts as a change and causes the open link to be closed. RTU is
      // selected even when nothing differs.
      if (_sSerialPort.CompareTo(portName) != 0
        || _nBaudRate != baudRate
        || _nDataBits != databits
        || _parity != parity
        || _stopBits != stopBits)
      {
        _sSerialPort = portName;
        _nBaudRate = baudRate;
        _nDataBits = databits;
        _parity = parity;
        _stopBits = stopBits;
        bClosePort = true;
      }

      if (_modbus.Connected == true && bClosePort)
        _modbus.Close();
      _modbus.ConnectionType = Modbus.ConnType.RTU;
    }

    public void AddArea(SysArea area)
    {
      lock (_dicAreaData)
      {
        ElementData e = new ElementData();
        e.AreaId = area.Id;
        e.Mode = ElementMode.Normal;
        // A second area with the same Number replaces the first entry, and the lock on
        // _dicAreaData serialises concurrent adds.
        _dicAreaData[area.Number] = e;
      }
    }

    public void AddZone(SysDevGroup zone)
    {
      lock (_dicZoneData)
      {
        ElementData e = new ElementData();
        e.ZoneId = zone.Id;
        e.Mode = ElementMode.Normal;
        // Keyed by GroupNr, so adding a zone with the same number again overwrites the earlier
        // one.
        _dicZoneData[zone.GroupNr] = e;
      }
    }

    public void AddElement(long nId, long nZoneId, int nLoop, int nAddress)
    {
      ElementData ed = new ElementData();
      ed.Id = nId;
      ed.ZoneId = nZoneId;
      ed.AreaId = 0;
      ed.Mode = ElementMode.Normal;
      ed.Alarm = false;
      ed.Fault = false;
      ed.TechnicalEvent = false;
      ed.AV = 0;
      ed.Loop = nLoop;
      ed.Address = nAddress;
      ed.ConvDetectorAlarm = false;
      ed.ConvCallPointAlarm = false;
      lock (_dicelDataById)
      {
        AddressRange ar;

        // The range only ever widens. Adding addresses 5, 3 and 9 on loop 1 leaves First 3 and
        // Last 9.
        if (_dicMaxAddressByLoop.TryGetValue(ed.Loop, out ar))
        {
          if (ed.Address < ar.First)
            ar.First = ed.Address;
          if (ed.Address > ar.Last)
            ar.Last = ed.Address;
        }
        else
        {
          // On a miss TryGetValue has reset ar to its default, so both ends start at this first
          // address.
          ar.First = ed.Address;
          ar.Last = ed.Address;
        }
        _dicMaxAddressByLoop[ed.Loop] = ar;
        _dicelDataById[ed.Id] = ed;
        // The same struct value goes into both dictionaries as separate copies, so later changes
        // must be written to both.
        _dicelDataByAddress[ed.Loop * 1000 + ed.Address] = ed;
      }
    }

    public void RemoveElement(long nId)
    {
      lock (_dicelDataById)
      {
        ElementData ed;
        if (_dicelDataById.TryGetValue(nId, out ed))
          _dicelDataByAddress.Remove(ed.Loop * 1000 + ed.Address);
        _dicelDataById.Remove(nId);
      }
    }

    protected void TraceMsg(int nLevel, string format, params object[] args)
    {
      string msg = string.Format(format, args);
      // Levels 0, 1 and 2 map to information, warning and error; any other level is formatted and
      // then dropped. The braces in format must match args, or string.Format throws.
      if (nLevel == 0)
        System.Diagnostics.Trace.TraceInformation(msg);
      else if (nLevel == 1)
        System.Diagnostics.Trace.TraceWarning(msg);
      else if (nLevel == 2)
        System.Diagnostics.Trace.TraceError(msg);
    }

    /// <summary>
    /// Builds a log prefix. For RTU the suffix is the Modbus unit address, so id 7 on port "COM3"
    /// with address 1 gives "7-COM3:1". With any other connection type only the id is returned.
    /// </summary>
    protected string TraceId()
    {
      if (_modbus.ConnectionType == Modbus.ConnType.TCP)
        return _nId.ToString() + "-" + _sTcpIpAddress + ":" + _nTcpIpPort.ToString();
      if (_modbus.ConnectionType == Modbus.ConnType.RTU)
        return _nId.ToString() + "-" + _sSerialPort + ":" + _nModbusAddress.ToString();
      return _nId.ToString();
    }

    /// <summary>
    /// Returns false with mode Normal when the number was never registered with AddArea.
    /// </summary>
    public virtual bool GetAreaStatus(int nAreaNumber, out ElementMode mode)
    {
      mode = ElementMode.Normal;
      ElementData e;
      if (_dicAreaData.TryGetValue(nAreaNumber, out e) == false)
        return false;
      mode = e.Mode;
      return true;
    }
    public virtual bool GetZonesStatus(int nNumber, out ElementMode mode)
    {
      mode = ElementMode.Normal;
      ElementData e;
      if (_dicZoneData.TryGetValue(nNumber, out e) == false)
        return false;
      mode = e.Mode;
      return true;
    }
    /// <summary>
    /// An unknown id returns false with Mode Unknown, LastChange DateTime.MinValue and every other
    /// output zero or false.
    /// </summary>
    public bool GetElementStatus(long nId, out bool bAlarm, out bool bTechnicalEvent, out bool bFault, out ElementMode Mode,
      out DateTime dtLastChange, out int nAV)
    {
      Mode = ElementMode.Unknown;
      bFault = false;
      bAlarm = false;
      bTechnicalEvent = false;
      dtLastChange = DateTime.MinValue;
      nAV = 0;
      ElementData ed;
      if (_dicelDataById.TryGetValue(nId, out ed) == false)
        return false;
      Mode = ed.Mode;
      bFault = ed.Fault;
      bAlarm = ed.Alarm;
      bTechnicalEvent = ed.TechnicalEvent;
      dtLastChange = ed.LastChange;
      nAV = ed.AV;
      return true;
    }
    public bool GetConvetionalElementStatus(long nId, out int nStatus, out ElementMode Mode,
      out DateTime dtLastChange)
    {
      Mode = ElementMode.Unknown;
      nStatus = 0;
      dtLastChange = DateTime.MinValue;
      ElementData ed;
      if (_dicelDataById.TryGetValue(nId, out ed) == false)
        return false;
      Mode = ed.Mode;
      // The checks run in a fixed priority: call point alarm 1, detector alarm 2, fault 3,
      // otherwise 0. An element with both a call point alarm and a fault reports 1.
      if (ed.ConvCallPointAlarm)
        nStatus = 1;
      else if (ed.ConvDetectorAlarm)
        nStatus = 2;
      else if (ed.Fault)
        nStatus = 3;
      dtLastChange = ed.LastChange;
      return true;
    }

    /// <summary>
    /// Counts over every element whose ZoneId matches. An unmatched zone returns true with all
    /// counts zero.
    /// </summary>
    public bool GetZoneElementsStatus(long nZoneId, out int nElements, out int nInAlarm,
      out int nInTechnicalEvent, out int nInFault, out int nDisabled, out int nInTest)
    {
      nElements = 0;
      nInFault = 0;
      nInAlarm = 0;
      nInTechnicalEvent = 0;
      nDisabled = 0;
      nInTest = 0;
      lock (_dicelDataById)
      foreach (long KeyId in new List<long>(_dicelDataById.Keys))
      {
        if (_dicelDataById[KeyId].ZoneId == nZoneId)
        {
          nElements++;
          // A technical event takes precedence, so an element that is also in alarm counts only as
          // technical. Fault is counted on its own and can overlap with either.
          if (_dicelDataById[KeyId].TechnicalEvent)
            nInTechnicalEvent++;
          else if (_dicelDataById[KeyId].Alarm ||
            _dicelDataById[KeyId].ConvCallPointAlarm ||
            _dicelDataById[KeyId].ConvDetectorAlarm)
            nInAlarm++;
          if (_dicelDataById[KeyId].Fault)
            nInFault++;
          // Mode holds a single value, so Disabled and Test never both count for one element.
          if (_dicelDataById[KeyId].Mode == ElementMode.Disabled)
            nDisabled++;
          else if (_dicelDataById[KeyId].Mode == ElementMode.Test)
            nInTest++;
        }
      }
      return true;
    }
    /// <summary>
    /// Applies the same counting rules as GetZoneElementsStatus, but to every element with no zone
    /// filter. It always returns true.
    /// </summary>
    public bool GetPanelElementStatus(out int nElements, out int nInAlarm,
      out int nInTechnicalEvent, out int nInFault, out int nDisabled, out int nInTest)
    {
      nElements = 0;
      nInFault = 0;
      nInAlarm = 0;
      nInTechnicalEvent = 0;
      nDisabled = 0;
      nInTest = 0;
      lock (_dicelDataById)
      foreach (long KeyId in new List<long>(_dicelDataById.Keys))
      {
        nElements++;
        if (_dicelDataById[KeyId].TechnicalEvent)
          nInTechnicalEvent++;
        else if (_dicelDataById[KeyId].Alarm ||
          _dicelDataById[KeyId].ConvCallPointAlarm ||
          _dicelDataById[KeyId].ConvDetectorAlarm)
          nInAlarm++;
        if (_dicelDataById[KeyId].Fault)
          nInFault++;
        if (_dicelDataById[KeyId].Mode == ElementMode.Disabled)
          nDisabled++;
        else if (_dicelDataById[KeyId].Mode == ElementMode.Test)
          nInTest++;
      }
      return true;
    }

    public void GetElementsStatus(bool bUseFilters, bool bFilterAlarm, bool bFilterTechnical,
      bool bFilterFault, bool bFilterDisabled, ref List<ElementData> lElementsData)
    {
      // The caller's list is emptied first and must not be null. Areas and then zones are appended
      // after the elements.
      lElementsData.Clear();
      lock (_dicelDataById)
      foreach (long KeyId in new List<long>(_dicelDataById.Keys))
      {
        // With filters on, the first matching branch adds the element, so it appears at most once.
        // An element in Test mode is returned under the fault filter.
        if (bUseFilters == false)
          lElementsData.Add(_dicelDataById[KeyId]);
        else if (_dicelDataById[KeyId].TechnicalEvent && bFilterTechnical)
          lElementsData.Add(_dicelDataById[KeyId]);
        else if ((_dicelDataById[KeyId].Alarm && !_dicelDataById[KeyId].TechnicalEvent ||
          _dicelDataById[KeyId].ConvCallPointAlarm ||
          _dicelDataById[KeyId].ConvDetectorAlarm) && bFilterAlarm)
          lElementsData.Add(_dicelDataById[KeyId]);
        else if ((_dicelDataById[KeyId].Fault || _dicelDataById[KeyId].Mode == ElementMode.Test) && bFilterFault)
          lElementsData.Add(_dicelDataById[KeyId]);
        else if (_dicelDataById[KeyId].Mode == ElementMode.Disabled && bFilterDisabled)
          lElementsData.Add(_dicelDataById[KeyId]);
      }
      // Areas and zones have no alarm branch, so bFilterAlarm alone never selects them.
      foreach (KeyValuePair<int, ElementData> pair in _dicAreaData)
      {
        if (bUseFilters == false)
          lElementsData.Add(pair.Value);
        else if (pair.Value.TechnicalEvent && bFilterTechnical)
          lElementsData.Add(pair.Value);
        else if ((pair.Value.Fault || pair.Value.Mode == ElementMode.Test) && bFilterFault)
          lElementsData.Add(pair.Value);
        else if (pair.Value.Mode == ElementMode.Disabled && bFilterDisabled)
          lElementsData.Add(pair.Value);
      }
      foreach (KeyValuePair<int, ElementData> pair in _dicZoneData)
      {
        if (bUseFilters == false)
          lElementsData.Add(pair.Value);
        else if (pair.Value.TechnicalEvent && bFilterTechnical)
          lElementsData.Add(pair.Value);
        else if ((pair.Value.Fault || pair.Value.Mode == ElementMode.Test) && bFilterFault)
          lElementsData.Add(pair.Value);
        else if (pair.Value.Mode == ElementMode.Disabled && bFilterDisabled)
          lElementsData.Add(pair.Value);
      }
    }


    /// <summary>
    /// Callers choose what to clear: panel flags, fault bytes, areas and zones, and/or every
    /// device. The device dictionaries are not locked inside this method.
    /// </summary>
    protected void ResetInternalStatus(bool bPanel, bool bDevices = false)
    {
      if (bPanel)
      {
        _bsPanelMuted.Status = false;
        _bsSoundersOn.Status = false;
        _bsSoundersDisabled.Status = false;
        _bsOutputDisabled.Status = false;
        _bsSoundersMuted.Status = false;
        _bsSoundersDelayed.Status = false;
        _bsGeneralFault.Status = false;
        _bsPowerSupplyFault.Status = false;
        _bsPCBSoundersFault.Status = false;
        _bsLoopsFault.Status = false;
        _bsNetworkFault.Status = false;
        _bsEarthFault.Status = false;
        // Zeroing the raw bytes keeps the fault getters from reporting stale bits once the flags
        // are set again.
        _byPowerFaultValue = 0;
        for (int i = 0; i < 2; i++)
          _byPCBFaultValue[i] = 0;
        for (int i = 0; i < 32; i++)
          _byLoopFaultValue[i] = 0;
        _byNetworkFaultValue = 0;

        foreach (int nKey in new List<int>(_dicAreaData.Keys))
        {
          ElementData ed = _dicAreaData[nKey];
          ed.Mode = ElementMode.Normal;
          ed.Alarm = false;
          ed.Fault = false;
          ed.LastChange = DateTime.Now;
          _dicAreaData[nKey] = ed;
        }
        foreach (int nKey in new List<int>(_dicZoneData.Keys))
        {
          ElementData ed = _dicZoneData[nKey];
          ed.Mode = ElementMode.Normal;
          ed.Alarm = false;
          ed.Fault = false;
          ed.LastChange = DateTime.Now;
          _dicZoneData[nKey] = ed;
        }
      }
      if (bDevices)
      {
        foreach (long nKey in new List<long>(_dicelDataById.Keys))
        {
          ElementData ed = _dicelDataById[nKey];
          ed.Alarm = false;
          ed.Fault = false;
          // Devices go to Unknown rather than Normal. Their mode reads as unknown until something
          // writes it again.
          ed.Mode = ElementMode.Unknown;
          ed.LastChange = DateTime.Now;
          ed.AV = 0;
          ed.ConvCallPointAlarm = false;
          ed.ConvDetectorAlarm = false;
          // nKey equals ed.Id here. The address copy is written too, so both dictionaries stay in
          // step.
          _dicelDataById[ed.Id] = ed;
          _dicelDataByAddress[ed.Loop * 1000 + ed.Address] = ed;
        }
      }
    }
    /// <summary>
    /// The base implementation returns true and sends nothing. Each of these command methods is
    /// virtual so a subclass can supply the real panel request.
    /// </summary>
    public virtual bool ButtonActionKey(PanelKey key)
    {
      return true;
    }
    public virtual bool ElementActivation(long nId, bool bActivate)
    {
      return true;
    }
    public virtual bool ElementEnable(long nId, bool bEnable)
    {
      return true;
    }
    public virtual bool AreaEnable(int nAreaNumber, bool bEnable)
    {
      return true;
    }
    public virtual bool AreaTest(int nAreaNumber)
    {
      return true;
    }
    public virtual bool ZoneEnable(int nZoneNumber, bool bEnable)
    {
      return true;
    }
    public virtual bool ZoneTest(int nZoneNumber)
    {
      return true;
    }

    /// <summary>
    /// Clears elements and address ranges under the same lock AddElement uses. Areas and zones are
    /// kept.
    /// </summary>
    public void ResetSysDevice()
    {
      lock (_dicelDataById)
      {
        _dicelDataById.Clear();
        _dicelDataByAddress.Clear();
        _dicMaxAddressByLoop.Clear();
      }
    }

    /// <summary>
    /// The base version always returns an empty list; overriding it is the only way to report power
    /// faults.
    /// </summary>
    public virtual void GetPowerSupplyFaults(out List<PowerFaultType> lFaults)
    {
      lFaults = new List<PowerFaultType>();
    }

    public void GetPCBSoundersFaults(out bool[] baFaults)
    {
      baFaults = new bool[2];
      // If the summary flag is off, both entries stay false whatever the raw bytes hold.
      if (_bsPCBSoundersFault.Status == false)
        return;
      // The two panel types read the bytes differently. A byte of 0x01 counts as a fault for the
      // type tested here, because it is nonzero. For every other type it does not, since only 0x00
      // and 0x02 count.
      if(_nPanelType == (int)SystemCentralType.Vesta)
      {
        baFaults[0] = _byPCBFaultValue[0] > 0;
        baFaults[1] = _byPCBFaultValue[1] > 0;
      }
      else
      {
        baFaults[0] = ((_byPCBFaultValue[0] == 0x00) || (_byPCBFaultValue[0] == 0x02));
        baFaults[1] = ((_byPCBFaultValue[1] == 0x00) || (_byPCBFaultValue[1] == 0x02));
      }
    }

    public void GetLoopsFaults(out List<LoopFaultType>[] aLoopFaults)
    {
      // Always 32 lists, one per loop, and all of them stay empty while LoopsFault is off. Only
      // bits 0x02 and 0x04 are read, so a value of 0x06 gives CACCFault and COMMFault.
      aLoopFaults = new List<LoopFaultType>[32];
      for (int i = 0; i < 32; i++)
      {
        aLoopFaults[i] = new List<LoopFaultType>();
        if (_bsLoopsFault.Status == true)
        {
          if ((_byLoopFaultValue[i] & 0x02) > 0)
            aLoopFaults[i].Add(LoopFaultType.CACCFault);
          if ((_byLoopFaultValue[i] & 0x04) > 0)
            aLoopFaults[i].Add(LoopFaultType.COMMFault);
        }
      }
    }

    public void GetNetworkFaults(out List<NetworkFaultType> lFaults)
    {
      lFaults = new List<NetworkFaultType>();
      if (_bsNetworkFault.Status == false)
        return;
      // Each bit maps to one fault type, so a value of 0x05 yields NetworkFault and Topology.
      if ((_byNetworkFaultValue & 0x01) > 0)
        lFaults.Add(NetworkFaultType.NetworkFault);
      if ((_byNetworkFaultValue & 0x02) > 0)
        lFaults.Add(NetworkFaultType.NodeLost);
      if ((_byNetworkFaultValue & 0x04) > 0)
        lFaults.Add(NetworkFaultType.Topology);
    }

    public void Start()
    {
      // _bThreadRunning is set before the thread starts, so a second Start returns without
      // launching another worker.
      if (_bThreadRunning == true)
        return;
      _bThreadRun = true;
      _bThreadRunning = true;
      Thread threadModbus = new Thread(DoWork);
      threadModbus.Start();
    }

    public void Stop()
    {
      // The method polls every 20 ms until _bThreadRunning goes false. An override of DoWork must
      // watch _bThreadRun and clear _bThreadRunning as it exits, or Stop waits indefinitely.
      _bThreadRun = false;
      while (_bThreadRunning == true)
        Thread.Sleep(20);
    }

    /// <summary>
    /// The worker thread's body. The base version does nothing; a subclass puts its polling loop
    /// here.
    /// </summary>
    protected virtual void DoWork()
    {
    }
  }
}

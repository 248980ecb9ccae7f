/*
 * Runs the service against three panels, one addressable, one Vesta and one conventional, each
 * reached over its own TCP port. LoadedPanels inserts the nodes, areas, zone, panels and devices
 * through the service client once, then waits for every panel to report Ok. PanelTests shares that
 * one fixture across its tests. Each test changes registers on a panel and waits for status,
 * events or register writes to follow. It then restores the healthy values in a finally block, so
 * the next test starts from the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belvofen.Nornerex.FenriZo;
using Belvofen.Nornerex.FenriZo.WCF;
using Xunit;

namespace FenriZo.Tests
{
    /// <summary>One panel of each kind, loaded in the service, each polling a panel stand-in of its own.</summary>
    public sealed class LoadedPanels : IDisposable
    {
        /// <summary>
        /// Client of the service; a non-null value also marks that Load has already run.
        /// </summary>
        internal ISrvWCF C;
        /// <summary>
        /// Each Panel listens on its own Port, which the matching SystemCentral names in
        /// TCPCommsParam.
        /// </summary>
        internal Panel Addressable = new Panel(), Vesta = new Panel(), Conventional = new Panel();
        internal SystemCentral ScAddressable, ScVesta, ScConventional;
        internal SysDevice DevAddressable, DevVesta, DevConventional;
        internal SysDevGroup ZoneVesta;
        internal SysArea AreaVesta;
        static readonly User Admin = new User { Id = 1, Name = "nornerex" };

        internal void Load(ISrvWCF c)
        {
            // The PanelTests constructor calls Load before every test, but the fixture is one
            // object for the whole class, so only the first call sets anything up.
            if (C != null) return;
            C = c;
            // A healthy conventional panel: sounder circuits reported 1 (not 0/2, which are faults), zone 1 normal (3).
            Conventional.Set("holding", 10, 1);
            Conventional.Set("holding", 11, 1);
            Conventional.Set("holding", 0x10, 3);

            long nNode, nNodeVesta;
            // This node holds the addressable and the conventional panel.
            c.WInsertSysNode(new SysNode { Description = "Panels" }, out nNode, Admin);
            // Area commands go to the first panel online in the area's node: the Vesta has its node to itself.
            c.WInsertSysNode(new SysNode { Description = "Vesta site" }, out nNodeVesta, Admin);
            // Area number 2 is the one the Vesta area command writes to, at register 0x100 + 2 -
            // 1.
            AreaVesta = Insert(new SysArea { RefSysNode = nNodeVesta, Number = 2, Description = "Area 2" });
            // Areas 2 to 127 are more than one read may ask for (125 registers).
            Insert(new SysArea { RefSysNode = nNodeVesta, Number = 127, Description = "Area 127" });
            // Every panel has Modbus unit 1 but its own Address, 1 to 3; the addressable's 1 shows
            // as "01" in its device event text.
            ScAddressable = Insert(new SystemCentral { RefSysNode = nNode, PanelType = (int)SystemCentralType.Addressable, Description = "Addressable", Address = "1", ModbusAddress = "1",
                CommType = SystemCentralCommType.TCP, TCPCommsParam = "127.0.0.1," + Addressable.Port, CommTimeOut = 1000 });
            ScVesta = Insert(new SystemCentral { RefSysNode = nNodeVesta, PanelType = (int)SystemCentralType.Vesta, Description = "Vesta", Address = "2", ModbusAddress = "1",
                CommType = SystemCentralCommType.TCP, TCPCommsParam = "127.0.0.1," + Vesta.Port, CommTimeOut = 1000 });
            ScConventional = Insert(new SystemCentral { RefSysNode = nNode, PanelType = (int)SystemCentralType.Conventional, Description = "Conventional", Address = "3", ModbusAddress = "1",
                CommType = SystemCentralCommType.TCP, TCPCommsParam = "127.0.0.1," + Conventional.Port, CommTimeOut = 1000 });
            // Zone 3 ties the Vesta device to area 2, so zone and area status and commands reach
            // the same panel.
            ZoneVesta = Insert(new SysDevGroup { RefSystemCentral = ScVesta.Id, RefSysArea = AreaVesta.Id, GroupNr = 3, Description = "Zone 3" });
            // Channel 1005 is used as address 5: alarm register 0x204 and command registers 0x3004
            // and 0x4004 are each offset by 5 - 1.
            DevAddressable = Insert(new SysDevice { RefSystemCentral = ScAddressable.Id, DeviceCentralChannel = 1005, Description = "Smoke A" });
            DevVesta = Insert(new SysDevice { RefSystemCentral = ScVesta.Id, RefSysDevGroup = ZoneVesta.Id, DeviceCentralChannel = 1007, Description = "Smoke V" });
            // On the conventional panel the channel is zone 1, whose state sits in holding
            // register 0x10.
            DevConventional = Insert(new SysDevice { RefSystemCentral = ScConventional.Id, DeviceCentralChannel = 1, Description = "Zone 1" });

            // All three are loaded before the wait for any of them, so the panels connect side by
            // side.
            foreach (SystemCentral sc in new[] { ScAddressable, ScVesta, ScConventional })
                Assert.Equal(CommunicationResult.Ok, c.WLoadSystemCentral(sc));
            // Ok from every panel is the baseline each test expects to return to.
            foreach (SystemCentral sc in new[] { ScAddressable, ScVesta, ScConventional })
                Assert.Equal(SystemCentralStatus.Ok, Env.WaitFor(() => PanelStatus(sc.Id), s => s == SystemCentralStatus.Ok));
        }

        /// <summary>
        /// These readers return only the part of each status reply that the tests compare, and drop
        /// the result code.
        /// </summary>
        internal SystemCentralStatus PanelStatus(long nId)
        {
            SystemCentral sc;
            C.WGetSystemCentralStatus(nId, out sc);
            return sc.Status;
        }

        internal SystemCentralLedStatus LedStatus(long nId)
        {
            SystemCentralLedStatus leds;
            C.WGetSystemCentralLedStatus(nId, out leds);
            return leds;
        }

        internal SysDeviceStatus DeviceStatus(long nId)
        {
            SysDeviceExt sdx;
            C.WGetSysDeviceStatus(nId, out sdx);
            return sdx.Device.Status;
        }

        /// <summary>
        /// Each Insert writes the new Id into the object through the out argument and returns the
        /// same object, so it can be built and stored in one expression.
        /// </summary>
        SystemCentral Insert(SystemCentral o) { C.WInsertSystemCentral(o, out o.Id, Admin); return o; }
        SysArea Insert(SysArea o) { C.WInsertSysArea(o, out o.Id, Admin); return o; }
        SysDevGroup Insert(SysDevGroup o) { C.WInsertSysDevGroup(o, out o.Id, Admin); return o; }
        SysDevice Insert(SysDevice o) { C.WInsertSysDevice(o, out o.Id, Admin); return o; }

        public void Dispose()
        {
            // C is still null if Load never ran, and then nothing is unloaded.
            foreach (SystemCentral sc in new[] { ScAddressable, ScVesta, ScConventional })
                C?.WUnloadSystemCentral(sc);
            Addressable.Dispose();
            Vesta.Dispose();
            Conventional.Dispose();
        }
    }

    /// <summary>
    /// The MainService comes from the "service" collection, which it shares with the other test
    /// classes in that collection; its Client is the service client used throughout.
    /// </summary>
    [Collection("service")]
    public class PanelTests : IClassFixture<LoadedPanels>
    {
        readonly MainService _srv;
        readonly LoadedPanels _p;
        readonly ISrvWCF _c;
        static readonly User Admin = new User { Id = 1, Name = "nornerex" };

        public PanelTests(MainService srv, LoadedPanels panels)
        {
            _srv = srv;
            _c = srv.Client;
            _p = panels;
            _p.Load(_c);
        }

        /// <summary>
        /// Events of one device, limited by Events to the current year and month.
        /// </summary>
        List<SysEvent> EventsOf(long nDevice)
        {
            return Events("refSysDevice=" + nDevice);
        }

        List<SysEvent> Events(string sFilter)
        {
            List<SysEvent> list;
            _c.WQuerySysEvent(DateTime.Now.Year, DateTime.Now.Month, sFilter, out list);
            return list;
        }

        [Fact]
        public void Monitoring_EachPanelKindTurnsADeviceInAlarmIntoStatusAndEvent()
        {
            // Bits as each panel class reads them: addressable FC3 0x200.. bit 1, Vesta FC4 0x2000.. bit 0, conventional zone FC3 0x10.. value 2.
            _p.Addressable.Set("holding", 0x204, 0x02);
            // Vesta input 0x2006 is 0x2000 + 7 - 1 for channel 1007, and 0x01 is bit 0.
            _p.Vesta.Set("input", 0x2006, 0x01);
            // Conventional zone 1 goes from 3, normal, to 2, alarm.
            _p.Conventional.Set("holding", 0x10, 0x02);
            try
            {
                Assert.Equal(SysDeviceStatus.Alarm, Env.WaitFor(() => _p.DeviceStatus(_p.DevAddressable.Id), s => s == SysDeviceStatus.Alarm));
                Assert.Equal(SysDeviceStatus.Alarm, Env.WaitFor(() => _p.DeviceStatus(_p.DevVesta.Id), s => s == SysDeviceStatus.Alarm));
                // The conventional panel's zone alarm surfaces as AlarmDetetor rather than Alarm.
                Assert.Equal(SysDeviceStatus.AlarmDetetor, Env.WaitFor(() => _p.DeviceStatus(_p.DevConventional.Id), s => s == SysDeviceStatus.AlarmDetetor));
                foreach (SysDevice dev in new[] { _p.DevAddressable, _p.DevVesta, _p.DevConventional })
                    Assert.Contains(Env.WaitFor(() => EventsOf(dev.Id), l => l.Any(e => e.EventType == SysEventType.Alarm)), e => e.EventType == SysEventType.Alarm);
                Assert.Equal(SystemCentralStatus.Alarm, _p.PanelStatus(_p.ScAddressable.Id));
                // The event's device text is "01:01:005" followed by the description, built from
                // panel Address 1 and channel 1005.
                Assert.Equal("01:01:005 Smoke A", EventsOf(_p.DevAddressable.Id).First(e => e.EventType == SysEventType.Alarm).SysDevice);

                List<SysEvent> active;
                _c.WGetActiveSysEvents(true, false, false, out active);
                Assert.Contains(active, e => e.RefSysDevice == _p.DevVesta.Id && e.EventType == SysEventType.Alarm && e.SystemCentral == "Vesta");
                // What changes reaches the subscribed clients.
                Assert.NotEmpty(Env.WaitFor(() => _srv.CallBacks.Events.ToList(), l => l.Count > 0));
            }
            finally
            {
                // These values are restored even when an assert fails, because the fixture's
                // panels carry over to the next test.
                _p.Addressable.Set("holding", 0x204, 0);
                _p.Vesta.Set("input", 0x2006, 0);
                _p.Conventional.Set("holding", 0x10, 3);
            }
            // Waits until a poll has seen the restored register, so the next test starts from Ok.
            Assert.Equal(SysDeviceStatus.Ok, Env.WaitFor(() => _p.DeviceStatus(_p.DevAddressable.Id), s => s == SysDeviceStatus.Ok));
        }

        [Fact]
        public void Monitoring_VestaLoopFaultIsReported()
        {
            // Loop 1 disconnected (bit 2), in a register whose high byte is set too.
            _p.Vesta.Set("input", 0x50, 0x0104);
            try
            {
                // Waits for a 'Loop Fault' event filtered on the Vesta panel.
                Assert.NotEmpty(Env.WaitFor(() => Events("refSystemCentral=" + _p.ScVesta.Id + " AND EventDescription='Loop Fault'"), l => l.Count > 0));
            }
            finally
            {
                _p.Vesta.Set("input", 0x50, 0);
            }
            // Once the loop register is cleared, the Vesta panel has to come back to Ok.
            Assert.Equal(SystemCentralStatus.Ok, Env.WaitFor(() => _p.PanelStatus(_p.ScVesta.Id), s => s == SystemCentralStatus.Ok));
        }

        [Fact]
        public void Monitoring_ConnectionLostAndEachFailureToConnectAreReported()
        {
            // Nothing listens on this port yet, so the first connection attempt fails.
            int nPort = Env.FreePort();
            long nNode;
            _c.WInsertSysNode(new SysNode { Description = "Far site" }, out nNode, Admin);
            // A fourth panel in its own node, used only by this test and unloaded in finally.
            var sc = new SystemCentral { RefSysNode = nNode, PanelType = (int)SystemCentralType.Conventional, Description = "Far", Address = "4", ModbusAddress = "1",
                CommType = SystemCentralCommType.TCP, TCPCommsParam = "127.0.0.1," + nPort, CommTimeOut = 1000 };
            _c.WInsertSystemCentral(sc, out sc.Id, Admin);
            Func<List<SysEvent>> unableToConnect = () => Events("refSystemCentral=" + sc.Id + " AND EventDetails LIKE 'Unable to connect%'");
            Assert.Equal(CommunicationResult.Ok, _c.WLoadSystemCentral(sc));
            try
            {
                // Nothing answers at first; then the panel is there at the next try (30 s on), and goes away again.
                Assert.Single(Env.WaitFor(unableToConnect, l => l.Count > 0));
                // A Panel created on nPort starts answering there; while it exists, the service
                // must connect and leave NoConnection.
                using (new Panel("", nPort))
                    Assert.NotEqual(SystemCentralStatus.NoConnection, Env.WaitFor(() => _p.PanelStatus(sc.Id), s => s != SystemCentralStatus.NoConnection, 45));
                // Once that panel is disposed, the status falls back to NoConnection.
                Assert.Equal(SystemCentralStatus.NoConnection, Env.WaitFor(() => _p.PanelStatus(sc.Id), s => s == SystemCentralStatus.NoConnection));
                // The failure after the panel goes away adds the second event, so there is one
                // event for each failure to connect.
                Assert.Equal(2, Env.WaitFor(unableToConnect, l => l.Count > 1, 45).Count);
            }
            finally
            {
                _c.WUnloadSystemCentral(sc);
            }
        }

        [Fact]
        public void Monitoring_UnloadAndLoadADevice()
        {
            List<SysDeviceExt> list;
            // After unloading, the panel reports no devices, while the device record is kept for
            // reloading.
            Assert.Equal(CommunicationResult.Ok, _c.WUnloadSysDevice(_p.DevAddressable));
            _c.WGetSysDevicesStatus(_p.ScAddressable.Id, 0, out list);
            Assert.Empty(list);
            Assert.Equal(CommunicationResult.Ok, _c.WLoadSysDevice(_p.DevAddressable));
            _c.WGetSysDevicesStatus(_p.ScAddressable.Id, 0, out list);
            // Reloading brings back exactly this device.
            Assert.Equal(_p.DevAddressable.Id, list.Single().Device.Id);
        }

        [Fact]
        public void Status_OfPanelsLedsDevicesZonesAndAreas()
        {
            _p.Addressable.Set("holding", 0x20, 0x02);   // sounders on
            // Waits until a poll has read the sounder register.
            SystemCentralLedStatus leds = Env.WaitFor(() => _p.LedStatus(_p.ScAddressable.Id), s => s.SoundersOn);
            Assert.True(leds.SoundersOn);
            // Sounders on alone does not set the general fault LED.
            Assert.False(leds.GeneralFault);
            _p.Addressable.Set("holding", 0x20, 0);
            // The conventional panel's second sounder circuit at 0 is a fault, as the first one's is.
            _p.Conventional.Set("holding", 11, 0);
            Assert.True(Env.WaitFor(() => _p.LedStatus(_p.ScConventional.Id), s => s.GeneralFault).GeneralFault);
            _p.Conventional.Set("holding", 11, 1);
            Assert.Equal(SystemCentralStatus.Ok, Env.WaitFor(() => _p.PanelStatus(_p.ScConventional.Id), s => s == SystemCentralStatus.Ok));

            List<SystemCentral> panels;
            Assert.Equal(CommunicationResult.Ok, _c.WGetSystemsCentralStatus(out panels));
            Assert.All(panels.Where(p => p.Description == "Vesta" || p.Description == "Conventional"), p => Assert.Equal(SystemCentralStatus.Ok, p.Status));

            List<SysDeviceExt> devs;
            // Passing ZoneVesta.Id narrows the list to zone 3, which holds only the Vesta device.
            Assert.Equal(CommunicationResult.Ok, _c.WGetSysDevicesStatus(_p.ScVesta.Id, _p.ZoneVesta.Id, out devs));
            Assert.Equal("Smoke V", devs.Single().Device.Description);
            Assert.Equal(SysDeviceStatus.Ok, devs.Single().Device.Status);

            SysDevGroup zone;
            Assert.Equal(CommunicationResult.Ok, _c.WGetSysDevGroupStatus(_p.ZoneVesta.Id, out zone));
            Assert.Equal(SysDeviceStatus.Ok, zone.Status);
            List<SysDevGroup> zones;
            _c.WGetSysDevGroupsStatus(_p.ScVesta.Id, out zones);
            Assert.Equal(_p.ZoneVesta.Id, zones.Single().Id);
            SysArea area;
            Assert.Equal(CommunicationResult.Ok, _c.WGetSysAreaStatus(_p.AreaVesta.Id, out area));
            Assert.Equal(SysDeviceStatus.Ok, area.Status);
            List<SysArea> areas;
            _c.WGetSysAreasStatus(out areas);
            Assert.Contains(areas, a => a.Id == _p.AreaVesta.Id);

            // A panel that is soft-disabled reports so, whatever the panel says.
            SystemCentral off = _p.ScConventional;
            // SoftDisabled is stored by WUpdateSystemCentral and shows in the very next status
            // read, with no wait for a poll.
            off.SoftDisabled = true;
            _c.WUpdateSystemCentral(off, Admin);
            Assert.Equal(SystemCentralStatus.SoftDisabled, _p.PanelStatus(off.Id));
            off.SoftDisabled = false;
            _c.WUpdateSystemCentral(off, Admin);
            // Ok only returns after a poll, hence the wait.
            Assert.Equal(SystemCentralStatus.Ok, Env.WaitFor(() => _p.PanelStatus(off.Id), s => s == SystemCentralStatus.Ok));
        }

        [Fact]
        public void Commands_ReachThePanelRegisters()
        {
            bool bOK;
            // bOK tells whether the command was carried out.
            Assert.Equal(CommunicationResult.Ok, _c.WSystemCentralCommand(_p.ScAddressable, SystemCentralCmd.Reset, Admin, out bOK));
            Assert.True(bOK);
            Assert.Contains("\"start\": 36, \"values\": [1]", _p.Addressable.Writes);   // key register 0x24, Reset = 1
            // A reset also reaches subscribed clients through the Resets callback.
            Assert.Contains(Env.WaitFor(() => _srv.CallBacks.Resets.ToList(), l => l.Count > 0), sc => sc.Id == _p.ScAddressable.Id);
            _c.WSystemCentralCommand(_p.ScVesta, SystemCentralCmd.SoundersOn, Admin, out bOK);
            // The Vesta key register is 0x20, not the 0x24 the addressable panel uses.
            Assert.Contains("\"start\": 32, \"values\": [1]", _p.Vesta.Writes);       // Vesta key register 0x20, sounders on = 1

            Assert.Equal(CommunicationResult.Ok, _c.WSysDeviceCommand(_p.DevAddressable, SysDeviceCmd.Activate, Admin, out bOK));
            Assert.True(bOK);
            Assert.Contains("\"start\": 12292, \"values\": [1]", _p.Addressable.Writes); // 0x3000 + address 5 - 1
            Assert.Equal(CommunicationResult.Ok, _c.WSysDeviceEnable(_p.DevAddressable, false, Admin, out bOK));
            Assert.Contains("\"start\": 16388, \"values\": [0]", _p.Addressable.Writes); // 0x4000 + address 5 - 1
            List<SysDevice> disabled;
            _c.WGetDisabledSysDevices(out disabled);
            Assert.Contains(disabled, d => d.Id == _p.DevAddressable.Id);
            // Enabled again so that later tests find the device enabled.
            _c.WSysDeviceEnable(_p.DevAddressable, true, Admin, out bOK);

            Assert.Equal(CommunicationResult.Ok, _c.WSysDevGroupCommand(_p.ZoneVesta, SysDeviceCmd.Disable, Admin, out bOK));
            Assert.True(bOK);
            Assert.Contains("\"start\": 514, \"values\": [4]", _p.Vesta.Writes);      // 0x200 + zone 3 - 1, disable = 4
            Assert.Equal(CommunicationResult.Ok, _c.WSysAreaCommand(_p.AreaVesta, SysDeviceCmd.Test, Admin, out bOK));
            Assert.True(bOK);
            Assert.Contains("\"start\": 257, \"values\": [5]", _p.Vesta.Writes);      // 0x100 + area 2 - 1, test = 5

            List<SysEvent> evts;
            _c.WQuerySysEvent(DateTime.Now.Year, DateTime.Now.Month, "refSystemCentral=" + _p.ScAddressable.Id, out evts);
            // The reset leaves an inRESET event on the panel.
            Assert.Contains(evts, e => e.Description == "inRESET" && e.Details == "inRESET by user");
        }

        [Fact]
        public void Commands_ResetReportsAgainWhatThePanelStillShows()
        {
            // Still there after a reset: a general fault on the addressable and the conventional panel, area 2 in test and zone 3 disabled on the Vesta.
            string[] filters = { "refSystemCentral=" + _p.ScAddressable.Id + " AND EventDescription='General Fault'",
                "refSystemCentral=" + _p.ScConventional.Id + " AND EventDescription='General Fault'",
                "refSysArea=" + _p.AreaVesta.Id + " AND EventDescription='TEST'", "refSysDevGroup=" + _p.ZoneVesta.Id + " AND EventDescription='DISABLED'" };
            // Counts are taken before the faults are set, because earlier tests may have left
            // matching events.
            int[] before = filters.Select(f => Events(f).Count).ToArray();
            // Bit 0 of holding 0x21 is the addressable's general fault; sounder circuit 11 at 0 is
            // one on the conventional panel.
            _p.Addressable.Set("holding", 0x21, 0x01);
            _p.Conventional.Set("holding", 11, 0);
            // Vesta input 0x101 is 0x100 + area 2 - 1, and 0x202 is 0x200 + zone 3 - 1, the same
            // offsets the command writes use.
            _p.Vesta.Set("input", 0x101, 0x08);
            _p.Vesta.Set("input", 0x202, 0x04);
            try
            {
                for (int i = 0; i < filters.Length; i++)
                    Assert.True(Env.WaitFor(() => Events(filters[i]).Count, n => n > before[i]) > before[i], filters[i]);
                bool bOK;
                foreach (SystemCentral sc in new[] { _p.ScAddressable, _p.ScVesta, _p.ScConventional })
                    Assert.Equal(CommunicationResult.Ok, _c.WSystemCentralCommand(sc, SystemCentralCmd.Reset, Admin, out bOK));
                for (int i = 0; i < filters.Length; i++)
                    Assert.True(Env.WaitFor(() => Events(filters[i]).Count, n => n > before[i] + 1) > before[i] + 1, filters[i]);
            }
            finally
            {
                _p.Addressable.Set("holding", 0x21, 0);
                _p.Conventional.Set("holding", 11, 1);
                _p.Vesta.Set("input", 0x101, 0);
                _p.Vesta.Set("input", 0x202, 0);
            }
            // After restoring, every panel has to return to Ok before the next test.
            foreach (SystemCentral sc in new[] { _p.ScAddressable, _p.ScVesta, _p.ScConventional })
                Assert.Equal(SystemCentralStatus.Ok, Env.WaitFor(() => _p.PanelStatus(sc.Id), s => s == SystemCentralStatus.Ok));
        }
    }
}

/*
 * Exercises the Modbus client end to end. Over TCP, a panel answers reads, writes and an exception
 * reply, and a vanished or silent slave makes requests fail. Over a pair of linked
 * pseudo-terminals, the service itself polls a serial panel until a device alarm shows in its
 * status.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Belvofen;
using Belvofen.Nornerex.FenriZo;
using Belvofen.Nornerex.FenriZo.WCF;
using Xunit;

namespace FenriZo.Tests
{
    public class ModbusTests
    {
        [Fact]
        public void Tcp_ReadsWritesAndReportsExceptionRepliesAndTimeOuts()
        {
            using (var panel = new Panel())
            {
                panel.Set("holding", 0x20, 0x1234);
                panel.Set("input", 0x2006, -2);
                var modbus = new Modbus { TimeOut = 1000 };
                Assert.True(modbus.Open("127.0.0.1", panel.Port));
                short[] values;
                // Start 0x1F with 3 registers covers 0x1F, 0x20 and 0x21, so only the middle value
                // is the 0x1234 set above.
                Assert.True(modbus.SendFc3(1, 0x1F, 3, out values));
                Assert.Equal(new short[] { 0, 0x1234, 0 }, values);
                Assert.True(modbus.SendFc4(1, 0x2006, 1, out values));
                Assert.Equal(new short[] { -2 }, values);
                Assert.True(modbus.SendFc16(1, 0x24, new short[] { 4, -1 }));
                // 0x24 is 36, and the -1 written appears as 65535 in the panel's write log, the
                // unsigned view of the same register bits.
                Assert.Contains("\"start\": 36, \"values\": [4, 65535]", panel.Writes);
                modbus.SendFc3(1, 0x24, 2, out values);
                Assert.Equal(new short[] { 4, -1 }, values);

                // Exception reply: 126 registers is more than a request may ask.
                Assert.False(modbus.SendFc3(1, 0, 126, out values));
                // A read of 126 registers is one more than a Modbus read may ask for, and the
                // slave's exception reply ends as false with this text in LastError.
                Assert.Equal("Illegal data adress!", modbus.LastError);

                // The slave goes away while idle: the next request fails and Modbus closes, so a panel reconnects.
                panel.Dispose();
                Thread.Sleep(500);
                Assert.False(modbus.SendFc3(1, 0x20, 1, out values));
                Assert.False(modbus.Connected);
            }

            // Nothing listens: the connect error is told.
            var modbusNone = new Modbus { TimeOut = 1000 };
            // FreePort gives a port nothing listens on, so Open returns false and puts the reason
            // in LastError.
            Assert.False(modbusNone.Open("127.0.0.1", Env.FreePort()));
            Assert.NotEmpty(modbusNone.LastError);

            // A slave that accepts the connection and never answers.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var modbusSilent = new Modbus { TimeOut = 500 };
            // Port 0 lets the listener pick a free port, which is read back from LocalEndpoint;
            // the listener accepts the connection but never replies.
            Assert.True(modbusSilent.Open("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port));
            short[] none;
            Assert.False(modbusSilent.SendFc3(1, 0x20, 2, out none));
            // With TimeOut 500 the read runs out of time and reports only the bare time-out text.
            Assert.Equal("Time-out!", modbusSilent.LastError);
            // Closed only after more time-outs in a row than MaxRetries (3).
            Assert.False(modbusSilent.SendFc3(1, 0x20, 2, out none));
            Assert.True(modbusSilent.Connected);
            modbusSilent.Close();
            silent.Stop();
        }

        [Fact]
        public void Monitoring_OverTheSerialLine()
        {
            string sDir = Env.NewDir();
            string sShim = Path.Combine(sDir, "ptyshim.so");
            // Builds ptyshim.c, found next to the test assembly, into a shared library linked with
            // libdl; its path is handed to the Service below.
            Env.Run("gcc", "-shared -fPIC -o " + sShim + " " + Path.Combine(Path.GetDirectoryName(typeof(ModbusTests).Assembly.Location), "ptyshim.c") + " -ldl");
            string sPtyService = Path.Combine(sDir, "ptyA"), sPtyPanel = Path.Combine(sDir, "ptyB");
            // socat joins two pseudo-terminals back to back and links them under the test folder:
            // the service opens ptyA and the serial panel opens ptyB.
            using (var socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + sPtyService + " pty,raw,echo=0,link=" + sPtyPanel) { UseShellExecute = false }))
            {
                // Waits until socat has created both links.
                Env.WaitFor(() => File.Exists(sPtyService) && File.Exists(sPtyPanel), b => b, 10);
                using (var panel = new Panel("--rtu " + sPtyPanel + " --unit 1"))
                using (var srv = new Service(null, Env.FreePort(), sShim))
                {
                    srv.WaitForTrial();
                    var admin = new User { Id = 1, Name = "nornerex" };
                    // SerialCommsParam names the service's end of the pair and 9600 as its speed;
                    // ModbusAddress 1 matches the panel's --unit 1.
                    var sc = new SystemCentral { PanelType = (int)SystemCentralType.Addressable, Description = "Serial", Address = "1", ModbusAddress = "1",
                        CommType = SystemCentralCommType.Serial, SerialCommsParam = sPtyService + ",9600", CommTimeOut = 1000 };
                    srv.Client.WInsertSystemCentral(sc, out sc.Id, admin);
                    var dev = new SysDevice { RefSystemCentral = sc.Id, DeviceCentralChannel = 1005, Description = "Smoke" };
                    srv.Client.WInsertSysDevice(dev, out dev.Id, admin);
                    srv.Client.WLoadSystemCentral(sc);
                    Assert.Equal(SystemCentralStatus.Ok, Env.WaitFor(() => { SystemCentral s; srv.Client.WGetSystemCentralStatus(sc.Id, out s); return s.Status; }, s => s == SystemCentralStatus.Ok));

                    // 0x204 is 0x200 + 5 - 1 for address 5 of channel 1005, and 0x02 sets bit 1,
                    // the alarm bit.
                    panel.Set("holding", 0x204, 0x02);
                    Assert.Equal(SysDeviceStatus.Alarm, Env.WaitFor(() => { SysDeviceExt x; srv.Client.WGetSysDeviceStatus(dev.Id, out x); return x.Device.Status; }, s => s == SysDeviceStatus.Alarm));
                    srv.Client.WUnloadSystemCentral(sc);
                }
                socat.Kill();
            }
        }
    }
}

/*
 * Test support for running FenriZo and its stubs as real processes. Env gives fresh temp folders,
 * free loopback ports, child processes with their output captured, SQL run through python3, and
 * polling until a condition holds. Service copies the built FenriZo files into a new folder and
 * starts them under mono-service, then waits for the port and connects a duplex WCF client whose
 * CallBacks record what the service pushes. Stop later kills the process by the pid in the lock
 * file. Panel starts the panel stub and rewrites its register JSON on every Set. Tests run one at
 * a time because they share the default port 7740 and a fixed script path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Belvofen.Nornerex.FenriZo;
using Belvofen.Nornerex.FenriZo.WCF;
using Belvofen.Nornerex.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenriZo.Tests
{
    static class Env
    {
        /// <summary>
        /// First throws if the test assembly carries no "FenriZoDir" metadata.
        /// </summary>
        public static readonly string FenriZoDir = typeof(Env).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "FenriZoDir").Value;
        /// <summary>
        /// Four levels above FenriZoDir, then "stubs".
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(FenriZoDir, "..", "..", "..", "..", "stubs"));

        public static string NewDir()
        {
            // Eight hex characters of a GUID, for example "fenrizo-3f2a9c1b".
            string sDir = Path.Combine(Path.GetTempPath(), "fenrizo-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(sDir);
            return sDir;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a port; the listener is stopped again so the caller can
            // bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int nPort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return nPort;
        }

        public static string Run(string sFile, string sArgs, string sPath = null, string sPreload = null)
        {
            var psi = new ProcessStartInfo(sFile, sArgs) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["LANG"] = "en_US.UTF-8";
            // The extra folder is searched before the inherited PATH, using the Unix ":"
            // separator.
            if (sPath != null) psi.EnvironmentVariables["PATH"] = sPath + ":" + psi.EnvironmentVariables["PATH"];
            if (sPreload != null) psi.EnvironmentVariables["LD_PRELOAD"] = sPreload;
            using (var p = Process.Start(psi))
            {
                // The returned text is all of stdout followed by all of stderr.
                string sOut = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return sOut;
            }
        }

        /// <summary>SQL on a database file from another process (python3's sqlite3): rows of a SELECT as "a|b" lines.</summary>
        public static string[] Sql(string sDB, string sql)
        {
            // Every call overwrites the same script file.
            string sScript = Path.Combine(Path.GetTempPath(), "fenrizo-sql.py");
            File.WriteAllText(sScript, "import sqlite3, sys\nc = sqlite3.connect(sys.argv[1])\n" +
                "if sys.argv[2].upper().startswith('SELECT'):\n    print('\\n'.join('|'.join(map(str, r)) for r in c.execute(sys.argv[2])))\n" +
                "else:\n    c.executescript(sys.argv[2])\n");
            // The SQL is passed inside double quotes on one command line. A SELECT with no rows
            // yields a single empty string, not an empty array.
            return Run("python3", sScript + " \"" + sDB + "\" \"" + sql + "\"").TrimEnd('\n').Split('\n');
        }

        public static T WaitFor<T>(Func<T> get, Func<T, bool> ok, int nSeconds = 30)
        {
            // Polls every 250 ms. After the timeout it returns the last value even if ok rejects
            // it, so callers must check the result.
            DateTime dtEnd = DateTime.Now.AddSeconds(nSeconds);
            T value = get();
            while (!ok(value) && DateTime.Now < dtEnd)
            {
                Thread.Sleep(250);
                value = get();
            }
            return value;
        }
    }

    /// <summary>Collects what the service pushes to a subscribed client.</summary>
    class CallBacks : ISrvWCFCallBack
    {
        /// <summary>
        /// Lists are locked because callbacks can arrive on WCF threads; readers should lock the
        /// same list.
        /// </summary>
        public readonly List<SysEvent> Events = new List<SysEvent>();
        public readonly List<SystemCentral> Resets = new List<SystemCentral>();
        public void WCBNewSysEvent(SysEvent evt) { lock (Events) Events.Add(evt); }
        public void WCBResetSystemCentral(SystemCentral sc) { lock (Resets) Resets.Add(sc); }
    }

    /// <summary>FenriZo run as the README says (mono-service ... FenriZo.exe SCM_SERVICE) in a folder of its own.</summary>
    public class Service : IDisposable
    {
        public readonly string Dir;
        public readonly int Port;
        internal readonly ISrvWCF Client;
        internal readonly CallBacks CallBacks = new CallBacks();
        readonly string _sLock;

        public Service() : this(null) { }

        internal Service(Action<string> prepare, int nPort = 7740, string sPreload = null)
        {
            Dir = Path.Combine(Env.NewDir(), "svc.1");   // a dot in the service's folder, as in a user folder such as j.doe
            Directory.CreateDirectory(Dir);
            foreach (string f in Directory.GetFiles(Env.FenriZoDir))
                System.IO.File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
            // With the default port no Settings.xml is written, so the copied folder's own files
            // decide the settings.
            if (nPort != 7740)
            {
                // The debug file path is built with a backslash, like File.
                var settings = new SrvCore.SrvSettings { Port = nPort, Language = "en", DebugToFile = true, DebugFile = Dir + "\\debug.log",
                    PoolingPanelStatus = 1000, PoolingDeviceStatus = 1000, PoolingDeviceAV = 2000 };
                XmlObjectFile.Save(File("Settings.xml"), settings);
            }
            // Runs after the copy and the settings write but before start, so prepare can replace
            // or add any file.
            prepare?.Invoke(Dir);
            Port = nPort;
            // The lock file sits in the parent temp folder, outside the service folder.
            _sLock = Path.Combine(Dir, "..", "lock");
            // mono-service writes the daemon's pid to the -l file, which Stop reads; sPreload
            // becomes LD_PRELOAD for that process.
            Env.Run("mono-service", "-l:" + _sLock + " -d:" + Dir + " " + Path.Combine(Dir, "FenriZo.exe") + " SCM_SERVICE", null, sPreload);
            // The result is ignored; if the port never opens, the subscribe call below fails
            // instead.
            Env.WaitFor(() => PortOpen(Port), b => b, 60);
            Client = Connect(CallBacks);
            // A failed subscription fails the constructor, so no test runs without callbacks.
            Assert.Equal(CommunicationResult.Ok, Client.WSubscribeCallBacks(Guid.NewGuid().ToString()));
        }

        /// <summary>A client of its own.</summary>
        internal ISrvWCF Connect(CallBacks callBacks)
        {
            // No transport security, unlimited message and reader sizes, and a two-minute send
            // timeout.
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max, SendTimeout = TimeSpan.FromMinutes(2) };
            return new DuplexChannelFactory<ISrvWCF>(new InstanceContext(callBacks), binding,
                new EndpointAddress("net.tcp://localhost:" + Port + "/NornerexService")).CreateChannel();
        }

        /// <summary>A file the service names base path + "\" + name (one file name holding a backslash here).</summary>
        public string File(string sName) { return Dir + "\\" + sName; }

        internal Belvofen.CALM.LicenceStatus WaitForTrial()
        {
            // Polls for up to 30 seconds and returns the last status, whether or not it reached
            // the trial period.
            return Env.WaitFor(() => { Belvofen.CALM.LicenceStatus s; Belvofen.CALM.LicenceData d;
                Client.WLicenceCurrentStatus(new RemoteClientInfo { UUID = Environment.MachineName }, out s, out d); return s; },
                s => s == Belvofen.CALM.LicenceStatus.NotLicensedExperimentalPeriod);
        }

        static bool PortOpen(int nPort)
        {
            // A successful connect is taken to mean the service is listening.
            try { using (new TcpClient("127.0.0.1", nPort)) return true; }
            catch (SocketException) { return false; }
        }

        public void Stop()
        {
            // Without a lock file there is no pid to kill, so a second Stop or Dispose does
            // nothing.
            if (!System.IO.File.Exists(_sLock)) return;
            string sPid = System.IO.File.ReadAllText(_sLock).Trim();
            Env.Run("kill", "-TERM " + sPid);
            // kill -0 prints nothing while the process is alive and prints an error once it is
            // gone, so non-empty output means it has exited.
            Env.WaitFor(() => Env.Run("kill", "-0 " + sPid).Length, n => n > 0, 30);
            System.IO.File.Delete(_sLock);
        }

        public void Dispose() { Stop(); }
    }

    /// <summary>The panel stand-in (stubs/panel.py) on a loopback port, its registers set from a file.</summary>
    public sealed class Panel : IDisposable
    {
        public readonly int Port;
        readonly string _sDir = Env.NewDir();
        readonly Dictionary<string, Dictionary<string, int>> _regs = new Dictionary<string, Dictionary<string, int>>
            { { "holding", new Dictionary<string, int>() }, { "input", new Dictionary<string, int>() } };
        readonly Process _proc;

        public Panel(string sExtraArgs = "", int nPort = 0)
        {
            // Port 0 or below picks a free port.
            Port = nPort > 0 ? nPort : Env.FreePort();
            Save();
            var psi = new ProcessStartInfo("python3", Path.Combine(Env.Stubs, "panel.py") + " --tcp 127.0.0.1:" + Port +
                " --regs " + RegsFile + " --writes " + WritesFile + " " + sExtraArgs) { UseShellExecute = false, RedirectStandardOutput = true };
            _proc = Process.Start(psi);
            // Blocks until the stub's first output line and fails unless the stub announced that
            // it is listening.
            Assert.StartsWith("panel: listening", _proc.StandardOutput.ReadLine());
        }

        public string RegsFile => Path.Combine(_sDir, "regs.json");
        public string WritesFile => Path.Combine(_sDir, "writes.txt");
        public string Writes => System.IO.File.Exists(WritesFile) ? System.IO.File.ReadAllText(WritesFile) : "";

        public void Set(string sTable, int nAddress, int nValue)
        {
            // Addresses are stored as strings; a table other than "holding" or "input" throws
            // KeyNotFoundException.
            lock (_regs) { _regs[sTable][nAddress.ToString()] = nValue; Save(); }
        }

        void Save()
        {
            // For example, after Set("holding", 5, 7) the JSON is {"holding":{"5":7},"input":{}}.
            string sJson = "{" + string.Join(",", _regs.Select(t => "\"" + t.Key + "\":{" +
                string.Join(",", t.Value.Select(r => "\"" + r.Key + "\":" + r.Value)) + "}")) + "}";
            // Written to a temp file first and then copied over RegsFile, so RegsFile changes in
            // one copy instead of being built up by partial writes.
            System.IO.File.WriteAllText(RegsFile + ".tmp", sJson);
            System.IO.File.Copy(RegsFile + ".tmp", RegsFile, true);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored.
            try { _proc.Kill(); } catch (InvalidOperationException) { }
        }
    }
}

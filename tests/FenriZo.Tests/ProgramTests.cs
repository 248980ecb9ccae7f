/*
 * Runs FenriZo.exe under mono as a separate process and checks its command line: the usage text,
 * and a full install, start, restart, stop and remove cycle. The lifecycle runs get Env.Stubs, and
 * SC_STUB_DIR names a fresh folder where the service's lock file is later read. While the service
 * runs, a WCF client on the configured port confirms it answers and asks it to restart itself.
 */
using System;
using System.IO;
using System.ServiceModel;
using Belvofen.Nornerex.FenriZo;
using Belvofen.Nornerex.FenriZo.WCF;
using Belvofen.Nornerex.Utils;
using Xunit;

namespace FenriZo.Tests
{
    public class ProgramTests
    {
        static readonly string Exe = Path.Combine(Env.FenriZoDir, "FenriZo.exe");

        [Fact]
        public void Help_WithoutArgumentOrWithAnUnknownOne()
        {
            // Both with no argument and with '?' the output carries the usage lines.
            Assert.Contains("FenriZo [-i] [-r] [-start] [-stop] [-status] [?]", Env.Run("mono", Exe));
            Assert.Contains("-status     Displays the service status", Env.Run("mono", Exe + " ?"));
        }

        [Fact]
        public void ServiceManager_InstallStartRestartStopRemove()
        {
            Environment.SetEnvironmentVariable("SC_STUB_DIR", Env.NewDir());
            // The folder name contains a space, which is why the exe path is quoted in the command
            // line below.
            string sDir = Path.Combine(Env.NewDir(), "svc dir");
            Directory.CreateDirectory(sDir);
            foreach (string f in Directory.GetFiles(Env.FenriZoDir))
                File.Copy(f, Path.Combine(sDir, Path.GetFileName(f)));
            int nPort = Env.FreePort();
            // Settings.xml is written before any start, with the free port the WCF client below
            // dials and the debug log inside the copied folder.
            XmlObjectFile.Save(sDir + "\\Settings.xml", new SrvCore.SrvSettings { Port = nPort, Language = "en", DebugFile = sDir + "\\debug.log", PoolingDeviceAV = 1 });
            string sExe = Path.Combine(sDir, "FenriZo.exe");
            Func<string, string> fenrizo = sArg => Env.Run("mono", "\"" + sExe + "\" " + sArg, Env.Stubs);

            Assert.Contains("NOT INSTALLED", fenrizo("-status"));
            Assert.Contains("CreateService SUCCESS", fenrizo("-i"));
            // The status output shows 4 when running and 1 when stopped.
            Assert.Contains("FenriZo: 4  RUNNING", fenrizo("-start"));
            var client = new ChannelFactory<ISrvWCF>(new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + nPort + "/NornerexService");
            string sMin, sSrv;
            bool bOK;
            // WaitFor retries until the version check returns Ok. Exceptions while the service is
            // still coming up count as ConectionError, so the loop keeps waiting.
            Assert.Equal(CommunicationResult.Ok, Env.WaitFor(() => { try { return client.CreateChannel().WVersionCheck("1.4.0.3", out sMin, out sSrv, out bOK); }
                catch (Exception) { return CommunicationResult.ConectionError; } }, r => r == CommunicationResult.Ok));

            // The service restarts itself through cmd.exe /C net stop ... & sc start ...
            string sLock = Path.Combine(Environment.GetEnvironmentVariable("SC_STUB_DIR"), "fenrizo.lock");
            // The pid in the lock file before the restart. A different pid afterwards shows that a
            // new process took over.
            string sPid = File.ReadAllText(sLock).Trim();
            Assert.Equal(CommunicationResult.Ok, client.CreateChannel().WServiceControlStop(true));
            Assert.NotEqual(sPid, Env.WaitFor(() => File.Exists(sLock) ? File.ReadAllText(sLock).Trim() : "", s => s != "" && s != sPid));
            Assert.Contains("FenriZo: 4  RUNNING", fenrizo("-status"));

            Assert.Contains("STOPPED", fenrizo("-stop"));
            Assert.Contains("FenriZo: 1  STOPPED", fenrizo("-status"));
            // Stopping records 'Service Stopped' in the current month's data file inside the
            // service folder.
            string sEvents = string.Join("\n", Env.Sql(sDir + "\\" + DateTime.Now.ToString("'NornerexDataDB_'yyyyMM'.dat'"), "SELECT EventDescription FROM SysEvent"));
            Assert.Contains("Service Stopped", sEvents);
            Assert.Contains("DeleteService SUCCESS", fenrizo("-r"));
            Assert.Contains("NOT INSTALLED", fenrizo("-status"));
        }
    }
}

/*
 * Wraps the sc command-line tool: each public method runs one sc verb for the named service and
 * prints what sc wrote, while QueryState reads the STATE line of "sc query" so that Start can poll
 * for RUNNING and Status can print the current state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace Belvofen.Nornerex.FenriZo
{
    /// <summary>
    /// Drives the service manager (sc) to install, remove, start, stop and query the service.
    /// </summary>
    class ServicesAux
    {
        public void Install(string sSrvName, List<string> lArgs)
        {
            // The executable quoted inside the image path, so that a folder with spaces is not split.
            string sBinPath = "\\\"" + Assembly.GetEntryAssembly().Location + "\\\" SCM_SERVICE";
            if (lArgs.Count > 0)
            {
                sBinPath += " " + String.Join(" ", lArgs);
            }
            RunSc("create " + sSrvName + " binPath= \"" + sBinPath + "\" start= auto");
        }

        public void RemoveInstall(string sSrvName)
        {
            RunSc("delete " + sSrvName);
        }

        public void Start(string sSrvName, bool bWait)
        {
            RunSc("start " + sSrvName);
            if (!bWait)
            {
                return;
            }

            // Wait until the service runs.
            for (int n = 0; n < 60 && !QueryState(sSrvName).Contains("RUNNING"); n++)
            {
                Thread.Sleep(500);
            }
            Status(sSrvName);
        }

        public void Stop(string sSrvName)
        {
            RunSc("stop " + sSrvName);
        }

        public void Status(string sSrvName)
        {
            Console.WriteLine(sSrvName + ": " + QueryState(sSrvName));
        }

        private string QueryState(string sSrvName)
        {
            foreach (string sLine in RunSc("query " + sSrvName, false).Split('\n'))
            {
                if (sLine.Contains("STATE"))
                {
                    // The state text is whatever follows the first colon of the STATE line.
                    return sLine.Substring(sLine.IndexOf(':') + 1).Trim();
                }
            }
            // Also the result when sc cannot be started, because RunSc then returns only the error
            // text.
            return "NOT INSTALLED";
        }

        private string RunSc(string sArgs, bool bPrint = true)
        {
            string sOutput = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("sc", sArgs);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                using (Process p = Process.Start(psi))
                {
                    // Reading the output to the end before WaitForExit keeps sc from blocking on a
                    // full output pipe.
                    sOutput = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }
            }
            catch (Exception e)
            {
                sOutput = "sc " + sArgs + ": " + e.Message;
            }
            if (bPrint)
            {
                Console.Write(sOutput);
            }
            return sOutput;
        }
    }
}

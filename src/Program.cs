/*
 * Runs a Windows service program whose first command-line argument picks an action: install,
 * remove, stop, start or status calls go to ServicesAux under one service name, "SCM_SERVICE"
 * hosts ServiceCore through ServiceBase.Run, and anything else prints help. An unhandled-exception
 * handler logs the failure and, once the process has run more than five seconds, launches a fresh
 * copy with -start_no_wait and kills itself.
 */
#pragma warning disable 0168,0219,0472
namespace Belvofen.Nornerex.FenriZo
{
    using System;
    using System.Collections.Generic;
    using System.ServiceProcess;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.Security.Permissions;
    using Belvofen.Nornerex.Utils;

    class Program
    {
        /// <summary>
        /// Every ServicesAux call uses this one name.
        /// </summary>
        private static string _sSrvName = "FenriZo";
        /// <summary>
        /// Start time read by the exception handler to decide whether to restart.
        /// </summary>
        private static DateTime _dtAppStart; 

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
        static void Main(string[] args)
        {
            // Set before the handler is registered; left at its default, any crash would look long
            // past five seconds and trigger a restart.
            _dtAppStart = DateTime.Now; 

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            if (args.Length > 0)
            {

                ServicesAux objRunApp = new ServicesAux();

                // These options are matched case-insensitively, so "-I" also installs;
                // "SCM_SERVICE" below needs the exact case.
                if (args[0].ToLower() == "-i")
                {
                    List<string> lArgsSrv = new List<string>();

                    // Install is handed an empty argument list.
                    objRunApp.Install(_sSrvName, lArgsSrv);
                    return;
                }
                else if (args[0].ToLower() == "-r")
                {
                    objRunApp.RemoveInstall(_sSrvName);
                    return;
                }
                else if (args[0].ToLower() == "-stop")
                {
                    objRunApp.Stop(_sSrvName);
                    return;
                }
                else if (args[0].ToLower() == "-start")
                {
                    // The only difference from -start_no_wait is passing true instead of false.
                    objRunApp.Start(_sSrvName, true);
                    return;
                }
                else if (args[0].ToLower() == "-start_no_wait")
                {
                    objRunApp.Start(_sSrvName, false);
                    return;
                }
                else if (args[0].ToLower() == "-status")
                {
                    objRunApp.Status(_sSrvName);
                    return;
                }
                else if (args[0] == "SCM_SERVICE")
                {
                    // ServiceBase.Run blocks until the service control manager stops the service.
                    ServiceBase.Run(new ServiceCore());
                    return;
                }
                else
                {
                    System.Console.WriteLine("\nBelvofen FenriZo Help\n");
                    System.Console.WriteLine("FenriZo [-i] [-r] [-start] [-stop] [-status] [?]\n");
                    System.Console.WriteLine("-i          Installs service");
                    System.Console.WriteLine("-r          Removes service");
                    System.Console.WriteLine("-start      Starts service");
                    System.Console.WriteLine("-stop       Stops service");
                    System.Console.WriteLine("-status     Displays the service status");
                    System.Console.WriteLine("?           Help");
                }
            }
            else
            {
                // With no arguments the same help text is shown as for an unknown option.
                System.Console.WriteLine("\nBelvofen FenriZo Help\n");
                System.Console.WriteLine("FenriZo [-i] [-r] [-start] [-stop] [-status] [?]\n");
                System.Console.WriteLine("-i          Installs service");
                System.Console.WriteLine("-r          Removes service");
                System.Console.WriteLine("-start      Starts service");
                System.Console.WriteLine("-stop       Stops service");
                System.Console.WriteLine("-status     Displays the service status");
                System.Console.WriteLine("?           Help");
            }

            return;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Example: a crash 3 seconds after start gives false, so the exception is only logged;
            // at 10 seconds it gives true and a restart follows, which stops a crash during
            // startup from relaunching endlessly.
            Boolean blnRestart = DateTime.Now.Subtract(_dtAppStart).TotalSeconds > 5;

            Trace.TraceInformation("FenriZo::CurrentDomain_UnhandledException. Restart: " + blnRestart);
            Trace.TraceInformation("FenriZo::CurrentDomain_UnhandledException. UnhandledExceptionEventArgs: " + e.ExceptionObject);

            if (blnRestart)
            {
                try
                {
                    // Element 0 is the program's own path, so the new process goes through the
                    // -start_no_wait branch of Main.
                    Process.Start(Environment.GetCommandLineArgs()[0], "-start_no_wait");
                }
                catch (Exception ex)
                {
                    // A failed launch is only traced; the kill below still runs.
                    Trace.TraceError("FenriZo::CurrentDomain_UnhandledException. FatalError Exception = " + ex.StackTrace);
                }

                // Kill ends this process at once, so it stops without running further code.
                Process.GetCurrentProcess().Kill();
            }
        }
    }
}

using System.ServiceProcess;

namespace Belvofen.Nornerex.FenriZo
{
    /// <summary>
    /// The Windows service FenriZo: starts and stops the service core.
    /// </summary>
    class ServiceCore : ServiceBase
    {
        private SrvCore _srvCore;

        public ServiceCore()
        {
            // Must equal the service name Program passes to sc.
            ServiceName = "FenriZo";
        }

        protected override void OnStart(string[] args)
        {
            _srvCore = new SrvCore();
            _srvCore.Start();
        }

        protected override void OnStop()
        {
            // Assumes OnStart ran first; _srvCore is only set there.
            _srvCore.Stop();
        }
    }
}

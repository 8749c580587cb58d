/*
 * Owns the license pipe. Start connects a client named "3" whose packets go to
 * LicenseCtrl.CommandFunc, and Stop closes it if Start has run.
 */
using hc_systemSvc.Helper;
using hc_systemSvc.IO;
using hc_systemSvc.License;

namespace hc_systemSvc
{
    internal class SystemStart
    {
        private PipeCom _licensePipe;

        public void Start()
        {
            Logger.WriteToFile("SystemStart start");
            _licensePipe = new PipeCom("3", new LicenseCtrl().CommandFunc);
            _licensePipe.Start();
        }

        public void Stop()
        {
            _licensePipe?.Stop();
            Logger.WriteToFile("SystemStart stop");
        }
    }
}

using System.ServiceProcess;

namespace hc_systemSvc
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        internal static void Main(string[] args)
        {
            ServiceBase.Run(new Service1());
        }
    }
}

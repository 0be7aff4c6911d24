/*
 * Windows service that starts the diagnostic actor system when the service starts and terminates
 * it when the service stops.
 */
using System.ServiceProcess;

namespace Welletec.GARVANEX.DiagnosticService
{
    /// <summary>
    /// Служба Windows диагностики: на время работы держит систему акторов DiagnosticSystem
    /// </summary>
    public class DiagnosticService : ServiceBase
    {
        public DiagnosticService()
        {
            ServiceName = "Welletec.GARVANEX.DiagnosticService";
        }

        static void Main()
        {
            // Run blocks while the service runs and dispatches start and stop to OnStart and
            // OnStop.
            Run(new DiagnosticService());
        }

        protected override void OnStart(string[] args)
        {
            DiagnosticServiceSystem.Start();
        }

        protected override void OnStop()
        {
            DiagnosticServiceSystem.Stop();
        }
    }
}

using Akka.Actor;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Класс, принимающий поведение локального актора, который передает данные об автостарте сервиса диагностики
    /// </summary>
    public class AutostartDataOneTimeActor : ReceiveActor
    {
        /// <summary>
        /// Forwards the autostart flag and module to the service once from the constructor. The
        /// actor handles no messages afterwards.
        /// </summary>
        public AutostartDataOneTimeActor(bool Autostart, string AutostartModule)
        {
            Context.ActorSelection("akka.tcp://DiagnosticSystem@localhost:7086/user/DiagnosticSupervisor/DiagnosticEventWatcher")
               .Tell(new AutostartData { Autostart = Autostart, AutostartModule = AutostartModule },
                Self);
        }
    }
}

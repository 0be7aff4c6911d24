using Akka.Actor;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Класс, принимающий поведения актора, который по истечении таймаута рассылает уведомление
    /// </summary>
    public class UnsentReportTimedEventOneTimeActor : ReceiveActor
    {
        /// <summary>
        /// Sends one Information toast (Icon 1) about unsent reports when created. It leaves
        /// IsServiceDone unset.
        /// </summary>
        public UnsentReportTimedEventOneTimeActor()
        {
            // Передача уведомления об истечении таймаута по неотправленному в ASD отчету
            Context.ActorSelection(@"akka://NotificationSystem/user/NotificationSupervisor/NotificationDispatcher")
                .Tell(new ShowBalloonMessage
                {
                    Header = "Диагностика",
                    Message = "У вас есть неотправленные отчёты",
                    Icon = 1
                }
                , ActorRefs.NoSender);
        }
    }
}

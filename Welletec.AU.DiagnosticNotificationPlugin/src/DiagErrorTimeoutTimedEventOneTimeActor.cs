using Akka.Actor;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Класс, принимающий поведения локального актора, который по истечении таймаута рассылает уведомление
    /// </summary>
    public class DiagErrorTimeoutTimedEventOneTimeActor : ReceiveActor
    {
        /// <summary>
        /// All work happens in the constructor: one error toast is sent on creation. The path
        /// assumes an actor system named NotificationSystem with the supervisor under /user.
        /// </summary>
        public DiagErrorTimeoutTimedEventOneTimeActor()
        {
            // Передача уведомления об истечении таймаута диагностики
            Context.ActorSelection(@"akka://NotificationSystem/user/NotificationSupervisor/NotificationDispatcher")
                .Tell(new ShowBalloonMessage
                {
                    Header = "Ошибка диагностики",
                    Message = "Истекло время ожидания сбора данных",
                    Icon = 3
                }
                , ActorRefs.NoSender);
        }
    }
}

/*
 * Parent of three named child actors in the notification system, created in the constructor so
 * that other actors can find them by path under this supervisor. If a child throws, the exception
 * is logged and only that child is restarted.
 */
using Akka.Actor;
using Welletec.AU.DiagnosticNotificationPlugin.Controls;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Класс, являющийся "родителем" локальных акторов в среде уведомлений
    /// </summary>
    public class NotificationSupervisor : ReceiveActor
    {
        public NotificationSupervisor()
        {
            // The names given here become the actor path segments that other actors select, such
            // as the NotificationDispatcher path used for balloon messages.
            Context.ActorOf(Props.Create(() => new NotificationDispatcher()), "NotificationDispatcher");
            Context.ActorOf(Props.Create(() => new ServiceTimerDispatcher()), "ServiceTimerDispatcher");
            Context.ActorOf(Props.Create(() => new SendReportDispatcher()), "SendReportDispatcher");
        }

        protected override SupervisorStrategy SupervisorStrategy()
        {
            return new OneForOneStrategy(ex =>
            {
                DiagnosticNotificationControl.Model.Logger.Info("AgentNotificator перезапущен, причина: " + ex.Message + " " + ex.StackTrace);
                return Directive.Restart;
            });
        }
    }
}

using Akka.Actor;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Класс, принимающий поведение локального актора сбора дампов
    /// </summary>
    public class CollectMinidumpsUponRequestOneTimeActor : ReceiveActor
    {
        /// <summary>
        /// First tells the UI that collection has begun, which sets InProgress. Then it asks the
        /// service over TCP on localhost port 7086. Selection delivery is fire and forget, so
        /// nothing here reports an unreachable service.
        /// </summary>
        public CollectMinidumpsUponRequestOneTimeActor()
        {
            //рассылка уведомления о сборе дампов потокам управления графическими элементами интерфейса (UI)
            Context.ActorSelection("akka://NotificationSystem/user/NotificationSupervisor/NotificationDispatcher")
                .Tell(new ShowBalloonMessage
                {
                    Header = "Сбор информации по запросу",
                    Message = "Запуск процесса",
                    Icon = 1,
                    IsServiceDone = false
                }
                , ActorRefs.NoSender);

            //передача данных о сборе дампов сервису диагностики
            Context.ActorSelection("akka.tcp://DiagnosticSystem@localhost:7086/user/DiagnosticSupervisor/DiagnosticEventWatcher")
                .Tell(new CollectMinidumps(),
                Self);
        }
    }
}

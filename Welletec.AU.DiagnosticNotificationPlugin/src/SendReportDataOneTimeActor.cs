/*
 * When constructed, sends a single DiagnosticServerConfiguration carrying the given server type
 * and local report path to the remote diagnostic event watcher, with itself as sender; it defines
 * no message handlers.
 */
using Akka.Actor;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Класс, принимающий поведение локального актора, передавая данные об отправке отчета
    /// </summary>
    public class SendReportDataOneTimeActor : ReceiveActor
    {
        public SendReportDataOneTimeActor(int ServerType, string LocalPath)
        {
            Context.ActorSelection("akka.tcp://DiagnosticSystem@localhost:7086/user/DiagnosticSupervisor/DiagnosticEventWatcher")
               .Tell(new DiagnosticServerConfiguration
               {
                   ServerType = ServerType,
                   ReportPath = LocalPath
               },
                Self);
        }
    }
}

using System.IO;
using Akka.Actor;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Класс, принимающий поведение локального актора, передавая данные об удалении директории отчета
    /// </summary>
    public class DeleteDirectoryOneTimeActor : ReceiveActor
    {
        /// <summary>
        /// Only forwards the path. The service at localhost:7086 does the deletion, and no reply
        /// comes back.
        /// </summary>
        public DeleteDirectoryOneTimeActor(DirectoryInfo ReportPath)
        {
            Context.ActorSelection("akka.tcp://DiagnosticSystem@localhost:7086/user/DiagnosticSupervisor/DiagnosticEventWatcher")
               .Tell(new DeleteDirectory { Path = ReportPath }, Self);
        }
    }
}

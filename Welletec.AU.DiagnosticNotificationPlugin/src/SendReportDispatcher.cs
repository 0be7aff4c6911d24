/*
 * Turns each SendReportData message into a new DiagnosticReportContainer and links it to a stored
 * error ID, looked up by the error text. It clears the model's message fields and adds the report
 * on the UI thread. It then may open one follow-up window: a send dialog for a collected
 * diagnostic-server report, or an express-solution window when the other server type matched a
 * stored error.
 */
using System;
using System.Data.SQLite;
using System.Windows;
using Akka.Actor;
using Welletec.AU.DiagnosticNotificationPlugin.Controls;
using Welletec.GARVANEX.DiagnosticService.Common;
using NLog;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    public class SendReportDispatcher : ReceiveActor
    {
        public SendReportDispatcher()
        {
            Receive<SendReportData>(srd =>
            {
                // Zero means no known error. errid stays 0 when ErrorInformation is null, when no
                // row matches (ExecuteScalar returns null and ToString throws), or when the value
                // is not an integer, because the catch swallows all of these.
                int errid = 0;
                if (srd.ErrorInformation != null)
                {
                    try
                    {
                        errid = int.Parse(DiagnosticNotificationControl.Model.SQLEngine
                            .ExecuteScalar(Properties.Resources.ErrorTable_SelectErrorID,
                                new[] {new SQLiteParameter("@errormsg", srd.ErrorInformation)}).ToString());
                    }
                    catch
                    {
                        // ignored
                    }
                }

                // The booleans map to enums: ServerType true is DiagnosticServer and false is
                // ExpressSolutionServer; CollectionType true is MiniDump and false is SOLog. A new
                // report starts with IsSent false and IsNew true.
                var drc = new DiagnosticReportContainer
                {
                    IsCollected = srd.IsReportCollected,
                    IsSent = false,
                    ReportDateTime = srd.CollectionTime,
                    ReportInformation = srd.InterfaceMessage,
                    ReportPath = srd.ReportPath,
                    ServerType = srd.ServerType
                        ? DiagnosticServerType.DiagnosticServer
                        : DiagnosticServerType.ExpressSolutionServer,
                    CollectionType = srd.CollectionType
                        ? DiagnosticCollectionType.MiniDump
                        : DiagnosticCollectionType.SOLog,
                    ProcessName = srd.ProcessName,
                    IsNew = true,
                    ErrorID = errid
                };

                //обнуление ошибки в модели интерфейса
                DiagnosticNotificationControl.Model.MessageHeader = string.Empty;
                DiagnosticNotificationControl.Model.MessageText = string.Empty;
                // AddReport is queued on the UI dispatcher before either window, so at equal
                // priority it runs first and the report is in the model before a window opens.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        DiagnosticNotificationControl.Model.AddReport(drc);
                    }
                    catch (Exception e)
                    {
                        LogManager.GetCurrentClassLogger().Error(e.Message + e.StackTrace);
                    }
                }));

                // A collected report from the diagnostic server opens the send dialog. The other
                // server type opens its window only when errid is nonzero, so a failed lookup
                // shows no window at all.
                if (srd.ServerType && srd.IsReportCollected)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        new SendSDReportWindow(drc, false).Show();
                    }));
                }

                else if (!srd.ServerType && errid != 0)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        new ExpressSolutionWindow(drc.ErrorMessage, drc.ErrorUrl, drc.ErrorHeader).Show();
                    }));
                }
            });
        }
    }
}

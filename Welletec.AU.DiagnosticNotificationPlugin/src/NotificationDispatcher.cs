/*
 * Receives ShowBalloonMessage notifications and logs each one. It then queues work on the WPF UI
 * thread that shows a toast through the static ParentControl, copies the header and text into the
 * shared model and updates the model's InProgress flag. Each of these UI steps has its own try
 * block, so a failure in one still lets the later ones run. Terminated messages are only logged.
 */
using System;
using System.Windows;
using Akka.Actor;
using Akka.Event;
using Welletec.AU.DiagnosticNotificationPlugin.Controls;
using Welletec.AU.PluginConnector;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Класс, принимающий поведение актора от локального актора уведомлений, данное сообщение отображает увдомление. 
    /// </summary>
    public class NotificationDispatcher : ReceiveActor
    {
        /// <summary>
        /// Static and shared by every instance, and it must be assigned before a message arrives;
        /// if ShowMessage throws, for example on a null control, the error is only logged.
        /// </summary>
        public static DiagnosticNotificationControl ParentControl;

        public NotificationDispatcher()
        {
            Receive<ShowBalloonMessage>(sbm =>
            {
                DiagnosticNotificationControl.Model.Logger.Info(string.Format("Получено сообщение от службы:\r\n{0}\r\n{1}\r\n{2}\r\n\r\n", sbm.Header, sbm.Icon, sbm.Message));
                // BeginInvoke queues the work and returns at once, so the actor never waits for
                // the UI, and the control and model are touched only on the UI thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ToastNotificationType type;
                    try
                    {
                        // Icon 1 maps directly to Information. Any other number is parsed through
                        // its decimal string, so Icon 3 becomes the enum value 3, and any parse
                        // exception falls back to Information.
                        type = sbm.Icon == 1 ? ToastNotificationType.Information : (ToastNotificationType)Enum.Parse(typeof(ToastNotificationType), sbm.Icon.ToString());
                    }

                    catch
                    {
                        type = ToastNotificationType.Information;
                    }

                    try
                    {
                        ParentControl.ShowMessage(sbm.Header, sbm.Message, TimeSpan.FromSeconds(10), type);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticNotificationControl.Model.Logger.Error(ex.Message + ex.StackTrace);
                    }

                    try
                    {
                        // Line breaks become spaces for the single-line model text. A null Header
                        // throws before either field is set, while a null Message leaves only the
                        // header updated; in both cases the error is logged.
                        DiagnosticNotificationControl.Model.MessageHeader = sbm.Header.Replace("\r\n", " ");
                        DiagnosticNotificationControl.Model.MessageText = sbm.Message.Replace("\r\n", " ");
                    }
                    catch (Exception ex)
                    {
                        DiagnosticNotificationControl.Model.Logger.Error(ex.Message + ex.StackTrace);
                    }

                    // True clears InProgress and false sets it, so a start notification sent with
                    // IsServiceDone = false marks work as in progress.
                    if (sbm.IsServiceDone == true)
                    {
                        DiagnosticNotificationControl.Model.InProgress = false;
                    }

                    else if (sbm.IsServiceDone == false)
                    {
                        DiagnosticNotificationControl.Model.InProgress = true;
                    }

                }));
            });

            Receive<Terminated>(t =>
            {
                DiagnosticNotificationControl.Model.Logger.Info(string.Format("Актор {0} был уничтожен, AddressTerminated = {1}, Existence confirmed = {2}",
                    t.ActorRef.Path, t.AddressTerminated, t.ExistenceConfirmed));
            });
        }
    }
}

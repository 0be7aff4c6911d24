/*
 * Holds the three strings that ExpressSolutionWindow binds to. Its properties raise no change
 * notifications, so a value changed after the window sets its DataContext will not refresh the
 * bindings.
 */
namespace Welletec.AU.DiagnosticNotificationPlugin.Controls
{
    public class ExpressViewModel
    {
        private string errorMessage;
        private string errorUrl;
        private string errorHeader;

        public string ErrorMessage
        {
            get => errorMessage;
            set { errorMessage = value; }

        }

        public string ErrorUrl
        {
            get => errorUrl;
            set { errorUrl = value; }
        }

        public string ErrorHeader
        {
            get => errorHeader;
            set { errorHeader = value; }
        }

        public ExpressViewModel(string Message, string Url, string Header)
        {
            ErrorMessage = Message;
            ErrorUrl = Url;
            ErrorHeader = Header;
        }
    }
}

using System;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Core;
using Core.WebDialog;
using log4net;

namespace LantaRel
{
    /// <summary>
    /// An embedded browser on the page a WebDialogSpec names (with its form post, if any). The
    /// addresses it reaches are handed to HandleNavigated / HandleDocumentCompleted, which finish
    /// the dialog's action through the controller: the Facebook login or its cancellation, the
    /// Facebook logout, or a sent feedback form.
    /// </summary>
    public partial class WebDialogGUI : Form
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ApplicationLogic _applicationController;
        private readonly WebDialogSpec _webDialogSpec;
        private int _documentsCompleted;
        private bool _actionDone;

        public WebDialogGUI(ApplicationLogic applicationController, WebDialogSpec webDialogSpec)
        {
            _applicationController = applicationController;
            _webDialogSpec = webDialogSpec;
            InitializeComponent();
            Text = webDialogSpec.Title ?? "";
        }

        /// <summary>
        /// True once the dialog's action has been carried out.
        /// </summary>
        public bool ActionDone
        {
            get { return _actionDone; }
        }

        private void WebDialogGUILoad(object sender, EventArgs e)
        {
            LogWriter.Debug("Opening web dialog [" + _webDialogSpec.Action + "] URL[" + _webDialogSpec.URL + "]");
            if (string.IsNullOrEmpty(_webDialogSpec.PostData))
            {
                WebBrowserControl.Navigate(ContentFetcher.RedirectUrl(_webDialogSpec.URL));
            }
            else
            {
                WebBrowserControl.Navigate(ContentFetcher.RedirectUrl(_webDialogSpec.URL), "", Encoding.UTF8.GetBytes(_webDialogSpec.PostData), (_webDialogSpec.Headers ?? "") + "\r\n");
            }
        }

        private void WebBrowserControlNavigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            HandleNavigated(e.Url.ToString());
        }

        private void WebBrowserControlDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            HandleDocumentCompleted(e.Url.ToString());
        }

        /// <summary>
        /// Handles an address the browser has reached; true when it finished the dialog.
        /// </summary>
        public bool HandleNavigated(string url)
        {
            if (_actionDone)
            {
                return false;
            }

            switch (_webDialogSpec.Action)
            {
                case WebDialogActions.FacebookLogin:
                    if (_applicationController.URLIsFacebookCancelLoginUrl(url))
                    {
                        return Finish(DialogResult.Cancel);
                    }
                    if (_applicationController.LoginToFacebook(url))
                    {
                        return Finish(DialogResult.OK);
                    }
                    break;
                case WebDialogActions.FacebookLogout:
                    _applicationController.PerformFacebookDisconnect(url);
                    return Finish(DialogResult.OK);
            }
            return false;
        }

        /// <summary>
        /// Handles a page that has finished loading; the feedback form counts as sent once a page
        /// after the first one has loaded.
        /// </summary>
        public bool HandleDocumentCompleted(string url)
        {
            _documentsCompleted++;
            if (!_actionDone && _webDialogSpec.Action == WebDialogActions.SendFeedback && _documentsCompleted > 1)
            {
                _actionDone = true;
                _applicationController.NewFeedbackSent();
                return true;
            }
            return false;
        }

        private bool Finish(DialogResult result)
        {
            _actionDone = true;
            DialogResult = result;
            if (Visible)
            {
                Close();
            }
            return true;
        }

        private void WebDialogGUIFormClosed(object sender, FormClosedEventArgs e)
        {
            // A logout is what the user asked for, so it is carried out even when the page never
            // reported back.
            if (!_actionDone && _webDialogSpec.Action == WebDialogActions.FacebookLogout)
            {
                _actionDone = true;
                _applicationController.PerformFacebookDisconnect(_webDialogSpec.URL);
            }
        }
    }
}

using System;
using System.Windows.Forms;
using APICommon.InAppMessaging;
using Core;

namespace LantaRel
{
    /// <summary>
    /// Shows an in-app message page with its action buttons. The message is marked read when
    /// shown; a button taken is recorded and its address opened in the browser.
    /// </summary>
    public partial class InAppMessageGUI : Form
    {
        private readonly ApplicationLogic _applicationController;
        private readonly InAppMessage _inAppMessage;

        public InAppMessageGUI(ApplicationLogic applicationController, InAppMessage inAppMessage)
        {
            _applicationController = applicationController;
            _inAppMessage = inAppMessage;
            InitializeComponent();

            if (inAppMessage.ActionButtons != null)
            {
                foreach (InAppMessageActionButton actionButton in inAppMessage.ActionButtons)
                {
                    var button = new Button { AutoSize = true, Text = actionButton.Label, Tag = actionButton, UseVisualStyleBackColor = true };
                    button.Click += ActionButtonClick;
                    ActionButtonsPanel.Controls.Add(button);
                }
            }
        }

        private void InAppMessageGUILoad(object sender, EventArgs e)
        {
            _applicationController.MarkInAppMessageRead(_inAppMessage);
            if (!string.IsNullOrEmpty(_inAppMessage.URL))
            {
                MessageBrowser.Navigate(ContentFetcher.RedirectUrl(StringHelper.EnsureUrlHasHttpProtocol(_inAppMessage.URL)));
            }
        }

        /// <summary>
        /// Records the button taken and opens its address in the browser.
        /// </summary>
        public void TakeAction(InAppMessageActionButton actionButton)
        {
            _applicationController.MarkInAppMessageActionTaken(_inAppMessage, actionButton.Label);
            NetworkHelper.OpenURLInBrowser(StringHelper.EnsureUrlHasHttpProtocol(actionButton.URL));
        }

        private void ActionButtonClick(object sender, EventArgs e)
        {
            TakeAction((InAppMessageActionButton)((Button)sender).Tag);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

/*
 * Routes message boxes through one stored owner window so that callers on any thread can show
 * them. BindToGUI stores that owner in a static field shared by every later call. ShowMessage and
 * ShowMessageAndGetResponse use it, while ShowUnboundMessage always passes no owner. A call from
 * another thread is marshalled with Invoke onto the owner's thread and waits there for the answer.
 * Show converts the program's button and icon kinds to Windows Forms ones, and converts the
 * pressed DialogResult back to a MessageResult.
 */
using System.Windows.Forms;
using Core;

namespace LantaRel
{
    /// <summary>
    /// Shows the program's messages as message boxes owned by the bound main window (or by no
    /// window) and turns the pressed button into a MessageResult.
    /// </summary>
    public static class GUIHelper
    {
        /// <summary>
        /// Null until BindToGUI runs; until then, messages appear with no owner.
        /// </summary>
        static Form _boundForm;

        public static void BindToGUI(Form form)
        {
            _boundForm = form;
        }

        public static void ShowMessage(string title, string message, MessageType messageType, MessageButtons buttons)
        {
            ShowMessageAndGetResponse(title, message, messageType, buttons);
        }

        public static void ShowUnboundMessage(string title, string message, MessageType messageType, MessageButtons buttons)
        {
            Show(null, title, message, messageType, buttons);
        }

        public static MessageResult ShowMessageAndGetResponse(string title, string message, MessageType messageType, MessageButtons buttons)
        {
            // The local copy keeps the checks and the use on the same form, even if BindToGUI is
            // called again meanwhile.
            var owner = _boundForm;
            if (owner != null && !owner.IsDisposed && owner.InvokeRequired)
            {
                // Invoke blocks until the box is closed on the owner's thread and returns the
                // result as object, hence the cast.
                return (MessageResult)owner.Invoke(new System.Func<MessageResult>(() => Show(owner, title, message, messageType, buttons)));
            }
            // A hidden or disposed owner is dropped, so the box is shown unowned.
            return Show(owner != null && !owner.IsDisposed && owner.Visible ? owner : null, title, message, messageType, buttons);
        }

        static MessageResult Show(IWin32Window owner, string title, string message, MessageType messageType, MessageButtons buttons)
        {
            var pressed = MessageBox.Show(owner, message, title, ToMessageBoxButtons(buttons), ToMessageBoxIcon(messageType));
            switch (pressed)
            {
                case DialogResult.Yes:
                    return MessageResult.Yes;
                case DialogResult.No:
                    return MessageResult.No;
                case DialogResult.OK:
                    return MessageResult.Ok;
                case DialogResult.Cancel:
                    return MessageResult.Cancel;
                // Results outside these four, such as Abort or Retry, become Default.
                default:
                    return MessageResult.Default;
            }
        }

        static MessageBoxButtons ToMessageBoxButtons(MessageButtons buttons)
        {
            switch (buttons)
            {
                case MessageButtons.YesNo:
                    return MessageBoxButtons.YesNo;
                case MessageButtons.YesNoCancel:
                    return MessageBoxButtons.YesNoCancel;
                // Any other value, Ok included, gives a plain OK button.
                default:
                    return MessageBoxButtons.OK;
            }
        }

        static MessageBoxIcon ToMessageBoxIcon(MessageType messageType)
        {
            switch (messageType)
            {
                case MessageType.Error:
                    return MessageBoxIcon.Error;
                case MessageType.Exclamation:
                    return MessageBoxIcon.Exclamation;
                case MessageType.Question:
                // Confirmation shares the question icon with Question.
                case MessageType.Confirmation:
                    return MessageBoxIcon.Question;
                case MessageType.Stop:
                    return MessageBoxIcon.Stop;
                // Unlisted message types fall back to the information icon.
                default:
                    return MessageBoxIcon.Information;
            }
        }
    }
}

/*
 * Lists six web dialog actions: three Facebook ones, a standard form, feedback and newsletter
 * signup.
 */
namespace Core.WebDialog
{
    public enum WebDialogActions
    {
        FacebookLogin,
        FacebookLogout,
        FacebookShare,
        StandardForm,
        SendFeedback,
        NewsletterSignup
    }
}

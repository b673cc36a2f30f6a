namespace Core.WebDialog
{
    /// <summary>
    /// What a web dialog opens: the page, an optional form post, and the action its result is handled by.
    /// </summary>
    public class WebDialogSpec
    {
        public WebDialogActions Action { get; set; }
        public string Title { get; set; }
        public string URL { get; set; }
        public string PostData { get; set; }
        public string Headers { get; set; }
    }
}

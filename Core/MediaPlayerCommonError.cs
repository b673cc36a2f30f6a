namespace Core
{
    /// <summary>
    /// Player errors that the application handles in a common way, whatever the player reports as its own code
    /// </summary>
    public enum MediaPlayerCommonError
    {
        Unknown = 0,
        SourceNotFound = 1
    }
}

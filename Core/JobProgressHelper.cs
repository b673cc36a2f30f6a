namespace Core
{
    /// <summary>
    /// Progress arithmetic for background jobs.
    /// </summary>
    public static class JobProgressHelper
    {
        /// <summary>
        /// Percentage (0-100) of a task of totalItems once completedItems are done; 100 when there is
        /// nothing to do.
        /// </summary>
        public static int CalculatePercentCompleteForCurrentTask(int totalItems, int completedItems)
        {
            if (totalItems <= 0)
            {
                return 100;
            }
            int percent = (int)((long)completedItems * 100 / totalItems);
            if (percent < 0)
            {
                return 0;
            }
            return percent > 100 ? 100 : percent;
        }
    }
}

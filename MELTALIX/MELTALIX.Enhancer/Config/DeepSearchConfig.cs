namespace MELTALIX.Enhancer.Config
{
    /// <summary>
    /// Deep Search settings shared in the client process.
    /// </summary>
    public static class DeepSearchConfig
    {
        /// <summary>
        /// Most results one search returns; the search agent sets it from the options (100..50000).
        /// </summary>
        public static int ResultLimit { get; set; } = 500;
    }
}

namespace MELTALIX.Enhancer.SmartSearch
{
    /// <summary>
    /// The kind of rule a smart search criterion draws.
    /// </summary>
    public enum SmartSearchRuleType
    {
        Unknown,
        Line_Detection,
        Intrusion_Detection,
        Loitering_Detection
    }
}

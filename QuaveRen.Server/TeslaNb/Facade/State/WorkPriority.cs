namespace TeslaNb.Facade.State
{
    /// <summary>
    /// Order in which the master hands out work. Workers of priority Immediate take only
    /// Immediate work; the other workers take any work, the highest priority first.
    /// </summary>
    public enum WorkPriority
    {
        Low,
        Normal,
        High,
        Immediate
    }
}

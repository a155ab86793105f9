namespace ZigZags
{
    /// <summary>
    /// Forward exhaustive: as FZ, and also the paths with one table more in which every table that wasn't selected joins two or more others.
    /// </summary>
    public class FE : MetaRiZigZag
    {
        public FE()
            : base("FE", isExhaustive: true)
        {
        }
    }
}

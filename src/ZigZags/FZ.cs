namespace ZigZags
{
    /// <summary>
    /// Forward zigzag: starts at the first selected table, each step may join any table of the path.
    /// </summary>
    public class FZ : MetaRiZigZag
    {
        public FZ()
            : base("FZ")
        {
        }
    }
}

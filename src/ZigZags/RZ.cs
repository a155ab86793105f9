namespace ZigZags
{
    /// <summary>
    /// Reverse zigzag: starts at the last selected table, each step may join any table of the path.
    /// </summary>
    public class RZ : MetaRiZigZag
    {
        /// <summary>
        /// Reverse only. RC adds isChain to this, and RE adds isExhaustive.
        /// </summary>
        public RZ()
            : base("RZ", isReverse: true)
        {
        }
    }
}

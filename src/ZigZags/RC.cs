namespace ZigZags
{
    /// <summary>
    /// Reverse chain: starts at the last selected table, each step joins the table added last.
    /// </summary>
    public class RC : MetaRiZigZag
    {
        /// <summary>
        /// RZ's flags plus isChain, limiting each step to the last table.
        /// </summary>
        public RC()
            : base("RC", isChain: true, isReverse: true)
        {
        }
    }
}

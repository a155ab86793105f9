namespace ZigZags
{
    /// <summary>
    /// Forward chain: starts at the first selected table, each step joins the table added last.
    /// </summary>
    public class FC : MetaRiZigZag
    {
        public FC()
            : base("FC", isChain: true)
        {
        }
    }
}

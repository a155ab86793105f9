namespace ZigZags
{
    /// <summary>
    /// All in one: as FZ, grown from every selected table at once.
    /// </summary>
    public class AIO : MetaRiZigZag
    {
        public AIO()
            : base("AIO", isAllInOne: true)
        {
        }
    }
}

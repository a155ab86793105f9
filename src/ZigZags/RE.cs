namespace ZigZags
{
    /// <summary>
    /// Reverse exhaustive: as RZ, and also the paths with one table more in which every table that wasn't selected joins two or more others.
    /// </summary>
    public class RE : MetaRiZigZag
    {
        /// <summary>
        /// RZ's flags plus isExhaustive.
        /// </summary>
        public RE()
            : base("RE", isReverse: true, isExhaustive: true)
        {
        }
    }
}

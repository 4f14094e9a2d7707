namespace DimIQ.Swx
{
    /// <summary>
    /// Value type, so setting a property on a copy leaves the original unchanged.
    /// </summary>
    public struct SheetBalloons
    {
        public SheetData Balloons { get; set; }
        public SheetData BalloonOverrides { get; set; }
    }
}

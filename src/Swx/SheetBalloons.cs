/*
 * Groups the balloon results and the balloon-override results for one sheet.
 */
namespace DimIQ.Swx
{    
    public struct SheetBalloons
    {
        public SheetData Balloons { get; set; }
        public SheetData BalloonOverrides { get; set; }
    }
}

/*
 * Groups the datum results and the dangling-datum results for one sheet.
 */
namespace DimIQ.Swx
{  
    public struct SheetDatums
    {
        public SheetData Datums { get; set; }
        public SheetData DanglingDatums { get; set; }
    }
}

namespace DimIQ.Swx
{
    /// <summary>Datum target results for one sheet. As a struct it is copied on assignment.</summary>
    public struct SheetDatumTargets
    {
        public SheetData DatumTargets { get; set; }
        public SheetData DanglingDatumTargets { get; set; }
    }
}

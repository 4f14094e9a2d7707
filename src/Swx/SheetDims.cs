namespace DimIQ.Swx
{
    /// <summary>Dimension results for one sheet. As a struct it is copied on assignment.</summary>
    public struct SheetDims
    {
        public SheetData DanglingDims { get; set; }
        public SheetData OverrideDims { get; set; }
        public SheetData TolThresholdDims { get; set; }
    }
}

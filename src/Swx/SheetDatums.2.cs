namespace DimIQ.Swx
{
    /// <summary>
    /// Datums found on one sheet; being a struct, assignment copies both properties.
    /// </summary>
    public struct SheetDatums
    {
        public SheetData Datums { get; set; }
        public SheetData DanglingDatums { get; set; }
    }
}

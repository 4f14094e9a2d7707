namespace DimIQ
{
    /// <summary>Where the spelling dictionaries are: the language's .aff and .dic, and the engineering word list.</summary>
    public class DictionaryPaths
    {
        public string affPath;
        public string dicPath;
        public string dicPath_SwEng;
    }
}

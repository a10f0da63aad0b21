namespace RevKit
{
    /// <summary>A family file to place: a local .rfa, or one downloaded from the cloud library.</summary>
    public class FamilyItem
    {
        public string Path { get; set; } = "";
        public bool IsCloud { get; set; }
        public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
    }
}

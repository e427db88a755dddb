namespace draveza.toolkit.patch
{
    /// <summary>
    /// One patch found in the patch folder.
    /// </summary>
    public class PatchInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}

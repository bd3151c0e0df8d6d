namespace SceneGraphRenderer
{
    /// <summary>
    /// The node types the browser answers with. Unknown is what it answers for an id it does not
    /// know.
    /// </summary>
    public enum SGNodeType
    {
        Unknown = 0,
        Part,
        Assembly,
        Body,
        Gdt,
        SupplementalGeometry
    }
}

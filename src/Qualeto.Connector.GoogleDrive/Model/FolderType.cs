namespace Qualeto.Connector.GoogleDrive.Model
{
    /// <summary>What a folder of the folder tree is, and so its icon.</summary>
    public enum FolderType
    {
        Normal,
        Share,
        Drive
    }

    /// <summary>The folder types of the tree's tops: My Drive's folders are plain folders.</summary>
    public static class GoogleFolderType
    {
        /// <summary>
        /// Equals Normal, so any top folder of type Normal counts as My Drive.
        /// </summary>
        public const FolderType MyDrive = FolderType.Normal;
    }
}

namespace Tornetec.Regfree.Utilities
{
    /// <summary>
    /// Defines how a manifest is read.
    /// </summary>
    public enum ManifestCreationType
    {
        /// <summary>
        /// Dependencies are added to an existing manifest only; a file without manifest is ignored.
        /// </summary>
        Add,
        /// <summary>
        /// A file without manifest gets a new manifest written beside it as external manifest file.
        /// </summary>
        New,
        /// <summary>
        /// A file without manifest gets a new manifest embedded as RT_MANIFEST resource.
        /// </summary>
        NewEmbedded
    }
}

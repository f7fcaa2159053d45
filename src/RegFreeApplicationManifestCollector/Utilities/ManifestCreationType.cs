namespace Tornetec.Regfree.Utilities
{
    /// <summary>
    /// Defines how a manifest is read.
    /// </summary>
    enum ManifestCreationType
    {
        /// <summary>
        /// No manifest is rewritten or generated.
        /// </summary>
        None,
        /// <summary>
        /// Assume an externaly present manifest is stored in RT_MANIFEST and add it to the executable
        /// </summary>
        External,
        /// <summary>
        /// Create the manifest by introspecting the assembly.
        /// </summary>
        Internal
    }
}

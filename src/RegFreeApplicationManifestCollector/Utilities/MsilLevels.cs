namespace Tornetec.Regfree.Utilities
{
    /// <summary>
    /// Defines whether an assembly is compiled or not.
    /// </summary>
    enum MsilLevels
    {
        /// <summary>
        /// Let the OS decide what to do.
        /// Operation may be expensive and unpredictable.
        /// </summary>
        OSDefault,
        /// <summary>
        /// The DLLs is assumed to be registered with
        /// regasm.exe (or tlbimp.exe via VS.NET) already.
        /// Just compile the file.
        /// </summary>
        RegAsm,
        /// <summary>
        /// A manifest is added which requests a compilation
        /// into the app directory.
        /// </summary>
        Manifest,
        /// <summary>
        /// The supplied manifest is used without changing it.
        /// </summary>
        ManifestUnregister
    }
}

namespace Tornetec.Regfree.Utilities
{
    /// <summary>
    /// Determines the binary type of the executable
    /// </summary>
    public enum AssemblyType
    {
        /// <summary>
        /// The file was not recognized as a binary Win32 file
        /// </summary>
        Unknown,
        /// <summary>
        /// The file is a Win32 .DLL
        /// </summary>
        Dll,
        /// <summary>
        /// The file is a Win32 .EXE
        /// </summary>
        Exe
    }
}

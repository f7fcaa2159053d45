/*
 * Numbered levels 0 to 3, selectable through the -msil command-line option.
 */
namespace torneTec.Regfree.Utilities
{
    internal enum MsilLevels
    {
        OSDefault = 0,
        RegAsm = 1,
        Manifest = 2,
        ManifestUnregister = 3,
    }
}

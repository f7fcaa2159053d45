using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Manifest;

namespace Tornetec.Regfree.Utilities
{
  /// <summary>
  /// Represents a manifest of a dll assembly
  /// </summary>
  class DllAssemblyManifest : ManifestAssembly
  {
    /// <summary>
    /// HRESULT of a sharing violation
    /// </summary>
    private const int HResultSharingViolation = unchecked((int)0x80070020);

    /// <summary>
    /// Creates an assembly manifest of an dll assembly
    /// </summary>
    /// <param name="filePath">physical file reference with absolute path</param>
    public DllAssemblyManifest(FileInfo filePath)
      : base(filePath)
    {}
    /// <summary>
    /// read assembly file
    /// </summary>
    public override AssemblyType AssemblyType{get{return AssemblyType.Dll;}}
    /// <summary>
    /// Check if registration of assembly is required. Managed assemblies
    /// does not required registration in case they appear as dependencey
    /// and such only use it. In case they are requested ascomClass declaration
    /// in manifest the assembly must be registered.
    /// </summary>
    public bool RegistrationRequired
    {
      get
      {
        // Equals IsManaged: every managed dll counts as requiring registration, native ones never.
        return this.IsManaged;
      }
    }
    /// <summary>
    /// Flag if this assembly is to be regsitered.
    /// </summary>
    public bool IsRegistered { get; set; }
    /// <summary>
    /// Check type of underlaying manifest
    /// </summary>
    protected override uint ManifestType{get{return NativeMethods.RESOURCE_ID_ASSEMBLY_MANIFEST;}}
    /// <summary>
    /// Write a relativ manifest into the folder of the main assembly
    /// if the appended relativ path is not the same as the containing
    /// folder path. The Manifest will be changed, to exactly point to that
    /// path relative to the main manifest
    /// </summary>
    /// <param name="mainassemblyPath">Path of main assembly / executable</param>
    /// <param name="error">Reason for error, if result is null or empty path</param>
    /// <returns>full path to manifest file or empty string if none required or null in case of an error</returns>
    /// <remarks>
    /// managed assemblies do require additional attributes
    /// </remarks>
    public string CheckWriteRelativeManifest(string mainassemblyPath, out string error)
    {
      string fullManifestPath = string.Empty;
      // Empty when the dll sits in the main assembly's folder; then nothing is written and an
      // empty string is returned.
      string currentAssemblyPath = PathHandler.GetRelativePath(mainassemblyPath, this.FileName);
      error = string.Empty;
      if (!string.IsNullOrEmpty(currentAssemblyPath))
      {
        // Named after the dll without its extension, e.g. 'sub\foo.dll' gives 'foo.manifest' in
        // the main folder, unlike ExternalManifestName ('foo.dll.manifest' beside the dll).
        string curentManifestName = Path.GetFileNameWithoutExtension(this.FileName) + ".manifest";
        string absolutManifestName = Path.Combine(mainassemblyPath, curentManifestName);
        try
        {
          //
          // need to copy manifest, so that modifications in manifest
          // are not affecting all all assemblies and main manifest
          //
          string currentManifest = AssemblyConverter.ToString(this.Manifest);
          assembly tmpManifest = AssemblyConverter.FromString(currentManifest);

          //
          // .NET 2.0 assemblies do not declare the dll
          // so now write down with relative path to dll
          //
          if (!this.IsManaged)
          {
            // Only a manifest declaring exactly one file is redirected; that entry becomes the
            // relative folder joined with the dll name.
            if ((null != tmpManifest.file) && (1 == tmpManifest.file.Length))
            {
              tmpManifest.file[0].name = Path.Combine(currentAssemblyPath, Path.GetFileName(this.FileName));
            }
          }
          if(AssemblyConverter.TryToFile(absolutManifestName, tmpManifest, out error))
          {
            fullManifestPath = absolutManifestName;
          }
          else
          {
            // Null tells the caller that writing failed; error holds the reason.
            fullManifestPath = null;
          }
        }
        catch (Exception eThrown)
        {
          int hr = Marshal.GetHRForException(eThrown);
          // A sharing violation is not reported: the result stays empty and error stays empty, so
          // the caller treats it like no manifest being needed.
          if (HResultSharingViolation != hr)
          {

            fullManifestPath = null;
            error = eThrown.Message;
          }
        }
      }

      return fullManifestPath;
    }
  }
}

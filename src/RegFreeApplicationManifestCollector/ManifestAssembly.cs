using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Manifest;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;

namespace Tornetec.Regfree.Utilities
{
  /// <summary>
  /// ManifestAssembly introduces basic functionality to
  /// handle common stuff for DLL and for EXE, e.g.
  /// check if an assembly is valid (has a manifest)
  /// Reading a manifest.
  /// </summary>
  abstract class ManifestAssembly
  {
    /// <summary>
    /// used to indicate if OS is less than windows server 2003 / XP x64
    /// </summary>
    private static bool runningOnXP = 
      (Environment.OSVersion.Version.Major <= 5) && (Environment.OSVersion.Version.Minor <= 2);

    /// <summary>
    /// Initialize manifest assembly object with it respective assembly or
    /// in case of other stored as external manifest
    /// </summary>
    /// <param name="filename">assembly file</param>
    public ManifestAssembly(FileInfo filename)
    {
      // For a missing file nothing is read: Manifest stays null, so IsValid is false, and
      // ValidationError stays null.
      if (filename.Exists)
      {
        this.FileName = filename.FullName;
        // Order matters: merge elements and identity read Manifest, and DetermineAssemblyType must
        // set IsManaged before the signature check below.
        this.RetrieveManifest();
        this.GetFileVersion();
        this.CheckForMergeElements();
        this.DetermineAssemblyType();
        //
        // signed check requires "ProcessorArchitecture" and "Version"
        // so code have to be pleced after RetrieveManifest
        //
        if (this.IsManaged)
        {
          bool status = false;
          // For managed files the strong-name verification result replaces the flag taken from the
          // CLR header.
          this.IsSigned = NativeMethods.StrongNameSignatureVerificationEx(this.FileName, false, ref status);
        }
      }
    }
    /// <summary>
    /// Retrieves information what kind of assembly is represented
    /// </summary>
    public abstract AssemblyType AssemblyType{get;}
    /// <summary>
    /// Check if assembly contains a manifest at all
    /// </summary>
    public bool HasNoManifest
    {
      get
      {
        return !(this.HasExternalManifest | this.HasInternalManifest);
      }
    }
    /// <summary>
    /// Determines if assembly has an external manifest
    /// </summary>
    public bool HasExternalManifest{get; protected set;}
    /// <summary>
    /// Determines if assembly has an internal manifest
    /// </summary>
    public bool HasInternalManifest { get; protected set; }
    /// <summary>
    /// A manifest of an assembly
    /// </summary>
    public assembly Manifest { get; set; }
    /// <summary>
    /// The assembly being represented by this class
    /// </summary>
    public string FileName { get; private set; }
    /// <summary>
    /// The version of an assembly
    /// </summary>
    public string FileVersion { get; private set; }
    /// <summary>
    /// A valid assembly is one having a manifest
    /// </summary>
    public bool IsValid 
    {
      get
      {
        return !(null == this.Manifest);
      }
    }
    /// <summary>
    /// Retrieve information why assembly is not valid
    /// </summary>
    public string ValidationError { get; private set; }
    /// <summary>
    /// As managed assemblies do not represents its identity as
    /// unmanaged assemblies do, the concept of controlling aplies on that
    /// representation. This means that for managed assemblies a identity
    /// will be created.
    /// This property is indendet to be used in dependentAssembly and not in manifestVersion 
    /// as this one is used in file, comInterface...
    /// Other the name attribute of "file" or "requestedAssembly" are used.
    /// </summary>
    public assemblyIdentity AsIdenity
    {
      get
      {
        // A new identity is built on each access, so changes to the returned object are not kept.
        return this.CreateIdentity();
      }
    }
    /// <summary>
    /// The manifest must at least contains one: clrClass or clrSurrogate or comInteface...
    /// or file contain one of following: comClass, typelib, comInteface...
    /// </summary>
    public bool MergeElementsAvailable { get; private set; }
    /// <summary>
    /// Check if this assembly advertises being managed. The flag used to check,
    /// does not tell if its only managed as there are some undocumented flags the OS depend on.
    /// </summary>
    public bool IsManaged { get; private set; }
    /// <summary>
    /// Check if assembly is signed. Having a threadable manifest is not enough. The assembly is eligible for 
    /// SxS only, if it is signed.
    /// </summary>
    public bool IsSigned { get; private set; }
    /// <summary>
    /// Creates a name for an external manifest by appending ".manifest"
    /// to the full file name of the assembly.
    /// </summary>
    public string ExternalManifestName
    {
      get
      {
        // E.g. 'C:\app\foo.dll' gives 'C:\app\foo.dll.manifest'.
        return this.FileName + ".manifest";
      }
    }
    /// <summary>
    /// Retrieve an external manifest if there is one and check if it could read and is valid
    /// </summary>
    /// <param name="currentAssembly">The manifeat, might be null if process did not complete successful</param>
    /// <param name="reason">If result is false reason will be set to explain it</param>
    /// <returns>True if the manifest is valid</returns>
    protected bool ReadExternalManfest(out assembly currentAssembly, out string reason)
    {
      bool retval = false;
      currentAssembly = null;
      reason = string.Empty;

      FileInfo externalFile = new FileInfo(this.ExternalManifestName);
      if (externalFile.Exists)
      {
        // True as soon as the file exists, even when parsing fails; then currentAssembly is null
        // and reason says why.
        retval = true;
        currentAssembly = AssemblyConverter.TryFromFile(externalFile.FullName, out reason);
      }
      return retval;
    }
    /// <summary>
    /// Retrieve an internal manifest if there is one and check if it could read  and is valid
    /// </summary>
    /// <param name="currentAssembly">result parameter, which will be null if process did not complete successfull</param>
    /// <returns>True if the manifest is valid</returns>
    protected bool ReadInternalManifest(out assembly currentAssembly, out string reason)
    {
      bool retval = false;
      currentAssembly = null;
      reason = string.Empty;

      byte[] content = ResourceSerializer.ReadResource(this.FileName, this.ManifestType, NativeMethods.RT_MANIFEST);
      if (null != content)
      {
        // True as soon as the resource exists, even when parsing fails; then currentAssembly is
        // null and reason says why.
        retval = true;
          currentAssembly = AssemblyConverter.TryFromByteArray(content, out reason);
      }
      return retval;
    }

    /// <summary>
    /// Load the manifest from the file
    /// </summary>
    private void RetrieveManifest()
    {
      string reason;
      assembly currentManifest= null;
      //
      // check if manifest is available
      //
      this.HasInternalManifest = this.ReadInternalManifest(out currentManifest, out reason);
      if(this.HasInternalManifest)
      {
        this.Manifest = currentManifest;
        if(null == this.Manifest)
        {
          this.ValidationError = reason;
        }
      }
      this.HasExternalManifest = this.ReadExternalManfest(out currentManifest, out reason);
      // The external manifest is only used when there is no embedded one, even if the embedded one
      // failed to parse.
      if(!this.HasInternalManifest && this.HasExternalManifest)
      {
        this.Manifest = currentManifest;
        if(null == this.Manifest)
        {
          this.ValidationError = reason;
        }
      }
      #region check for manifest
      if (this.HasNoManifest)
      {
        // Replaces any parse reason; only reached when no manifest source exists at all.
        this.ValidationError = "No manifest found.";
      }
      #endregion
    }
    /// <summary>
    /// It might be the case, that managed assemblies do not have a manifest at all. Since .NET 2.0 managed assemblies
    /// do not require a manifest as they expose their identity through its metadata. In this case, the assembly is invalid in terms
    /// of this implementation. Like the .NET framework I consider this agenda to be okay.
    /// Therefor assemblies without a manifest but with merge elements will be accepted.
    /// </summary>
    private void CheckForMergeElements()
    {
      this.MergeElementsAvailable = false;
      if (null != this.Manifest)
      {
        // Each check only tests presence; any one top-level clrClass, clrSurrogate or
        // comInterfaceExternalProxyStub is enough.
        this.MergeElementsAvailable =  (null != this.Manifest.clrClass)
                                      |(null != this.Manifest.clrSurrogate)
                                      |(null != this.Manifest.comInterfaceExternalProxyStub);
        if (!this.MergeElementsAvailable)
        {
          // Otherwise the first file entry carrying comClass, comInterfaceProxyStub, typelib or
          // windowClass makes the manifest mergeable.
          if ((null != this.Manifest.file) && (0 != this.Manifest.file.Length))
          {
            foreach (Microsoft.Manifest.file item in this.Manifest.file)
            {
              if (   (null != item.comClass)
                    | (null != item.comInterfaceProxyStub)
                    | (null != item.typelib)
                    | (null != item.windowClass))
              {
                this.MergeElementsAvailable = true;
                break;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Determine from the CLR header whether the assembly is managed and signed
    /// </summary>
    private void DetermineAssemblyType()
    {
      using (PEHeader header = new PEHeader(this.FileName))
      {
        if (header.IsValid)
        {
          // A zero-sized CLR header means a native image; IsManaged and IsSigned then keep their
          // defaults.
          if (header.ClrHeader.cb != 0)
          {
            // Requires the ILOnly flag, so mixed-mode images are not reported as managed.
            this.IsManaged = ((header.ClrHeader.Flags & CorFlags.ILOnly) == CorFlags.ILOnly);
            this.IsSigned = (header.ClrHeader.Flags & CorFlags.StrongNameSigned) == CorFlags.StrongNameSigned;
          }
        }
      }
    }
    /// <summary>
    /// Read file version for current assembly and store in internal
    /// field
    /// </summary>
    private void GetFileVersion()
    {
      this.FileVersion = string.Empty;
      FileVersionInfo info = FileVersionInfo.GetVersionInfo(this.FileName);
      if (null != info)
      {
        string fileVersion = info.FileVersion;
        if (null != fileVersion)
        {
          // Normalises comma and space separators, e.g. '1, 2' becomes '1.2'.
          fileVersion = fileVersion.Replace(",", ".");
          fileVersion = fileVersion.Replace(" ", string.Empty);
          string[] separator = new string[] { "." };
          while (4 > fileVersion.Split(separator, 4, System.StringSplitOptions.RemoveEmptyEntries).Length)
          {
            fileVersion += ".0";
          }
          this.FileVersion = fileVersion;
        }
      }
    }
    /// <summary>
    /// Create an identity by using the attributes defined in manifest
    /// or using information of file itself, like file andmodule name
    /// </summary>
    /// <returns>An assemblyIdentity for managed and unmanaged assemblies</returns>
    private assemblyIdentity CreateIdentity()
    {
      assemblyIdentity identity = null;
      string name;
      string version;
      string type;
      string architecture;
      string publicKey;

      this.RetrieveAssemblyIdentity(out name, out version, out type, out architecture, out publicKey);
      identity = new assemblyIdentity();
      identity.processorArchitecture = architecture;
      identity.type = type;
      identity.version = version;
      identity.name = name;
      identity.publicKeyToken = publicKey;
      return identity;
    }
    /// <summary>
    /// Retrieve identity information of an assembly /manifest
    /// </summary>
    /// <param name="name">Name attribute</param>
    /// <param name="version">Version attribute</param>
    /// <param name="type">Type attribute, eg. Win32 or assembly</param>
    /// <param name="architecture">Processor architecture</param>
    /// <param name="publickey">Token of assembly</param>
    private void RetrieveAssemblyIdentity(out string name, out string version, out string type, out string architecture, out string publickey)
    {
      name = null;
      version = null;
      architecture = null;
      type = null;
      publickey = null;
      //
      // adopt manifest stuff 
      //
      if ((null != this.Manifest) && (null != this.Manifest.assemblyIdentity) && (1 == this.Manifest.assemblyIdentity.Length))
      {
        name = this.Manifest.assemblyIdentity[0].name;
        version = this.Manifest.assemblyIdentity[0].version;
        architecture = this.Manifest.assemblyIdentity[0].processorArchitecture;
        type = this.Manifest.assemblyIdentity[0].type;
        publickey = this.Manifest.assemblyIdentity[0].publicKeyToken;
        if (null == architecture)
          architecture = "msil";
      }
      else
      {
        if ((null != this.Manifest) && (null != this.Manifest.file) && (1 <= this.Manifest.file.Length))
        {
          name = this.Manifest.file[0].name;
          // Drops the extension of the first file entry, e.g. 'foo.dll' gives 'foo';
          // publicKeyToken stays null in this branch.
          name = name.Substring(0, name.LastIndexOf('.'));
          version = this.FileVersion;
          if (string.IsNullOrEmpty(version))
          {
            // Used when the file carries no version resource.
            version = "1.0.0.0";
          }
          type = "win32";
          architecture = "x86";
        }
        else
        {
          // Without a manifest the identity comes from the file itself, with an empty (not null)
          // publicKeyToken and a version that may be empty.
          architecture = this.IsManaged ? "msil" : "x86";
          type = "win32";
          version = this.FileVersion;
          name = System.IO.Path.GetFileNameWithoutExtension(this.FileName);
          publickey = string.Empty;
        }
      }
    }
    /// <summary>
    /// The resource id of the manifest resource, depending on the assembly type.
    /// </summary>
    protected abstract uint ManifestType { get; }

  }
}

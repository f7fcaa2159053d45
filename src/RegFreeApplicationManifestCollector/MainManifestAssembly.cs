using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Manifest;

namespace Tornetec.Regfree.Utilities
{
  /// <summary>
  /// Represents the manifest of the main assembly (executable or dll) which
  /// is patched with the dependencies of the collected assemblies
  /// </summary>
  class MainManifestAssembly : ManifestAssembly
  {
    /// <summary>
    /// Creates the manifest assembly of the file to be patched
    /// </summary>
    /// <param name="filePath">physical file reference with absolute path</param>
    public MainManifestAssembly(FileInfo filePath)
      : base(filePath)
    {}
    /// <summary>
    /// An executable unless the file is a dll
    /// </summary>
    public override AssemblyType AssemblyType
    {
      get
      {
        return this.FileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? AssemblyType.Dll : AssemblyType.Exe;
      }
    }
    /// <summary>
    /// Check if the main assembly is an executable
    /// </summary>
    public bool IsExe
    {
      get
      {
        return AssemblyType.Exe == this.AssemblyType;
      }
    }
    /// <summary>
    /// Application manifest (1) for an executable, assembly manifest (2) for a dll
    /// </summary>
    protected override uint ManifestType
    {
      get
      {
        return this.IsExe ? NativeMethods.RESOURCE_ID_APPLICATION_MANIFEST : NativeMethods.RESOURCE_ID_ASSEMBLY_MANIFEST;
      }
    }
    /// <summary>
    /// Check if the assembly may be patched at all
    /// </summary>
    /// <param name="reason">Reason why the assembly cannot be patched</param>
    /// <returns>True if the assembly can be patched</returns>
    public bool CheckIfPatchable(out string reason)
    {
      reason = string.Empty;
      if (!this.HasNoManifest && !this.IsValid)
      {
        reason = this.ValidationError;
      }
      else if (this.IsManaged && this.IsSigned)
      {
        reason = "it is a strong name signed assembly, patching would break its signature.";
      }
      return string.IsNullOrEmpty(reason);
    }
    /// <summary>
    /// Replace the manifest by a new one: manifest version 1.0 and for an
    /// executable the trust info to run as invoker
    /// </summary>
    public void CreateNewManifest()
    {
      assembly newManifest = new assembly();
      newManifest.manifestVersion = manifestversion.Item10;
      if (this.IsExe)
      {
        newManifest.trustInfo = new trustInfo[1];
        newManifest.trustInfo[0] = new trustInfo();
        newManifest.trustInfo[0].security = new security();
        newManifest.trustInfo[0].security.requestedPrivileges = new requestedPrivileges();
        newManifest.trustInfo[0].security.requestedPrivileges.requestedExecutionLevel = new requestedExecutionLevel();
        newManifest.trustInfo[0].security.requestedPrivileges.requestedExecutionLevel.level = "asInvoker";
        newManifest.trustInfo[0].security.requestedPrivileges.requestedExecutionLevel.uiAccess = false;
        newManifest.trustInfo[0].security.requestedPrivileges.requestedExecutionLevel.uiAccessSpecified = true;
      }
      this.Manifest = newManifest;
    }
    /// <summary>
    /// Add the identity of a dll as dependency unless it is already there
    /// </summary>
    /// <param name="item">The dll assembly to depend on</param>
    public void AddManifestDependency(DllAssemblyManifest item)
    {
      dependency newDependency = new dependency();
      newDependency.dependentAssembly = new dependentAssembly();
      newDependency.dependentAssembly.assemblyIdentity = item.AsIdenity;

      List<dependency> dependencies = new List<dependency>();
      if (null != this.Manifest.dependency)
      {
        dependencies.AddRange(this.Manifest.dependency);
      }
      if (!dependencies.Contains(newDependency, new DependencyComparer()))
      {
        dependencies.Add(newDependency);
        this.Manifest.dependency = dependencies.ToArray();
      }
    }
    /// <summary>
    /// Write the manifest back where it came from; a new manifest is written
    /// as external file or embedded as requested
    /// </summary>
    /// <param name="creationType">Where to write a manifest of a file that had none</param>
    /// <param name="error">Reason in case of failure</param>
    /// <returns>True if the manifest was written</returns>
    public bool WriteManifest(ManifestCreationType creationType, out string error)
    {
      error = string.Empty;
      bool embed = this.HasInternalManifest || (!this.HasExternalManifest && ManifestCreationType.NewEmbedded == creationType);
      if (!embed)
      {
        return AssemblyConverter.TryToFile(this.ExternalManifestName, this.Manifest, out error);
      }
      try
      {
        ResourceSerializer.WriteRessource(this.FileName, AssemblyConverter.ToByteArray(this.Manifest), this.ManifestType, NativeMethods.RT_MANIFEST);
        return true;
      }
      catch (IOException eThrown)
      {
        error = eThrown.Message;
      }
      catch (Win32Exception eThrown)
      {
        error = eThrown.Message;
      }
      return false;
    }
  }
}

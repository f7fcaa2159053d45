using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Tornetec.Regfree.Utilities
{
  /// <summary>
  /// Collects all managed and unmanaged assemblies having
  /// a valid manifest. Those all are collected with a special key
  /// to treat  them specially when needed. The patching
  /// of main manifest takes care of such assemblies to instruct
  /// tp take the manifest under certain valid circumstances.
  /// </summary>
  class ManifestCollector : BaseManifestList
  {
    /// <summary>
    /// The default key to mark assemblies to be excluded
    /// </summary>
    private static string exclusionKey = "Excluded due to list";
    /// <summary>
    /// All assemblies which do contain a valid manifest
    /// But bound assemblies were excluded as they are neither
    /// usable step into assemblies nor they could be
    /// used for registration.
    /// </summary>
    private List<DllAssemblyManifest> validAssemblies = new List<DllAssemblyManifest>();
    /// <summary>
    /// All assemblies needs to be registered
    /// </summary>
    private List<DllAssemblyManifest> registeredAssemblies = new List<DllAssemblyManifest>();
    /// <summary>
    /// All assemblies needs to be unregistered
    /// </summary>
    private List<DllAssemblyManifest> unregisteredAssemblies = new List<DllAssemblyManifest>();
    /// <summary>
    /// Path to regasm.exe of the running runtime
    /// </summary>
    private static string regasmPath = string.Concat(RuntimeEnvironment.GetRuntimeDirectory(), "regasm.exe");

    #region thread signalling
    /// <summary>
    /// count of running regasm worker threads
    /// </summary>
    private int regasmThreadsRunning = 0;
    /// <summary>
    /// thread signalling when all regasm workers are finished
    /// </summary>
    private EventWaitHandle regasmThreadsSync = new EventWaitHandle(false, EventResetMode.ManualReset);
    #endregion
    /// <summary>
    /// The exclusion list
    /// </summary>
    private List<string> exclusionList = new List<string>();
    /// <summary>
    /// Creates instance of ManifestCollector to collect manifests for
    /// further usage for reg-free COM scenario
    /// </summary>
    /// <param name="mainAssembly">The assembly containing the manifest to be patched</param>
    public ManifestCollector(string mainAssembly)
      : base(mainAssembly)
    {
      // The external manifest is off by default; an empty name later falls back to the main
      // assembly's ExternalManifestName.
      this.ExternalManifestEnabled = false;
      this.ExternalManifestName = string.Empty;
    }

    /// <summary>
    /// The installed reference of regasm
    /// </summary>
    public string RegAsmPath { get { return regasmPath; } }

    /// <summary>
    /// Indicates how to perform appropriate manifest generation
    /// </summary>
    public MsilLevels MsilLevel { get; set; }

    /// <summary>
    /// Indicates if collection of manifest tweaks will be done via an external manifest
    /// </summary>
    public bool ExternalManifestEnabled { get; set; }

    /// <summary>
    /// The storage name of external manifest
    /// </summary>
    public string ExternalManifestName { get; set; }

    /// <summary>
    /// Control behavior while creating new manifest
    /// </summary>
    public ManifestCreationType NewManifestBehavior { get; set; }

    /// <summary>
    /// Indicates if the existing manifest is kept and extended (true) or replaced by a new one
    /// holding only the collected dependencies (false)
    /// </summary>
    public bool ManifestMerge { get; set; }

    /// <summary>
    /// Indicates if regasm is run on the calling thread instead of the thread pool
    /// </summary>
    public bool UseRegAsmSynchronous { get; set; }

    /// <summary>
    /// Indicates if regasm writes a registry script beside the assembly instead of registering it
    /// </summary>
    public bool CreateRegfiles { get; set; }
    /// <summary>
    /// A list of assemblies to be excluded
    /// </summary>
    public string[] ExclusionList
    {
      get
      {
        return this.exclusionList.ToArray();
      }
      set
      {
        this.exclusionList.Clear();
        for (int i = 0; i < value.Length; ++i)
        {
          // Stored lower-cased without duplicates; collection compares against the lower-cased
          // full path, so entries only match as full paths.
          string fileName = value[i].ToLower();
          if (!this.exclusionList.Contains(fileName))
            this.exclusionList.Add(fileName);
        }
      }
    }

    /// <summary>
    /// Performs the collection of manfifests and creates the main assembly
    /// eligible
    /// </summary>
    public void Collect()
    {
      FileInfo file = new FileInfo(this.AssemblyUsed);
      if (file.Exists)
      {
        string reason = string.Empty;
        MainManifestAssembly mainAssembly = new MainManifestAssembly(file);
        // reason is only filled by CheckIfPatchable and reused for both 'Ignoring' messages.
        if (mainAssembly.CheckIfPatchable(out reason))
        {
          // Proceeds when the manifest is valid, or when there is none and the behavior allows
          // creating one (anything but Add); Patch repeats this check.
          if ( mainAssembly.IsValid
             | ( mainAssembly.HasNoManifest & ( ManifestCreationType.Add != this.NewManifestBehavior) ) )
          {
            this.ReportProgress("Patching {0}", mainAssembly.FileName);
            this.CollectAssemblyManifests();
            // Only IOException and Win32Exception are turned into reports; other exceptions reach
            // the caller.
            try
            {
              this.Patch(mainAssembly);
            }
            catch (System.IO.IOException eThrown)
            {
              this.ReportError(string.Format("\nError patching {0} :\n\t{1}", file.FullName, eThrown.Message));
            }
            catch (Win32Exception eThrown)
            {
              this.ReportError(string.Format("\nError patching {0} :\n\t{1}", file.FullName, eThrown.Message));
            }
          }
          else
          {
            reason = "No manifest found and no new shall to be created.";
            this.ReportProgress("Ignoring {0} since {1}", file.FullName, reason);
          }
        }
        else
        {
          this.ReportProgress("Ignoring {0} since {1}", file.FullName, reason);
        }
      }
      else
      {
        this.ReportError(string.Format("\nAssembly '{0}' does not exist ", this.AssemblyUsed));
      }
    }

    /// <summary>
    /// Thread which calls regasm to open up for COM enabled scenario
    /// </summary>
    /// <param name="threadInformation">information for thread</param>
    private static void RegasmWorker(System.Object threadInformation)
    {
      // Expects object[] { ManifestCollector, assembly path, register flag }, as built in
      // PerformRegisterAction.
      object[] param = (object[])threadInformation;
      ManifestCollector manifestCollector = (ManifestCollector)param[0];
      string assemblyPath = (string)param[1];
      bool doRegister = (bool)param[2];

      //
      // Register assembly for COM visibilty
      //
      try
      {
        using Process p = new Process();
        p.StartInfo.FileName = manifestCollector.RegAsmPath;
        p.StartInfo.CreateNoWindow = true;
        p.StartInfo.UseShellExecute = false;
        p.StartInfo.RedirectStandardError = true;
        if (doRegister)
        {
          manifestCollector.ReportProgress("Registering assembly '{0}'", assemblyPath);
          // Quoted so paths with spaces reach regasm as one argument.
          p.StartInfo.Arguments = string.Format("\"{0}\"", assemblyPath);
          if (manifestCollector.CreateRegfiles)
          {
            // Strips the extension, e.g. 'C:\app\foo.dll' adds /regfile:"C:\app\foo.reg".
            p.StartInfo.Arguments += string.Format(" /regfile:\"{0}.reg\"", Path.ChangeExtension(assemblyPath, null));
          }
        }
        else
        {
          manifestCollector.ReportProgress("Unregistering assembly '{0}'", assemblyPath);
          p.StartInfo.Arguments = string.Format("/u \"{0}\"", assemblyPath);
        }
        p.Start();
        {
          // Just take care of error
          string err = p.StandardError.ReadToEnd();
          if (!string.IsNullOrEmpty(err))
          {
            // regasm output on stderr goes to ResultCallback as Info with an 'ERROR:' prefix, not
            // through ReportError.
            manifestCollector.ReportResult("ERROR: Error during execution of regasm '{0}': {1}", assemblyPath, err);
          }
        }
        // stderr is read to its end before waiting; waiting first could block both processes once
        // regasm fills the pipe buffer. Stdout is not redirected.
        p.WaitForExit();
      }
      catch (System.InvalidOperationException eThrown)
      {
        manifestCollector.ReportResult("ERROR: Exception during execution of regasm '{0}': {1}", assemblyPath, eThrown.Message);
      }
      catch (Win32Exception eThrown)
      {
        manifestCollector.ReportResult("ERROR: Exception during execution of regasm '{0}': {1}", assemblyPath, eThrown.Message);
      }
      //
      // Notify calling thread that we are done
      //
      lock (manifestCollector)
      {
        // Also reached after the caught exceptions, so the counter raised in PerformRegisterAction
        // returns to zero; the last worker signals the event.
        manifestCollector.regasmThreadsRunning--;
        if (manifestCollector.regasmThreadsRunning == 0)
        {
          manifestCollector.regasmThreadsSync.Set();
        }
      }
    }
    /// <summary>
    /// Patches all assemblies found by internal collection process
    /// </summary>
    private void Patch(MainManifestAssembly mainAssembly)
    {
      if (mainAssembly.IsValid |
          (mainAssembly.HasNoManifest & (ManifestCreationType.Add != this.NewManifestBehavior)))
      {
        // Raises the pool minimum so several queued regasm workers can start at once instead of
        // waiting for the pool to grow.
        ThreadPool.SetMinThreads(5, 5);
        // Without merging, or without any existing manifest, the main manifest starts fresh.
        if (!this.ManifestMerge || mainAssembly.HasNoManifest)
        {
          mainAssembly.CreateNewManifest();
        }
        // regasm only runs when the main manifest goes into the assembly; with an external
        // manifest nothing is registered or unregistered.
        if (!this.ExternalManifestEnabled)
        {
          // Workers may still be running while the dependency manifests below are written.
          this.RegisterAssemblies();
          this.UnregisterAssemblies();
        }
        //
        // write every manifest for every valid and unregistered assemblies
        //
        foreach (DllAssemblyManifest item in this.validAssemblies)
        {
          // Assemblies queued for registration are not in validAssemblies, so they get no
          // dependency entry.
          mainAssembly.AddManifestDependency(item);
          string error = string.Empty;
          string result = item.CheckWriteRelativeManifest(Path.GetDirectoryName(mainAssembly.FileName), out error);
          // Null means failure, empty means no manifest was needed, anything else is the written
          // path.
          if (null == result)
          {
            this.ReportError("Error writing manifest {0}: {1}", item.FileName, error);
          }
          else if (string.Empty != result)
          {
            this.ReportProgress("Written manifest '{0}'.", result);
            this.ReportResult("Written manifest '{0}'", result);
          }
        }
        //
        // wait for regasm to finish, to write out main manifest with the right
        // regfree COM attributes
        this.WaitForRegasmToFinish();
        //
        // write main manifest
        //
        if (this.ExternalManifestEnabled)
        {
          string error;
          string externalManifestName = this.ExternalManifestName;
          // Falls back to the file beside the main assembly, e.g. 'app.exe' gives
          // 'app.exe.manifest'.
          if (string.IsNullOrEmpty(externalManifestName))
          {
            externalManifestName = mainAssembly.ExternalManifestName;
          }
          if (AssemblyConverter.TryToFile(externalManifestName
                                         , mainAssembly.Manifest
                                         , out error))
          {
            this.ReportResult("Success writing external manifest {0}", externalManifestName);
          }
          else
          {
            this.ReportError("Error writing external manifest {0}, Reason {1}", externalManifestName, error);
          }
        }
        else
        {
          this.ReportProgress("Writing manifest for assembly {0}", mainAssembly.FileName);
          string error = string.Empty;
          if (!mainAssembly.WriteManifest(this.NewManifestBehavior, out error))
          {
            this.ReportError("Error writing manifest for {0}, Reason {1}", mainAssembly.FileName, error);
          }
          else
          {
           this.ReportResult("Success writing manifest {0}", mainAssembly.FileName);
          }
        }
      }
      else
      {
        this.ReportError("Assembly manifest for {0} contains following error {1}", mainAssembly.FileName, mainAssembly.ValidationError);
      }
    }
    /// <summary>
    /// register
    /// </summary>
    private void RegisterAssemblies()
    {
      this.PerformRegisterAction(this.registeredAssemblies, true);
    }
    /// <summary>
    /// Unregister
    /// </summary>
    private void UnregisterAssemblies()
    {
      this.PerformRegisterAction(this.unregisteredAssemblies, false);
    }
    /// <summary>
    /// Perform register (regasm) action on an assembly
    /// </summary>
    /// <param name="assemblies">assemblies to be processed</param>
    /// <param name="doRegister">flag if to register or unregister</param>
    private void PerformRegisterAction(List<DllAssemblyManifest> assemblies, bool doRegister)
    {
      foreach (DllAssemblyManifest item in assemblies)
      {
        // Skips items already in the target state; collection sets IsRegistered from the
        // unregister flag so both passes act on the intended items.
        if (item.IsRegistered != doRegister)
        {
          // Counting and resetting happen before the work is queued, so a worker finishing at once
          // cannot set the event while others are still pending.
          lock (this)
          {
            this.regasmThreadsRunning++;
            this.regasmThreadsSync.Reset();
          }
          if (this.UseRegAsmSynchronous)
          {
            // The synchronous run also goes through the counter, because RegasmWorker always
            // decrements it.
            ManifestCollector.RegasmWorker(new object[] { this, item.FileName, doRegister });
          }
          else
          {
            ThreadPool.QueueUserWorkItem(new WaitCallback(ManifestCollector.RegasmWorker), new object[] { this, item.FileName, doRegister });
          }
          // Marked once queued, not once regasm has finished.
          item.IsRegistered = doRegister;
        }
      }
    }
    /// <summary>
    /// Wait for register action
    /// </summary>
    private void WaitForRegasmToFinish()
    {
      bool threadsRunning = false;
      lock (this)
      {
        // The event starts unsignalled and only a worker sets it, so waiting with no worker
        // started would block forever.
        if (this.regasmThreadsRunning > 0)
          threadsRunning = true;
      }
      if (threadsRunning)
      {
        //waiting for all threads to be finishd
        this.regasmThreadsSync.WaitOne();
      }
    }
    /// <summary>
    /// Collect all assemblies
    /// </summary>
    private void CollectAssemblyManifests()
    {
      // Runs only after the directory or file list changed; a repeated call keeps the previous
      // lists and report.
      if (this.UpdateAssemblies)
      {
        Dictionary<string, List<string>> storedAssemblies = new Dictionary<string, List<string>>();
        // Cleared before the scan; a later AssemblyUsed in another directory sets it again and
        // triggers a new scan.
        this.UpdateAssemblies = false;
        this.validAssemblies.Clear();
        this.registeredAssemblies.Clear();
        this.unregisteredAssemblies.Clear();
        this.ReportProgress("Collecting manifests in {0}", this.SearchPath);
        if (null != this.IdentifiedFiles)
        {
          foreach (FileInfo currentFile in this.IdentifiedFiles)
          {
            this.ReportProgress("Processing assembly\t\t: {0}", currentFile.FullName);
            // Excluded files are never loaded; they only appear in the report.
            if (this.exclusionList.Contains(currentFile.FullName.ToLower()))
            {
              BaseManifestList.AddAssemblyToDictionary(storedAssemblies, currentFile.FullName, exclusionKey);
              continue;
            }
            try
            {
              DllAssemblyManifest dllAssembly = new DllAssemblyManifest(currentFile);
              if (dllAssembly.IsValid)
              {
                if (dllAssembly.MergeElementsAvailable)
                {
                  //
                  // assume that assembly is not eligable for manifest collection
                  //
                  bool doRegister = false;
                  bool doUnregister = false;                  
                  // Only managed dlls with an embedded manifest are considered for regasm.
                  if (dllAssembly.HasInternalManifest && dllAssembly.IsManaged)
                  {
                    this.CheckRegistration(dllAssembly, ref doRegister, ref doUnregister);
                    // To-be-registered items start with IsRegistered false and to-be-unregistered
                    // items with true, so PerformRegisterAction acts on both.
                    dllAssembly.IsRegistered = doUnregister;
                    if (doRegister)
                      this.registeredAssemblies.Add(dllAssembly);
                    if (doUnregister)
                      this.unregisteredAssemblies.Add(dllAssembly);
                  }
                  // An assembly scheduled for registration is not used as a manifest dependency;
                  // to-be-unregistered ones still are.
                  if (!doRegister)
                    this.validAssemblies.Add(dllAssembly);
                }
                else
                {
                  BaseManifestList.AddAssemblyToDictionary(storedAssemblies, currentFile.FullName, "No merge information available.");
                }
              }
              else
              {
                BaseManifestList.AddAssemblyToDictionary(storedAssemblies, currentFile.FullName, dllAssembly.ValidationError);
                // Missing manifests are only listed; a present but broken manifest is also
                // reported as an error.
                if (!dllAssembly.HasNoManifest)
                {
                  this.ReportError("Assembly '{0}' has no valid manifest {1}", dllAssembly.FileName, dllAssembly.ValidationError);
                }
              }
            }
            catch (Win32Exception eThrown)
            {
              // Only Win32Exception and FileNotFoundException are caught per file; any other
              // exception ends the whole collection.
              this.ReportError("ERROR: An exception occurred while processing '{0}': {1}", currentFile.FullName, eThrown.Message);
              BaseManifestList.AddAssemblyToDictionary(storedAssemblies, currentFile.FullName, eThrown.Message);
            }
            catch (FileNotFoundException eThrown)
            {
              this.ReportError("ERROR: An exception occurred while processing '{0}': {1}", currentFile.FullName, eThrown.Message);
              BaseManifestList.AddAssemblyToDictionary(storedAssemblies, currentFile.FullName, eThrown.Message);
            }
          }
        }
        #region reporting
        this.ReportResult("Collection result for {0}", this.AssemblyUsed);
        this.ReportResult("Used assemblies:");
        foreach (var item in this.validAssemblies)
        {
          this.ReportResult("\t\t{0}", item.FileName);
        }
        this.ReportResult("Registered assemblies");
        foreach (var item in this.registeredAssemblies)
        {
          this.ReportResult("\t\t{0}", item.FileName);
        }
        this.ReportResult("Unregistered assemblies");
        foreach (var item in this.unregisteredAssemblies)
        {
          this.ReportResult("\t\t{0}", item.FileName);
        }
        this.ReportResult("Excluded assemblies");
        // Grouped by reason, e.g. exclusionKey, 'No merge information available.' or a validation
        // message.
        foreach (var item in storedAssemblies)
        {
          this.ReportResult("\tReason {0}:", item.Key);
          foreach (string assemblyName in item.Value)
          {
            this.ReportResult("\t\t{0}", assemblyName);
          }
        }
        #endregion
      }
    }
    /// <summary>
    /// check if assembly needs to be registred with current MsilLevel behavior
    /// </summary>
    /// <param name="item">The assembly to be checked</param>
    /// <param name="doRegister">initial value is set to false and needs to be set to true, if assembly shall be registered</param>
    /// <param name="doUnregister">initial value is set to false and needs to be set to true, if assembly shall be unregistered</param>
    private void CheckRegistration(DllAssemblyManifest item, ref bool doRegister, ref bool doUnregister)
    {
      // Native dlls leave both flags false.
      if (item.IsManaged)
      {
        // MsilLevels values not listed below leave both flags untouched.
        switch (this.MsilLevel)
        {
          case MsilLevels.OSDefault:
            // RegistrationRequired equals IsManaged, which is true here, so OSDefault registers
            // just like RegAsm.
            doRegister = item.RegistrationRequired;
            doUnregister = false;
            break;
          case MsilLevels.RegAsm:
            doRegister = true;
            doUnregister = false;
            break;
          case MsilLevels.Manifest:
            doRegister = false;
            doUnregister = false;
            break;
          case MsilLevels.ManifestUnregister:
            doRegister = false;
            doUnregister = true;
            break;
        }
      }
    }
  }
}

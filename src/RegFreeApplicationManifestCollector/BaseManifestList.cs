using System;
using System.IO;
using System.Collections.Generic;

namespace Tornetec.Regfree.Utilities
{
  /// <summary>
  /// Base class to serve as starting point for manifest collectors.
  /// </summary>
  internal class BaseManifestList
  {
    /// <summary>
    /// The assembly currently processed 
    /// </summary>
    private string assemblyUsed = string.Empty;
    /// <summary>
    /// Store state of assembly list update
    /// </summary>
    private bool updateAssemblies = true;
    /// <summary>
    /// Path to search for assemblies
    /// </summary>
    private string searchPath = string.Empty;
    /// <summary>
    /// All files which are potentially to be parsed
    /// </summary>
    private List<FileInfo> identifiedFiles;

    /// <summary>
    /// Initialized with the main assembly as starting point for collection
    /// </summary>
    /// <param name="assemblyUsed">Filename of main Asssembly</param>
    protected BaseManifestList(string assemblyUsed)
    {
      // Setting AssemblyUsed also sets SearchPath and builds the file list; the flag is forced
      // afterwards so the first collection always scans.
      this.AssemblyUsed = assemblyUsed;
      this.UpdateAssemblies = true;
    }

    /// <summary>
    /// The process identified all manageable files to
    /// collect manifests for them
    /// </summary>
    public List<FileInfo> IdentifiedFiles
    {
      get
      {
        // Null until RetrieveAssemblyList has run with UpdateAssemblies set; empty when the main
        // assembly does not exist.
        return this.identifiedFiles;
      }
    }

    /// <summary>
    /// The main assembly
    /// </summary>
    public string AssemblyUsed
    {
      get { return this.assemblyUsed; }
      set
      {
        // Compared ignoring case: re-assigning the same path in other casing keeps the current
        // file list but stores the new spelling.
        if (!this.assemblyUsed.Equals(value, StringComparison.OrdinalIgnoreCase))
        {
          this.assemblyUsed = value;
          // SearchPath must be set before RetrieveAssemblyList, because a changed directory sets
          // UpdateAssemblies and the list is only rebuilt while that flag is set.
          this.SearchPath = Path.GetDirectoryName(value);
          this.RetrieveAssemblyList();
        }
        else
        {
          this.assemblyUsed = value;
        }
      }
    }
    /// <summary>
    /// Count of collectable files
    /// </summary>
    public int FilesToProcess
    {
      get
      {
        return this.identifiedFiles.Count;
      }
    }
    /// <summary>
    /// The callback to report notifications
    /// </summary>
    public NotificationHandler ProgressCallback { get; set; }
    /// <summary>
    /// The callback to report errors
    /// </summary>
    public NotificationHandler ErrorCallback { get; set; }
    /// <summary>
    /// To notify results
    /// </summary>
    public ResultHandler ResultCallback { get; set; }
    /// <summary>
    /// Search path to look for assemblies
    /// </summary>
    protected string SearchPath
    {
      get { return this.searchPath; }
      set
      {
        // Only a real directory change (ignoring case) requests a new collection; the same
        // directory keeps the results already collected.
        if (!this.searchPath.Equals(value, StringComparison.OrdinalIgnoreCase))
          this.UpdateAssemblies = true;
        this.searchPath = value;
      }
    }
    /// <summary>
    /// The internal flags which indates if asseblies are stored
    /// in a Dictionary to be eligible for btter performance.
    /// </summary>
    protected bool UpdateAssemblies
    {
      get { return this.updateAssemblies; }
      set
      {
        this.updateAssemblies = value;
      }
    }
    /// <summary>
    /// Adds an assembly to a collection of assemblies, categories by a certain key
    /// </summary>
    /// <param name="reasonMapping">The collection of categoried assemblies</param>
    /// <param name="currentFile">An assembly to add</param>
    /// <param name="reason">The category for this assembly</param>
    protected static void AddAssemblyToDictionary(Dictionary<string, List<string>> reasonMapping, string currentFile, string reason)
    {
      // Creates the list for a reason on first use; the same file may be added more than once
      // under one reason.
      if (!reasonMapping.ContainsKey(reason))
      {
        reasonMapping[reason] = new List<string>();
      }
      reasonMapping[reason].Add(currentFile);
    }
    /// <summary>
    /// Notifies progress message through the right callback
    /// </summary>
    /// <param name="message">The message to long</param>
    protected void ReportProgress(System.String message)
    {
      if (this.ProgressCallback != null)
      {
        this.ProgressCallback(message);
      }
    }
    /// <summary>
    /// Notifies progress message through the right callback
    /// </summary>
    protected void ReportProgress(System.String message, params Object[] args)
    {
      // With args the message is a format string, so literal braces in it must be doubled.
      this.ReportProgress(string.Format(message, args));
    }
    /// <summary>
    /// Notifies error message through the right callback
    /// </summary>
    /// <param name="message">The message to long</param>
    protected void ReportError(System.String message)
    {
      if (this.ErrorCallback != null)
      {
        this.ErrorCallback(message);
      }
      // Errors go to both channels, ErrorCallback and ResultCallback as ResultType.Error;
      // ReportErrorResult only uses the latter.
      this.ReportResult(message, ResultType.Error);
    }
    /// <summary>
    /// Notifies error message through the right callback
    /// </summary>
    protected void ReportError(System.String message, params Object[] args)
    {
      this.ReportError(string.Format(message, args));
    }
    /// <summary>
    /// Notifies results through the right callback
    /// </summary>
    protected void ReportResult(string message, ResultType type)
    {
      if (null != this.ResultCallback)
      {
        this.ResultCallback(message, type);
      }
    }
    /// <summary>
    /// Notifies error through the right callback
    /// </summary>
    protected void ReportErrorResult(System.String message)
    {
      this.ReportResult(message, ResultType.Error);
    }
    /// <summary>
    /// Notifies error through the right callback
    /// </summary>
    protected void ReportErrorResult(System.String message,params Object[] args)
    {
      this.ReportErrorResult(string.Format(message,args));
    }
    /// <summary>
    /// Notifies warning through the right callback
    /// </summary>
    protected void ReportWarningResult(System.String message)
    {
      this.ReportResult(message, ResultType.Warning);
    }
    /// <summary>
    /// Notifies warning through the right callback
    /// </summary>
    protected void ReportWarningResult(System.String message, params Object[] args)
    {
      this.ReportWarningResult(string.Format(message, args));
    }
    /// <summary>
    /// Notifies results through the right callback
    /// </summary>
    protected void ReportResult(System.String message)
    {
      this.ReportResult(message, ResultType.Info);
    }
    /// <summary>
    /// Notifies results through the right callback
    /// </summary>
    protected void ReportResult(System.String message, params Object[] args)
    {
      this.ReportResult(string.Format(message, args));
    }
    /// <summary>
    /// Collect all dll files in the folder of the main assembly
    /// and in all of its subfolders.
    /// </summary>
    private void RetrieveAssemblyList()
    {
      // Skipped while no update is pending, keeping the previous list.
      if (this.UpdateAssemblies)
      {
        this.identifiedFiles = new List<FileInfo>();

        FileInfo assemblyUsed = new FileInfo(this.assemblyUsed);
        if (assemblyUsed.Exists)
        {
          DirectoryInfo directory = new DirectoryInfo(assemblyUsed.DirectoryName);
          // Scans the main assembly's folder and every subfolder.
          this.identifiedFiles.AddRange(directory.GetFiles("*.dll", SearchOption.AllDirectories));
          // A '*.dll' search pattern also returns files whose extension only starts with 'dll'
          // (e.g. '.dllx'), so only exact '.dll' extensions, in any case, are kept.
          this.identifiedFiles = this.identifiedFiles.FindAll(
            delegate(FileInfo fileInfo)
            {
              return fileInfo.Extension.Equals(".dll", StringComparison.OrdinalIgnoreCase);
            }
          );
        }
      }
    }
  }
}

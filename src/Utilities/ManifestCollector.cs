/*
 * Builds a registration-free manifest for an executable from the .dll files found under its
 * folder. Collect decides whether the executable must get an external manifest (a strong-named
 * managed image) and gathers ManifestFileInfo entries for every file not excluded.
 * PatchExeManifest then merges them as dependencies into the executable's manifest, which it
 * embeds as a resource, writes next to the executable, or both. Depending on MsilLevel, some
 * managed assemblies are registered or unregistered through regasm on thread-pool workers, and
 * patching waits for all of them before writing. Progress, errors and results go through the base
 * class callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Manifest;

namespace torneTec.Regfree.Utilities {
    /// <summary>
    /// Class providing the functionallity to inspect an executable and it's application folder for .Net framework
    /// assemblies. If assemblies are test are used by the executable the executable manifest will be extended
    /// <remarks>Use of assemblies included in the exclusion list will not be inspected</remarks>
    /// </summary>
    internal class ManifestCollector : BaseManifestList {

        /// <summary>
        /// Resource id and type used for the application manifest among the Win32 resources; 24 is
        /// the standard manifest resource type.
        /// </summary>
        private const uint ApplicationManifestResourceId = 1;
        private const uint ManifestResourceType = 24;
        /// <summary>
        /// Custom resource type under which the executable's first manifest is kept, so later runs
        /// can start from it instead of from an already patched manifest.
        /// </summary>
        private const string OriginalManifestResourceType = "RT_ORIGINAL_MANIFEST_CUSTOM";

        /// <summary>
        /// Reason label used when a file is skipped because it is on the exclusion list.
        /// </summary>
        private static readonly string exclusionKey = "Excluded due to list";
        /// <summary>
        /// Signalled when the last queued regasm worker finishes and reset whenever a worker is
        /// queued. Because it is manual-reset, it stays signalled until the next Reset, so a late
        /// WaitOne returns at once.
        /// </summary>
        private EventWaitHandle regasmThreadsSync = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Count of queued but unfinished regasm workers. It is changed only while holding the lock
        /// on this collector.
        /// </summary>
        private int regasmThreadsRunning;
        private bool embed;
        private bool createManifest;
        private bool forceExternalManifest;
        private MsilLevels msilLevel;
        private List<String> exclusionList = new List<String>();
        /// <summary>
        /// Filled by CollectAssemblyManifests and read by PatchExeManifest. The IsRegistered state
        /// set on items carries over between patches of the same collection.
        /// </summary>
        private List<ManifestFileInfo> collectedManifests = new List<ManifestFileInfo>();
        /// <summary>
        /// Empty unless Collect sets it. PatchExeManifest writes an external manifest only when it
        /// is non-empty.
        /// </summary>
        private String outputManifestFile = String.Empty;
        /// <summary>
        /// Set after the first collection. Together with the path check, it decides whether
        /// CollectAssemblyManifests scans again.
        /// </summary>
        private bool hasAssembliesCollected;

        /// <summary>
        /// Path of regasm in the running runtime's directory, joined by plain concatenation, so it
        /// relies on that directory string ending with a separator.
        /// </summary>
        private static String regasmPath = String.Concat(RuntimeEnvironment.GetRuntimeDirectory(), "regasm.exe");

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executable">path to the executable to harden</param>
        public ManifestCollector(String executable)
            : base(executable) {
        }

        /// <summary>
        /// Exposes the shared regasm path so the static worker can read it from the collector it
        /// receives.
        /// </summary>
        public string RegAsmPath {
            get {
                return( regasmPath) ;
            }
        }

        /// <summary>
        /// Gets or sets the MsilLevel to use
        /// </summary>
        public MsilLevels MsilLevel {
            get { return msilLevel; }
            set { msilLevel = value; }
        }

        /// <summary>
        /// Gets or sets a value indication will the new manifest definition will directly embedded or not
        /// </summary>
        public bool EmbedManifest {
            get { return embed; }
            set { embed = value; }
        }

        /// <summary>
        /// Gets or sets a value indication whether a manifest will be created or not
        /// </summary>
        public bool CreateManifest {
            get { return createManifest; }
            set { createManifest = value; }
        }

        /// <summary>
        /// Gets or sets the exclusion list with assemblies included.
        /// </summary>
        public String[] ExclusionList {
            get { return exclusionList.ToArray(); }
            // Stores entries in lower case without duplicates, so C:\App\A.dll and c:\app\a.dll
            // become one entry. CollectAssemblyManifests compares lower-cased full paths, so
            // entries match only when they are full paths.
            set {
                exclusionList.Clear();

                for (int i = 0; i < value.Length; i++) {
                    String current = value[i].ToLower();

                    if (!exclusionList.Contains(current))
                        exclusionList.Add(current);
                }
            }
        }

        /// <summary>
        /// Gets or sets, whether an external manifest should be forced also for embedded assemblies
        /// </summary>
        private bool ForceExternalManifest {
            get { return forceExternalManifest; }
            set { forceExternalManifest = value; }
        }

        /// <summary>
        /// Collects and writes the manifest which is required for the executable and write it.
        /// </summary>
        public void Collect() {
            // Does nothing when the executable path is empty or the file does not exist.
            if (!String.IsNullOrEmpty(Executable)) {
                FileInfo currentExecutableFileInfo = new FileInfo(Executable);

                if (currentExecutableFileInfo.Exists) {
                    ReportProgress("Patching {0}", currentExecutableFileInfo.FullName);

                    // A managed executable that passes strong-name verification is not rewritten;
                    // its manifest goes to an external file instead.
                    if (IsDotNetAssembly(currentExecutableFileInfo.FullName) &&
                        IsSigned(currentExecutableFileInfo.FullName))
                        ForceExternalManifest = true;

                    // The output file is the executable's full name plus .manifest, e.g.
                    // C:\App\Tool.exe gives C:\App\Tool.exe.manifest.
                    if (CreateManifest || ForceExternalManifest)
                        outputManifestFile = currentExecutableFileInfo.FullName + ".manifest";

                    // Collection must run before patching, because PatchExeManifest reads the
                    // collected list.
                    CollectAssemblyManifests(currentExecutableFileInfo.DirectoryName);

                    #region ---- patch/create manifest file ----

                    // IO and Win32 failures while patching are reported as errors instead of
                    // ending the run.
                    try {
                        PatchExeManifest(currentExecutableFileInfo);
                    }
                    catch (IOException ioException) {
                        ReportError(String.Format("\nError patching {0} :\n\t{1}",
                                                  currentExecutableFileInfo.FullName,
                                                  ioException.Message));
                    }
                    catch (Win32Exception win32Exception) {
                        ReportError(String.Format("\nError patching {0} :\n\t{1}",
                                                  currentExecutableFileInfo.FullName,
                                                  win32Exception.Message));
                    }

                    // Cleared after each run so that a later Collect starts from its own signature
                    // check.
                    ForceExternalManifest = false;

                    #endregion
                }
            }
        }

        /// <summary>
        /// Thread-pool worker that runs regasm for one file. Its argument is an array holding the
        /// collector, the file path, and true to register or false to unregister. After each run,
        /// including a caught failure, it decrements the running count and signals the collector
        /// when the count reaches zero.
        /// </summary>
        private static void RegasmWorker(object threadInformation) {
            object[] values = (object[])threadInformation;

            ManifestCollector manifestCollector = (ManifestCollector)values[0];
            String fileName = (String)values[1];
            bool register = (bool)values[2];
            String errors;

            try {
                using Process regasmProcess = new Process();
                regasmProcess.StartInfo.FileName = manifestCollector.RegAsmPath;
                regasmProcess.StartInfo.CreateNoWindow = true;
                regasmProcess.StartInfo.UseShellExecute = false;
                // Standard error is redirected so regasm's error text can be reported as a result.
                regasmProcess.StartInfo.RedirectStandardError = true;

                if (register) {
                    manifestCollector.ReportProgress("Registering assembly '{0}'", fileName);
                    // The path is quoted so a path with spaces stays one argument. Unregistering
                    // adds the /u switch.
                    regasmProcess.StartInfo.Arguments = String.Format("\"{0}\"", fileName);
                }
                else {
                    manifestCollector.ReportProgress("Unregistering assembly '{0}'", fileName);
                    regasmProcess.StartInfo.Arguments = String.Format("/u \"{0}\"", fileName);
                }

                regasmProcess.Start();

                // Error output is read to the end before waiting for exit, so regasm cannot block
                // on a full error pipe while this thread waits for it.
                errors = regasmProcess.StandardError.ReadToEnd();
                if (!String.IsNullOrEmpty(errors)) {
                    manifestCollector.ReportResult("ERROR: Error during execution of regasm '{0}': {1}", fileName, errors);
                }

                regasmProcess.WaitForExit();
            }
            catch (InvalidOperationException invalidOperationException) {
                manifestCollector.ReportResult("ERROR: Exception during execution of regasm '{0}': {1}",
                                               fileName,
                                               invalidOperationException.Message);
            }
            catch (Win32Exception win32Exception) {
                manifestCollector.ReportResult("ERROR: Exception during execution of regasm '{0}': {1}",
                                               fileName,
                                               win32Exception.Message);
            }

            // Uses the same lock as the increments in PatchExeManifest, so the count and the event
            // stay in step.
            lock (manifestCollector) {
                manifestCollector.regasmThreadsRunning--;
                if (manifestCollector.regasmThreadsRunning == 0) {
                    manifestCollector.regasmThreadsSync.Set();
                }
            }
        }

        /// <summary>
        /// Helper routine to retrieve wheter a file is a dot Net Assembly or not.
        /// </summary>
        /// <param name="fileName">The path to the file to inspect</param>
        /// <returns><c>true</c> if it is a dot Net Assembly, otherwise false.</returns>
        private bool IsDotNetAssembly(string fileName) {
            // Returns true only when the PE header's CLR runtime header entry is nonzero.
            bool isDotNetFile = false;

            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                try {
                    using (BinaryReader reader = new BinaryReader(fileStream)) {
                        try {
                            // Offset 0x3c of the DOS header holds the file offset of the PE
                            // signature.
                            fileStream.Position = 0x3c;
                            uint peHeaderPointer = reader.ReadUInt32();

                            // Skipping the 4-byte signature and the 20-byte file header (0x18 in
                            // all) reaches the optional header magic.
                            fileStream.Position = peHeaderPointer + 0x18;
                            ushort peFormat = reader.ReadUInt16();
                            int descriptorPointerOffset;
                            // The magic selects where the data directories start: 0x60 for PE32
                            // (0x10b) and 0x70 for PE32+ (0x20b).
                            switch (peFormat) {
                                case 0x010b:
                                    descriptorPointerOffset = 0x60;
                                    break;
                                case 0x020b:
                                    descriptorPointerOffset = 0x70;
                                    break;
                                default:
                                    throw new Exception("Invalid Image Format");
                            }

                            // Directory entries are 8 bytes, so +0x70 reaches entry 14, the CLR
                            // runtime header, whose address is nonzero only in managed images.
                            fileStream.Position = peHeaderPointer + 0x18 + descriptorPointerOffset + 0x70;
                            uint val = reader.ReadUInt32();

                            isDotNetFile = (val != 0);
                        }
                        finally {
                            reader.Close();
                        }
                    }
                }
                finally {
                    fileStream.Close();
                }
            }

            return isDotNetFile;
        }

        /// <summary>
        /// Helper routine to check wheter a dot Net Assembly is signed or not.
        /// </summary>
        /// <param name="fileName">The path to the file to check</param>
        /// <returns><c>true</c> if the assembly is signed. If it is not a dot net assembly it will also return <c>false</c></returns>
        private bool IsSigned(string fileName) {
            // The managed check runs first, so native files return false without calling the
            // strong-name API.
            bool isSigned = false;

            if (IsDotNetAssembly(fileName)) {
                bool wasVerificationForced = false;

                // Verification is not forced; the result is true when the strong-name signature
                // verifies.
                isSigned = NativeMethods.StrongNameSignatureVerificationEx(fileName, false, ref wasVerificationForced);
            }

            return isSigned;
        }

        /// <summary>
        /// Helper routine to create the manifest for the current executable and write it
        /// </summary>
        /// <param name="currentExe">Current executable file to handle</param>
        private void PatchExeManifest(FileInfo currentExe) {
            String exeManifestContent;
            assembly currentExeManifest;

            // Reads without backing anything up; a stored backup, if present, is preferred over
            // the current manifest resource.
            exeManifestContent = RetrieveOriginalManifest(currentExe.FullName, false);
            // A signed executable that already carries a manifest is left untouched and reported
            // both as an error result and as an error.
            if (!String.IsNullOrEmpty(exeManifestContent) && ForceExternalManifest) {
                ReportErrorResult(String.Format("Ignoring {0} assembly since it is signed and has a manifest", currentExe.FullName));
                ReportError(String.Format("Ignoring {0} assembly since it is signed and has a manifest", currentExe.FullName));
                return;
            }

            // Without any manifest, a minimal one is built that requests asInvoker with uiAccess
            // false. The Specified flag is set so uiAccess is written out when serialized.
            if (exeManifestContent == null) {
                currentExeManifest = new assembly();
                currentExeManifest.manifestVersion = manifestversion.Item10;
                currentExeManifest.trustInfo = new trustInfo[1];
                currentExeManifest.trustInfo[0] = new trustInfo();
                currentExeManifest.trustInfo[0].security = new security();
                currentExeManifest.trustInfo[0].security.requestedPrivileges = new requestedPrivileges();
                currentExeManifest.trustInfo[0].security.requestedPrivileges.requestedExecutionLevel = new requestedExecutionLevel();
                currentExeManifest.trustInfo[0].security.requestedPrivileges.requestedExecutionLevel.level = "asInvoker";
                currentExeManifest.trustInfo[0].security.requestedPrivileges.requestedExecutionLevel.uiAccess = false;
                currentExeManifest.trustInfo[0].security.requestedPrivileges.requestedExecutionLevel.uiAccessSpecified = true;
                exeManifestContent = AssemblyConverter.ToString(currentExeManifest);
            }
            else if (EmbedManifest && !ForceExternalManifest) {
                exeManifestContent = RetrieveOriginalManifest(currentExe.FullName, EmbedManifest);
            }

            #region ---- Collect manifest information ----

            // Parses the content into ManifestInfo; nothing further happens when that is null.
            ManifestFileInfo currentManifestInfo = new ManifestFileInfo(currentExe.FullName,
                                                                        currentExe.DirectoryName,
                                                                        exeManifestContent);

            if (currentManifestInfo.ManifestInfo != null) {
                List<dependency> dependencies = new List<dependency>();

                // Existing dependencies are kept, and new ones are appended after them.
                if (currentManifestInfo.ManifestInfo.dependency != null)
                    dependencies.AddRange(currentManifestInfo.ManifestInfo.dependency);


                // Raises the pool minimum to 5 worker and 5 I/O threads so several regasm runs can
                // start without waiting for the pool to grow.
                ThreadPool.SetMinThreads(5, 5);
               

                foreach (ManifestFileInfo item in collectedManifests) {
                    // Items without an assembly identity are skipped entirely.
                    if (item.AsIdenity != null) {
                        bool doRegister = false;
                        bool doUnregister = false;

                        CheckRegistration(item, ref doRegister, ref doUnregister);
                        // Assemblies to be registered get a regasm run, at most once per item, and
                        // are not added as manifest dependencies.
                        if (doRegister) {
                            if (!item.IsRegistered) {
                                
                                // The count goes up and the event is reset before queuing, so the
                                // wait below cannot pass before this worker finishes.
                                lock (this) {
                                    regasmThreadsRunning++;
                                    regasmThreadsSync.Reset();
                                }
                                ThreadPool.QueueUserWorkItem(RegasmWorker, new object[] { this, item.FileName, true });

                                // Marked registered when queued, not when regasm succeeds.
                                item.IsRegistered = true;
                            }
                        }
                        else {
                            // Every other item becomes a dependentAssembly entry; an item with a
                            // non-empty RelativePath also gets its own manifest file.
                            dependency dependentAssemblyInfo = new dependency();
                            dependentAssemblyInfo.dependentAssembly = new dependentAssembly();
                            dependentAssemblyInfo.dependentAssembly.assemblyIdentity = item.AsIdenity;

                            dependencies.Add(dependentAssemblyInfo);

                            if (!String.IsNullOrEmpty(item.RelativePath))
                                WriteAssemblyManifest(currentExe, item);
                        }

                        // Unregistering is independent of the branch above: with
                        // ManifestUnregister, the item is both listed as a dependency and
                        // unregistered.
                        if (doUnregister) {
                            lock (this) {
                                regasmThreadsRunning++;
                                regasmThreadsSync.Reset();
                            }
                            ThreadPool.QueueUserWorkItem(RegasmWorker, new object[] { this, item.FileName, false });

                            item.IsRegistered = false;
                        }
                    }
                }
                // Blocks until every queued regasm worker is done, so the manifest is written only
                // after registration changes finish.
                bool waitRequired = false;

                lock (this) {
                    if (regasmThreadsRunning > 0) {
                        waitRequired = true;
                    }
                }

                if (waitRequired) {
                    regasmThreadsSync.WaitOne();
                }

                #endregion

                #region ---- Embed the manifest ----

                // The merged list replaces the manifest's dependencies.
                currentManifestInfo.ManifestInfo.dependency = dependencies.ToArray();

                string newExeManifest = AssemblyConverter.ToString(currentManifestInfo.ManifestInfo);

                // Embedding is skipped for forced external manifests, so the signed image itself
                // is not rewritten.
                if (EmbedManifest && !ForceExternalManifest) {
                    ReportProgress("Embedding manifest.");
                    byte[] assemblyManifest = AssemblyConverter.ToByteArray(newExeManifest);

                    ResourceSerializer.WriteRessource(currentExe.FullName, assemblyManifest, ApplicationManifestResourceId, ManifestResourceType);
                    ReportResult("Embedded manifest in '{0}'.", currentExe.FullName);
                }

                #endregion

                #region ---- Create manifest on file ----
                
                // An external file is written whenever Collect set a path. This also happens
                // alongside embedding when CreateManifest is on.
                if (!String.IsNullOrEmpty(outputManifestFile))
                    WriteManifest(newExeManifest);

                #endregion
            }
        }

        /// <summary>
        /// Leaves both flags unchanged for non-assemblies, so they end up as dependencies.
        /// OSDefault uses the item's own RegistrationRequired, RegAsm always registers, Manifest
        /// never does, and ManifestUnregister sets only unregistration. Every caller passes both
        /// flags in as false.
        /// </summary>
        private void CheckRegistration(ManifestFileInfo item, ref bool doRegister, ref bool doUnregister) {
            if( item.IsAssembly)
                switch (MsilLevel) {
                    case MsilLevels.OSDefault:
                        doRegister = item.RegistrationRequired;

                        break;

                    case MsilLevels.RegAsm:
                        doRegister = true;

                        break;

                    case MsilLevels.Manifest:
                        doRegister = false;

                        break;

                    case MsilLevels.ManifestUnregister:
                        doUnregister = true;

                        break;
                }
        }

        /// <summary>
        /// Helper routine to retrieve the manifest of the executable. Either from the manifest archive location or from the file itself
        /// </summary>
        /// <param name="fileName">File of the executable to inspect</param>
        /// <param name="storeOriginal">Marker whether the original manifest should be saved in the backup location</param>
        /// <returns>The manifest of the executable</returns>
        private String RetrieveOriginalManifest(String fileName,
                                              bool storeOriginal) {
            // The custom backup resource wins. For example, the first embedding run finds no
            // backup, reads the manifest resource and saves it; a later run finds the backup and
            // starts from it, so dependencies from the earlier run are not merged in twice.
            ReportProgress("Retrieving executable manifest.");

            byte[] originalFileBytes = ResourceSerializer.ReadResource(fileName,
                                                                         ApplicationManifestResourceId,
                                                                         OriginalManifestResourceType);
            if (originalFileBytes == null) {
                ReportProgress("Using original manifest.");
                originalFileBytes = ResourceSerializer.ReadResource(fileName,
                                                                 ApplicationManifestResourceId,
                                                                 ManifestResourceType);

                if (originalFileBytes != null) {
                    if (storeOriginal) {
                        ReportProgress("Saving original manifest.");

                        ResourceSerializer.WriteRessource(fileName,
                                                          originalFileBytes,
                                                          ApplicationManifestResourceId,
                                                          OriginalManifestResourceType);
                    }
                }
            }
            else
                ReportProgress("Using stored manifest.");

            // The bytes stay null when neither resource exists and are passed on as they are.
            return AssemblyConverter.ToString(originalFileBytes);
        }

        /// <summary>
        /// Helper routine to collect all used assemblies of the application
        /// </summary>
        /// <param name="searchPath">Path to examine</param>
        private void CollectAssemblyManifests(string searchPath) {
            // The UpdateAssemblies getter also records the path, so it is true only on the first
            // read after a path change. The constructor's Executable setter already consumes that
            // read, which is why hasAssembliesCollected forces the first collection.
            if (UpdateAssemblies || !hasAssembliesCollected) {
                Dictionary<String, List<String>> exclusionMapping = new Dictionary<String, List<String>>();

                List<String> registerAssemblies = new List<String>();
                List<String> unregisterAssemblies = new List<String>();
                List<String> usedAssemblies = new List<String>();

                hasAssembliesCollected = true;
                // Earlier results are dropped so a rescan does not duplicate entries.
                collectedManifests.Clear();
                ReportProgress("Collecting manifests in {0}", searchPath);

                if (IdentifiedFiles != null) {
                    foreach (FileInfo currentFile in IdentifiedFiles) {
                        ReportProgress("Processing assembly\t\t: {0}", currentFile.FullName);

                        // Exclusion entries are lower-cased full paths, so the file's full path is
                        // lower-cased before the lookup.
                        if (!exclusionList.Contains(currentFile.FullName.ToLower())) {
                            try {
                                ManifestFileInfo manifestFileInfo = new ManifestFileInfo(currentFile.FullName, searchPath);

                                // Invalid files are grouped under their validation error. Valid
                                // ones are collected and sorted into register and unregister lists
                                // by the same rule PatchExeManifest applies.
                                if (manifestFileInfo.IsValid) {
                                    bool register = false;
                                    bool unregister = false;

                                    collectedManifests.Add(manifestFileInfo);
                                    usedAssemblies.Add(currentFile.FullName);

                                    CheckRegistration(manifestFileInfo, ref register, ref unregister);

                                    if (register)
                                        registerAssemblies.Add(currentFile.FullName);
                                    if (unregister)
                                        unregisterAssemblies.Add(currentFile.FullName);

                                }
                                else
                                    AddAssemblyToDictionary(exclusionMapping,
                                                            currentFile.FullName,
                                                            manifestFileInfo.ValidationError);
                            }
                            catch (Win32Exception win32Exception) {
                                // Win32 and missing-file failures are reported, grouped under the
                                // exception message, and the loop continues with the next file.
                                ReportError("ERROR: An exception occurred while processing '{0}': {1}",
                                            currentFile.FullName,
                                            win32Exception.Message);
                                AddAssemblyToDictionary(exclusionMapping,
                                                        currentFile.FullName,
                                                        win32Exception.Message);
                            }
                            catch (FileNotFoundException fileNotFoundException) {
                                ReportError("ERROR: An exception occurred while processing '{0}': {1}",
                                            currentFile.FullName,
                                            fileNotFoundException.Message);
                                AddAssemblyToDictionary(exclusionMapping,
                                                        currentFile.FullName,
                                                        fileNotFoundException.Message);
                            }
                        }
                        else
                            AddAssemblyToDictionary(exclusionMapping,
                                                    currentFile.FullName,
                                                    exclusionKey);
                    }
                }

                // The summary lists used, registered, unregistered and excluded files, each under
                // its heading, with excluded files grouped by reason.
                ReportResult("Collection result for {0}", Executable);

                ReportResult("Used assemblies:");
                foreach (String currentResult in usedAssemblies) {
                    ReportResult("\t\t{0}", currentResult);
                }

                ReportResult("Registered assemblies");
                foreach (String currentResult in registerAssemblies) {
                    ReportResult("\t\t{0}", currentResult);
                }

                ReportResult("Unregistered assemblies");
                foreach (String currentResult in unregisterAssemblies) {
                    ReportResult("\t\t{0}", currentResult);
                }

                ReportResult("Excluded assemblies");
                foreach (KeyValuePair<String, List<String>> currentGroup in exclusionMapping) {
                    ReportResult("\tReason {0}:", currentGroup.Key);
                    foreach (String currentResult in currentGroup.Value) {
                        ReportResult("\t\t{0}", currentResult);
                    }
                }
            }
        }

        /// <summary>
        /// Helper routine to write the manifest to a file
        /// </summary>
        /// <param name="manifest">The manifest content as string to write</param>
        private void WriteManifest(String manifest) {
            ReportProgress("Writing manifest file {0}.", outputManifestFile);

            // Any exception is reported on both the error and the result channel and is not
            // rethrown.
            try {
                AssemblyConverter.ToFile(outputManifestFile, manifest);
                ReportResult("Written manifest file {0}.", outputManifestFile);
            }
            catch (Exception exception) {
                ReportError("Error writing manifest {0}: {1}", outputManifestFile, exception.Message);
                ReportErrorResult("Error writing manifest {0}: {1}", outputManifestFile, exception.Message);
            }
        }

        /// <summary>
        /// Helper routine to write an external manifest file for a nested dot net assembly
        /// </summary>
        /// <param name="currentExe">The currently working executable</param>
        /// <param name="dependentAssembly"></param>
        private void WriteAssemblyManifest(FileInfo currentExe, ManifestFileInfo dependentAssembly) {
            // Named after the assembly without its extension and placed in the executable's
            // folder, e.g. C:\App\sub\Foo.dll gives C:\App\Foo.manifest.
            String manifestFileName = Path.GetFileNameWithoutExtension(dependentAssembly.FileName) + ".manifest";
            String manifestFilePath = Path.Combine(currentExe.DirectoryName, manifestFileName);

            ReportProgress("Writing assembly manifest file {0}.", manifestFileName);
            try {
                // Works on a manifest object parsed back from the serialized text of ManifestInfo.
                assembly assemblyManifest = AssemblyConverter.ToAssembly(AssemblyConverter.ToString(dependentAssembly.ManifestInfo));

                // For a non-assembly whose manifest lists exactly one file, the file name is
                // rewritten relative to the executable folder, e.g. RelativePath sub and Foo.dll
                // give sub\Foo.dll.
                if (!dependentAssembly.IsAssembly && assemblyManifest.file != null && 1 == assemblyManifest.file.Length) {
                    assemblyManifest.file[0].name = Path.Combine(dependentAssembly.RelativePath,
                                                                 Path.GetFileName(dependentAssembly.FileName));
                }

                // Overwrites any existing file (append is false) and writes UTF-8.
                using (TextWriter writer = new StreamWriter(manifestFilePath,
                                                            false,
                                                            Encoding.UTF8)) {
                    writer.Write(AssemblyConverter.ToString(assemblyManifest));
                    writer.Close();
                }

                ReportResult("Written manifest '{0}'", manifestFilePath);
            }
            catch (Exception exception) {
                int exceptionCode = Marshal.GetHRForException(exception);

                // Ignore sharing violations of a manifest file in use
                if (exceptionCode != unchecked((int)0x80070020)) {
                    ReportErrorResult("Error writing manifest {0}: {1}", manifestFilePath, exception.Message);
                    ReportError("Error writing manifest {0}: {1}", manifestFilePath, exception.Message);
                }
            }
        }

    }
}

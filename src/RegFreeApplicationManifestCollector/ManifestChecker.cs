/*
 * Reads the manifest of an executable, resolves each dependent assembly it names to a DLL in the
 * executable's folder, and checks the manifests of those DLLs together for IDs declared more than
 * once and for unmatched references. Check is the entry point: it validates the path, builds a
 * ManifestFileInfo for the executable, resolves dependencies through RetrieveDllFileName and
 * passes the collected manifests to CheckResult. CheckResult feeds class, interface and typelib
 * entries from each valid manifest into DuplicateIdChecker and ReferenceChecker instances, then
 * prints them through the Show methods. The dependendFiles list is shared state: Check fills it,
 * and it is used both to pick alternative files for repeated dependencies and to print the
 * used-assembly list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Manifest;

namespace torneTec.Regfree.Utilities
{
    /// <summary>
    /// Checks for duplicates and dependent assemblies in a manifest of given executable
    /// </summary>
    class ManifestChecker : BaseManifestList
    {
        /// <summary>
        /// Full paths of the DLLs accepted as dependencies, in the order found; it is never
        /// cleared, so a second Check on the same instance sees the first run's files as already
        /// used.
        /// </summary>
        List<string> dependendFiles = new List<string>();

        #region constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ManifestChecker"/> class.
        /// </summary>
        /// <param name="executable">The executable to check.</param>
        // ------------------------------------------------------------------------
        public ManifestChecker(string executable)
            : base(executable)
        {
        }

        #endregion constructor

        #region public methods

        /// <summary>
        /// Checks this instance.
        /// </summary>
        // ------------------------------------------------------------------------
        public void Check()
        {
            // A null or empty path only reports an error; nothing else runs.
            if (!string.IsNullOrEmpty(this.Executable))
            {
                FileInfo fileInfo = new FileInfo(this.Executable);
                // Lowering the full name makes the extension test case-insensitive, so "App.EXE"
                // passes; a missing file or any other extension goes to the error branch.
                if (fileInfo.Exists && fileInfo.FullName.ToLower().EndsWith(".exe"))
                {
                    this.ReportProgress("Checking executable {0}", fileInfo.FullName);
                    // Dependencies are looked up only in the executable's own directory, which is
                    // also passed as the root directory to every ManifestFileInfo.
                    string rootDir = Path.GetDirectoryName(fileInfo.FullName);
                    ManifestFileInfo manifestFileInfo = new ManifestFileInfo(fileInfo.FullName, rootDir);
                    if (manifestFileInfo.ManifestInfo != null)
                    {
                        if (manifestFileInfo.ManifestInfo.dependency != null)
                        {
                            this.ReportProgress("Retrieving dependencies from manifest ");
                            List<ManifestFileInfo> collectedManifest = new List<ManifestFileInfo>();
                            foreach (Microsoft.Manifest.dependency dependency in manifestFileInfo.ManifestInfo.dependency)
                            {
                                try
                                {
                                    // A missing element anywhere in
                                    // dependentAssembly.assemblyIdentity.name throws
                                    // NullReferenceException, which the empty catch below absorbs,
                                    // so that dependency is skipped without any message while the
                                    // loop continues.
                                    string dependencyName = dependency.dependentAssembly.assemblyIdentity.name;
                                    // Yields either a DLL named in a side-by-side manifest file or
                                    // the plain name.dll path; existence is checked on the next
                                    // line, not inside that method.
                                    string dllfileName = RetrieveDllFileName(rootDir, dependencyName);
                                    FileInfo dependencyFileInfo = new FileInfo(dllfileName);
                                    if (dependencyFileInfo.Exists)
                                    {
                                        // When an earlier dependency already took this path, the
                                        // folder is scanned for files matching name*.dll, and the
                                        // first one returned that is not yet used replaces it. For
                                        // example, with Foo.dll taken and Foo2.dll present,
                                        // Foo2.dll is used. If every match is taken, the original
                                        // path is kept and added a second time.
                                        if (this.dependendFiles.Contains(dllfileName))
                                        {
                                            // if the dependency is already included, several files called "name.dll.0-9" are available
                                            DirectoryInfo fileInfoFolder = new DirectoryInfo(rootDir);
                                            FileInfo[] dependentFiles = fileInfoFolder.GetFiles(dependencyName + "*.dll");
                                            foreach (FileInfo dependentFile in dependentFiles)
                                            {
                                                if (!this.dependendFiles.Contains(dependentFile.FullName))
                                                {
                                                    dllfileName = dependentFile.FullName;
                                                    break;
                                                }
                                            }
                                        }

                                        // Each resolved DLL gets its own ManifestFileInfo; its
                                        // validity is judged later in CheckResult, not here.
                                        collectedManifest.Add(new ManifestFileInfo(dllfileName, rootDir));
                                        this.ReportProgress("Adding dependency:\t{0}", dllfileName);
                                        this.dependendFiles.Add(dllfileName);
                                    }
                                    else
                                    {
                                        // Only a warning, so a missing DLL does not stop the
                                        // remaining dependencies from being processed.
                                        this.ReportWarningResult("Dependency not found:\t{0}", dependencyName);
                                    }
                                }
                                catch (NullReferenceException)
                                {
                                    // thrown when a needed value is not available in manifest
                                }
                                catch (Win32Exception)
                                {
                                    // thrown when base informations of manifest can't be loaded
                                }
                            }

                            // Runs even when no dependency could be resolved, so an empty list
                            // still produces the used-assembly report.
                            this.CheckResult(collectedManifest);
                        }
                        else
                        {
                            // Reached when the manifest has no dependency elements; CheckResult is
                            // not called, so no used-assembly list is printed.
                            this.ReportResult(string.Format("No dependencies to check found in '{0}'.", fileInfo.FullName));
                        }

                        // The trust-info and dual-manifest checks run whether or not dependencies
                        // were present.
                        if (manifestFileInfo.ManifestInfo.trustInfo == null)
                        {
                            // A missing trustInfo element is reported as an error; its presence is
                            // reported only as a plain result.
                            this.ReportErrorResult(string.Format("Trustinfo entry is missing in '{0}' so it will be virtualized in Windows Vista and higher.", fileInfo.FullName));
                        }
                        else
                        {
                            this.ReportResult(string.Format("Trustinfo information for Windows Vista and higher available for '{0}'.", fileInfo.FullName));
                        }

                        if (manifestFileInfo.InternalAndExternalManifestPresent)
                        {
                            this.ReportErrorResult(string.Format("An external and internal manifest exists for '{0}' only one valid manifest should exist.", fileInfo.FullName));
                        }

                        this.ReportProgress("Done.");
                    }
                    else
                    {
                        // A readable executable without a manifest gets a progress message rather
                        // than an error.
                        this.ReportProgress("No manifest found in executable.");
                    }
                }
                else
                {
                    this.ReportError("No valid executable given.");
                }
            }
            else
            {
                this.ReportError("No executable to check.");
            }
        }
        #endregion public methods

        #region private methods

        /// <summary>
        /// Retrieves the name of the DLL file.
        /// </summary>
        /// <param name="exeDirectory">The directory where the executable exists.</param>
        /// <param name="name">The name of the dependency.</param>
        /// <returns>Dll file name which has to exists</returns>
        // ------------------------------------------------------------------------
        private static string RetrieveDllFileName(string exeDirectory, string name)
        {
            // Fallback result: the name plus .dll in the executable directory, e.g. "Foo" in
            // C:\App gives C:\App\Foo.dll. It is returned whenever no manifest entry yields an
            // existing DLL, even if the file itself does not exist.
            string defaultFileName = Path.Combine(exeDirectory, name + ".dll");

            // A manifest file named after the dependency, e.g. C:\App\Foo.manifest, may list the
            // real DLL names in its file elements.
            string potentialManifestName = Path.Combine(exeDirectory, name + ".manifest");
            FileInfo dependencyInfo = new FileInfo(potentialManifestName);

            // use root assembly manifest to retrieve dll name if dependency has file list tag
            string manifestContent;

            if (dependencyInfo.Exists)
            {
                StringBuilder sb = new StringBuilder((int)dependencyInfo.Length);
                // The true argument lets StreamReader detect the encoding from a byte order mark;
                // the file length above only sets the initial builder capacity.
                using (TextReader reader = new StreamReader(potentialManifestName, true))
                {
                    string line = reader.ReadLine();
                    while (line != null)
                    {
                        sb.AppendLine(line);
                        line = reader.ReadLine();
                    }
                }

                manifestContent = sb.ToString();

                string errorReason;
                // errorReason is not examined; only the file list of the parsed assembly is used.
                assembly dependency = AssemblyConverter.TryToAssembly(manifestContent, out errorReason);
                if (dependencyInfo != null && dependency.file != null)
                {
                    // The first listed entry that exists and has a .dll extension wins. Entries
                    // with subfolders resolve because each name is combined with the executable
                    // directory.
                    foreach (file assemblyFile in dependency.file)
                    {
                        // combine existing and file path and check name and file extension
                        string localPath = Path.Combine(exeDirectory, assemblyFile.name);

                        // test for: <file name="Windows.UI.dll\95292c6ca5833c91f3d38d55cfaa6614\Windows.UI.winmd">
                        Regex reg = new Regex("\\.dll\\\\\\d+$");

                        // Matches only paths ending in ".dll", a backslash and digits. For
                        // example, C:\App\Lib.dll\12 is cut back to C:\App\Lib.dll, while other
                        // paths stay unchanged.
                        if (reg.IsMatch(localPath))
                        {
                            // find last occurrence
                            int entry = localPath.LastIndexOf(@"\");

                            // cut away remaining path from winmetadata
                            localPath = localPath.Substring(0, entry);
                        }

                        FileInfo fileInfo = new FileInfo(localPath);
                        // Existing entries with other extensions, such as .tlb or .winmd, are
                        // skipped.
                        if (fileInfo.Exists && fileInfo.Extension.Equals(".dll", StringComparison.OrdinalIgnoreCase))
                        {
                            return localPath;
                        }
                    }
                }
            }

            return defaultFileName;
        }

        /// <summary>
        /// Check collected manifests for duplicates
        /// </summary>
        /// <param name="collectedManifests">The collected manifests.</param>
        // ------------------------------------------------------------------------
        private void CheckResult(List<ManifestFileInfo> collectedManifests)
        {
            // key: name of excluded assembly, value: list of invalid assemblies which include excluded assembly
            Dictionary<string, List<string>> excludedAssemblies = new Dictionary<string, List<string>>();

            // key: name of invalid assembly, value: found warnings
            Dictionary<string, List<string>> assembliesWithIssues = new Dictionary<string, List<string>>();

            // Each DuplicateIdChecker records values together with where they came from. Each
            // ReferenceChecker gets sources through AddSource and references through AddReference.
            // The combined ProgId checker pools plain and version-dependent ProgIds, so a clash
            // between the two kinds is also caught.
            DuplicateIdChecker idsCLSID = new DuplicateIdChecker("CLSIDs");
            DuplicateIdChecker idsIID = new DuplicateIdChecker("IIDs");
            DuplicateIdChecker idsLibids = new DuplicateIdChecker("LibIds");
            DuplicateIdChecker idsProgid = new DuplicateIdChecker("ProgIds");
            DuplicateIdChecker idsProgIdAndVersion = new DuplicateIdChecker("ProgIds and Version dependent ProgIds");
            DuplicateIdChecker idsName = new DuplicateIdChecker("Names");
            DuplicateIdChecker idsVersionProgid = new DuplicateIdChecker("Version dependent ProgIds");
            ReferenceChecker referenceCLSID = new ReferenceChecker("Missing Proxies", "ProxyStubCLSID", "Interface");
            ReferenceChecker referenceTLB = new ReferenceChecker("Missing Typelibs", "Typelib Id", "Interface Id");

            foreach (ManifestFileInfo manifest in collectedManifests)
            {
                // Invalid manifests contribute no IDs. They are listed as excluded only when a
                // validation error text exists; otherwise they are dropped without a message.
                if (!manifest.IsValid)
                {
                    if (!string.IsNullOrEmpty(manifest.ValidationError))
                    {
                        // add excluded assemblies
                        AddAssemblyToDictionary(excludedAssemblies, manifest.FileName, manifest.ValidationError);
                    }
                    continue;
                }

                // add warnings
                foreach (string warning in manifest.Warnings)
                {
                    // Warnings from valid manifests are grouped per file name for
                    // ShowAssembliesWarnings.
                    AddAssemblyToDictionary(assembliesWithIssues, manifest.FileName, warning);
                }

                this.ReportProgress("Checking dependencies in {0}", manifest.FileName);
                var fileAssembly = manifest.ManifestInfo;

                // Managed classes add their CLSIDs as sources for referenceCLSID, in the same way
                // as the native COM classes further down.
                if (fileAssembly.clrClass != null)
                {
                    foreach (clrClass clrClass in fileAssembly.clrClass)
                    {
                        referenceCLSID.AddSource(clrClass.clsid);
                        idsCLSID.Add(clrClass.clsid, manifest.FileName);
                        // Each ProgId goes into two checkers: bare into idsProgid, and labelled by
                        // kind and file into idsProgIdAndVersion.
                        idsProgid.Add(clrClass.progid1, manifest.FileName);
                        idsProgIdAndVersion.Add(clrClass.progid1, string.Format("ProgId in {0}", manifest.FileName));
                        idsName.Add(clrClass.name, manifest.FileName);

                        if (clrClass.progid != null)
                        {
                            foreach (var proId in clrClass.progid)
                            {
                                // progid is a nested collection; each inner value is one
                                // version-dependent ProgId.
                                foreach (var val in proId)
                                {
                                    idsVersionProgid.Add(val.Value, manifest.FileName);
                                    idsProgIdAndVersion.Add(val.Value, string.Format("Version ProgId in {0}", manifest.FileName));
                                }
                            }
                        }
                    }
                }

                // Native COM entries sit inside file elements; a file may carry classes, proxy
                // stubs and typelibs, and each collection is null-checked separately.
                if (fileAssembly.file != null)
                {
                    foreach (var file in fileAssembly.file)
                    {
                        if (file.comClass != null)
                        {
                            foreach (comClass clrClass in file.comClass)
                            {
                                referenceCLSID.AddSource(clrClass.clsid);
                                idsCLSID.Add(clrClass.clsid, manifest.FileName);
                                idsProgid.Add(clrClass.progid, manifest.FileName);
                                idsProgIdAndVersion.Add(clrClass.progid, string.Format("ProgId in {0}", manifest.FileName));

                                if (clrClass.versiondependendprogids != null)
                                {
                                    foreach (var proId in clrClass.versiondependendprogids)
                                    {
                                        foreach (var val in proId)
                                        {
                                            idsVersionProgid.Add(val.Value, manifest.FileName);
                                            idsProgIdAndVersion.Add(val.Value, string.Format("Version ProgId in {0}", manifest.FileName));
                                        }
                                    }
                                }
                            }
                        }

                        if (file.comInterfaceProxyStub != null)
                        {
                            foreach (comInterfaceProxyStub interfaceProxyStub in file.comInterfaceProxyStub)
                            {
                                // Every proxy-stub interface adds a typelib reference. Its label
                                // gives the interface name, the IID and the manifest file name
                                // without its path, e.g. "IFoo ({…}) in Foo.dll".
                                referenceTLB.AddReference(interfaceProxyStub.tlbid, string.Format("{0} ({1}) in {2}", interfaceProxyStub.name, interfaceProxyStub.iid, Path.GetFileName(manifest.FileName)));
                                // Interfaces whose proxy-stub CLSID equals this fixed value are
                                // not recorded as CLSID references, so no declaring class is
                                // required for them.
                                if (interfaceProxyStub.proxyStubClsid32.CompareTo("{00020424-0000-0000-C000-000000000046}") != 0)
                                {
                                    referenceCLSID.AddReference(interfaceProxyStub.proxyStubClsid32, string.Format("{0} ({1}) in {2}", interfaceProxyStub.name, interfaceProxyStub.iid, Path.GetFileName(manifest.FileName)));
                                }

                                // IIDs are labelled with the interface name and proxy-stub CLSID
                                // rather than the file name; "internal PS" marks entries declared
                                // inside a file element.
                                idsIID.Add(interfaceProxyStub.iid, string.Format("{0} ({1}, internal PS)", interfaceProxyStub.name, interfaceProxyStub.proxyStubClsid32));
                            }
                        }

                        if (file.typelib != null)
                        {
                            foreach (Microsoft.Manifest.typelib typelib in file.typelib)
                            {
                                // Typelibs serve both as sources for referenceTLB and as LibIds
                                // checked for duplicates across files.
                                referenceTLB.AddSource(typelib.tlbid);
                                idsLibids.Add(typelib.tlbid, manifest.FileName);
                            }
                        }
                    }
                }

                // External proxy stubs sit directly under the assembly rather than under a file.
                // Apart from the "external PS" label, they are handled the same way as internal
                // ones.
                if (fileAssembly.comInterfaceExternalProxyStub != null)
                {
                    foreach (comInterfaceExternalProxyStub externalInterface in fileAssembly.comInterfaceExternalProxyStub)
                    {
                        referenceTLB.AddReference(externalInterface.tlbid, string.Format("{0} ({1}) in {2}", externalInterface.name, externalInterface.iid, Path.GetFileName(manifest.FileName)));
                        if (externalInterface.proxyStubClsid32.CompareTo("{00020424-0000-0000-C000-000000000046}") != 0)
                        {
                            referenceCLSID.AddReference(externalInterface.proxyStubClsid32, string.Format("{0} ({1}) in {2}", externalInterface.name, externalInterface.iid, Path.GetFileName(manifest.FileName)));
                        }

                        idsIID.Add(externalInterface.iid, string.Format("{0} ({1}, external PS)", externalInterface.name, externalInterface.proxyStubClsid32));
                    }
                }
            }

            // Reporting order is fixed: excluded assemblies, warnings, used assemblies, then each
            // duplicate checker, and last the two reference checkers.
            this.ReportProgress("Show results.");
            this.ShowExcludedAssemblies(excludedAssemblies);
            this.ShowAssembliesWarnings(assembliesWithIssues);
            this.ShowUsedAssemblies();

            this.ShowResult(idsCLSID);
            this.ShowResult(idsIID);
            this.ShowResult(idsLibids);
            this.ShowResult(idsProgid);
            this.ShowResult(idsVersionProgid);
            this.ShowResult(idsProgIdAndVersion);
            this.ShowResult(idsName);
            this.ShowResult(referenceCLSID);
            this.ShowResult(referenceTLB);
        }

        /// <summary>
        /// Prints nothing when no assembly was excluded; otherwise prints a header, then each key
        /// followed by its collected values, all as errors.
        /// </summary>
        private void ShowExcludedAssemblies(Dictionary<string, List<string>> excludedAssemblies)
        {
            if (excludedAssemblies.Count != 0)
            {
                this.ReportErrorResult("Excluded assemblies");
                foreach (KeyValuePair<string, List<string>> pair in excludedAssemblies)
                {
                    this.ReportErrorResult("\tReason {0}:", pair.Key);
                    foreach (string value in pair.Value)
                    {
                        this.ReportErrorResult("\t\t{0}", value);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the excluded list, warnings get no header line; each file name is followed by its
        /// indented warnings.
        /// </summary>
        private void ShowAssembliesWarnings(Dictionary<string, List<string>> assembliesWithWarnings)
        {
            if (assembliesWithWarnings.Count != 0)
            {
                foreach (KeyValuePair<string, List<string>> pair in assembliesWithWarnings)
                {
                    this.ReportWarningResult("{0}:", pair.Key);
                    foreach (string value in pair.Value)
                    {
                        this.ReportWarningResult("\t{0}", value);
                    }
                }
            }
        }

        /// <summary>
        /// Lists dependendFiles in insertion order, including any path added twice because no
        /// alternative file was found.
        /// </summary>
        private void ShowUsedAssemblies()
        {
            this.ReportResult("Used assemblies for {0}", this.Executable);
            foreach (string assemblyName in this.dependendFiles)
            {
                this.ReportResult("\t{0}", assemblyName);
            }
        }

        /// <summary>
        /// Duplicates are reported as errors; the entries come from enumerating the checker itself
        /// as EntryMapping items.
        /// </summary>
        private void ShowResult(DuplicateIdChecker ids)
        {
            if (ids.HasInconsistency)
            {
                this.ReportErrorResult("Duplicate {0} found", ids.Name);
                foreach (EntryMapping pair in ids)
                {
                    this.ReportErrorResult("\t{0} '{1}' in:", ids.Name, pair.CheckedValue);
                    foreach (string value in pair.Results)
                    {
                        this.ReportErrorResult("\t\t{0}", value);
                    }
                }
            }
        }

        /// <summary>
        /// Reference problems use the same layout as duplicates but are reported only as warnings.
        /// </summary>
        private void ShowResult(ReferenceChecker ids)
        {
            if (ids.HasInconsistency)
            {
                this.ReportWarningResult("{0} references found", ids.Name);
                foreach (EntryMapping pair in ids)
                {
                    this.ReportWarningResult("\t{0} used by:", pair.CheckedValue);
                    foreach (string value in pair.Results)
                    {
                        this.ReportWarningResult("\t\t{0}", value);
                    }
                }
            }
        }
        #endregion private methods
    }
}

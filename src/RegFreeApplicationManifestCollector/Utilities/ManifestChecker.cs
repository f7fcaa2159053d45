using System.IO;
using System.Collections.Generic;
using Microsoft.Manifest;

namespace Tornetec.Regfree.Utilities
{
	/// <summary>
	/// Checks the whole manifest files for duplicate IDs and missing
	/// references.
	/// </summary>
	class ManifestChecker : BaseManifestList
	{
		/// <summary>
		/// Paths of the private dependencies found by the last Check run. ShowUsedAssemblies lists
		/// them after the merged check.
		/// </summary>
		private List<string> dependendFiles = new List<string>();

		/// <summary>
		/// Initializes a new instance of the ManifestChecker class.
		/// </summary>
		/// <param name="mainAssembly">The path to the main assembly to start with.</param>
		public ManifestChecker(string mainAssembly)
			: base(mainAssembly)
		{
		}

		/// <summary>
		/// Starts the check and collects all assemblies which the main one depends on.
		/// Afterwards all found manifest entries are checked for unique and missing ids.
		/// </summary>
		public void Check()
		{
			// Reset first so that a second call to Check lists only the dependencies of this run.
			dependendFiles.Clear();
			if (!string.IsNullOrEmpty(AssemblyUsed))
			{
				FileInfo mainFile = new FileInfo(this.AssemblyUsed);
				if (mainFile.Exists)
				{
					ReportProgress("Checking assembly {0}", mainFile.FullName);

					// Dependencies are searched relative to the main assembly's folder, not the
					// working directory.
					string startDir = Path.GetDirectoryName(mainFile.FullName);
					MainManifestAssembly mainManifestAssembly = new MainManifestAssembly(mainFile);
					if (mainManifestAssembly.Manifest != null)
					{
						// When the manifest has no dependency elements, the merged check is
						// skipped and only the trust info and manifest location checks below run.
						if (mainManifestAssembly.Manifest.dependency == null)
						{
							ReportResult(string.Format("No dependencies to check found in '{0}'.", mainFile.FullName));
						}
						else
						{
							ReportProgress("Retrieving dependencies from manifest ");

							// Only dependencies that were found on disk are added, so the merged
							// check never sees a missing or shared assembly.
							List<ManifestAssembly> overallManifests = new List<ManifestAssembly>();

							//// All dependent files found in the manifest are collected for the check...
							foreach (dependency manifestDependency in mainManifestAssembly.Manifest.dependency)
							{
								// Only search for private assemblies
								if (string.IsNullOrEmpty(manifestDependency.dependentAssembly.assemblyIdentity.publicKeyToken))
								{
									// An empty result means the private dependency was not
									// located. It is reported as an error and left out of the
									// merged check.
									string filename = AssemblyFinder.Find(manifestDependency, startDir);
									if (!string.IsNullOrEmpty(filename))
									{
										overallManifests.Add(new DllAssemblyManifest(new FileInfo(filename)));
										ReportProgress("Adding dependency:\t{0}", filename);
										dependendFiles.Add(filename);
									}
									else
									{
										ReportErrorResult("Dependency not found:\t{0}", manifestDependency.dependentAssembly.assemblyIdentity.name);
									}
								}
								else
								{
									// Dependencies with a public key token are only warned about
									// and never loaded or checked.
									ReportWarningResult("Global dependency not searched:\t{0}", manifestDependency.dependentAssembly.assemblyIdentity.name);
								}
							}

							// Runs even when no private dependency was found. The list of used
							// assemblies is then reported with no entries.
							CheckMergedManifestContent(overallManifests);
						}

						// An exe without trustInfo is an error, and so is a dll with one. A dll
						// without trustInfo and an exe with it pass.
						if (mainManifestAssembly.IsExe)
						{
							if (mainManifestAssembly.Manifest.trustInfo == null)
							{
								ReportErrorResult(string.Format("Trustinfo entry is missing in '{0}' so it will be virtualized in Windows Vista and higher.", mainFile.FullName));
							}
							else
							{
								ReportResult(string.Format("Trustinfo information for Windows Vista and higher available for '{0}'.", mainFile.FullName));
							}
						}
						else
						{
							if (mainManifestAssembly.Manifest.trustInfo != null)
							{
								ReportErrorResult(string.Format("Trustinfo is included in a Dll: '{0}' ", mainFile.FullName));
							}
						}

						// Having both manifests is reported as an error, but the check still
						// finishes normally.
						if (mainManifestAssembly.HasExternalManifest && mainManifestAssembly.HasInternalManifest)
						{
							ReportErrorResult(string.Format("An external and internal manifest exists for '{0}' only one valid manifest should exist.", mainFile.FullName));
						}

						ReportProgress("Done.");
					}
					else
					{
						// Only a progress message, not an error, so a main assembly without a
						// manifest ends the check quietly.
						ReportProgress("No manifest found in main assembly.");
					}
				}
				else
				{
					this.ReportError("No valid main assembly given.");
				}
			}
			else
			{
				this.ReportError("No main assembly to check.");
			}
		}

		/// <summary>
		/// Starts the check for the final merged manifest content, searches for
		/// duplicates and missing references.
		/// </summary>
		/// <param name="collectedManifests">List of all collected manifest information</param>
		private void CheckMergedManifestContent(List<ManifestAssembly> collectedManifests)
		{
			// Both dictionaries are filled through AddAssemblyToDictionary with a file name and a
			// message. They are printed only after every manifest has been collected.
			Dictionary<string, List<string>> assembliesNotChecked = new Dictionary<string, List<string>>();
			Dictionary<string, List<string>> assembliesWithWaringsToBeReported = new Dictionary<string, List<string>>();
			
			DuplicateIdChecker clsIds = new DuplicateIdChecker("CLSIDs");
			DuplicateIdChecker iIds = new DuplicateIdChecker("IIDs");
			DuplicateIdChecker libIds = new DuplicateIdChecker("LibIds");
			DuplicateIdChecker progIds = new DuplicateIdChecker("ProgIds");
			// ProgIds and version dependent ProgIds share this checker, so a ProgId that clashes
			// with a version dependent ProgId of another class is found too. Each value is tagged
			// with its kind and file.
			DuplicateIdChecker progIdsAndVersionDependent = new DuplicateIdChecker("ProgIds and Version dependent ProgIds");
			DuplicateIdChecker names = new DuplicateIdChecker("Names");
			DuplicateIdChecker versionDependentProgId = new DuplicateIdChecker("Version dependent ProgIds");

			// Created once for all manifests, so an id referenced in one dependency can be defined
			// by another. AddSource records defined ids and AddReference records ids that
			// interfaces point to.
			ReferenceChecker missingProxyClsIds = new ReferenceChecker("Missing Proxies", "ProxyStubCLSID", "Interface");
			ReferenceChecker missingTypelibIds = new ReferenceChecker("Missing Type libraries", "Typelib Id", "Interface Id");

			foreach (ManifestAssembly manifestAsm in collectedManifests)
			{
				// In the first step we check for empty manifests which are excluded from the main
				// manifest so we can show it later on...
				if (!manifestAsm.IsValid)
				{
					// An invalid manifest with an empty ValidationError is dropped without any
					// report.
					if (!string.IsNullOrEmpty(manifestAsm.ValidationError))
					{
						AddAssemblyToDictionary(assembliesNotChecked, manifestAsm.FileName, manifestAsm.ValidationError);
					}
				}
				else
				{
					// Do a check of the assembly itself
					foreach (string warning in this.CheckSingleAssemblyContent(manifestAsm))
					{
						AddAssemblyToDictionary(assembliesWithWaringsToBeReported, manifestAsm.FileName, warning);
					}

					//// Collecting all values to check for unique or missing ids between the assemblies
					ReportProgress("Checking dependencies in {0}", manifestAsm.FileName);
					assembly asm = manifestAsm.Manifest;

					if (asm.clrClass != null)
					{
						foreach (clrClass clrClassEntry in asm.clrClass)
						{
							// Managed class CLSIDs count as sources too, so a proxy stub CLSID
							// pointing to a managed class is matched.
							missingProxyClsIds.AddSource(clrClassEntry.clsid);
							clsIds.Add(clrClassEntry.clsid, manifestAsm.FileName);
							progIds.Add(clrClassEntry.progid1, manifestAsm.FileName);
							progIdsAndVersionDependent.Add(clrClassEntry.progid1, string.Format("ProgId in {0}", manifestAsm.FileName));
							names.Add(clrClassEntry.name, manifestAsm.FileName);

							if (clrClassEntry.progid != null)
							{
								// If xml node elements exists add it for check...
								foreach (System.Xml.XmlNode[] nodes in clrClassEntry.progid)
								{
									// These progid entries are read as arrays of XML nodes, and
									// each node's Value is taken as one version dependent ProgId.
									foreach (System.Xml.XmlNode node in nodes)
									{
										versionDependentProgId.Add(node.Value, manifestAsm.FileName);
										progIdsAndVersionDependent.Add(node.Value, string.Format("Version ProgId in {0}", manifestAsm.FileName));
									}
								}
							}
						}
					}

					if (asm.file != null)
					{
						foreach (file fileEntry in asm.file)
						{
							if (fileEntry.comClass != null)
							{
								foreach (comClass comClassEntry in fileEntry.comClass)
								{
									missingProxyClsIds.AddSource(comClassEntry.clsid);
									clsIds.Add(comClassEntry.clsid, manifestAsm.FileName);
									progIds.Add(comClassEntry.progid, manifestAsm.FileName);
									progIdsAndVersionDependent.Add(comClassEntry.progid, string.Format("ProgId in {0}", manifestAsm.FileName));
										
									if (comClassEntry.versiondependendprogids != null)
									{
										// If xml node elements exists add it for check...
										foreach (System.Xml.XmlNode[] nodes in comClassEntry.versiondependendprogids)
										{
											foreach (System.Xml.XmlNode node in nodes)
											{
												versionDependentProgId.Add(node.Value, manifestAsm.FileName);
												progIdsAndVersionDependent.Add(node.Value, string.Format("Version ProgId in {0}",manifestAsm.FileName));
											}
										}
									}
								}
							}

							if (fileEntry.comInterfaceProxyStub != null)
							{
								foreach (comInterfaceProxyStub comInterfaceProxyStubEntry in fileEntry.comInterfaceProxyStub)
								{
									missingTypelibIds.AddReference(comInterfaceProxyStubEntry.tlbid, string.Format("{0} ({1}) in {2}", comInterfaceProxyStubEntry.name, comInterfaceProxyStubEntry.iid, Path.GetFileName(manifestAsm.FileName)));

									// Interfaces whose proxy stub CLSID is this fixed value are
									// not recorded as proxy references, so they never show up as
									// missing proxies. The comparison is case sensitive, so the
									// same CLSID in other letter case is still recorded.
									if (comInterfaceProxyStubEntry.proxyStubClsid32.CompareTo("{00020424-0000-0000-C000-000000000046}") != 0)
									{
										missingProxyClsIds.AddReference(comInterfaceProxyStubEntry.proxyStubClsid32, string.Format("{0} ({1}) in {2}", comInterfaceProxyStubEntry.name, comInterfaceProxyStubEntry.iid, Path.GetFileName(manifestAsm.FileName)));
									}

									// IIDs are tagged with the interface name and proxy stub CLSID
									// instead of the file, so duplicate reports name the
									// interfaces.
									iIds.Add(comInterfaceProxyStubEntry.iid, string.Format("{0} ({1}, internal PS)",comInterfaceProxyStubEntry.name, comInterfaceProxyStubEntry.proxyStubClsid32));
								}
							}

							if (fileEntry.typelib != null)
							{
								foreach (typelib typeLibEntry in fileEntry.typelib)
								{
									// Typelib ids from file entries are the sources that the tlbid
									// of each interface must match.
									missingTypelibIds.AddSource(typeLibEntry.tlbid);
									libIds.Add(typeLibEntry.tlbid, manifestAsm.FileName);
								}									
							}
						}
					}

					if (asm.comInterfaceExternalProxyStub != null)
					{
						foreach (comInterfaceExternalProxyStub comInterfaceExternalProxyStubEntry in asm.comInterfaceExternalProxyStub)
						{
							missingTypelibIds.AddReference(comInterfaceExternalProxyStubEntry.tlbid, string.Format("{0} ({1}) in {2}", comInterfaceExternalProxyStubEntry.name, comInterfaceExternalProxyStubEntry.iid, Path.GetFileName(manifestAsm.FileName)));

							// The same fixed proxy stub CLSID is excluded here as for internal
							// proxy stubs above.
							if (comInterfaceExternalProxyStubEntry.proxyStubClsid32.CompareTo("{00020424-0000-0000-C000-000000000046}") != 0)
							{
								missingProxyClsIds.AddReference(comInterfaceExternalProxyStubEntry.proxyStubClsid32, string.Format("{0} ({1}) in {2}", comInterfaceExternalProxyStubEntry.name, comInterfaceExternalProxyStubEntry.iid, Path.GetFileName(manifestAsm.FileName)));
							}

							iIds.Add(comInterfaceExternalProxyStubEntry.iid, string.Format("{0} ({1}, external PS)", comInterfaceExternalProxyStubEntry.name, comInterfaceExternalProxyStubEntry.proxyStubClsid32));
						}
					}
				}
			}			

			// Now processing all collected information for duplicate and missing references...
			ReportProgress("Show results.");

			// Show the assemblies which could not be checked...
			ShowExcludedAssemblies(assembliesNotChecked);

			// Show all other warnings and infos...
			ShowAssembliesWarnings(assembliesWithWaringsToBeReported);

			// Show the dependend assemblies...
			ShowUsedAssemblies();

			// This order fixes the order of the report sections. Duplicates are reported as
			// errors, missing references only as warnings.
			ShowResult(clsIds);
			ShowResult(iIds);
			ShowResult(libIds);
			ShowResult(progIds);
			ShowResult(versionDependentProgId);
			ShowResult(progIdsAndVersionDependent);
			ShowResult(names);
			ShowResult(missingProxyClsIds);
			ShowResult(missingTypelibIds);
		}

		/// <summary>
		/// Checks one manifest assembly for potential warnings which should not affect the final processing
		/// but could show some suspicious data to the user.
		/// </summary>
		/// <param name="assemblyToBeChecked">The assembly which should be checked.</param>
		/// <returns>Returns an array of warnings found for the file.</returns>
		private string[] CheckSingleAssemblyContent(ManifestAssembly assemblyToBeChecked)
		{
			List<string> warnings = new List<string>();

			CheckTrustInfo(assemblyToBeChecked, ref warnings);
			CheckTypelibraryEntries(assemblyToBeChecked, ref warnings);
			CheckMixedModeAssemblies(assemblyToBeChecked, ref warnings);

            // Warnings keep the order of the checks: trust info, then typelibs, then mixed mode.
            return warnings.ToArray();
        }
				
		/// <summary>
		/// Checks if a single manifest assembly is a mixed mode one and has defined com and dotnet entries.
		/// </summary>
		/// <param name="assemblyToBeChecked">The assembly which should be checked.</param>
		/// <param name="warnings">List of warnings for the current assembly.</param>
		private void CheckMixedModeAssemblies(ManifestAssembly assemblyToBeChecked, ref List<string> warnings)
		{
			if (assemblyToBeChecked.Manifest != null)
			{
				// The managed side is detected by clrClass or clrSurrogate. The COM side is
				// detected by external proxy stubs or by any file with typelib, comClass or
				// comInterfaceProxyStub.
				bool isDotNetAssembly = (assemblyToBeChecked.Manifest.clrClass != null || null != assemblyToBeChecked.Manifest.clrSurrogate);
				bool isClassicComAssembly = (assemblyToBeChecked.Manifest.comInterfaceExternalProxyStub != null);

				// Check inside the file-segments but do not search twice if an entry is found
				if (!isClassicComAssembly && assemblyToBeChecked.Manifest.file != null && assemblyToBeChecked.Manifest.file.Length > 0)
				{
					foreach (file file in assemblyToBeChecked.Manifest.file)
					{
						// The flag is overwritten on each file, so the break is what keeps a true
						// result.
						isClassicComAssembly = (file.typelib != null || file.comClass != null || null != file.comInterfaceProxyStub);

						// Search fast for the first one which is found
						if (isClassicComAssembly == true)
						{
							break;
						}
					}
				}

				if (isClassicComAssembly)
				{
					if (isDotNetAssembly)
					{
						warnings.Add("Assembly defines mixed mode COM and CLR entries");
					}
				}

				// This is based on the binary being managed, not on manifest entries, so both
				// warnings can appear for the same file.
				if (isClassicComAssembly && assemblyToBeChecked.IsManaged)
				{
					warnings.Add("Mixed mode assembly defines COM entries");
				}
			}
		}

		/// <summary>
		/// Checks a single assembly for typelibraries.
		/// </summary>
		/// <param name="assemblyToBeChecked">The assembly which should be checked.</param>
		/// <param name="warnings">List of warnings for the current assembly.</param>
		private void CheckTypelibraryEntries(ManifestAssembly assemblyToBeChecked, ref List<string> warnings)
		{
			// Without file entries no resource scan is made, so typelib resources in such an
			// assembly are never reported.
			if (assemblyToBeChecked.Manifest != null && assemblyToBeChecked.Manifest.file != null && assemblyToBeChecked.Manifest.file.Length > 0)
			{
				int definedTypelibsInManifest = 0;

				// Check the simple (and most consistent) case first
				// Do not do multiple embedding of typelibs. In case for .net assemblies the typelib will be merged into the assembly
				foreach (file file in assemblyToBeChecked.Manifest.file)
				{
					if (null != file.typelib)
					{
						// Warns once for each file entry that has more than one typelib, so the
						// same text can appear several times.
						if(file.typelib.Length > 1)
						{
							warnings.Add("Multiple type libraries in one file statement defined.");
						}

						definedTypelibsInManifest += file.typelib.Length;
					}
				}

				// And now we check if somebody else has typelibs defined and forgot to add links in the manifest.
				RessourceEnumerator typelibEnumerator = new RessourceEnumerator(assemblyToBeChecked.FileName);

				// Counts the TYPELIB resources of the binary itself, independent of what the
				// manifest declares.
				int numberOfTypelibs = 0;
				List<string> availableTypelibs = new List<string>();

				foreach (Ressource file in typelibEnumerator.Resources)
				{
					if (file.RessourceType.Equals("TYPELIB"))
					{
						numberOfTypelibs++;
						availableTypelibs.Add(file.Name);
					}
				}

				// Simple case check...
				if (assemblyToBeChecked.Manifest.file.Length < numberOfTypelibs && definedTypelibsInManifest != numberOfTypelibs)
				{
					// For example, 1 file entry with 1 typelib against 3 TYPELIB resources gives 1
					// < 3 and 1 != 3, so this warning is raised and no name matching is done.
					warnings.Add("Multiple type libraries defined in resources without manifest representation.");
					// Don't check for other files since we don't know what exactly represents what...
				}
				else
				{
					// ok, typelibs are defined on a pathway-file block but we have still a potential
					// mismatch. Therefore check now if each typelib resource has a corresponding typelib tag defined
					if (definedTypelibsInManifest > 0 && numberOfTypelibs > 0)
					{
						// Taken before any removal. Every file entry without a path removes this
						// same name, which takes effect at most once per occurrence in the list.
						string lastResourceTypelib = availableTypelibs[0];

						foreach (file file in assemblyToBeChecked.Manifest.file)
						{
							// The part after the last backslash must equal a resource name
							// exactly, including letter case, to be removed.
							int pos = file.name.LastIndexOf('\\');
							if (-1 != pos)
							{
								// ok, filename with a pathway, use the part after it
								availableTypelibs.Remove(file.name.Substring(pos + 1));
							}
							else
							{
								// grrrr... filename stored without a pathway...now we have to guess
								// if multiple typelibs in one file are defined, we cannot identify the correctly
								// so then we just remove the last resource typelib
								if (file.typelib != null && file.typelib.Length == 1)
								{
									availableTypelibs.Remove(lastResourceTypelib);
								}
							}						
						}

						// Any unmatched resource name leads to a single warning for the file, not
						// one per resource.
						if (availableTypelibs.Count != 0)
						{
							warnings.Add("Missing typelib references for typelib in resources.");
						}
					}
				}
			}
		}

		/// <summary>
		/// Checks if the trust information is correctly set.
		/// </summary>
		/// <param name="assemblyToBeChecked">The assembly which should be checked.</param>
		/// <param name="warnings">List of warnings for the current assembly.</param>
		private void CheckTrustInfo(ManifestAssembly assemblyToBeChecked, ref List<string> warnings)
		{
			// Only assemblies typed as Dll are checked; an exe with trust info gives no warning
			// here.
			if (assemblyToBeChecked.Manifest != null && assemblyToBeChecked.Manifest.trustInfo != null && assemblyToBeChecked.AssemblyType == AssemblyType.Dll)
			{
				warnings.Add("Dll has defined trust info information which is not valid in a DLL.");
			}
		}

		/// <summary>
		/// Displays the information about assemblies which could not been checked.
		/// </summary>
		/// <param name="excludedAssemblies">The dictionary containing assemblies and reasons why the could not be checked.</param>
		private void ShowExcludedAssemblies(Dictionary<string, List<string>> excludedAssemblies)
		{
			// Nothing is printed, not even the heading, when no assembly was excluded.
			if (excludedAssemblies.Count != 0)
			{
				ReportWarningResult("Excluded assemblies");
				
				foreach (KeyValuePair<string, List<string>> pair in excludedAssemblies)
				{
					ReportWarningResult("\tReason {0}:", pair.Key);
					foreach (string entry in pair.Value)
					{
						ReportWarningResult("\t\t{0}", entry);
					}
				}
			}
		}

		/// <summary>
		/// Displays the results for one assembly.
		/// </summary>
		/// <param name="assembliesWithWarnings">Dictionary containing an assembly and all associated warnings.</param>
		private void ShowAssembliesWarnings(Dictionary<string, List<string>> assembliesWithWarnings)
		{
			if (assembliesWithWarnings.Count != 0)
			{
				foreach (KeyValuePair<string, List<string>> pair in assembliesWithWarnings)
				{
					ReportWarningResult("{0}:", pair.Key);
					foreach (string value in pair.Value)
					{
						ReportWarningResult("\t{0}", value);
					}
				}
			}
		}

		/// <summary>
		/// Displays all used and therefore checked assemblies.
		/// </summary>
		private void ShowUsedAssemblies()
		{
			ReportResult("Used assemblies for {0}", this.AssemblyUsed);
			foreach (string fileName in dependendFiles)
			{
				ReportResult("\t{0}", fileName);
			}
		}

		/// <summary>
		/// Displays the results for a duplicate id checker.
		/// </summary>
		/// <param name="ids">The checker object containing unique and duplicate ids.</param>
		private void ShowResult(DuplicateIdChecker ids)
		{
			// Nothing is printed for a checker without inconsistencies.
			if (ids.HasInconsistency)
			{
				this.ReportErrorResult("Duplicate {0} found", ids.Name);
				foreach (EntryMapping currentEntry in ids)
				{
					this.ReportErrorResult("\t{0} '{1}' in:", ids.Name, currentEntry.CheckedValue);
					foreach (string valueEntry in currentEntry.Results)
					{
						this.ReportErrorResult("\t\t{0}", valueEntry);
					}
				}
			}
		}

		/// <summary>
		/// Display the results for a reference check.
		/// </summary>
		/// <param name="ids">The checker object containing references to ids.</param>
		private void ShowResult(ReferenceChecker ids)
		{
			if (ids.HasInconsistency)
			{
				// Reference problems are reported as warnings, while duplicates in the other
				// overload are errors.
				this.ReportWarningResult("{0} references found", ids.Name);
				foreach (EntryMapping referencedEntry in ids)
				{
					this.ReportWarningResult("\t{0} used by:", referencedEntry.CheckedValue);
					foreach (string value in referencedEntry.Results)
					{
						this.ReportWarningResult("\t\t{0}", value);
					}
				}
			}
		}
	}
}

/*
 * Describes one executable or DLL together with its side-by-side manifest. The manifest text comes
 * from the file's RT_MANIFEST resource or, if that is absent, from a neighbouring .manifest file,
 * and is then parsed into an assembly object. Both constructors run Initialize, which sets the
 * file name, version, relative path and type flags and then calls Check. Check runs the
 * consistency checks in a fixed order and collects their findings as warnings. AsIdenity derives
 * an identity either from the manifest's own assemblyIdentity or from its first file entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text;

namespace torneTec.Regfree.Utilities
{

    internal  class ManifestFileInfo
    {
        private Microsoft.Manifest.assembly manifestInfo = null;
        private string fileName = null;
        /// <summary>
        /// Initialize always overwrites this, possibly with an empty string when the file has no
        /// version resource.
        /// </summary>
        private string fileVersion = "1.0.0.0";
        private string relativePath = null;
        private string manifest = string.Empty;
        private bool isAssembly = false;
        private bool isDll = false;
        private bool isExe = false;
        private bool registered = false;
        private string excludeReason = string.Empty;
        /// <summary>
        /// This flag and the next one are set only by RetrieveManifestFromFile, so they stay false
        /// when the manifest text is supplied to the constructor.
        /// </summary>
        private bool externalManifest = false;
        private bool internalAndExternalManifestPresent = false;

        private List<string> warnings = new List<string>();
        /// <summary>
        /// True for OS versions up to 5.2, for example 5.1. A version such as 6.1 fails the major
        /// test and gives false.
        /// </summary>
        private static bool runningOnXP = (System.Environment.OSVersion.Version.Major <= 5 && System.Environment.OSVersion.Version.Minor <= 2);

        /// <summary>
        /// Reads the manifest from the file itself, which also sets the external-manifest flags,
        /// before initializing.
        /// </summary>
        public ManifestFileInfo(string filename, string sourcePath)
        {
            string resource = RetrieveManifestFromFile(filename);
            Initialize(filename, sourcePath, resource);
        }

        /// <summary>
        /// Uses caller-supplied manifest text and skips the resource and sidecar lookup entirely.
        /// </summary>
        public ManifestFileInfo(string filename, string sourcePath, string resource)
        {
            Initialize(filename, sourcePath, resource);
        }

        /// <summary>
        /// Only files whose manifest has exactly one assemblyIdentity, and only when running on an
        /// OS version of 5.2 or below.
        /// </summary>
        public bool RegistrationRequired
        {
            get
            {
                return IsAssembly && runningOnXP;
            }
        }

        public bool IsRegistered
        {
            set
            {
                registered = value;
            }
            get
            {
                return registered;
            }
        }


        public bool HasExternalManifest
        {
            get
            {
                return externalManifest;
            }
            set
            {
                externalManifest = value;
            }
        }

        public bool InternalAndExternalManifestPresent
        {
            get
            {
                return internalAndExternalManifestPresent;
            }
            set
            {
                internalAndExternalManifestPresent = value;
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot add to the internal list.
        /// </summary>
        public string[] Warnings
        {
            get
            {
                return warnings.ToArray();
            }
        }

        public string Manifest
        {
            get
            {
                return manifest;
            }
            private set
            {
                manifest = value;
            }
        }

        public Microsoft.Manifest.assembly ManifestInfo
        {
            get
            {
                return manifestInfo;
            }
            private set
            {
                manifestInfo = value;
            }
        }

        public string FileName
        {
            get
            {
                return fileName;
            }

            private set
            {
                fileName = value;
            }
        }

        public string FileVersion
        {
            get
            {
                return fileVersion;
            }

            private set
            {
                fileVersion = value;
            }
        }
        /// <summary>
        /// True only when the manifest text was present and parsed. The Check warnings do not
        /// affect it.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return null != ManifestInfo;
            }
        }

        public string ValidationError
        {
            get
            {
                return excludeReason;
            }
        }

        public string RelativePath
        {
            get
            {
                return relativePath;
            }
            private set
            {
                relativePath = value;
            }
        }

        /// <summary>
        /// Builds a new identity object on each access, and returns null when no identity can be
        /// derived.
        /// </summary>
        public Microsoft.Manifest.assemblyIdentity AsIdenity
        {
            get
            {
                return CreateIdentity();
            }
        }

        public bool IsAssembly
        {
            get
            {
                return isAssembly;
            }
            private set
            {
                isAssembly = value;
            }
        }

        public bool IsDll
        {
            get
            {
                return isDll;
            }
            private set
            {
                isDll = value;
            }
        }

        public bool IsExe
        {
            get
            {
                return isExe;
            }
            private set
            {
                isExe = value;
            }
        }


        /// <summary>
        /// Order matters: ManifestInfo, Manifest, FileName and IsDll must be set before Check,
        /// which reads all of them. When sourcePath is non-empty, GetRelativePath throws
        /// FileNotFoundException for paths that do not exist.
        /// </summary>
        private void Initialize(string filename, string sourcePath, string resource)
        {
            // Init
            FileName = filename;

            if (!string.IsNullOrEmpty(resource))
            {
                ManifestInfo = AssemblyConverter.TryToAssembly(resource, out excludeReason);
            }
            else
            {
                excludeReason = "No manifest found";
            }

            FileVersion = GetFileVersion(filename);
            RelativePath = GetRelativePath(sourcePath, filename);
            Manifest = resource;
            // Lower-casing makes the extension test case-insensitive, so "A.DLL" counts as a DLL.
            IsDll = filename.ToLower().EndsWith(".dll");
            IsExe = filename.ToLower().EndsWith(".exe");

            // Validation and Consistency Check
            Check();
        }

        private string RetrieveManifestFromFile(string filename)
        {
            // Read manifest from the loader
            string manifestString = string.Empty;
            uint resourceType = 0;
            if (filename.ToLower().EndsWith(".exe"))
            {
                resourceType = NativeMethods.RESOURCE_ID_APPLICATION_MANIFEST;
            }
            if (filename.ToLower().EndsWith(".dll"))
            {
                resourceType = NativeMethods.RESOURCE_ID_ASSEMBLY_MANIFEST;
            }
            if (0 != resourceType)
            {
                byte[] manifest = ResourceSerializer.ReadResource(filename, resourceType, NativeMethods.RT_MANIFEST);

                if (null != manifest)
                {
                    manifestString = AssemblyConverter.ToString(manifest);
                }
            }
            FileInfo fi = new FileInfo(filename + ".manifest");
            if (fi.Exists)
            {
                if (string.IsNullOrEmpty(manifestString))
                {
                    manifestString = AssemblyConverter.ToString(fi);
                    HasExternalManifest = true;
                }
                else
                {
                    InternalAndExternalManifestPresent = true;
                }
            }

            return manifestString;
        }
        
        /// <summary>
        /// The typelib count declared in the manifest is computed first and then compared with the
        /// TYPELIB resources actually in the file.
        /// </summary>
        private void Check()
        {
            int numberTypeLibsdefined = 0;
            CheckForAssembly();
            CheckTrustInfo();
            numberTypeLibsdefined = CheckForMultipleTypelibraries();
            CheckForTypelibraryCount(numberTypeLibsdefined);
        }


        /// <summary>
        /// Runs only when the manifest lists file entries. Counts the resources of type TYPELIB
        /// reported by RessourceEnumerator for FileName. It warns when the file has more such
        /// resources than the manifest has file entries and the declared typelib count differs from
        /// the resource count.
        /// </summary>
        private void CheckForTypelibraryCount(int numberTypeLibsdefined)
        {
            if (null!= this.ManifestInfo && null != this.ManifestInfo.file && 0 < this.ManifestInfo.file.Length)
            {
                RessourceEnumerator enumerator = new RessourceEnumerator(this.FileName);
                
                int numberOfTypeLibs = 0;
                List <string> resourceNames = new List<string>();
                
                foreach(Ressource resource in enumerator.Resources)
                {
                    if (resource.RessourceType.Equals("TYPELIB"))
                    {
                        numberOfTypeLibs++;
                        resourceNames.Add( resource.Name);
                    }                    
                }

                if (this.ManifestInfo.file.Length < numberOfTypeLibs && numberTypeLibsdefined != numberOfTypeLibs)
                {
                    warnings.Add("Multiple type libraries defined in resources without manifest representation.");
                }
                else
                {
                    // When both sides have typelibs, the file entries are matched against resource
                    // names. Any resource name left unmatched produces the missing-reference
                    // warning.
                    if ( 0 < numberTypeLibsdefined && 0 < numberOfTypeLibs)
                    {
                        // Manifest hat nicht alle Klassen -> interpretiere Verhalten
                        string typeLibName =  resourceNames[0];
                        
                        int index = -1;
                        
                        foreach (Microsoft.Manifest.file file in this.ManifestInfo.file)
                        {
                            // For a file entry with a path, the part after the last backslash is
                            // compared with the resource names.
                            index = file.name.LastIndexOf('\\');
                            if (-1 != index)
                            {
                                resourceNames.Remove(file.name.Substring(index+1));
                            }
                            else if (null != file.typelib && 1==file.typelib.Length)
                            {
                                resourceNames.Remove(typeLibName);
                            }
                        }
                        if (0 != resourceNames.Count)
                        {
                            this.warnings.Add("Missing typelib references for typelib in resources.");
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Exactly one assemblyIdentity marks the file as an assembly. None, or more than one,
        /// leaves IsAssembly false.
        /// </summary>
        private void CheckForAssembly()
        {
            if (null != ManifestInfo && null != ManifestInfo.assemblyIdentity)
            {
                if (1 == ManifestInfo.assemblyIdentity.Length)
                {
                    IsAssembly = true;
                }
            }
        }

        /// <summary>
        /// Returns the total number of typelib elements across all file entries, and adds one
        /// warning for each entry that declares more than one.
        /// </summary>
        private int CheckForMultipleTypelibraries()
        {
            int numberTypeLibsdefined = 0;
            if (null!=this.ManifestInfo)
            {
                if (null != this.ManifestInfo.file && 0 < this.ManifestInfo.file.Length)
                {
                    foreach (Microsoft.Manifest.file file in this.ManifestInfo.file)
                    {
                        if (null != file.typelib)
                        {
                            if (1 < file.typelib.Length)
                            {
                                this.warnings.Add("Multiple type libraries in one file statement defined.");
                            }
                            numberTypeLibsdefined += file.typelib.Length;
                        }
                    }
                }
            }
            return numberTypeLibsdefined;
        }

        /// <summary>
        /// This is a plain substring search for "&lt;trustInfo " with a trailing space, applied
        /// only to DLLs.
        /// </summary>
        private void CheckTrustInfo()
        {
            if(!string.IsNullOrEmpty(Manifest))
            {
                if (-1 != Manifest.IndexOf("<trustInfo ") && IsDll)
                {
                    warnings.Add("Dll has defined trust info information which is not valid in a DLL.");
                }
            }
        }

        private string GetFileVersion(string fileName)
        {
            string strVersion = string.Empty;

            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(fileName);
            if (null != fileVersionInfo)
            {
                string strFileVersion = fileVersionInfo.FileVersion;
                if (null != strFileVersion)
                {
                    strFileVersion = strFileVersion.Replace(",", ".");
                    strFileVersion = strFileVersion.Replace(" ", string.Empty);
                    // Splitting with a limit of 4 caps the count, so longer versions stop the loop
                    // at once and shorter ones get ".0" appended until four parts exist.
                    while (4 > strFileVersion.Split(new char[] { '.' }, 4, StringSplitOptions.RemoveEmptyEntries).Length)
                    {
                        strFileVersion += ".0";
                    }
                    strVersion = strFileVersion;
                }
            }
            return strVersion;
        }

        /// <summary>
        /// Returns the directory of toPath relative to fromPath, or an empty string when fromPath
        /// is empty. For example, from "C:\app" to "C:\app\sub\x.dll" the API gives ".\sub\x.dll",
        /// trimming gives "sub\x.dll", and the result is "sub". A file directly in fromPath yields
        /// an empty string.
        /// </summary>
        private string GetRelativePath(string fromPath, string toPath)
        {
            string relativePath = string.Empty;
            if (!string.IsNullOrEmpty(fromPath))
            {
                fromPath = AppendDirectorySeparator(fromPath);
                toPath = AppendDirectorySeparator(toPath);
                int fromAttr = GetPathAttribute(fromPath);
                int toAttr = GetPathAttribute(toPath);


                // The buffer is sized to MAX_PATH because PathRelativePathTo writes its result
                // into the caller's buffer.
                StringBuilder path = new StringBuilder(NativeMethods.MAX_PATH);

                NativeMethods.PathRelativePathTo(path, fromPath, fromAttr, toPath, toAttr);
                relativePath = path.ToString();
                char[] trimChars = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '.' };
                relativePath = relativePath.TrimStart(trimChars);
                relativePath = Path.GetDirectoryName(relativePath);
            }
            return relativePath;
        }

        /// <summary>
        /// Appends a separator only when the path exists as a directory. Files and missing paths
        /// are returned unchanged, and null becomes an empty string.
        /// </summary>
        private string AppendDirectorySeparator(string directoryName)
        {
            string newDir = string.Empty;
            if (!string.IsNullOrEmpty(directoryName))
            {
                newDir = directoryName;
                DirectoryInfo di = new DirectoryInfo(newDir);
                if (di.Exists)
                {
                    if (!newDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        newDir += Path.DirectorySeparatorChar;
                    }
                }
            }
            return newDir;
        }

        /// <summary>
        /// Reports whether the path is a directory or a file, as the PathRelativePathTo attribute
        /// argument needs. It throws FileNotFoundException when the path is neither.
        /// </summary>
        private int GetPathAttribute(string path)
        {
            int attr = -1;
            DirectoryInfo dir = new DirectoryInfo(path);
            if (dir.Exists)
            {
                attr = NativeMethods.FILE_ATTRIBUTE_DIRECTORY;
            }
            else
            {
                FileInfo file = new FileInfo(path);
                if (file.Exists)
                {
                    attr = NativeMethods.FILE_ATTRIBUTE_NORMAL;
                }
            }
            if (-1 == attr)
            {
                throw new FileNotFoundException();
            }
            return attr;
        }


        /// <summary>
        /// Copies the values from RetrieveAssemblyIdentity into a new object, or returns null when
        /// that method finds no identity.
        /// </summary>
        private Microsoft.Manifest.assemblyIdentity CreateIdentity()
        {
            string name, version, type, architecture, publickey;
            Microsoft.Manifest.assemblyIdentity result = null;
            if (RetrieveAssemblyIdentity(out name, out version, out type, out architecture, out publickey))
            {
                result = new Microsoft.Manifest.assemblyIdentity();
                result.processorArchitecture = architecture;
                result.type = type;
                result.version = version;
                result.name = name;
                result.publicKeyToken = publickey;
            }
            return result;
        }

        /// <summary>
        /// Returns false when there is no parsed manifest, or when it has neither a single
        /// assemblyIdentity nor any file entry.
        /// </summary>
        private bool RetrieveAssemblyIdentity(out string name, out string version, out string type, out string architecture, out string publickey)
        {
            bool result = false;
            name = null;
            version = null;
            architecture = null;
            type = null;
            publickey = null;


            if (null!=ManifestInfo)
            {
                if (null != ManifestInfo.assemblyIdentity && 1 == ManifestInfo.assemblyIdentity.Length)
                {
                    result = true;
                    name = ManifestInfo.assemblyIdentity[0].name;
                    version = ManifestInfo.assemblyIdentity[0].version;
                    architecture = ManifestInfo.assemblyIdentity[0].processorArchitecture;
                    type = ManifestInfo.assemblyIdentity[0].type;
                    publickey = ManifestInfo.assemblyIdentity[0].publicKeyToken;
                    if (null == architecture)
                    {
                        // A missing processorArchitecture defaults to "msil".
                        architecture = "msil";
                    }
                }
                else if (null != ManifestInfo.file && 1 <= ManifestInfo.file.Length)
                {
                    // Without an identity, the first file entry supplies the name minus its
                    // extension, so "Control.dll" becomes "Control". This expects the name to
                    // contain a dot.
                    name = ManifestInfo.file[0].name;
                    name = name.Substring(0, name.LastIndexOf('.'));
                    version = FileVersion;
                    if (string.IsNullOrEmpty(version))
                    {
                        version = "1.0.0.0";
                    }
                    type = "win32";
                    architecture = "x86";
                    result = true;
                }
            }
            return result;
        }

    }
}

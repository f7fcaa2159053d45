/*
 * Collects registration-free manifest entries for executables and assemblies given on the command
 * line or listed in a configuration file, then optionally checks each result. ParseCommandLine
 * must run first: it sets option properties and validates paths into entriesToProcess. Run appends
 * the configuration file lines to that same list and calls Patch. Patch expands directories into
 * files and passes every file through one shared ManifestCollector and, unless checking is off,
 * one shared ManifestChecker. Callbacks send progress to the console and gather errors and
 * warnings into two StringBuilders, which are written into result files per directory and cleared
 * after each file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Tornetec.RegFreeApplicationManifestCollector.Properties;
using Tornetec.Regfree.Utilities;

namespace Tornetec.RegFreeApplicationManifestCollector
{
    public class RegFreeApplicationManifestCollector
    {
        #region Constructors
        /// <summary>
        /// Defaults: directories are scanned for "*.exe" only, entries are added to an existing
        /// manifest with merging, no external manifest name is set, the MSIL level is the OS
        /// default, RegAsm is not run synchronously, and no warnings file is written.
        /// </summary>
        public RegFreeApplicationManifestCollector()
        {
            FileFilter = FileFilterExe;
            CreateManifestFileName = string.Empty;
            MsilLevel = MsilLevels.OSDefault;
            CreateRegfile = false;
            PatchConfigurationFile = null;
            UseRegAsmSynchronous = false;
            CreationType = ManifestCreationType.Add;
            ManifestMerge = true;
            WriteWarnings = false;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets whether an existing application manifest should be merged or replaced by the new one.
        /// </summary>
        public bool ManifestMerge
        {
            // Cleared by the dependency switch; Patch copies it to the collector once, before any
            // file is processed.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether warning messages are shown during collecting of the files.
        /// </summary>
        public bool WriteWarnings
        {
            // Set together with Verbose by the verbose switch; only when it is true does Patch
            // write RegFreeWarnings.txt next to each checked file.
            get;
            set;
        }

        /// <summary>
        /// Gets whether existing manifest should be patched or is ignored or an external is created.
        /// </summary>
        public ManifestCreationType CreationType
        {
            // Add by default. The new switch gives New, or NewEmbedded when the very next argument
            // is the bare word "embed".
            get;
            private set;
        }

        /// <summary>
        /// Gets whether RegAsm is run synchronously.
        /// </summary>
        public bool UseRegAsmSynchronous
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets whether Application Header and help is shown.
        /// </summary>
        public bool ShowHelp
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether Application Header can be shown.
        /// </summary>
        public bool ShowVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether extra messages are output during the collect process.
        /// </summary>
        protected internal bool Verbose
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets if at the end of program any key is expected to end.
        /// </summary>
        protected internal bool Pause
        {
            get;
            set;
        }

        /// <summary>
        /// Gets whether no messages should be written at all.
        /// </summary>
        protected internal bool Quiet
        {
            // Quiet silences ShowProgress and the console output of the progress and info
            // callbacks, but not OnError, which always writes to standard error.
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets whether to check the manifest after it was collected and created for the entry.
        /// </summary>
        protected internal bool NoCheck
        {
            // When set, Patch skips the checker entirely, so no RegFreeErrors.txt or
            // RegFreeWarnings.txt is written or cleared.
            get;
            set;
        }

        /// <summary>
        /// Gets the level of caching of runtime dependent files.
        /// </summary>
        private MsilLevels MsilLevel
        {
            // From the command line only the integers 0 through 3 are accepted, and they are cast
            // directly to MsilLevels.
            get;
            set;
        }

        /// <summary>
        /// Gets if an separate file should be created or used rather than embedding the strings into the application manifest.
        /// </summary>
        private bool CreateManifestFile
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the filename used for the external manifest instead of generating a name.
        /// </summary>
        private string CreateManifestFileName
        {
            // Stays empty when create is not followed by a non-switch argument.
            get;
            set;
        }

        /// <summary>
        /// The file filter for directory scanning (only one is used currently).
        /// </summary>
        private string FileFilter
        {
            // Used both as the directory search pattern and, through its last three characters, as
            // an extra suffix check in AddFiles.
            get;
            set;
        }

        /// <summary>
        /// The configuration file used to read contents from (applied instead of configuring files and directories).
        /// </summary>
        private FileInfo PatchConfigurationFile
        {
            // Null until a configfile switch passes every check; once set, plain path arguments
            // that come later are rejected.
            get;
            set;
        }

        // The option to create regfile
        private bool CreateRegfile
        {
            get;
            set;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Walks the arguments once, left to right. An argument starting with one or two dashes or
        /// a slash is a switch, and the name after the prefix is compared exactly and
        /// case-sensitively with the constants, so "--help" works but "--Help" throws as invalid.
        /// Switches that take a value consume the next argument by advancing nArg. Every other
        /// argument must be an existing file or directory with a valid extension. The first problem
        /// found throws CommandLineException.
        /// </summary>
        public void ParseCommandLine(String[] args)
        {
            // Examples: "/filter" and "--filter" both capture "filter", "---x" captures "-x", and
            // a lone "-" captures an empty name that falls to the default case.
            var regParameter = new Regex(RegexParameterPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // first parse all arguments with parameters
            for (var nArg = 0; nArg < args.Length; nArg++)
            {
                var arg = args[nArg];
                var match = regParameter.Match(arg);
                if (match.Success)
                {
                    // parameter is set
                    switch (match.Groups[MatchGroupParam].Captures[0].Value)
                    {
                        case ParameterNew:
                            CreationType = ManifestCreationType.New;
                            // "embed" is consumed only when it directly follows new; anywhere else
                            // it would be validated as a path and fail.
                            if (nArg + 1 < args.Length)
                            {
                                var nextArg = args[nArg + 1];
                                if (!regParameter.Match(nextArg).Success && String.Compare(nextArg, "embed", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    CreationType = ManifestCreationType.NewEmbedded;
                                    nArg++;
                                }
                            }
                            break;
                        case ParameterCreate:
                            CreateManifestFile = true;
                            // The name is optional: "create out.manifest" stores the name and
                            // skips it, while "create -quiet" leaves the name empty and lets
                            // -quiet be parsed on the next pass.
                            if (nArg + 1 < args.Length)
                            {
                                var nextArg = args[nArg + 1];
                                if (!regParameter.Match(nextArg).Success)
                                {
                                    CreateManifestFileName = nextArg;
                                    nArg++;
                                }
                            }
                            break;
                        case ParameterFilter:
                            // Without a non-switch value the filter keeps its previous value and
                            // no error is raised.
                            if (nArg + 1 < args.Length)
                            {
                                var nextArg = args[nArg + 1];
                                if (!regParameter.Match(nextArg).Success)
                                {
                                    FileFilter = nextArg;
                                    nArg++;
                                }
                            }
                            break;

                        case ParameterDependency:
                            ManifestMerge = false;
                            break;
                        case ParameterVerbose:
                            // Verbose also turns on writing warnings to files.
                            WriteWarnings = true;
                            Verbose = true;
                            break;
                        case ParameterRegFile:
                            CreateRegfile = true;
                            break;
                        case ParameterPause:
                            Pause = true;
                            break;
                        case ParameterHelp1:
                        case ParameterHelp2:
                            ShowHelp = true;
                            break;
                        case ParameterVersion:
                            ShowVersion = true;
                            break;
                        case ParameterQuiet:
                            Quiet = true;
                            break;
                        case ParameterNoCheck:
                            NoCheck = true;
                            break;
                        case ParameterSyncRegasm:
                            UseRegAsmSynchronous = true;
                            break;
                        // Unlike the other value switches, msil always consumes the next argument,
                        // even if it is a switch. Examples: "msil 2" sets level 2; "msil 5", "msil
                        // x" or "msil -quiet" throw an invalid-level error; msil as the last
                        // argument throws a missing-parameter error.
                        case ParameterMsil:
                            // next one is the level value
                            if (nArg + 1 < args.Length)
                            {
                                nArg++;
                                arg = args[nArg];
                                int nMsilLevel;
                                if (nArg < args.Length && int.TryParse(arg, out nMsilLevel))
                                {
                                    if (nMsilLevel >= 0 && 3 >= nMsilLevel)
                                    {
                                        MsilLevel = (MsilLevels)nMsilLevel;
                                    }
                                    else
                                    {
                                        throw new CommandLineException(String.Format(CultureInfo.CurrentCulture,
                                            Resources.Error_InvalidLevelFor, match.Groups[MatchGroupParam].Captures[0].Value));
                                    }
                                }
                                else
                                {
                                    throw new CommandLineException(String.Format(CultureInfo.CurrentCulture,
                                        Resources.Error_InvalidLevelFor, match.Groups[MatchGroupParam].Captures[0].Value));
                                }
                            }
                            else
                            {
                                throw new CommandLineException(String.Format(CultureInfo.CurrentCulture,
                                    Resources.Error_MissingParameterFor, match.Groups[MatchGroupParam].Captures[0].Value));
                            }
                            break;
                        case ParameterConfigFile:
                            // next one is the path and filename value
                            if (nArg + 1 < args.Length)
                            {
                                var nextArg = args[nArg + 1];
                                if (!string.IsNullOrEmpty(nextArg) && !regParameter.Match(nextArg).Success)
                                {
                                    // filename found
                                    var configFileInfo = new FileInfo(nextArg);
                                    var dir = Path.GetDirectoryName(nextArg);
                                    if (!string.IsNullOrEmpty(dir))
                                    {
                                        var directory = new DirectoryInfo(dir);
                                        if (!directory.Exists)
                                        {
                                            throw new CommandLineException(string.Format(CultureInfo.CurrentCulture,
                                                Resources.Error_ConfigFile_DirectoryNotExist,
                                                match.Groups[MatchGroupParam].Captures[0].Value,
                                                nextArg));
                                        }
                                    }
                                    if (!File.Exists(configFileInfo.FullName))
                                    {
                                        throw new CommandLineException(string.Format(
                                            CultureInfo.CurrentCulture,
                                            Resources.Error_ConfigFileNotExist,
                                            configFileInfo.FullName));
                                    }
                                    // FileInfo.Extension keeps the dot and the original case, and
                                    // != is an ordinal comparison, so "list.RFC" is rejected.
                                    if (configFileInfo.Extension != ConfigFileExtensionRfc &&
                                        configFileInfo.Extension != ConfigFileExtensionDat)
                                    {
                                        throw new CommandLineException(string.Format(CultureInfo.CurrentCulture,
                                            Resources.Error_ConfigFilenameWrongExtension,
                                            match.Groups[MatchGroupParam].Captures[0].Value, nextArg));
                                    }
                                    if (!CheckConfigurationFileForValidFiles(configFileInfo))
                                    {
                                        throw new CommandLineException(string.Format(CultureInfo.CurrentCulture,
                                            Resources.Error_NonDll_NonExe, configFileInfo.FullName));
                                    }
                                    PatchConfigurationFile = configFileInfo;
                                    nArg++;
                                }

                                // Reached when the value was missing or was a switch. If an
                                // earlier configfile already set the property, no error is raised
                                // here.
                                if (PatchConfigurationFile == null)
                                {
                                    throw new CommandLineException(string.Format(CultureInfo.CurrentCulture,
                                        Resources.Error_MissingCorrectFilename, match.Groups[MatchGroupParam].Captures[0].Value));
                                }
                            }
                            break;

                        default:
                            // invalid argument found
                            throw new CommandLineException(string.Format(CultureInfo.CurrentCulture,
                                Resources.Error_InvalidArgument, match.Groups[MatchGroupParam].Captures[0].Value));
                    }
                }
                else
                {
                    // seems to be a filename or directory
                    if (PatchConfigurationFile != null && PatchConfigurationFile.Exists)
                    {
                        // Only paths that come after a configfile switch are rejected; paths given
                        // before it were already added and are processed together with the file's
                        // lines.
                        throw new CommandLineException(
                            "Extra arguments are not allowed together with the usage of a configuration file.");
                    }
                    // file or directory given
                    if (!CheckFileDirectoryExistance(arg))
                    {
                        // Existence is checked before the extension, so a missing path is reported
                        // as not found rather than as invalid.
                        var message = string.Format(CultureInfo.CurrentCulture, Resources.Error_FileOrDirectoryNotFound,
                            arg);
                        throw new CommandLineException(message);
                    }
                    if (!CheckFileValidity(arg))
                    {
                        var message = string.Format(CultureInfo.CurrentCulture, Resources.Error_File_Not_Valid, arg);
                        throw new CommandLineException(message);
                    }
                    // Paths are stored as typed; Patch later removes duplicates and expands
                    // directories.
                    entriesToProcess.Add(arg);
                }
            }
            // Help or version lifts the input requirement, so "-help" on its own is valid.
            if (!ShowHelp && !ShowVersion)
            {
                // A configuration file alone satisfies the requirement, even though its lines are
                // only read later by Run.
                if (null == PatchConfigurationFile ||
                    (null != PatchConfigurationFile && !PatchConfigurationFile.Exists))
                {
                    if (0 == entriesToProcess.Count)
                    {
                        throw new CommandLineException(
                            "Either a configuration file or files or directories must be given on the command line.");
                    }
                }
            }
        }

        public void Run()
        {
            // Configuration lines are appended to the same list as the command-line paths before
            // Patch reads it, so both sources are merged.
            ReadConfigurationFile();
            Patch();
        }

        /// <summary>
        /// In non-verbose mode one dot is printed for every ten collector messages. The counter
        /// persists across files, so messages 10, 20 and 30 of the run each print a dot.
        /// </summary>
        public void OnCollectProgress(string message)
        {
            if (!Quiet)
            {
                if (Verbose)
                {
                    Console.WriteLine(message);
                }
                else
                {
                    messages++;
                    if (messages % 10 == 0)
                    {
                        Console.Write(Resources.DotMarker);
                    }
                }
            }
        }

        /// <summary>
        /// Checker progress and the final finished line appear only in verbose mode and never under
        /// Quiet.
        /// </summary>
        public void OnProgress(String message)
        {
            if (!Quiet)
            {
                if (Verbose)
                {
                    Console.WriteLine(message);
                }
            }
        }

        public void OnError(String message)
        {
            // Written to standard error whatever Quiet or Verbose say.
            Console.Error.WriteLine(message);
        }

        /// <summary>
        /// Errors and warnings are buffered, each followed by a newline, for Patch to write into
        /// files; info is printed only in verbose, non-quiet mode. The builders are created at the
        /// start of Patch, so results must not arrive before Patch runs.
        /// </summary>
        public void OnResultReport(string message, ResultType type)
        {
            if (type == ResultType.Error)
            {
                errors.Append(message);
                errors.Append("\n");
            }
            if (type == ResultType.Warning)
            {
                warnings.Append(message);
                warnings.Append("\n");
            }
            if (type == ResultType.Info && !Quiet && Verbose)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Reads the whole file and skips empty lines. A file with no non-empty lines returns true,
        /// because All over nothing is true. Matching ignores case, so "a.DLL" and "b.exe" pass
        /// while "c.txt" fails.
        /// </summary>
        private static bool CheckConfigurationFileForValidFiles(FileInfo configFile)
        {
            var lines = File.ReadAllLines(configFile.FullName).ToList();
            return
                lines.Where(line => !string.IsNullOrEmpty(line))
                     .Select(line => new FileInfo(line))
                     .All(fileInfo => fileInfo.Extension.EndsWith(FileExtensionDll, StringComparison.CurrentCultureIgnoreCase) || fileInfo.Extension.EndsWith(FileExtensionExe, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Directories always count as valid; a file must have an extension ending in DLL or EXE,
        /// ignoring case. The four caught path errors print their message to standard error and
        /// return false; any other exception propagates.
        /// </summary>
        private static bool CheckFileValidity(string fileName)
        {
            try
            {
                // get the file attributes for file or directory
                var attr = File.GetAttributes(fileName);

                if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    return true;
                }
                var fileInfo = new FileInfo(fileName);
                return fileInfo.Extension.EndsWith(FileExtensionDll, StringComparison.CurrentCultureIgnoreCase) ||
                       fileInfo.Extension.EndsWith(FileExtensionExe, StringComparison.CurrentCultureIgnoreCase);

            }
            catch (DirectoryNotFoundException e)
            {
                Console.Error.WriteLine(e.Message);
                return false;
            }
            catch (FileNotFoundException e)
            {
                Console.Error.WriteLine(e.Message);
                return false;
            }
            catch (PathTooLongException e)
            {
                Console.Error.WriteLine(e.Message);
                return false;
            }
            catch (UnauthorizedAccessException e)
            {
                Console.Error.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Does nothing for a null builder. When not appending, an existing file is made writable
        /// and deleted first, so a file with no messages leaves no stale result from an earlier
        /// run. A non-empty builder is then written, or appended when another file from the same
        /// directory already wrote there in this run.
        /// </summary>
        private static void WriteResultFile(StringBuilder text, string directory, string fileName, bool appendFile)
        {
            if (text == null)
            {
                return;
            }
            // write text build as warning and error
            string fileFullName = string.Join(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture),
                                       directory, fileName);
            var resultFileInfo = new FileInfo(fileFullName);
            if (resultFileInfo.Exists && !appendFile)
            {
                var attr = resultFileInfo.Attributes;
                // unset read only attribute
                attr = attr & ~FileAttributes.ReadOnly;
                resultFileInfo.Attributes = attr;
                resultFileInfo.Delete();
            }

            if (text.Length != 0)
            {
                using (var tw = new StreamWriter(fileFullName, appendFile))
                {
                    tw.Write(text.ToString());
                    tw.Close();
                }
            }
        }

        /// <summary>
        /// File.GetAttributes throws for a missing path; that exception is caught, so a false
        /// result also prints the reason to standard error.
        /// </summary>
        private static bool CheckFileDirectoryExistance(string fileName)
        {
            try
            {
                // get the file attributes for file or directory
                var attr = File.GetAttributes(fileName);

                return (attr & FileAttributes.Directory) == FileAttributes.Directory ? Directory.Exists(fileName) : File.Exists(fileName);
            }
            catch (DirectoryNotFoundException e)
            {
                Console.Error.WriteLine(e.Message);
                return false;
            }
            catch (FileNotFoundException e)
            {
                Console.Error.WriteLine(e.Message);
                return false;
            }
            catch (PathTooLongException e)
            {
                Console.Error.WriteLine(e.Message);
                return false;
            }
            catch (UnauthorizedAccessException e)
            {
                Console.Error.WriteLine(e.Message);
                return false;
            }

        }

        /// <summary>
        /// Prints in both normal and verbose mode; only Quiet suppresses it.
        /// </summary>
        private void ShowProgress(string message)
        {
            if (!Quiet)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Builds filesToPatch from the unique non-empty entries. Existing files are added
        /// directly, existing directories are scanned with FileFilter, and anything else is dropped
        /// without a message. With no entries at all, for example a configuration file with only
        /// blank lines, it scans the executable's own directory.
        /// </summary>
        private void Patch()
        {
            var thisExeFileName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);

            // Distinct uses the default case-sensitive comparer here; entries that differ only in
            // case are merged later by filesPaths.
            var entries = entriesToProcess.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            if (entries.Count != 0)
            {
                foreach (var entry in entries)
                {
                    var fileInfo = new FileInfo(entry);
                    if (fileInfo.Exists)
                    {
                        filesToPatch.Add(fileInfo);
                    }
                    else
                    {
                        var searchDir = new DirectoryInfo(entry);
                        if (searchDir.Exists)
                        {
                            AddFiles(searchDir, thisExeFileName);
                        }
                    }
                }
            }
            else
            {
                // assume the current directory
                var startingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (null != startingPath)
                {
                    AddFiles(new DirectoryInfo(startingPath), thisExeFileName);
                }
            }

            // One collector and one checker are reused for every file; only the per-file
            // properties are reassigned inside the loop.
            var manifestCollector = new ManifestCollector(string.Empty);
            var manifestChecker = new ManifestChecker(string.Empty);
            List<string> errorFileDirectories = new List<string>();
            errors = new StringBuilder();
            warnings = new StringBuilder();

            // set options
            manifestCollector.ManifestMerge = ManifestMerge;
            manifestCollector.ProgressCallback = OnCollectProgress;
            manifestCollector.ErrorCallback = OnError;
            manifestCollector.ResultCallback = OnResultReport;
            manifestCollector.UseRegAsmSynchronous = UseRegAsmSynchronous;
            // store any dll and exe for later exclusion processing
            manifestCollector.ExclusionList = filesToPatch.Select(f => f.FullName).ToArray();
            // remove twice occurring entries
            var filesPaths = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            // Keys compare case-insensitively, so "A.exe" and "a.exe" in the same folder are
            // collected once. The first spelling stays as the key, but the value, which the loop
            // uses, is the last one written.
            foreach (var fileInfo in filesToPatch)
            {
                filesPaths[fileInfo.FullName] = fileInfo.FullName;
            }

            // iterate over all files
            foreach (var fileUsed in filesPaths.Values)
            {
                ShowProgress("Collecting for " + fileUsed + ".");
                // The output options are assigned again on every pass before Collect, so each file
                // is processed with the same settings.
                manifestCollector.AssemblyUsed = fileUsed;
                // update options
                manifestCollector.NewManifestBehavior = CreationType;

                manifestCollector.MsilLevel = MsilLevel;
                manifestCollector.ExternalManifestEnabled = CreateManifestFile;
                manifestCollector.ExternalManifestName = CreateManifestFileName;
                manifestCollector.CreateRegfiles = CreateRegfile;

                // do the work
                manifestCollector.Collect();

                if (!NoCheck)
                {
                    // Result files are overwritten for the first file checked in a directory and
                    // appended for later ones, because errorFileDirectories records each directory
                    // already written in this run.
                    bool appendResultFile = false;
                    ShowProgress("Checking " + fileUsed + ".");
                    // set options
                    manifestChecker.AssemblyUsed = fileUsed;
                    manifestChecker.ProgressCallback = OnProgress;
                    manifestChecker.ErrorCallback = OnError;
                    manifestChecker.ResultCallback = OnResultReport;
                    // do the work
                    manifestChecker.Check();
                    // These messages report only on the current file, since both builders are
                    // cleared at the end of each pass.
                    if (errors.Length != 0)
                    {
                        ShowProgress("Errors during check.");
                    }
                    if (warnings.Length != 0)
                    {
                        ShowProgress("Warnings during check.");
                    }
                    if (errorFileDirectories.Contains(Path.GetDirectoryName(fileUsed)))
                    {
                        appendResultFile = true;
                    }
                    else
                    {
                        errorFileDirectories.Add(Path.GetDirectoryName(fileUsed));
                    }
                    // write warnings to separate file
                    if (WriteWarnings)
                    {
                        WriteResultFile(warnings, Path.GetDirectoryName(fileUsed), "RegFreeWarnings.txt", appendResultFile);
                    }
                    // write errors to separate file
                    WriteResultFile(errors, Path.GetDirectoryName(fileUsed), "RegFreeErrors.txt", appendResultFile);
                    // Clearing after each file keeps messages tied to the directory of the file
                    // that produced them.
                    errors.Clear();
                    warnings.Clear();
                }
                ShowProgress("Finished " + fileUsed + ".");
            }
            OnProgress("RegFreeApplicationManifestCollector finished.");
            // Pause waits for a key even when Quiet is set.
            if (Pause)
            {
                Console.WriteLine(Resources.AnyKeyQuestion);
                Console.ReadKey();
            }
        }

        private void ReadConfigurationFile()
        {
            // Adds every non-empty line verbatim, without trimming or existence checks; Patch
            // later drops lines that name neither an existing file nor an existing directory.
            if (null != PatchConfigurationFile && PatchConfigurationFile.Exists)
            {
                using (var streamReader = new StreamReader(PatchConfigurationFile.FullName))
                {
                    string searchLine;
                    while (null != (searchLine = streamReader.ReadLine()))
                    {
                        if (!string.IsNullOrEmpty(searchLine))
                        {
                            entriesToProcess.Add(searchLine);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans only the top directory, because GetFiles with a pattern alone does not recurse.
        /// </summary>
        private void AddFiles(DirectoryInfo searchDir, string exeToExclude)
        {
            if (!searchDir.Exists)
            {
                return;
            }

            var fileInfos = searchDir.GetFiles(FileFilter);
            foreach (var fileInfo in fileInfos)
            {
                // ignore own Exe when found and
                if (String.Compare(fileInfo.FullName, fileInfo.FullName.Length - 3,
                    FileFilter, Math.Max(0, FileFilter.Length - 3), 3, true, CultureInfo.CurrentCulture) == 0 &&
                    !exeToExclude.Equals(fileInfo.Name, StringComparison.OrdinalIgnoreCase))
                {
                    filesToPatch.Add(fileInfo);
                }
            }
        }
        #endregion

        #region Constants
        // known file extension constants
        private const string FileExtensionDll = "DLL";
        private const string FileExtensionExe = "EXE";
        /// <summary>
        /// Default search pattern, so only executables are collected from directories unless filter
        /// changes it.
        /// </summary>
        private const string FileFilterExe = "*.exe";

        // command line parameter constants
        private const string RegexParameterPattern = @"(^-{1,2}|^/)(?<param>.*)";
        private const string MatchGroupParam = "param";
        private const string ParameterConfigFile = "configfile";
        private const string ParameterCreate = "create";
        private const string ParameterDependency = "dependency";
        private const string ParameterFilter = "filter";
        private const string ParameterHelp1 = "?";
        private const string ParameterHelp2 = "help";
        private const string ParameterMsil = "msil";
        private const string ParameterPause = "pause";
        private const string ParameterQuiet = "quiet";
        private const string ParameterVerbose = "verbose";
        private const string ParameterNew = "new";
        private const string ParameterNoCheck = "nocheck";
        private const string ParameterSyncRegasm = "syncregasm";
        private const string ParameterRegFile = "regfile";
        /// <summary>
        /// Compared ordinally with FileInfo.Extension, so only these lower-case forms are accepted.
        /// </summary>
        private const string ConfigFileExtensionRfc = ".rfc";
        private const string ConfigFileExtensionDat = ".dat";
        private const string ParameterVersion = "version";
        #endregion

        #region Fields

        // found entries to process them
        private readonly List<string> entriesToProcess = new List<string>();

        // list of files to patch
        private readonly List<FileInfo> filesToPatch = new List<FileInfo>();
        /// <summary>
        /// Counts collector progress messages across the whole run to space out the dot display.
        /// </summary>
        private int messages;

        // stringbuilder for errors and warnings during check stage
        private StringBuilder errors;
        /// <summary>
        /// Both builders are created at the start of Patch, filled by OnResultReport and emptied
        /// after each checked file.
        /// </summary>
        private StringBuilder warnings;
        #endregion


    }
}

/*
 * Console driver for the manifest collector. ParseCommandLine turns options into flags and
 * collects all other arguments as paths. Run then expands those paths into executables, runs the
 * collector on each one and, unless checking is disabled, the checker. The checker's warnings and
 * errors are written to text files in each executable's directory. Output goes through the
 * callback methods: most of them honour the quiet and verbose flags, while OnError always writes
 * to standard error. ParseCommandLine must run before Run for the options to take effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using torneTec.Regfree.Utilities;
using System.Text.RegularExpressions;
using System.Text;

namespace torneTec.RegFreeApplicationManifestCollector
{
    class RegFreeApplicationManifestCollector
    {
        bool output = false;

        bool embed = true;
        bool verbose = false;
        bool pause = false;

        bool noCheck = false;
        bool quiet = false;
        bool showHelp = false;

        List<string> entriesToProcess = new List<string>();

        torneTec.Regfree.Utilities.MsilLevels msilLevel = torneTec.Regfree.Utilities.MsilLevels.OSDefault;

        private List<FileInfo> filesToPatch = new List<FileInfo>();


        public bool Output
        {
            get
            {
                return output;
            }
            private set
            {
                output = value;
            }
        }

        protected internal bool ShowHelp
        {
            get
            {
                return showHelp;
            }
            set
            {
                showHelp = value;
            }
        }
        protected internal bool Verbose
        {
            get
            {
                return verbose;
            }
            set
            {
                verbose = value;
            }
        }

        protected internal bool Pause
        {
            get
            {
                return pause;
            }
            set
            {
                pause = value;
            }
        }

        protected internal bool Embed
        {
            get
            {
                return embed;
            }
            set
            {
                embed = value;
            }
        }

        protected internal bool Quiet
        {
            get
            {
                return quiet;
            }
            private set
            {
                quiet = value;
            }
        }

        protected internal bool NoCheck
        {
            get
            {
                return noCheck;
            }
            set
            {
                noCheck = value;
            }
        }

        protected internal MsilLevels MsilLevel
        {
            get
            {
                return msilLevel;
            }
            set
            {
                msilLevel = value;
            }
        }


        /// <summary>
        /// Arguments starting with one or two dashes or a slash are options, and the name after
        /// that prefix must match a case exactly, so "-Verbose" is rejected. Anything else is kept
        /// as a path to process. An unknown option throws CommandLineException.
        /// </summary>
        public void ParseCommandLine(string[] args)
        {
            Regex re = new Regex(@"(^-{1,2}|^/)(?<param>.*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            for (int index = 0; index < args.Length; index++)
            {
                string arg = args[index];
                Match m = re.Match(arg);
                if (m.Success)
                {
                    switch (m.Groups["param"].Captures[0].Value)
                    {
                        case "output":
                            Output = true;
                            break;
                        case "noembed":
                            Embed = false;
                            break;
                        case "verbose":
                            Verbose = true;
                            break;
                        case "pause":
                            Pause = true;
                            break;
                        case "help":
                            ShowHelp = true;
                            break;
                        case "?":
                            ShowHelp = true;
                            break;
                        case "quiet":
                            Quiet = true;
                            break;
                        case "nocheck":
                            NoCheck = true;
                            break;
                        // "-msil" consumes the next argument, which must be an integer from 0 to 3
                        // matching a MsilLevels value. For example, "-msil 2" selects Manifest,
                        // and a missing or out-of-range value throws.
                        case "msil":
                            int level = -1;
                            index++;
                            if (index < args.Length && int.TryParse(args[index], out level) && 0 <= level && 3 >= level)
                            {
                                MsilLevel = (MsilLevels)level;
                            }
                            else
                            {
                                throw new CommandLineException(string.Format("Invalid level for {0}", m.Groups["param"].Captures[0].Value));
                            }
                            break;
                        default:
                            throw new CommandLineException(string.Format("Invalid argument {0}", m.Groups["param"].Captures[0].Value));
                    }
                }
                else
                {
                    entriesToProcess.Add(arg);
                }
            }
        }

        /// <summary>
        /// Each entry is tried both as a directory, adding its executables, and as a file, adding
        /// it if it exists. Because a file is added whatever its extension, an explicitly named DLL
        /// is processed too.
        /// </summary>
        public void Run()
        {
            // The tool's own executable name, excluded when scanning directories so the tool does
            // not process itself.
            string executingFileName = Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name) + ".exe";

            if (entriesToProcess.Count != 0)
            {
                foreach (string commandLineArgument in entriesToProcess)
                {
                    DirectoryInfo di = new DirectoryInfo(commandLineArgument);

                    FileInfo fi = new FileInfo(commandLineArgument);

                    AddFiles(di, executingFileName);

                    if (fi.Exists)
                    {
                        filesToPatch.Add(fi);
                    }
                }
            }
            else
            {
                // BaseDirectory normally ends with a separator, so GetDirectoryName only strips
                // it. For example, "C:\tools\" becomes "C:\tools".
                string directoryName = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);

                AddFiles(new DirectoryInfo(directoryName), executingFileName);
            }

            // One collector and one checker are reused for every file, so their per-file
            // properties are assigned again in each iteration.
            ManifestCollector manifestCollector = new ManifestCollector(string.Empty);
            
            ManifestChecker manifestChecker = new ManifestChecker(string.Empty);

            List<string> exportedDirectories = new List<string>();

            manifestCollector.ProgressCallback = OnCollectProgress;
            manifestCollector.ErrorCallback = OnError;
            manifestCollector.ResultCallback = OnCollectReport;

            foreach (FileInfo fi in filesToPatch)
            {
                ShowProgress(string.Format("Collecting for {0}.", fi.FullName));

                manifestCollector.CreateManifest = Output;
                manifestCollector.EmbedManifest = Embed;
                manifestCollector.MsilLevel = MsilLevel;
                manifestCollector.Executable = fi.FullName;
                manifestCollector.Collect();

                if (!NoCheck)
                {
                    bool skipFile = false;
                    // Recreated for each file because OnCheckReport appends to them during Check.
                    // They must exist before Check runs.
                    this.errors = new StringBuilder();
                    this.warnings = new StringBuilder();
                    
                    ShowProgress(string.Format("Checking {0}.", fi.FullName));
                    
                    manifestChecker.Executable = fi.FullName;
                    manifestChecker.ProgressCallback = OnProgress;
                    manifestChecker.ErrorCallback = OnError;

                    manifestChecker.ResultCallback = OnCheckReport;

                    manifestChecker.Check();

                    if (0 != this.errors.Length)
                    {
                        ShowProgress("Errors during check.");
                    }
                    if (0 != this.warnings.Length)
                    {
                        ShowProgress("Warnings during check.");
                    }

                    // The first file checked in a directory replaces the result files there, and
                    // later files in the same directory append to them.
                    if (exportedDirectories.Contains(fi.DirectoryName))
                    {
                        skipFile = true;
                    }
                    else
                    {
                        exportedDirectories.Add(fi.DirectoryName);
                    }
                    WriteResultFile(warnings, fi.DirectoryName, "RegFreeWarnings.txt", skipFile);
                    WriteResultFile(errors, fi.DirectoryName, "RegFreeErrors.txt", skipFile);
                }
                ShowProgress(string.Format("Finished {0}.", fi.FullName));
            }

            OnProgress("RegFreeApplicationManifestCollector finished.");

            if (Pause)
            {
                Console.WriteLine("Press any key to continue");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Counts progress messages so that non-verbose mode prints one dot for every tenth
        /// message.
        /// </summary>
        int messages = 0;

        /// <summary>
        /// Verbose mode prints every message. Otherwise only messages 10, 20, 30 and so on each
        /// produce a dot.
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
                    if (0 == messages % 10)
                    {
                        Console.Write(".");
                    }
                }
            }
        }

        public void OnProgress(string message)
        {
            if (!Quiet && Verbose)
            {
                Console.WriteLine(message);
            }
        }

        public void OnError(string message)
        {
            Console.Error.WriteLine(message);
        }

        private StringBuilder errors;
        private StringBuilder warnings;

        /// <summary>
        /// Errors and warnings are buffered for the result files, while Info messages are only
        /// printed in verbose, non-quiet mode.
        /// </summary>
        public void OnCheckReport(string message, ResultType type)
        {
            if (ResultType.Error == type)
            {
                this.errors.Append(message);
                this.errors.Append("\n");
            }
            if (ResultType.Warning == type)
            {
                this.warnings.Append(message);
                this.warnings.Append("\n");

            }
            if (ResultType.Info == type)
            {
                if (!Quiet && Verbose)
                {
                    Console.WriteLine(message);
                }
            }
        }

        public void OnCollectReport(string message, ResultType type)
        {
            if (!Quiet && Verbose )
            {
                Console.WriteLine(message);
            }
        }

        private void ShowProgress(string message)
        {
            if (!Quiet)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// When not appending, an existing file is deleted first. A file is written only when there
        /// is text, so a clean check removes a stale result file from an earlier run.
        /// </summary>
        private void WriteResultFile( StringBuilder text, string directory, string fileName, bool appendFile)
        {
            if (null == text)
            {
                return;
            }
            string nameOfFile = string.Join( Path.DirectorySeparatorChar.ToString(), new string[] { directory, fileName});
            FileInfo fi = new FileInfo(nameOfFile);
            if (fi.Exists && !appendFile)
            {
                fi.Delete();
            }

            if (0 != text.Length)
            {
                StreamWriter sr = new StreamWriter(nameOfFile, appendFile);
                
                sr.Write(text.ToString());
                sr.Close();
            }
        }

        /// <summary>
        /// Non-recursive search of the directory. The pattern "*.exe" can also match longer
        /// extensions such as ".exe1", which the EndsWith test filters out.
        /// </summary>
        private void AddFiles(DirectoryInfo searchDir, string exetoExclude)
        {
            if (searchDir.Exists)
            {
                FileInfo[] files = searchDir.GetFiles("*.exe");

                foreach (FileInfo currentFile in files)
                {
                    if (currentFile.FullName.ToLower().EndsWith(".exe") &&
                        !exetoExclude.Equals(currentFile.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        filesToPatch.Add(currentFile);
                    }
                }
            }
        }


    }
}

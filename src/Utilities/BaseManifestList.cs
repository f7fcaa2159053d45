using System;
using System.Collections.Generic;
using System.IO;

namespace torneTec.Regfree.Utilities {

    /// <summary>
    /// Class providing general functionally for working with the .Net framework from a program.
    /// </summary>
    internal class BaseManifestList {
        /// <summary>
        /// The pattern "*.dll" can also match longer extensions such as ".dllx", so the results are
        /// filtered again on the exact extension, ignoring case.
        /// </summary>
        private static Predicate<FileInfo> stripDlls = delegate (FileInfo fileInfo) {
            return fileInfo.Extension.Equals(".dll", StringComparison.OrdinalIgnoreCase);
        };

        /// <summary>
        /// Null until the first scan runs. It stays null when the constructor gets an empty path,
        /// since that triggers no scan.
        /// </summary>
        private List<FileInfo> identifiedFiles;

        private NotificationHandler progressCallback;
        private NotificationHandler errorCallback;
        private ResultHandler resultCallBack;

        /// <summary>
        /// Starts empty rather than null so the setter's Equals call works on the first assignment.
        /// </summary>
        private string executable = String.Empty;

        private string lastSearchPath;
        private String searchPath = String.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executable">Path to the executable to examine</param>
        protected BaseManifestList(string executable) {
            Executable = executable;
        }

        /// <summary>
        /// Gets a list of assemblies residing in the application folder of the executable
        /// </summary>
        public List<FileInfo> IdentifiedFiles {
            get { return (identifiedFiles); }
        }

        /// <summary>
        /// Gets or sets the path to the executable to examine
        /// </summary>
        public String Executable {
            get { return executable; }

            set {
                // Only a path that differs ignoring case triggers a rescan. The same path with
                // different casing just replaces the stored text.
                if (!executable.Equals(value, StringComparison.OrdinalIgnoreCase)) {
                    executable = value;
                    // SearchPath must be set before RetrieveAssemblyList, whose UpdateAssemblies
                    // check compares against it.
                    SearchPath = Path.GetDirectoryName(value);
                    RetrieveAssemblyList();
                }
                else
                    executable = value;
            }
        }

        /// <summary>
        /// Gets the count of assemlies identified
        /// </summary>
        public int FilesToProcess {
            // Requires a completed scan, because identifiedFiles is null before one has run.
            get { return identifiedFiles.Count; }
        }

        /// <summary>
        /// Gets or sets the callback for progress notifications
        /// </summary>
        public NotificationHandler ProgressCallback {
            get { return progressCallback; }
            set { progressCallback = value; }
        }

        /// <summary>
        /// Gets or sets the callback for error notifications
        /// </summary>
        public NotificationHandler ErrorCallback {
            get { return errorCallback; }
            set { errorCallback = value; }
        }

        /// <summary>
        /// Gets or sets the callback for result notifications
        /// </summary>
        public ResultHandler ResultCallback {
            get { return resultCallBack; }
            set { resultCallBack = value; }
        }

        /// <summary>
        /// Gets or sets the current search path
        /// </summary>
        protected String SearchPath {
            get { return searchPath; }
            set { searchPath = value; }
        }

        /// <summary>
        /// Gets a value indication whether the assemblies have to update or not
        /// </summary>
        protected Boolean UpdateAssemblies {
            // Reading this property has a side effect: a true result records the current path, so
            // the next read returns false until SearchPath changes. The first read is true unless
            // SearchPath is also null.
            get {
                if (!String.Equals(lastSearchPath, SearchPath,
                                   StringComparison.OrdinalIgnoreCase)) {
                    lastSearchPath = searchPath;
                    return (true);
                }

                return (false);
            }
        }

        /// <summary>
        /// Helper routine to collect the groupings by a certain reatson and more internal with their names
        /// </summary>
        /// <param name="reasonMapping">Mapping to use and fill /creater</param>
        /// <param name="currentFile">File name of the assembly to add</param>
        /// <param name="reason">Reason for grouping used as key</param>
        protected static void AddAssemblyToDictionary(Dictionary<String, List<String>> reasonMapping,
                                                      String currentFile,
                                                      String reason) {
            // The first file for a reason creates the list. Later files with the same reason are
            // appended in order, duplicates included.
            if (!reasonMapping.ContainsKey(reason))
                reasonMapping[reason] = new List<String>();
            reasonMapping[reason].Add(currentFile);
        }

        /// <summary>
        /// Logs progress notifications via the callback
        /// </summary>
        /// <param name="message">The message to log</param>
        protected void ReportProgress(String message) {
            if (ProgressCallback != null)
                ProgressCallback(message);
        }

        /// <summary>
        /// Logs progress notifications via the callback
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="args">The arguments for the message</param>
        protected void ReportProgress(String message, params object[] args) {
            // message is a format string, so literal braces in it must be doubled. A call with no
            // args binds to the single-argument overload and skips formatting.
            ReportProgress(String.Format(message, args));
        }

        /// <summary>
        /// Logs error notifications via the callback
        /// </summary>
        /// <param name="message">The message to log</param>
        protected void ReportError(String message) {
            if (ErrorCallback != null)
                ErrorCallback(message);
        }

        /// <summary>
        /// Logs error notifications via the callback
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="args">The arguments for the message</param>
        protected void ReportError(String message, params object[] args) {
            ReportError(String.Format(message, args));
        }

        /// <summary>
        /// Logs result notifications via the callback
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="type">Result message tpe</param>
        protected void ReportResult(String message, ResultType type) {
            // Callbacks are optional; with none set, the message is dropped.
            if (ResultCallback != null)
                ResultCallback(message, type);
        }

        /// <summary>
        /// Logs error result notifications via the callback
        /// </summary>
        /// <param name="message">Result message</param>
        protected void ReportErrorResult(String message) {
            ReportResult(message, ResultType.Error);
        }

        /// <summary>
        /// Logs error result notifications via the callback
        /// </summary>
        /// <param name="message">Result message</param>
        /// <param name="args">Message arguments</param>
        protected void ReportErrorResult(String message, params object[] args) {
            ReportErrorResult(String.Format(message, args));
        }

        /// <summary>
        /// Logs warning result notifications via the callback
        /// </summary>
        /// <param name="message">Result message</param>
        protected void ReportWarningResult(String message) {
            ReportResult(message, ResultType.Warning);
        }

        /// <summary>
        /// Logs warning result notifications via the callback
        /// </summary>
        /// <param name="message">Result message</param>
        /// <param name="args">Message arguments</param>
        protected void ReportWarningResult(String message, params object[] args) {
            ReportWarningResult(String.Format(message, args));
        }

        /// <summary>
        /// Logs info result notifications via the callback
        /// </summary>
        /// <param name="message">info message</param>
        protected void ReportResult(String message) {
            ReportResult(message, ResultType.Info);
        }

        /// <summary>
        /// Logs info result notifications via the callback
        /// </summary>
        /// <param name="message">Result message</param>
        /// <param name="args">Message arguments</param>
        protected void ReportResult(String message, params object[] args) {
            // A call with exactly one ResultType argument binds to ReportResult(String,
            // ResultType), not to this formatting overload.
            ReportResult(String.Format(message, args));
        }

        /// <summary>
        /// Helper routine to get the dll type files
        /// <remarks>Only files with the extension dll will be used</remarks>
        /// </summary>
        private void RetrieveAssemblyList() {
            // When the directory is unchanged, the rescan is skipped and the previous list is
            // kept.
            if (UpdateAssemblies) {
                identifiedFiles = new List<FileInfo>();

                FileInfo mainFileInfo = new FileInfo(executable);

                // A missing executable leaves an empty list rather than null.
                if (mainFileInfo.Exists) {
                    DirectoryInfo directory = new DirectoryInfo(mainFileInfo.DirectoryName);
                    // Scans the executable's directory and all of its subdirectories.
                    identifiedFiles.AddRange(directory.GetFiles("*.dll", SearchOption.AllDirectories));
                    identifiedFiles = identifiedFiles.FindAll(stripDlls);
                }
            }
        }
    }
}

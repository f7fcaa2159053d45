/*
 * Console entry point that hands the arguments to the collector and prints a header built from
 * assembly metadata. It then shows help, stops after the header for version, or runs the
 * collection. Command-line errors are caught here: they set exit code 1, print the message and
 * reprint usage. Any other unhandled exception reaches a domain-level handler, which appends the
 * whole inner-exception chain to a log file in the temp directory and tells the user where it is.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using System.Text;
using Tornetec.RegFreeApplicationManifestCollector.Properties;

namespace Tornetec.RegFreeApplicationManifestCollector
{
    /// <summary>
    /// Main class of RegFreeApplicationManifestCollector.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Entry point.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        public static void Main(string[] args)
        {
            // The handler is attached before parsing, so failures other than CommandLineException,
            // including those raised inside Run, are written to the log file; the process still
            // terminates after the handler returns.
            var currentDomain = AppDomain.CurrentDomain;

            // catch any exceptions
            currentDomain.UnhandledException += HandleUnknownException;

            // parse command line
            try
            {
                var collectorManChecker = new RegFreeApplicationManifestCollector();
                collectorManChecker.ParseCommandLine(args);
                // Help takes precedence over version, and both skip Run, so "-? -version" prints
                // the header and usage only.
                if (collectorManChecker.ShowHelp)
                {
                    ShowApplicationHeader();
                    ShowApplicationHelp();
                }
                else if (collectorManChecker.ShowVersion)
                {
                    ShowApplicationHeader();
                }
                else
                {
                    ShowApplicationHeader();
                    collectorManChecker.Run();
                }
            }
            catch (CommandLineException e)
            {
                // Every validation failure from ParseCommandLine ends here, such as an unknown
                // switch, a missing path or a bad msil level; Run is never called in that case.
                ShowApplicationHeader();
                // output error message
                Environment.ExitCode = 1;
                Console.WriteLine(Resources.Program_Main_Commandline_error);
                Console.WriteLine(e.Message);
                Console.WriteLine(string.Empty);
                ShowApplicationHelp();
            }
        }

        private static void HandleUnknownException(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            // The log name is fixed and the file is opened for appending, so repeated failures
            // pile up in the same file, each block starting with a timestamped line.
            string fileName = Path.Combine(Path.GetTempPath(), "RegfreeapplicationManifest.log");
            var message = string.Format(CultureInfo.CurrentCulture, "{0} Execution ended with error", DateTime.Now.ToString(CultureInfo.InvariantCulture));

            using (TextWriter tw = new StreamWriter(fileName, true, Encoding.UTF8))
            {
                tw.WriteLine(message);
                // Walks from the outer exception to the innermost one, so every wrapped cause gets
                // its own message, source and stack trace block.
                for (Exception ite = e; null != ite; ite = ite.InnerException)
                {
                    tw.Write("Error message : ");
                    tw.WriteLine(ite.Message);
                    tw.Write("Error source  : ");
                    tw.WriteLine(ite.Source);
                    tw.Write("Stack trace   : ");
                    tw.WriteLine(ite.StackTrace);
                }
                tw.WriteLine();
                tw.Close();
            }

            Console.Error.WriteLine(message);
            Console.Error.WriteLine(@"See log file ""{0}"" for details", fileName);
        }

        private static void ShowApplicationHelp()
        {
            Console.WriteLine(Resources.Usage);
        }

        private static void ShowApplicationHeader()
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            var applicationName = executingAssembly.GetName().Name;
            // Prefers the file name from the assembly location over the assembly name, so a
            // location ending in "Tool.exe" prints "Tool.exe" rather than "Tool".
            if (executingAssembly.Location != null)
            {
                var fileInfo = new FileInfo(executingAssembly.Location);
                applicationName = fileInfo.Name;
            }
            var copyrightString = string.Empty;
            var versionString = string.Empty;
            var copyrightAttributes = executingAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            var versionAttributes = executingAssembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            if (copyrightAttributes.Length > 0)
            {
                copyrightString = ((AssemblyCopyrightAttribute)copyrightAttributes[0]).Copyright;
            }
            if (versionAttributes.Length > 0)
            {
                versionString = ((AssemblyFileVersionAttribute)versionAttributes[0]).Version;
            }
            Console.WriteLine(Resources.ProgramLogo, applicationName, versionString, copyrightString);
        }
    }
}

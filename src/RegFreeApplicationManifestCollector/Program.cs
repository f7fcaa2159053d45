/*
 * Console entry point: parses the command line into a RegFreeApplicationManifestCollector, then
 * either shows the usage text or runs it. Command-line errors print the exception followed by the
 * usage. Any other exception is appended to a log file in the temp folder and summarized on
 * standard error.
 */
using System;
using System.IO;
using System.Text;
using torneTec.Regfree.Utilities;
using torneTec.RegFreeApplicationManifestCollector.Properties;

namespace torneTec.RegFreeApplicationManifestCollector
{
    /// <summary>
    /// Main class holding main entry function for application
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Entry function for application.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        // -------------------------------------------------------------------------
        public static void Main(string[] args)
        {
            // The outer try catches everything the inner one does not, including an exception
            // thrown while printing help after a CommandLineException.
            try
            {
                try
                {
                    RegFreeApplicationManifestCollector application = new RegFreeApplicationManifestCollector();
                    application.ParseCommandLine(args);
                    // ShowHelp is read only after ParseCommandLine, and when it is set, Run is
                    // never called.
                    if (application.ShowHelp)
                    {
                        ShowApplicationHelp();
                    }
                    else
                    {
                        application.Run();
                    }
                }
                catch (CommandLineException ex)
                {
                    Console.WriteLine(ex.ToString());
                    ShowApplicationHelp();
                }
            }
            catch (Exception ex)
            {
                HandleUnknownException(ex);
            }
        }

        /// <summary>
        /// Handles any unknown exception and writes out all relevant exception information.
        /// </summary>
        /// <param name="e">The exception.</param>
        // ------------------------------------------------------------------------
        private static void HandleUnknownException(Exception e)
        {
            // Append mode means each failure adds a new block to the same log file in the temp
            // folder.
            string filePath = Path.Combine(Path.GetTempPath(), "RegfreeapplicationManifest.log");
            string info = string.Format("{0} Execution ended with error", DateTime.Now.ToString());
            TextWriter writer = new StreamWriter(filePath, true, Encoding.UTF8);

            try
            {
                writer.WriteLine(info);
                // Walks the InnerException chain, so the message, source and stack trace of each
                // nested exception are logged in turn.
                while (e != null)
                {
                    writer.Write("Error message : ");
                    writer.WriteLine(e.Message);
                    writer.Write("Error source  : ");
                    writer.WriteLine(e.Source);
                    writer.Write("Stack trace   : ");
                    writer.WriteLine(e.StackTrace);
                    e = e.InnerException;
                }

                writer.WriteLine();
                writer.Close();
            }
            finally
            {
                if (writer != null)
                {
                    writer.Dispose();
                }
            }

            // The console gets only the timestamped summary and the log path; the details stay in
            // the file.
            Console.Error.WriteLine(info);
            Console.Error.WriteLine(string.Format("See log file \"{0}\" for details", filePath));
        }

        /// <summary>
        /// Shows the application usage.
        /// </summary>
        // ------------------------------------------------------------------------------
        private static void ShowApplicationHelp()
        {
            Console.WriteLine(Resources.Usage);
        }
    }
}

/*
 * Keeps one append-only error log for the whole process. The static constructor sets its path by
 * assigning LogDirectory. LogError then appends a UTC-stamped entry with the exception text and
 * can echo it in a message box. If no path could be set, LogError writes nothing.
 */
using System;
using System.IO;
using System.Windows;

namespace QUARENEX
{
    public static class Logger
    {
        /// <summary>
        /// Full path of the log file; it stays null if the first directory assignment fails, which
        /// makes LogError a no-op.
        /// </summary>
        private static string LogErrorsPath { get; set; }
        static Logger()
        {
            // Load default dir
            LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elraren", "UXM PC Agent", "Logs");
        }
        public static string LogDirectory
        {
            get
            {
                return Path.GetDirectoryName(LogErrorsPath);
            }
            set
            {
                try
                {
                    // A missing folder is first swapped for an alternate default folder under
                    // CommonApplicationData if that one exists; only otherwise is the requested
                    // folder created.
                    if (!Directory.Exists(value))
                    {
                        string newValue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QUARENEX", "UXM PC Agent", "Logs");
                        if (Directory.Exists(newValue))
                        {
                            value = newValue;
                        }
                        else
                        {
                            Directory.CreateDirectory(value);
                        }
                    }

                    LogErrorsPath = Path.Combine(value, "Desktop Transaction Profile Recorder.log");
                }
                catch (Exception)
                {
                    // On failure LogErrorsPath keeps its previous value, so logging goes on to the
                    // old file or stays disabled.
                    MessageBox.Show("Cannot configure Error Log directory: " + value);
                }
            }
        }

        public static void LogError(Exception ex, string route, bool showMsgBox = true)
        {
            if (!string.IsNullOrEmpty(LogErrorsPath))
            {
                try
                {
                    // The true argument opens the file for appending, so entries accumulate across
                    // runs.
                    using (StreamWriter sw = new StreamWriter(LogErrorsPath, true))
                    {
                        sw.Write(DateTime.Now.ToUniversalTime() + " Exception on Desktop Monitor: " + route + Environment.NewLine);
                        sw.Write(ex.ToString() + Environment.NewLine + Environment.NewLine);
                        sw.Close();
                    }

                    // The box appears only after a successful write; a failed write shows the
                    // error-log message instead, even when showMsgBox is false.
                    if (showMsgBox)
                    {
                        MessageBox.Show(route + Environment.NewLine + Environment.NewLine + ex.ToString(), "Exception occured");
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Cannot write on error log: " + LogErrorsPath);
                }
            }
        }
    }
}

/*
 * Collects recording options in a dialog and, when recording starts, prepares a per-session
 * working folder and launches a recording agent. Loading the window builds a list of process names
 * on a background task. One list is cached per filter choice, so switching the filter reuses it
 * unless Refresh forces a rebuild. The start handler runs a fixed sequence: create folders, copy
 * installed files, rewrite logging settings in a properties file, write a monitor profile for the
 * selected processes, stop same-session agent instances, then start a new agent and show a sidebar
 * window. A failing step logs and returns, leaving the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Management;
using System.Security.Principal;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Runtime.CompilerServices;

namespace QUARENEX
{
    /// <summary>
    /// Interaction logic for RecordOptions.xaml
    /// </summary>
    public partial class RecordOptions : Window
    {
        //-------------------------------------------------------- 
        //           private variables 
        //-------------------------------------------------------- 
        private Task<List<string>> _cachedAllProcesses;  // Processes list item has changed
        /// <summary>
        /// Per-filter caches: this one holds the windowed-only list (filter index 0) and the field
        /// above holds all processes. Null means that filter has not been loaded yet. After a load,
        /// each is set to an already-completed task, so later awaits return at once.
        /// </summary>
        private Task<List<string>> _cachedWindowedProcesses;  // Processes list item has changed
        /// <summary>
        /// Shared by every LoadProcessList call and cancelled in OnClosing, so a running scan stops
        /// at its next check and returns the names gathered so far.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();


        /// <summary>
        /// Win32 call that maps a process id to its Terminal Services session id; here it only
        /// labels the default working folder.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool ProcessIdToSessionId(
            uint dwProcessId,
            out uint pSessionId
        );


        public RecordOptions()
        {
            InitializeComponent();

            try
            {
                uint sessionid;
                // The session id of this process is appended to the folder name, which keeps
                // sessions apart when they start in the same minute.
                ProcessIdToSessionId((uint)Process.GetCurrentProcess().Id, out sessionid);
                String session = sessionid.ToString();

                // Default working folder: a fixed base path, then local time formatted
                // yyyyMMdd_HHmm, an underscore and the session id. Two starts in the same minute
                // and session therefore share a folder. Every later step reads the path back from
                // txtTempDir.Text.
                txtTempDir.Text = @"C:\ProgramData\Elraren\UXM PC Agent\RecordSessions\" + DateTime.Now.ToString("yyyyMMdd_HHmm") + "_" + session;

                // The first process scan waits for Loaded, so the controls exist and the busy
                // indicator can be shown while it runs.
                this.Loaded += RecordOptions_Loaded;

            }
            catch (Exception ex)
            {
                // Any failure while setting the default path is logged and the window closes.
                Logger.LogError(ex, "Record options => Initalize", true);
                this.Close();
            }
        }





        /// <summary>
        /// A filter change serves the cached list for the newly selected filter and scans only if
        /// that filter has never been loaded.
        /// </summary>
        private async void cmbFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            await UpdateProcessList(false); // reset do not force rebuild
        }
        /// <summary>
        /// Refresh always rescans for the current filter and replaces that filter's cache, leaving
        /// the other filter's cache as it was.
        /// </summary>
        private async void btnRefresh_Click(object sender, RoutedEventArgs e)
        {

            await UpdateProcessList(true); // force rebuild
        }

        /// <summary>
        /// The first display always scans, because both caches are still null.
        /// </summary>
        private async void RecordOptions_Loaded(object sender, RoutedEventArgs e)
        {
            await UpdateProcessList(true); // force rebuild
        }



        /// <summary>
        /// Scans running processes on a thread-pool thread and returns distinct names, compared
        /// case-insensitively. With windowsOnly, a process whose MainWindowHandle is zero is
        /// skipped together with its children. For each kept process other than System, a WMI query
        /// finds processes whose ParentProcessId equals its id and adds their Caption. For
        /// Win32_Process, Caption is normally the executable file name with its extension, while
        /// ProcessName has none, so the list can hold both "x" and "x.exe".
        /// </summary>
        private Task<List<string>> LoadProcessList(bool windowsOnly, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                // Use HashSet to avoid duplicates and improve performance
                var uniqueProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // First pass: Get all regular processes
                foreach (var proc in Process.GetProcesses())
                {
                    // Cancellation is polled once per process here and once per child below;
                    // either check returns the partial set gathered so far.
                    if (ct.IsCancellationRequested)
                        return uniqueProcesses.ToList();

                    // If we only want processes with windows, skip if process has no main window
                    if (windowsOnly && proc.MainWindowHandle == IntPtr.Zero)
                        continue;

                    // Add the main process
                    if (!uniqueProcesses.Contains(proc.ProcessName))
                        uniqueProcesses.Add(proc.ProcessName);

                    // A process name containing this emulator frame name also adds a fixed
                    // executable name, whether or not such a process is running.
                    if (proc.ProcessName.Contains("Attachmate.Emulation.Frame"))
                    {
                        // workaround because Rocket brings a r2win.exe in C:\Temp
                        uniqueProcesses.Add("r2win.exe");
                    }


                    // Check for child processes using WMI for efficiency
                    if (proc.ProcessName != "System")
                    {
                        // A WMI failure for one process is logged, and the scan continues with the
                        // next process.
                        try
                        {
                            // Find associated processes through process ID and parent process ID
                            using (var searcher = new ManagementObjectSearcher(
                                $"SELECT * FROM Win32_Process WHERE ParentProcessId={proc.Id}"))
                            {
                                using (var results = searcher.Get())
                                {
                                    if (results.Count > 0)
                                    {
                                        foreach (ManagementObject childProc in results)
                                        {
                                            if (ct.IsCancellationRequested)
                                                return uniqueProcesses.ToList();

                                            // A child is added even when its parent would be
                                            // filtered by name, and children are not checked
                                            // against windowsOnly.
                                            var childProcessName = (string)childProc["Caption"];

                                            if (!uniqueProcesses.Contains(childProcessName))
                                                uniqueProcesses.Add(childProcessName);
                                        }
                                    }
                                }
                            }


                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex, "Record options => WMI Win32_Process ParentProcess lookup", true);
                        }
                    }
                }

                // The order follows HashSet enumeration and is not sorted.
                return uniqueProcesses.ToList();
            });
        }

        /// <summary>
        /// Turns on the busy state, reads the filter (index 0 means windowed only), then either
        /// rescans (forceReload) or serves that filter's cache, scanning and caching on a miss. The
        /// result replaces DataContext with a new ObservableCollection. Errors are logged, and the
        /// finally block re-enables the controls on every path.
        /// </summary>
        private async Task UpdateProcessList(bool forceReload)
        {
            try
            {
                // Busy on
                await Dispatcher.InvokeAsync(() =>
                {
                    pbBusy.Visibility = Visibility.Visible;
                    cmbFilter.IsEnabled = false;
                    btnRefresh.IsEnabled = false;
                });



                // Read after the busy switch; any index other than 0 selects all processes.
                bool windowsOnly = cmbFilter.SelectedIndex == 0;

                // A forced reload ignores the cache for the current filter and overwrites it with
                // the new scan.
                if (forceReload)
                {
                    // User request of last resort have to load it but complete button disabled while.
                    List<string> list = await LoadProcessList(windowsOnly, _cts.Token);
                    if (windowsOnly)
                    {
                        // Wrapping the list in a completed task lets the cached branches await it
                        // the same way they would await a running load.
                        _cachedWindowedProcesses = Task.FromResult(list);
                    }
                    else
                    {
                        _cachedAllProcesses = Task.FromResult(list);
                    }

                    // Update UI
                    DataContext = new ObservableCollection<string>(list);

                }
                else // normal user processing
                {

                    if (windowsOnly)
                    {
                        // Filter selected
                        if (_cachedWindowedProcesses != null)
                        {
                            // The cached task is already complete, so this await returns without a
                            // new scan.
                            var listProcessed = await _cachedWindowedProcesses;
                            DataContext = new ObservableCollection<string>(listProcessed);  // Update UI, no busy need

                        }
                        else
                        {
                            // load windows only list

                            var listProcessed = await LoadProcessList(windowsOnly, _cts.Token);
                            // Caches the result for the windowed filter, so the next switch back
                            // to this filter skips scanning.
                            _cachedWindowedProcesses = Task.FromResult(listProcessed);

                            // Update lisr
                            DataContext = new ObservableCollection<string>(listProcessed);
                        }
                    }
                    else
                    {

                        // All processes selected
                        if (_cachedAllProcesses != null)
                        {
                            // Cached list
                            var listProcessed = await _cachedAllProcesses;

                            // Update UI  no busy need
                            DataContext = new ObservableCollection<string>(listProcessed);
                        }
                        else
                        {
                            // Load all process list

                            var listProcessed = await LoadProcessList(windowsOnly, _cts.Token);
                            // Caches the result for the all-processes filter, so the next switch
                            // back to this filter skips scanning.
                            _cachedAllProcesses = Task.FromResult(listProcessed);

                            // Update list
                            DataContext = new ObservableCollection<string>(listProcessed);
                        }

                    }
                }


            }
            catch (Exception ex)
            {
                // Failures from the scan or the cache are logged, and the list keeps its previous
                // DataContext.
                Logger.LogError(ex, "Record options => Update process list", true);
            }
            finally
            {
                // Busy off

                await Dispatcher.InvokeAsync(() =>
                {
                    // Undoes the busy state set at the top; it also runs after an exception.
                    pbBusy.Visibility = Visibility.Collapsed;
                    cmbFilter.IsEnabled = true;
                    btnRefresh.IsEnabled = true;
                });
            }
        }





        /// <summary>
        /// Cancels any running scan first. If either cached task is still running, closing is
        /// cancelled, the method waits for one of them to finish, and it calls Close again, which
        /// re-enters this handler. Otherwise base closing proceeds at once.
        /// </summary>
        protected override async void OnClosing(CancelEventArgs e)
        {
            _cts.Cancel();


            // Wait for any pending processing to complete
            if ((_cachedAllProcesses != null && !_cachedAllProcesses.IsCompleted) ||
                (_cachedWindowedProcesses != null && !_cachedWindowedProcesses.IsCompleted))
            {
                e.Cancel = true;
                try
                {
                    // WhenAny completes as soon as the first task finishes. Exceptions from the
                    // wait are swallowed so that Close in finally still runs.
                    await Task.WhenAny(_cachedAllProcesses, _cachedWindowedProcesses);
                }
                catch { }
                finally
                {
                    Close();
                }
            }
            base.OnClosing(e);
        }


        /// <summary>
        /// Closes without setting DialogResult, so ShowDialog returns false.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


        /// <summary>
        /// Copies fileName from the parent of the current working directory into the working
        /// folder, overwriting any existing copy. It logs and returns false on any error so the
        /// caller can stop its sequence.
        /// </summary>
        private bool CopyInstalledFile(string fileName)
        {
            try
            {
                // The relative ".." is resolved against the process's current directory, not the
                // executable's folder.
                File.Copy(Path.Combine(@"..", fileName), Path.Combine(txtTempDir.Text, fileName), true);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Record options => Start Recording => Copy file: " + fileName, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true if the folder already exists or was created; CreateDirectory also creates
        /// missing parent folders. Any other outcome logs and returns false, with separate messages
        /// for the existence check and the creation.
        /// </summary>
        private bool VerifyAndCreateDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Record options => Start Recording => Create directory: " + path, true);
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Record options => Start Recording => Verify directory: " + path, true);
                return false;
            }


            return true;
        }



        /// <summary>
        /// Each step returns early on failure. The dialog stays open, and files written by earlier
        /// steps remain in place. Only full success sets DialogResult.
        /// </summary>
        private void btnStartRecording_Click(object sender, RoutedEventArgs e)
        {
            //1. Make sure temp foldes are created
            if (!VerifyAndCreateDirectory(txtTempDir.Text))
                return;

            // The copies go to the folder root, which later becomes the started agent's working
            // directory.
            if (!CopyInstalledFile("PCAgentUI.config")) return;
            if (!CopyInstalledFile("ca-certificates.crt")) return;
            if (!CopyInstalledFile("dbghelp.dll")) return;

            // The TestApps subfolder is created empty here.
            if (!VerifyAndCreateDirectory(Path.Combine(txtTempDir.Text, "TestApps"))) return;


            //2. Modify and copy PCAgentUI.properties
            string ContentOfFile = string.Empty;
            // The source is resolved against the current directory, like the copied files.
            string SourceFile = Path.Combine(@"..", "PCAgentUI.properties");

            // Read file 
            try
            {
                using (StreamReader reader = new StreamReader(SourceFile))
                {
                    ContentOfFile = reader.ReadToEnd();
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Record options => Start Recording => Read properties file: " + SourceFile, true);
                return;
            }


            // Set logging.loggers.root.level to debug
            Regex rootLevelRegex = new Regex(@"^\s*logging.loggers.root.level\s*=\s*(?<level>\S+)\s*$", RegexOptions.Multiline);

            // Multiline makes ^ and $ match per line, so every line setting the root level is
            // rewritten to debug. If no such line exists, nothing is added. The dots in the
            // pattern are unescaped and match any character.
            ContentOfFile = rootLevelRegex.Replace(ContentOfFile, "logging.loggers.root.level = debug");

            // Set logging.channels.file1.path to new folder

            Regex filePathRegex = new Regex(@"^\s*logging.channels.file1.path\s*=\s*(?<path>.+)\s*$", RegexOptions.Multiline);

            // The new value doubles each backslash of the folder path, so C:\Temp is written as
            // C:\\Temp. It points into a Logs subfolder, and the ${application.name} and
            // ${system.sessionId} placeholders are written literally, because this is not an
            // interpolated string.
            ContentOfFile = filePathRegex.Replace(ContentOfFile, "logging.channels.file1.path = " + txtTempDir.Text.Replace("\\", "\\\\") + "\\\\Logs\\\\${application.name}_${system.sessionId}.log");

            // Set logging.channels.file1.rotation size larger 
            Regex rotationRegex = new Regex(@"^\s*logging.channels.file1.rotation\s*=\s*(?<size>\d+)\s*M\s*$", RegexOptions.Multiline);

            // Only a rotation line whose value is digits followed by M is rewritten to 20 M; a
            // value in any other form stays unchanged.
            ContentOfFile = rotationRegex.Replace(ContentOfFile, "logging.channels.file1.rotation = 20 M");


            // Write file to new folder
            string DestinationFile = Path.Combine(txtTempDir.Text, "PCAgentUI.properties");

            try
            {
                // StreamWriter overwrites any existing copy in the working folder.
                using (StreamWriter writer = new StreamWriter(DestinationFile))
                {
                    writer.Write(ContentOfFile);
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Record options => Start Recording => Write copy of properties file: " + DestinationFile, true);
                return;
            }

            //3. Create/Overwrite record profile.
            String ProfileFolder = Path.Combine(txtTempDir.Text, "Profiles", "Record");

            // Profiles\Record is created under the working folder; parent folders are created as
            // needed.
            if (!VerifyAndCreateDirectory(ProfileFolder))
                return;

            String CRLF = Environment.NewLine;
            String DisabledEvents = "";
            String Separator = "";

            // The cast applies to the lifted ! of the nullable IsChecked. Each unchecked box
            // appends its event to a comma-separated list; for example, name and focus unchecked
            // give ObjectNameChange,ObjectFocus. The Separator variable only puts commas between
            // entries.
            if ((bool)!ckbxObjectNameChange.IsChecked)
            {
                DisabledEvents = "ObjectNameChange";
                Separator = ",";
            }

            if ((bool)!ckbxObjectValueChange.IsChecked)
            {
                DisabledEvents = DisabledEvents + Separator + "ObjectValueChange";
                Separator = ",";
            }

            if ((bool)!ckbxObjectFocus.IsChecked)
            {
                DisabledEvents = DisabledEvents + Separator + "ObjectFocus";
            }

            // These two events work the other way: they are opt-in and are listed in lowercase
            // only when their box is checked.
            List<String> EnabledEvents = new List<string>();

            if ((bool)ckbxObjectLocationChange.IsChecked)
            {
                EnabledEvents.Add("objectlocationchange");
            }

            if ((bool)ckbxObjectStateChange.IsChecked)
            {
                EnabledEvents.Add("objectstatechange");
            }

            String ProcessLines = "";

            // One processName element is written per selected item, each carrying the same
            // disabled and enabled lists. With nothing selected, Monitor is empty.
            foreach (String proc in lstProcesses.SelectedItems)
            {
                ProcessLines += @"      <processName value=""" + proc + @""" limit=""processName"" disabled_events=""" + DisabledEvents + @""" enabled_events=""" + String.Join(",", EnabledEvents) + @""" type=""WinHLLAPI"" />" + CRLF;
            }

            // The profile is assembled as text: a single View with a fixed timeout and name,
            // wrapping the generated process lines.
            String ProfileContent = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no""?>" + CRLF +
                    @"  <View timeout=""180"" name=""Launch"" revision=""1"" debug=""false"" > " + CRLF +
                    @"    <Monitor>" + CRLF +
                    @"      <!-- limit not used when having multiple processNames -->" + CRLF +
                                ProcessLines +
                    @"    </Monitor>" + CRLF +
                    @"  </View>";

            // The fixed file name means each start overwrites the previous profile in that folder.
            string ProfileFile = Path.Combine(ProfileFolder, "Dummy.xml");

            try
            {
                using (StreamWriter writer = new StreamWriter(ProfileFile))
                {
                    writer.Write(ProfileContent);
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Record options => Start Recording => Write profile: " + ProfileFile, true);
                return;
            }


            //4. Get the session ID.  Make sure we don't kill PCAgentUI in another session
            int SessionID = 0;

            try
            {
                // The session id limits the next step to agent instances in this user's session.
                SessionID = System.Diagnostics.Process.GetCurrentProcess().SessionId;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Record options => Start Recording => Get Session ID", true);
                return;
            }

            // 5. Close existing PCAgentUI
            bool ExistingPCAgentClosed = true;
            try
            {
                // Only instances in the current session are killed; other sessions' agents are
                // left running.
                foreach (Process p in Process.GetProcessesByName("PCAgentUI"))
                {
                    if (p.SessionId == SessionID)
                    {
                        try
                        {
                            p.Kill();
                            ExistingPCAgentClosed = true;
                        }
                        catch (Exception ex)
                        {
                            ExistingPCAgentClosed = false;
                            Logger.LogError(ex, "Record options => Start Recording => Close existing process", true);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                ExistingPCAgentClosed = false;
                Logger.LogError(ex, "Record options => Start Recording => Get processes by name \"PCAgentUI\"", true);
            }

            // Stops if enumerating or killing agent instances failed.
            if (!ExistingPCAgentClosed)
                return;

            // 6. Start new PCAgentUI with recordsession
            string PCAgentUIPath = Path.GetFullPath(Path.Combine(@"..", "PCAgentUI.exe"));

            // The Monitors subfolder is created under the working folder before the agent starts.
            string Monitors = Path.Combine(txtTempDir.Text, "Monitors");

            if (!VerifyAndCreateDirectory(Monitors))
                return;

            // GetFullPath only normalizes the path; the file's existence is not checked here.
            string UISpyPath = Path.GetFullPath(Path.Combine(@"..", "TestApps", "UISpy.exe"));

            // The path is only computed here. Its Logs folder exists once the Screenshots folder
            // below is created, because CreateDirectory makes parent folders.
            string CommentsLogFile = Path.Combine(txtTempDir.Text, "Logs", "comments.log");

            string Screenshots = Path.Combine(txtTempDir.Text, "Logs", "Screenshots");
            if (!VerifyAndCreateDirectory(Screenshots))
                return;

            try
            {
                // The agent starts with the working folder as its current directory, where the
                // copied files and the rewritten properties file are placed.
                Process PCAgentUISession = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        WorkingDirectory = txtTempDir.Text,
                        FileName = PCAgentUIPath,
                        Arguments = "/recordsession"
                    }
                };

                // Start does not wait; the new agent runs on independently of this dialog.
                PCAgentUISession.Start();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Record options => Start Recording => Start agent " + PCAgentUIPath, true);
                return;
            }



            RecorderSideBar rsb = new RecorderSideBar();
            // The sidebar receives the working folder and all paths computed above.
            rsb.Setup(txtTempDir.Text, PCAgentUIPath, UISpyPath, CommentsLogFile, Screenshots, true);
            rsb.Show();

            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            this.DialogResult = true;
        }

    }

}

/*
 * Drives a recording session from a sidebar docked at the right screen edge. Setup stores the
 * cloned agent's paths and whether recording starts at once, and the buttons then start or stop
 * the agent process, add timestamped comments, capture the whole desktop, or launch the inspect
 * tool. Running is the shared flag: it turns true only after the agent starts, and false only
 * after the kill pass succeeds. The pause/start button's text and image always change together
 * with it. Closing stops the agent if it is running, asks through FinishRecording what to do with
 * the recording, carries out that choice and closes the sidebar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Windows;

namespace QUARENEX
{
    /// <summary>
    /// This window will work as the controller of the monitor
    /// </summary>
    public partial class RecorderSideBar
    {
        /// <summary>
        /// These fields stay empty or false until Setup is called, and every button handler reads
        /// at least one of them, so Setup must run before the user can click anything.
        /// </summary>
        private string ClonedAgentDirectory = "";
        private string ClonedAgentPath = "";
        private string InspectAppPath = "";
        private string CommentsLogPath = "";
        private string ScreenshotsPath = "";
        /// <summary>
        /// Decides whether the pause/start, close and inspect handlers first have to kill the
        /// running agent process.
        /// </summary>
        private bool Running;

        public RecorderSideBar()
        {
            this.InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Passing ABEdge.None undoes the right-edge docking set in Window_Loaded, so the
            // screen space reserved for the sidebar is given back when the window closes.
            WpfAppBar.AppBarFunctions.SetAppBar(this, WpfAppBar.ABEdge.None, this.container, true);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Docks the window as an app bar on the right edge, using the container element as its
            // content.
            WpfAppBar.AppBarFunctions.SetAppBar(this, WpfAppBar.ABEdge.Right, this.container, true);
        }

        /// <summary>
        /// Each message is always set together with its matching image: Stop.png while recording
        /// and Start.png while paused.
        /// </summary>
        private const string RunningMessage = "Recording, Click to pause";
        private const string PausedMessage = "Paused, click to start recording";

        /// <summary>
        /// Setup of the PCAgent monitor side bar.
        /// </summary>
        /// <param name="clonedAgentDirectory">Cloned agent <b>directory</b> path that will be monitored.</param>
        /// <param name="clonedAgentPath">Cloned agent<b>exe</b> path that will be monitored.</param>
        /// <param name="inspectAppPath">Path where UISpy.exe is located.</param>
        /// <param name="commentsLogPath">Path where comments will be saved.</param>
        /// <param name="screenshotsPath">Path where screenshots will be saved.</param>
        /// <param name="running">Indicate if the recording session should be started immediately or wait for user action.</param>
        public void Setup(string clonedAgentDirectory, string clonedAgentPath, string inspectAppPath, string commentsLogPath, string screenshotsPath, bool running)
        {
            // Setup local variables according with the parameters
            this.ClonedAgentDirectory = clonedAgentDirectory;
            this.ClonedAgentPath = clonedAgentPath;
            this.InspectAppPath = inspectAppPath;
            this.CommentsLogPath = commentsLogPath;
            this.ScreenshotsPath = screenshotsPath;
            this.Running = running;

            if (!Running)
            {
                // If it does not start running, start button should show as paused.
                this.txtPauseStart.Text = PausedMessage;
                // The relative URI is resolved against the application's own resources or folder,
                // not against the cloned agent directory.
                var uri = new Uri("Images\\Start.png", UriKind.Relative);
                imgPauseStart.Source = new System.Windows.Media.Imaging.BitmapImage(uri);
            }
        }

        /// <summary>
        /// This method will compress the last recording, and stores it in the folder selected by the user. Executables and libraries are left out.
        /// </summary>
        private void CompressAndStoreRecording()
        {
            // Ask the user the destination folder
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            // If the user cancels this dialog, no zip is written, but the main window below is
            // still shown.
            dialog.Description = "Select the location where the .ZIP file should be saved.";
            dialog.ShowNewFolderButton = true;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {

                // Generate the zip file path
                var zipFilePath = Path.Combine(dialog.SelectedPath, "UXM_Recording_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".zip");

                // The rules are matched case-sensitively against bare file names only, so
                // "agent.exe" is left out while "agent.EXE" would be kept. No directory exclusions
                // are passed, so every subfolder is walked.
                List<Regex> exclude = new List<Regex> 
                { 
                    new Regex(@"\.exe$"),
                    new Regex(@"\.dll$")
                };

                try
                {
                    // FileMode.Create overwrites an existing file of the same name, which happens
                    // when two recordings are stored to the same folder within the same minute.
                    using (FileStream zipToOpen = new FileStream(zipFilePath, FileMode.Create))
                    {
                        // Disposing the archive writes its central directory, so the success
                        // notice below is only shown after the zip is complete.
                        using (ZipArchive zip = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
                        {
                            // Throws if the cloned directory no longer exists; the catch below
                            // then reports the failure instead of the success notice.
                            zip.ZipDirectoryWithExclusions(ClonedAgentDirectory, exclude);
                        }
                        new FadingNotification { Message = "Your recording was compressed and stored to file:\n" + zipFilePath };
                    }
                }
                catch (System.Exception ex)
                {
                    new FadingNotification { Message = "An error ocurred during the compression of your recording." };
                    Logger.LogError(ex, "Record side bar => Stop & Exit => Compress and store recording", true);
                }
            }
            // Show the main window, also when the user cancels or the compression fails
            MainWindow mw = new MainWindow { };
            mw.Show();
        }
        /// <summary>
        /// This method will create a Transaction profile from the cloned directory where the applications register the steps.         
        /// </summary>
        private void CreateTransactionProfiles()
        {
            try
            {
                // Show the main window 
                MainWindow mw = new MainWindow { };
                // The main window is built here but not shown by this method; an exception from
                // either its constructor or the profile creation ends up in the catch below.
                mw.CreateTransactionProfileFromFolder(this.ClonedAgentDirectory);
            }
            catch (System.Exception ex)
            {
                new FadingNotification { Message = "An error ocurred while creating the transaction profile." };
                Logger.LogError(ex, "Record side bar => Stop & Exit => Create transaction profiles", true);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (this.Running)
            {
                // Only agent instances in this logon session are stopped, so the same program
                // running for other users on the machine is left alone.
                var currentSession = Process.GetCurrentProcess().SessionId;
                try
                {
                    // A failed kill is reported and the loop moves on to the next instance; only a
                    // failure to list processes skips the whole pass.
                    foreach (Process p in Process.GetProcessesByName("PCAgentUI"))
                    {
                        if (p.SessionId == currentSession)
                        {
                            try
                            {
                                p.Kill();
                            }
                            catch (System.Exception ex)
                            {
                                new FadingNotification { Message = "Cannot close existing UI Agent process: " + p.ProcessName };
                                Logger.LogError(ex, "Record side bar => Close => kill " + p.ProcessName, true);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    new FadingNotification { Message = "Cannot get UI Agent process" };
                    Logger.LogError(ex, "Record side bar => Close => Get processes by name \"PCAgentUI\"", true);
                }



            }

            // Show the finish recording window to let the user decide what option to take
            FinishRecording getOptions = new FinishRecording { };
            // FinishRecording sets Action to CloseRecorder in its constructor, so closing that
            // dialog without pressing a button leads to the default branch.
            getOptions.ShowDialog();

            // The dialog result is ignored; only Action picks the branch. Every branch ends with
            // this.Close, which triggers Window_Closing and undocks the sidebar.
            switch (getOptions.Action)
            {
                case RecorderAction.CreateTransactionProfiles:
                    this.CreateTransactionProfiles();
                    break;
                case RecorderAction.CompressAndStoreRecording:
                    this.CompressAndStoreRecording();
                    break;
                // The compress branch shows the main window itself, and the transaction branch
                // hands the work to a new MainWindow, so no branch shows it twice.
                case RecorderAction.CloseRecorder:
                default:
                    // Show the main window 
                    MainWindow mw = new MainWindow { };
                    mw.Show();
                    break;
            }

            // Close this window
            this.Close();
        }

        /// <summary>
        /// This method will turn pause or star to record, depending the current status.
        /// </summary>
        private void btnPauseStart_Click(object sender, RoutedEventArgs e)
        {

            // Pausing kills the agent because recording only happens while that process is alive;
            // starting again launches a new instance.
            if (Running)
            {
                var currentSession = Process.GetCurrentProcess().SessionId;
                // Starts as true, so when no agent is found in this session nothing needs stopping
                // and the state still switches to paused.
                var killed = true;
                try
                {
                    foreach (Process p in Process.GetProcessesByName("PCAgentUI"))
                    {
                        if (p.SessionId == currentSession)
                        {
                            try
                            {
                                p.Kill();
                                killed = true;
                            }
                            catch (System.Exception ex)
                            {
                                killed = false;
                                new FadingNotification { Message = "Cannot close existing UI Agent process: " + p.ProcessName };
                                Logger.LogError(ex, "Record side bar => Pause => kill " + p.ProcessName, true);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    killed = false;
                    new FadingNotification { Message = "Cannot get UI Agent process" };
                    Logger.LogError(ex, "Record side bar => Pause => Get processes by name \"PCAgentUI\"", true);
                }

                // On failure Running stays true and the button keeps its recording look, so the
                // user can click again to retry.
                if (killed)
                {
                    Running = false;
                    this.txtPauseStart.Text = PausedMessage;
                    var uri = new Uri("Images\\Start.png", UriKind.Relative);
                    imgPauseStart.Source = new System.Windows.Media.Imaging.BitmapImage(uri);
                }

            }
            else
            {
                var started = false;
                try
                {
                    // The agent is started with the "/recordsession" argument and the cloned
                    // directory as its working folder. started is set only if Process.Start
                    // returns without throwing.
                    Process.Start(new ProcessStartInfo(this.ClonedAgentPath, "/recordsession") { WorkingDirectory = this.ClonedAgentDirectory });
                    started = true;
                }
                catch (System.Exception ex)
                {
                    new FadingNotification { Message = "Cannot start UI Agent process: " + this.ClonedAgentPath };
                    Logger.LogError(ex, "Record side bar => Start " + this.ClonedAgentPath, true);
                }
                if (started)
                {
                    Running = true;
                    this.txtPauseStart.Text = RunningMessage;
                    var uri = new Uri("Images\\Stop.png", UriKind.Relative);
                    imgPauseStart.Source = new System.Windows.Media.Imaging.BitmapImage(uri);
                }


            }

        }

        /// <summary>
        /// Asks the user a comment and stores it
        /// </summary>
        private void btnAddComment_Click(object sender, RoutedEventArgs e)
        {

            AddCommentDialog addCommentDialog = new AddCommentDialog { };
            // ShowDialog returns a nullable bool, and GetValueOrDefault treats null the same as
            // cancel.
            if (addCommentDialog.ShowDialog().GetValueOrDefault())
            {
                var comment = addCommentDialog.Comment;
                // Empty or whitespace-only comments are dropped without any notice.
                if (!String.IsNullOrWhiteSpace(comment))
                {
                    try
                    {
                        // Save in the comment file
                        using (StreamWriter sw = File.AppendText(this.CommentsLogPath))
                        {
                            // Each comment becomes one line of the form "yyyyMMdd_HHmmss - text"
                            // in UTC. AppendText creates the file if it is missing, and the using
                            // block flushes and closes the file after every comment.
                            var now = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                            sw.WriteLine(now + " - " + comment);
                        }
                        new FadingNotification { Message = "A new comment was added to\n" + this.CommentsLogPath };
                    }
                    catch (System.Exception ex)
                    {
                        new FadingNotification { Message = "An error ocurred when adding the comment to\n" + this.CommentsLogPath };
                        Logger.LogError(ex, "Record side bar => Add comment to " + this.CommentsLogPath, true);
                    }
                }
            }
        }

        /// <summary>
        /// Takes a new screenshot of the current screen
        /// </summary>
        private void btnScreenshot_Click(object sender, RoutedEventArgs e)
        {
            /* Let's get the correct snapshot size */
            var left = 0;
            var top = 0;
            var width = 0;
            var height = 0;

            // Builds the bounding box of all monitors. For example, with screens at
            // (0,0,1920,1080) and (-1280,0,1280,1024): left becomes -1280, top stays 0, width
            // becomes 1920 and height 1080. After subtracting left and top, the capture is 3200 by
            // 1080, starting at x = -1280.
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
            {
                // Check left positions
                System.Drawing.Rectangle r = s.Bounds;
                if (r.Left < left)
                {
                    left = r.Left;
                }
                // Check top positions
                if (r.Top < top)
                {
                    top = r.Top;
                }
                // Check right positions
                if (r.Left + r.Width > width) width = r.Left + r.Width;

                // Check bottom positions
                if (r.Top + r.Height > height) height = r.Top + r.Height;

            }
            // The desktop spans from the left-most to the right-most edge, and from the top-most to the bottom-most one
            width -= left;
            height -= top;
            // let's save the screenshot to log 
            var fileName = Path.Combine(this.ScreenshotsPath, DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + ".png");
            // The file name is the UTC time to the second, placed in the screenshots folder.
            try
            {
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height))
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    // Opacity is set to zero so the sidebar is transparent while the screen is
                    // copied. Every exit path, successful or failed, sets it back to 1.0.
                    this.Opacity = 0.0;
                    // Copies from the desktop's top-left corner (left, top) into the bitmap at
                    // 0,0, so monitors at negative coordinates are included.
                    g.CopyFromScreen(left, top, 0, 0, bitmap.Size);
                    try
                    {
                        bitmap.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    catch (System.Exception ex)
                    {
                        this.Opacity = 1.0;
                        new FadingNotification { Message= "An error ocurrend while saving a screenshot to\n" + fileName };
                        Logger.LogError(ex, "Record side bar => Screenshot => Save screenshot to:" + fileName, true);
                        // Returning here skips the success notice; the using blocks still dispose
                        // the bitmap and the graphics object.
                        return;
                    }
                    this.Opacity = 1.0;
                }
                new FadingNotification { Message = "A screenshot was saved to\n" + fileName };
            }
            catch (System.Exception ex)
            {
                this.Opacity = 1.0;
                new FadingNotification { Message = "An error ocurrend while getting screenshot" };
                Logger.LogError(ex, "Record side bar => Screenshot => Get screenshot", true);
                return;
            }
        }
 

        /// <summary>
        /// Launches the UISpy.exe application
        /// </summary>
        private void btnInspect_Click(object sender, RoutedEventArgs e)
        {
            // The check comes first so that a missing inspect tool leaves a running recording
            // untouched.
            if (!File.Exists(this.InspectAppPath))
            {
                MessageBox.Show("The application UISpy.exe is not avaiable: " + InspectAppPath);
                return;
            }

            // These are the same pause steps as in btnPauseStart_Click, so the inspect tool's own
            // clicks are not recorded by the agent.
            if (Running)
            {
                var currentSession = Process.GetCurrentProcess().SessionId;
                var killed = true;
                try
                {
                    foreach (Process p in Process.GetProcessesByName("PCAgentUI"))
                    {
                        if (p.SessionId == currentSession)
                        {
                            try
                            {
                                p.Kill();
                                killed = true;
                            }
                            catch (System.Exception ex)
                            {
                                killed = false;
                                new FadingNotification { Message = "Cannot close existing UI Agent process: " + p.ProcessName };
                                Logger.LogError(ex, "Record side bar => Inspect => kill " + p.ProcessName, true);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    killed = false;
                    new FadingNotification { Message = "Cannot get UI Agent process" };
                    Logger.LogError(ex, "Record side bar => Inspect => Get processes by name \"PCAgentUI\"", true);
                }

                if (killed)
                {
                    Running = false;
                    this.txtPauseStart.Text = PausedMessage;
                    var uri = new Uri("Images\\Start.png", UriKind.Relative);
                    imgPauseStart.Source = new System.Windows.Media.Imaging.BitmapImage(uri);
                }
            }

            // The inspect tool is launched even if pausing failed; that failure was already
            // reported above.
            try
            {
                 Process.Start(this.InspectAppPath);
            }
            catch (System.Exception ex)
            {
                new FadingNotification { Message = "Cannot start UISpy.exe application: " + this.InspectAppPath }; 
                Logger.LogError(ex, "Record side bar => Inspect => Start " + this.InspectAppPath, true);
                return;
            }
        }
    }
}

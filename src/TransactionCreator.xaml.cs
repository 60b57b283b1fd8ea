/*
 * Lets the user pick a recording folder and lists what its agent log files recorded: rule state
 * changes go to lvProfileRules and JSON events go to lvEvents. Opening a folder clears both lists,
 * recursively registers each file whose path contains ".log", then rescans each one from the
 * start; only paths containing the agent's name are parsed. Each MonitoredFile keeps a byte offset
 * and line count, so a further read continues where the last one stopped. fileParserLock guards
 * the dictionary, and a double-clicked event is handed to a rule editor.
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
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using System.Management;
using System.Security.Principal;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Globalization;

namespace QUARENEX
{
    /// <summary>
    /// Interaction logic for TransactionCreator.xaml
    /// </summary>
    public partial class TransactionCreator : Window
    {
        /// <summary>
        /// Keyed by full file path; entries come from the folder scan or from MonitorLogFile.
        /// </summary>
        private Dictionary<string, MonitoredFile> monitoredFiles = new Dictionary<string, MonitoredFile>();
        /// <summary>
        /// OpenRecording holds this lock while calling MonitorLogFile, which takes it again; C#
        /// lock is reentrant on the same thread.
        /// </summary>
        private object fileParserLock = new object();
        /// <summary>
        /// Starts as the opened recording folder and is then replaced by whatever folder the rule
        /// editor last used.
        /// </summary>
        private string profileFilesFolder = "";
        private string selectedProfileFilename = "";

        public TransactionCreator()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The dialog starts in the common application data folder, steps into the agent's folder
        /// only if it exists, and then into RecordSessions only if that exists.
        /// </summary>
        private void OpenRecording_Click(object sender, RoutedEventArgs e)
        {
            // show dialog to select recording
            using (var dialog = new CommonOpenFileDialog())
            {
                String FolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                if (Directory.Exists(FolderPath + "\\Elraren\\UXM PC Agent\\"))
                {
                    FolderPath = FolderPath + "\\Elraren\\UXM PC Agent\\";
                }
                if (Directory.Exists(FolderPath + "RecordSessions"))
                {
                    FolderPath = FolderPath + "RecordSessions";
                }

                dialog.Title = "Select recording directory";
                dialog.IsFolderPicker = true;

                dialog.InitialDirectory = FolderPath;

                // The recording opens only when the user confirms a folder.
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    OpenRecording(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Reads the events of the recording in the folder.
        /// </summary>
        public void OpenRecording(string path)
        {
            lvEvents.Items.Clear();
            lvProfileRules.Items.Clear();
            monitoredFiles.Clear();
            // Opening a folder resets the rule editor's starting folder to the recording folder.
            profileFilesFolder = path;

            // Registers every log file first; the loop below then parses them.
            ProcessRecordingFolder(path);

            lock (fileParserLock)
            {
                // loop through alll dict stream objects and reset position back to 0
                foreach (KeyValuePair<string, MonitoredFile> item in monitoredFiles)
                {
                    // Zeroing the offset and line count makes the next read start from the first
                    // byte.
                    item.Value.Position = 0;
                    item.Value.LastLineRead = 0;
                    // Files whose path lacks the agent's name return at once inside this call and
                    // stay unparsed.
                    MonitorLogFile(item.Value.FullPath);
                }
            }

        }

        /// <summary>
        /// Recursive. The ".log" test is a substring match on the whole path, so it also catches
        /// names like x.log.1 and files inside any folder whose name contains ".log". Files
        /// registered again overwrite their earlier entry.
        /// </summary>
        private void ProcessRecordingFolder(string path)
        {
            // Just to make sure all files are "read in" for later sync

            foreach (var file in Directory.GetFiles(path))
            {
                if (file.Contains(".log"))
                {
                    var monfile = new MonitoredFile();
                    monfile.FullPath = file;
                    monfile.Filename = Path.GetFileName(file);
                    monfile.LastLineRead = 0;
                    monfile.Position = 0;
                    monfile.Content = "";

                    monitoredFiles[file] = monfile;



                }
            }


            foreach (var directory in Directory.GetDirectories(path))
            {
                ProcessRecordingFolder(directory);

            }
        }


        /// <summary>
        /// Reads one file from its saved byte offset to the end, counts and appends each line to
        /// Content, and dispatches it. A "new state:" line from a state machine source becomes a
        /// rule row; other lines with the JSON marker become events. It then saves the new offset
        /// and adds an unknown path to the dictionary.
        /// </summary>
        private void MonitorLogFile(string FullPath)
        {

            if (!FullPath.Contains("PCAgentUI")) return;

            lock (fileParserLock)
            {

                MonitoredFile mon;
                bool AddFile = false;

                // An unknown path gets a new entry starting at offset 0; it is added only after
                // the read completes.
                if (!monitoredFiles.TryGetValue(FullPath, out mon))
                {
                    // Setup and monitor files from the begining.
                    // overkill but does not hurt
                    mon = new MonitoredFile();
                    mon.FullPath = FullPath;
                    mon.Filename = Path.GetFileName(FullPath);
                    mon.LastLineRead = 0;
                    mon.Position = 0;
                    mon.Content = "";

                    AddFile = true;
                }





                // Polls up to 101 times, 10 ms apart (about one second), for the file to appear.
                // If it never does, the open below throws.
                for (int fileExistsRetry = 0; fileExistsRetry <= 100; fileExistsRetry++)
                {
                    // make sure the file exists before continuing
                    if (File.Exists(FullPath))
                    {
                        break;
                    }

                    Thread.Sleep(10);
                }



                // FileShare.ReadWrite allows reading while the agent still has the file open for
                // writing.
                using (FileStream fs = new FileStream(FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {

                    fs.Seek(mon.Position, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(fs))
                    {
                        string line;

                        while ((line = reader.ReadLine()) != null)
                        {
                            mon.LastLineRead++;

                            mon.Content = mon.Content + line + "\r\n";

                            // Match rule state changes
                            if (line.Contains("new state:"))
                            {
                                if (line.Contains("StateMachine:") || line.Contains("StateMachineManager:"))
                                {
                                    // StateMachineManager: [Debug] TAC - "NEW TRANSACTION" Session ID: 878, RuleID: 20, Statemachine 'Recording2:new_transaction_rule', new state: 1 (new state), took: 1162 ms

                                    Regex regex;
                                    if (line.Contains(", took"))
                                    {
                                        // Groups: 1 rule id, 2 profile, 3 rule, 4 state name, 5
                                        // time in ms. The sample line above gives 20, Recording2,
                                        // new_transaction_rule, "new state" and 1162. The state
                                        // number must be a single digit.
                                        regex = new Regex(@"RuleID: ([\d]*),.*Statemachine '(.*):(.*)', new state: [\d] \((.*)\), took: ([\d]*) ms");
                                    }
                                    else
                                    {
                                        // The same pattern without the trailing took part, so it
                                        // has one group fewer.
                                        regex = new Regex(@"RuleID: ([\d]*),.*Statemachine '(.*):(.*)', new state: [\d] \((.*)\)");
                                    }

                                    var matches = regex.Matches(line);

                                    foreach (Match match in matches)
                                    {
                                        int rule_id = 0;
                                        string state_machine;
                                        string rule;
                                        int matching_time = 0;
                                        DateTime? captured_at_dt = null;

                                        state_machine = match.Groups[2].Value;
                                        rule = match.Groups[3].Value;

                                        int.TryParse(match.Groups[1].Value, out rule_id);

                                        // get date from line.
                                        var timestamp_str = line.Substring(0, 23); // Get the first 23 characters

                                        string new_state = match.Groups[4].Value;

                                        // Groups.Count counts the pattern's groups, not the
                                        // successful ones. It is 6 only for the took pattern;
                                        // otherwise Took stays 0.
                                        if (match.Groups.Count >= 6) // the first group is the full match
                                        {
                                            int.TryParse(match.Groups[5].Value, out matching_time);
                                        }

                                        // The line's first 23 characters must match yyyy-MM-dd
                                        // HH:mm:ss.fff exactly; otherwise Time stays null.
                                        try
                                        {
                                            // Parse the string into a DateTime object
                                            captured_at_dt = DateTime.ParseExact(timestamp_str, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                                        }
                                        catch (FormatException)
                                        {
                                        }

                                        AddToList(lvProfileRules, new { Time = captured_at_dt, RuleId = rule_id, Profile = state_machine, Rule = rule, NewState = new_state, Took = matching_time });
                                    }

                                    // A state-change line is never also parsed as a JSON event.
                                    continue;
                                }
                            }

                            // Match all other events.
                            if (!line.Contains("StateMachine: [Debug] MatchRules") && !line.Contains("RuleCondition: [Debug]"))
                            {
                                // Match-rule and rule-condition debug lines are skipped. Of the
                                // rest, only lines with the manager's debug brace marker carry
                                // JSON, taken from the space before the first " {".
                                if (line.Contains("StateMachineManager: [Debug] {"))
                                {
                                    ParseJsonEvent(line.Substring(line.IndexOf(" {")));

                                }


                            }






                        }

                        // After reading to the end, the stream position is at the end of the file,
                        // so the next call starts after the last byte read.
                        mon.Position = fs.Position;


                        reader.Close();


                        if (AddFile)
                        {
                            monitoredFiles.Add(FullPath, mon);
                        }
                        return;

                    }





                }
            }
        }


        /// <summary>
        /// Deserializes the text into an Event; any failure silently drops the line.
        /// </summary>
        private void ParseJsonEvent(string json)
        {

            try
            {
                Event evt = JsonConvert.DeserializeObject<Event>(json);


                AddToList(lvEvents, evt);
            }
            catch (Exception)
            {
            }

        }


        /// <summary>
        /// Invoke marshals the add to the list's UI thread and blocks until it is done. A
        /// TaskCanceledException, raised when the dispatcher is shutting down, drops the item.
        /// </summary>
        private void AddToList(ListView list, object item)
        {
            try
            {
                list.Dispatcher.Invoke(() => {

                    list.Items.Add(item);

                });
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                // if task already canceled for some reason exclude this
            }
        }

        /// <summary>
        /// Opens the event double-clicked as a start/stop rule, in the profiles folder that the last rule used.
        /// </summary>
        private void lvEvents_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Event evt = lvEvents.SelectedItem as Event;
            // A double-click that does not land on an Event item does nothing.
            if (evt == null) return;

            CreateXMLStartStopRule createRule = new CreateXMLStartStopRule();
            createRule.CreateXMLStartStopRuleFromEvent(evt, profileFilesFolder, selectedProfileFilename);

            // The folder and profile file the editor ended on become the starting point for the
            // next double-click.
            profileFilesFolder = createRule.profileFilesFolder;
            selectedProfileFilename = createRule.selectedProfileFilename;
        }




    }




}

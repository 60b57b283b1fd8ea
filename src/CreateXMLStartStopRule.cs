/*
 * Builds a rule, from one captured event, that moves a profile's state to start, complete or
 * incomplete, and either copies it to the clipboard as XML text or appends it to a chosen profile
 * file. CreateXMLStartStopRuleFromEvent fills the type box and the property list from the event,
 * scans the profiles folder recursively for profile XML files, selects the requested profile and
 * shows the window modally. Each loaded Profile caches the highest rule id per state, and both
 * buttons take the next id from that cache. Adding to a file also advances the cache, so later
 * adds in the same session get fresh ids.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Web;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace QUARENEX
{
    /// <summary>
    /// Interaction logic for CreateXMLStartStopRule.xaml
    /// </summary>
    /// 
    public partial class CreateXMLStartStopRule : Window
    {
        /// <summary>
        /// One editable row of the property list: Selected decides whether the row becomes a
        /// RuleCondition, Property and Match become its property and match attributes, and Value is
        /// the event's value to compare against.
        /// </summary>
        public class SelectProperty
        {
            public bool Selected { get; set; }
            public string Value { get; set; }
            public string Match { get; set; }
            public string Property { get; set; }
        }
            
        public string profileFilesFolder = "";
        public string selectedProfileFilename = "";
        private Event evt;
        public ObservableCollection<Profile> profiles = new ObservableCollection<Profile>();
        public ObservableCollection<SelectProperty> properties = new ObservableCollection<SelectProperty>();
        public CreateXMLStartStopRule()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets up and shows the window; it blocks in ShowDialog until the window closes, so the
        /// caller's next line runs only after the user is done.
        /// </summary>
        public void CreateXMLStartStopRuleFromEvent(Event evt, string profileFilesFolder, string selectedProfileFilename)
        {

            this.evt = evt;
            this.profileFilesFolder = profileFilesFolder;
            this.selectedProfileFilename = selectedProfileFilename;

            txtType.Text = evt.type;

            profiles.Clear();
            ProcessProfilesFolder(profileFilesFolder);
            CbxProfiles.DataContext = profiles;
            // Defaults to the first profile, then the loop moves the selection to the profile
            // whose path equals the requested one, if any. The loop compares against the
            // parameter, which keeps its passed value even if the selection handler rewrites the
            // field.
            CbxProfiles.SelectedIndex = 0;
            if(!String.IsNullOrEmpty(selectedProfileFilename))
            {
                for(int i = 0; i< profiles.Count; i++)
                {
                    if(profiles[i].FullFilename == selectedProfileFilename)
                    {
                        CbxProfiles.SelectedIndex = i;
                        break;
                    }
                }
            }

            // The first six properties start checked and the rest unchecked; the order here is the
            // order of the conditions in the generated rule.
            properties.Clear();

            properties.Add(new SelectProperty() { Selected = true, Property = "role", Match = "equals", Value = evt.role });
            properties.Add(new SelectProperty() { Selected = true, Property = "name", Match = "equals", Value = evt.name });
            properties.Add(new SelectProperty() { Selected = true, Property = "value", Match = "equals", Value = evt.value });
            properties.Add(new SelectProperty() { Selected = true, Property = "eventClass", Match = "equals", Value = evt.eventClass });
            properties.Add(new SelectProperty() { Selected = true, Property = "firstNonChildWindowTitle", Match = "equals", Value = evt.firstNonChildWindowTitle });
            properties.Add(new SelectProperty() { Selected = true, Property = "firstNonChildWindowClass", Match = "equals", Value = evt.firstNonChildWindowClass });
            properties.Add(new SelectProperty() { Selected = false, Property = "parentFormTitle", Match = "equals", Value = evt.parentFormTitle });
            properties.Add(new SelectProperty() { Selected = false, Property = "parentFormClass", Match = "equals", Value = evt.parentFormClass });
            properties.Add(new SelectProperty() { Selected = false, Property = "vkey", Match = "equals", Value = evt.vkey });
            properties.Add(new SelectProperty() { Selected = false, Property = "keyCode", Match = "equals", Value = evt.keyCode });
            properties.Add(new SelectProperty() { Selected = false, Property = "processName", Match = "equals", Value = evt.processName });
            properties.Add(new SelectProperty() { Selected = false, Property = "parentRole", Match = "equals", Value = evt.parentRole });
            properties.Add(new SelectProperty() { Selected = false, Property = "parentName", Match = "equals", Value = evt.parentName });
            properties.Add(new SelectProperty() { Selected = false, Property = "parentValue", Match = "equals", Value = evt.parentValue });

            lvProperties.DataContext = properties;

            this.ShowDialog();

            
        }

        /// <summary>
        /// Walks the folder tree depth first, handling a folder's files before its subfolders.
        /// Errors from listing a folder are not caught here; only per-file failures are logged, by
        /// ProcessProfile.
        /// </summary>
        private void ProcessProfilesFolder(string path)
        {
            var files = System.IO.Directory.GetFiles(path);
            foreach(var file in files)
            {
                ProcessProfile(file);
            }

            var directories = System.IO.Directory.GetDirectories(path);
            foreach (var directory in directories)
            {
                ProcessProfilesFolder(directory);
            }
        }

        private void ProcessProfile(string fileName)
        {
            // A file is read only if its full path contains Profiles (case-sensitive) and it ends
            // in .xml, so any file under a Profiles folder qualifies; Builtin_BrowserPlugin.xml is
            // skipped.
            if(!fileName.Contains("Profiles") || !fileName.EndsWith(".xml") || fileName.EndsWith("Builtin_BrowserPlugin.xml"))
            {
                return;
            }

            try
            {

                // Only the first View element of a file becomes a Profile. A file with no View
                // makes First throw, and that file is then logged and skipped like any other load
                // or parse error.
                var profile = XDocument.Load(new System.IO.MemoryStream(Encoding.UTF8.GetBytes(System.IO.File.ReadAllText(fileName))))
                    .Descendants("View")
                    .Select(view => new Profile()
                        {
                            FullFilename = fileName,
                            Name = view.Attribute("name").Value,
                            Monitor = new Monitor
                            {
                                ProcessNames = view.Element("Monitor").Elements("processName")
                                .Select(x => x.Attribute("value").Value).ToList()
                            },
                            LastStartId = view?.Elements("StateRuleGroups")
                                .DefaultIfEmpty()
                                .Elements("StateRuleGroup")
                                .DefaultIfEmpty()
                                .Where(x => x?.Attribute("to")?.Value == "start")
                                .DefaultIfEmpty()
                                .Elements("Rule")
                                .DefaultIfEmpty()
                                .Select(rule =>
                                {
                                    // The DefaultIfEmpty steps turn a missing StateRuleGroups, a
                                    // missing start group or an empty group into a single null
                                    // rule, which maps to 100. So a profile without start rules
                                    // yields LastStartId 100 and a first new id of 101. Otherwise
                                    // the highest id wins: ids 101 and 105 give 105, so the next
                                    // rule is 106. A rule without an id also counts as 100, and a
                                    // non-numeric id throws, which drops the whole file.
                                    return int.Parse(rule == null || rule.Attribute("id")?.Value == null ? "100" : rule.Attribute("id").Value);
                                })
                                .Max() ?? 0,
                            LastCompleteId = view?.Elements("StateRuleGroups")
                                .DefaultIfEmpty()
                                .Elements("StateRuleGroup")
                                .DefaultIfEmpty()
                                .Where(x => x?.Attribute("to")?.Value == "complete")
                                .DefaultIfEmpty()
                                .Elements("Rule")
                                .DefaultIfEmpty()
                                .Select(rule =>
                                {
                                    // Same scheme for complete rules, with 200 when there is no
                                    // rule, so the first complete rule gets 201.
                                    return int.Parse(rule == null || rule.Attribute("id")?.Value == null ? "200" : rule.Attribute("id").Value);
                                })
                                .Max() ?? 0,
                            LastIncompleteId = view?.Elements("StateRuleGroups")
                                .DefaultIfEmpty()
                                .Elements("StateRuleGroup")
                                .DefaultIfEmpty()
                                .Where(x => x?.Attribute("to")?.Value == "incomplete")
                                .DefaultIfEmpty()
                                .Elements("Rule")
                                .DefaultIfEmpty()
                                .Select(rule =>
                                {
                                    // Same again for incomplete rules, with 300 when there is no
                                    // rule.
                                    return int.Parse(rule == null || rule.Attribute("id")?.Value == null ? "300" : rule.Attribute("id").Value);
                                })
                                .Max() ?? 0
                        })
                    .ToList().First();

                if (profile != null)
                {
                    profiles.Add(profile);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Create XML Start/Stop rule => Process profile: " + fileName, true);
            }

        }

        /// <summary>
        /// Builds the rule as text and copies it: an XML comment holding the event's type and
        /// selected properties as JSON-like lines, followed by the Rule element. The profile's
        /// cached ids are not changed, so copying twice yields the same id.
        /// </summary>
        private void BtnCreateToClipboard_Click(object sender, RoutedEventArgs e)
        {
            string ruleId = "0";
            string selectedState = "start";
            if (CbxState.SelectedItem != null)
            {
                ComboBoxItem item = (ComboBoxItem)CbxState.SelectedItem;
                // The state is taken from the selected item's Name, so the item names must be
                // start, complete or incomplete; any other name leaves the id at 0.
                selectedState = item.Name;
            }

            // The next id is the cached highest id for the state plus one; without a selected
            // profile, the first ids 101, 201 and 301 are used.
            if (CbxProfiles.SelectedValue != null)
            {
                Profile cbxProfile = CbxProfiles.SelectedValue as Profile;
                if(selectedState == "start")
                {
                    ruleId = (cbxProfile.LastStartId + 1).ToString();
                }

                if (selectedState == "complete")
                {
                    ruleId = (cbxProfile.LastCompleteId + 1).ToString();
                }
                if (selectedState == "incomplete")
                {
                    ruleId = (cbxProfile.LastIncompleteId + 1).ToString();
                }


            }
            else
            {
                if (selectedState == "start")
                {
                    ruleId = "101";
                }

                if (selectedState == "complete")
                {
                    ruleId = "201";
                }
                if (selectedState == "incomplete")
                {
                    ruleId = "301";
                }
            }


            StringBuilder xmlComment = new StringBuilder("\t\t\t<!--");
            xmlComment.AppendLine("");
            xmlComment.AppendLine("\t\t\t{");

            // HtmlEncode escapes markup characters, and each -- is replaced because an XML comment
            // may not contain it. The replace runs twice because one pass can leave a new pair:
            // --- becomes - -- and then - - -. The ?. steps carry a null value through, and it
            // concatenates as empty text.
            xmlComment.Append("\t\t\t\t\"type\": \"" + HttpUtility.HtmlEncode(txtType.Text)?.Replace("--", "- -")?.Replace("--", "- -") + "\"");

            StringBuilder xmlRule = new StringBuilder("");

            xmlRule.AppendLine("\t\t\t<Rule id=\"" + ruleId + "\" type=\"" + HttpUtility.HtmlEncode(txtType.Text) + "\">");
            foreach (SelectProperty property in this.properties)
            {
                if (property.Selected)
                {
                    
                    // The comma is written before each selected property, so the type line needs
                    // none and the last entry has no trailing comma.
                    xmlComment.AppendLine(",");
                    xmlComment.Append("\t\t\t\t\"" + property.Property + "\": \"" + HttpUtility.HtmlEncode(property.Value)?.Replace("--", "- -")?.Replace("--", "- -") + "\"");
                    // Inside the Rule element the value is only HTML-encoded, without the --
                    // replacement, since attribute values may contain it.
                    xmlRule.AppendLine("\t\t\t\t<RuleCondition property=\"" + property.Property + "\" match=\"" + property.Match + "\" value=\"" + HttpUtility.HtmlEncode(property.Value) + "\" />");
                }
            }

            xmlComment.AppendLine("");
            xmlComment.AppendLine("\t\t\t}");
            xmlComment.AppendLine("\t\t\t-->");
            xmlRule.Append("\t\t\t</Rule>");

            // The comment block comes first so it sits directly above the rule it describes.
            xmlComment.Append(xmlRule);
            Clipboard.SetText(xmlComment.ToString());
            MessageBox.Show("New rule with id " + ruleId + " was copied to clipboard");

        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Writes the rule into the selected profile file. It finds or creates the StateRuleGroup
        /// for the chosen state, appends the Rule with its conditions, puts the same JSON-like
        /// summary as a comment before it, saves, and then advances the cached id. The id is
        /// derived exactly as for the clipboard button.
        /// </summary>
        private void BtnAddToProfile_Click(object sender, RoutedEventArgs e)
        {
            string ruleId = "0";
            string selectedState = "start";
            if (CbxState.SelectedItem != null)
            {
                ComboBoxItem item = (ComboBoxItem)CbxState.SelectedItem;
                selectedState = item.Name;
            }

            if (CbxProfiles.SelectedValue != null)
            {
                Profile cbxProfile = CbxProfiles.SelectedValue as Profile;
                if (selectedState == "start")
                {
                    ruleId = (cbxProfile.LastStartId + 1).ToString();
                }

                if (selectedState == "complete")
                {
                    ruleId = (cbxProfile.LastCompleteId + 1).ToString();
                }
                if (selectedState == "incomplete")
                {
                    ruleId = (cbxProfile.LastIncompleteId + 1).ToString();
                }


            }
            else
            {
                if (selectedState == "start")
                {
                    ruleId = "101";
                }

                if (selectedState == "complete")
                {
                    ruleId = "201";
                }
                if (selectedState == "incomplete")
                {
                    ruleId = "301";
                }
            }

            if (CbxProfiles.SelectedValue != null)
            {
                Profile cbxProfile = CbxProfiles.SelectedValue as Profile;
                if (cbxProfile.FullFilename != "")
                {

                    try
                    {
                        XDocument xml = XDocument.Load(new System.IO.MemoryStream(Encoding.UTF8.GetBytes(System.IO.File.ReadAllText(cbxProfile.FullFilename))));
                        // Only the first StateRuleGroups under any View is used; if the file has
                        // none, nothing is written and no message appears.
                        XElement stateRuleGroups = xml.XPathSelectElement("//View/StateRuleGroups");
                        if (stateRuleGroups != null)
                        {

                            // Find StateRuleGroup
                            XElement stateRuleGroup = stateRuleGroups.Elements("StateRuleGroup")
                            .DefaultIfEmpty()
                            .Where(srg => srg?.Attribute("to")?.Value == selectedState)
                            .DefaultIfEmpty()
                            .First();

                            // The DefaultIfEmpty pair makes First return null instead of throwing
                            // when no group has a matching to attribute. In that case a new group
                            // for the state is appended at the end of StateRuleGroups.
                            if (stateRuleGroup == null)
                            {
                                stateRuleGroup = new XElement("StateRuleGroup", new XAttribute("to", selectedState));
                                stateRuleGroups.Add(stateRuleGroup);

                            }

                            // Add new rule
                            XElement rule = new XElement("Rule", new XAttribute("id", ruleId), new XAttribute("type", txtType.Text), new XAttribute("debug", "false"));
                            // This Rule gets a debug attribute set to false, which the clipboard
                            // text lacks. XAttribute escapes the type text itself on save, so no
                            // HtmlEncode is used here.
                            stateRuleGroup.Add(rule);



                            // The text starts without the comment delimiters because XComment adds
                            // them; the trailing tabs indent the closing delimiter.
                            StringBuilder xmlComment = new StringBuilder("");
                            xmlComment.AppendLine("");
                            xmlComment.AppendLine("\t\t\t{");

                            xmlComment.Append("\t\t\t\t\"type\": \"" + HttpUtility.HtmlEncode(txtType.Text)?.Replace("--", "- -")?.Replace("--", "- -") + "\"");

                            foreach (SelectProperty property in this.properties)
                            {
                                if (property.Selected)
                                {
                                    // A null value becomes an empty attribute, since XAttribute
                                    // rejects a null value.
                                    XElement ruleCondition = new XElement(
                                        "RuleCondition",
                                        new XAttribute("value", property.Value ?? ""),
                                        new XAttribute("match", property.Match),
                                        new XAttribute("property", property.Property));
                                    rule.Add(ruleCondition);

                                    xmlComment.AppendLine(",");
                                    xmlComment.Append("\t\t\t\t\"" + property.Property + "\": \"" + HttpUtility.HtmlEncode(property.Value)?.Replace("--", "- -")?.Replace("--", "- -") + "\"");
                                }
                            }

                            xmlComment.AppendLine("");
                            xmlComment.AppendLine("\t\t\t}");
                            xmlComment.Append("\t\t");
                            XComment comment = new XComment(xmlComment.ToString());

                            // Inserted as the rule's previous sibling, so the comment appears just
                            // above the rule.
                            rule.AddBeforeSelf(comment);

                            xml.Save(cbxProfile.FullFilename);
                            // After saving, the file is read back, and apostrophes and the German
                            // umlauts are rewritten as numeric character references, so those
                            // characters end up stored as escapes instead of literal text. This
                            // replace covers the whole file, comments included.
                            var fixedContent = System.IO.File.ReadAllText(cbxProfile.FullFilename).Replace("'", "&#39;").Replace("Ä", "&#196;").Replace("ä", "&#228;").Replace("Ö", "&#214;").Replace("ö", "&#246;").Replace("Ü", "&#220;").Replace("ü", "&#252;");
                            System.IO.File.WriteAllText(cbxProfile.FullFilename, fixedContent);
                            MessageBox.Show("New rule with id " + ruleId + " was added to " + System.IO.Path.GetFileName(cbxProfile.FullFilename));
                            // The cache advances only after the file is written, so the next add
                            // in this session gets the following id: LastStartId 105 yields rule
                            // 106 and then becomes 106.
                            if (selectedState == "start")
                            {
                                cbxProfile.LastStartId += 1;
                            }

                            if (selectedState == "complete")
                            {
                                cbxProfile.LastCompleteId += 1;
                            }
                            if (selectedState == "incomplete")
                            {
                                cbxProfile.LastIncompleteId += 1;
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                        // Any read, parse or write failure is shown to the user, and the cached
                        // ids are not advanced.
                        MessageBox.Show("An error ocurred before export rule: " + ex.Message);
                        
                    }

                }
            }

        }

        /// <summary>
        /// Returns the nearest existing folder at or above path by cutting off the last segment
        /// each time: a missing C:\a\b\c yields C:\a\b if that exists. When no separator remains,
        /// as with empty input, it returns empty text.
        /// </summary>
        private string CheckValidDirectory(string path)
        {
            if (System.IO.Directory.Exists(path))
            {
                return path;
            }

            int lastSlash = path.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
            if (lastSlash < 0)
            {
                return "";
            }
            else
            {
                return CheckValidDirectory(path.Substring(0, lastSlash));
            }
        }

        /// <summary>
        /// Lets the user pick another profiles folder, starting from the nearest existing part of
        /// the current one. Profiles are reloaded only when the chosen folder differs, and the
        /// selection then resets to the first profile.
        /// </summary>
        private void btnBrowseProfileDir_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new CommonOpenFileDialog())
            {
                dialog.InitialDirectory = CheckValidDirectory(profileFilesFolder);
                dialog.Title = "Select Profiles directory to read";
                dialog.IsFolderPicker = true;
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    if (profileFilesFolder != dialog.FileName)
                    {
                        profileFilesFolder = dialog.FileName;
                        profiles.Clear();
                        ProcessProfilesFolder(profileFilesFolder);
                        CbxProfiles.DataContext = profiles;
                        CbxProfiles.SelectedIndex = 0;
                    }

                }
                // Focus returns to this window after the folder dialog closes, whatever the
                // result.
                this.Focus();
            }
        }

        /// <summary>
        /// Keeps the public selectedProfileFilename in step with the combo box, so the field holds
        /// the last chosen profile's path when ShowDialog returns.
        /// </summary>
        private void CbxProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItem = CbxProfiles.SelectedValue as Profile;
            if(selectedItem != null)
            {
                this.selectedProfileFilename = selectedItem.FullFilename;
            }
        }
    }
}

/*
 * Tests the recording compression by building a throwaway recording folder with an executable, a
 * library, logs, a screenshot and a monitor log. Each test zips the folder into memory with
 * ZipDirectoryWithExclusions and checks the entry names and contents. xUnit makes a new instance
 * for each test, so the constructor builds a fresh folder and Dispose deletes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using QUARENEX;
using Xunit;

namespace DesktopTransactionProfileRecorder.Tests
{
    public class ZipFileHelperTests : IDisposable
    {
        // The exclusions of the side bar's "Compress and store recording"
        private static readonly List<Regex> SideBarExclusions = new List<Regex> { new Regex(@"\.exe$"), new Regex(@"\.dll$") };

        /// <summary>
        /// A GUID suffix keeps test instances from sharing a folder.
        /// </summary>
        private readonly string recording = Path.Combine(Path.GetTempPath(), "recording_" + Guid.NewGuid().ToString("N"));

        public ZipFileHelperTests()
        {
            Directory.CreateDirectory(Path.Combine(recording, "Logs", "Screenshots"));
            Directory.CreateDirectory(Path.Combine(recording, "Monitors"));
            File.WriteAllText(Path.Combine(recording, "PCAgentUI.properties"), "logging.loggers.root.level = debug");
            File.WriteAllText(Path.Combine(recording, "PCAgentUI.exe"), "agent");
            File.WriteAllText(Path.Combine(recording, "dbghelp.dll"), "library");
            File.WriteAllText(Path.Combine(recording, "Logs", "PCAgentUI_1.log"), "StateMachineManager: [Debug] {\"type\":\"ObjectFocus\"}");
            File.WriteAllText(Path.Combine(recording, "Logs", "Screenshots", "20261211_100000.png"), "png");
            File.WriteAllText(Path.Combine(recording, "Monitors", "monitor.log"), "monitor");
        }

        public void Dispose()
        {
            Directory.Delete(recording, true);
        }

        private Dictionary<string, string> Zip(IEnumerable<Regex> excludeDirList = null)
        {
            var stream = new MemoryStream();
            // leaveOpen is true so the stream survives disposing the writer. Disposal writes the
            // archive's central directory, so reading must wait until after this block.
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                zip.ZipDirectoryWithExclusions(recording, SideBarExclusions, excludeDirList);
            }
            // Rewinds so the reading archive starts at the first byte.
            stream.Position = 0;
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // Contents are read inside the using block because entries cannot be opened once
                // the archive is disposed.
                return zip.Entries.ToDictionary(entry => entry.FullName, entry => new StreamReader(entry.Open()).ReadToEnd());
            }
        }

        [Fact]
        public void CompressAndStoreKeepsTheRecordingWithoutExecutablesAndLibraries()
        {
            var entries = Zip();

            // Ordinal ordering makes the check independent of culture and archive order. Names are
            // relative to the recording folder, with backslash separators.
            Assert.Equal(new[] { "Logs\\PCAgentUI_1.log", "Logs\\Screenshots\\20261211_100000.png", "Monitors\\monitor.log", "PCAgentUI.properties" },
                entries.Keys.OrderBy(name => name, StringComparer.Ordinal));
            Assert.Equal("StateMachineManager: [Debug] {\"type\":\"ObjectFocus\"}", entries["Logs\\PCAgentUI_1.log"]);
        }

        [Fact]
        public void ExcludedDirectoryIsLeftOutWithAllItHolds()
        {
            // The anchored pattern matches only a directory named Logs, and its Screenshots
            // subfolder is dropped with it.
            var entries = Zip(new[] { new Regex("^Logs$") });

            Assert.Equal(new[] { "Monitors\\monitor.log", "PCAgentUI.properties" }, entries.Keys.OrderBy(name => name, StringComparer.Ordinal));
        }

        [Fact]
        public void MissingSourceFolderIsRefused()
        {
            using (ZipArchive zip = new ZipArchive(new MemoryStream(), ZipArchiveMode.Create))
            {
                // Assert.Throws needs exactly Exception, not a subclass, and the message is
                // matched verbatim.
                var ex = Assert.Throws<Exception>(() => zip.ZipDirectoryWithExclusions(Path.Combine(recording, "missing"), SideBarExclusions));
                Assert.Equal("Source directory for zipping doesn't exit", ex.Message);
            }
        }
    }
}

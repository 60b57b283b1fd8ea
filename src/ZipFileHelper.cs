/*
 * Adds a directory tree to an open zip archive by recursion. At each level the files are added
 * first, then every subdirectory that is kept is walked with its name appended to the entry
 * prefix. The exclusion regexes test only the bare file or directory name, and a null list
 * excludes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace QUARENEX
{
    public static class ZipFileHelper
    {
        public static void ZipDirectoryWithExclusions(this ZipArchive zipArchive, string srcDir, IEnumerable<Regex> excludeFileList = null, IEnumerable<Regex> excludeDirList = null, string rootDir = "")
        {
            // Only the top-level call can hit this, because the recursive calls pass directories
            // that were just listed.
            if (!Directory.Exists(srcDir))
            {
                throw new Exception("Source directory for zipping doesn't exit");
            }

            DirectoryInfo directoryInfo = new DirectoryInfo(srcDir);

            directoryInfo.GetFiles().ToList().ForEach(delegate (System.IO.FileInfo file)
            {
                // A file is added only when none of the rules match its name.
                if (excludeFileList == null || (from rule in excludeFileList
                                                where rule.IsMatch(file.Name)
                                                select rule).Count() <= 0)
                {
                    // Entry names use backslash separators. For example, rootDir "logs" and file
                    // "a.txt" give "logs\a.txt", while top-level files carry no prefix.
                    zipArchive.CreateEntryFromFile(file.FullName, string.IsNullOrEmpty(rootDir) ? file.Name : rootDir + "\\" + file.Name);
                }
            });
            directoryInfo.GetDirectories().ToList().ForEach(delegate (DirectoryInfo directory)
            {
                if (excludeDirList == null || (from rule in excludeDirList
                                               where rule.IsMatch(directory.Name)
                                               select rule).Count() <= 0)
                {
                    // An excluded directory is skipped together with everything inside it.
                    zipArchive.ZipDirectoryWithExclusions(directory.FullName, excludeFileList, excludeDirList, string.IsNullOrEmpty(rootDir) ? directory.Name : (rootDir + "\\" + directory.Name));
                }
            });
        }
    }
}

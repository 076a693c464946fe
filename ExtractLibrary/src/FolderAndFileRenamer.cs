/*
 * Walks a directory tree depth-first and renames each folder and file whose name contains a
 * character outside the 7-bit ASCII range to a random name. Each level's folders are handled
 * before its files. Recursion follows a folder's new path, so its children are reached after the
 * move.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;

namespace ExtractLibrary
{
    public class FolderAndFileRenamer
    {
        /// <summary>
        /// Matches any single character above U+007F, so one accented letter is enough to trigger a
        /// rename.
        /// </summary>
        private static readonly Regex NonLatinRegex = new Regex(@"[^\u0000-\u007F]", RegexOptions.Compiled);

        public static void RenameAll(string rootPath)
        {
            // A missing root is ignored without throwing.
            if (!Directory.Exists(rootPath)) return;
            RenameRecursive(rootPath);
        }

        private static void RenameRecursive(string currentPath)
        {
            // Atskiriam katalogus ir failus
            var directories = Directory.GetDirectories(currentPath);
            // This case-insensitive set also receives each generated name, so a new folder name
            // never matches an existing or already generated sibling.
            var existingDirNames = new HashSet<string>(directories.Select(d => Path.GetFileName(d)), StringComparer.OrdinalIgnoreCase);
            foreach (var dir in directories)
            {
                var name = Path.GetFileName(dir);
                // Holds the path to recurse into: the original path, or the moved one if renamed.
                var parentPath = dir;
                if (NonLatinRegex.IsMatch(name))
                {
                    string newName;
                    do
                    {
                        // The "N" format gives 32 hex digits without hyphens, and only the first 8
                        // are kept, for example "folder_3f9a1c0b".
                        newName = "folder_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    } while (existingDirNames.Contains(newName));
                    existingDirNames.Add(newName);
                    parentPath = Path.Combine(Path.GetDirectoryName(dir), newName);
                    Directory.Move(dir, parentPath);
                }
                // Rekursija toliau su pervadintu arba originaliu katalogu
                RenameRecursive(parentPath);
            }

            // Failai
            var files = Directory.GetFiles(currentPath);
            var existingFileNames = new HashSet<string>(files.Select(f => Path.GetFileName(f)), StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                var nameWithoutExt = Path.GetFileNameWithoutExtension(file);
                var ext = Path.GetExtension(file);
                // Only the base name is tested, and the extension is copied unchanged even if it
                // contains non-ASCII characters.
                if (NonLatinRegex.IsMatch(nameWithoutExt))
                {
                    string newName;
                    do
                    {
                        newName = "file_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext;
                    } while (existingFileNames.Contains(newName));
                    existingFileNames.Add(newName);
                    var newFilePath = Path.Combine(Path.GetDirectoryName(file), newName);
                    File.Move(file, newFilePath);
                }
            }
        }
    }
}

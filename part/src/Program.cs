using System;
using System.IO;
using System.Windows.Forms;

class Program
{
    private static int folderCount = 0;
    private static int fileCount = 0;
    private static int failedCount = 0;
    private static bool test = false;

    [STAThread]
    static void Main(string[] args)
    {
        if (test)
        {
            // Log all the arguments
            File.AppendAllText(@"C:\Users\sampleuser\Desktop\log.txt", "Args: " + string.Join(",   ", args) + Environment.NewLine);
        }
        // The first argument is the source, the second the destination; any extra arguments are
        // ignored.
        if (args.Length < 2)
        {
            MessageBox.Show("Not suficient args.");
            return;
        }
        string sourceDir = args[0];
        string destDir = args[1];
        CopyAllFiles(sourceDir, destDir);
        Application.Run(new SummaryForm($"Files copied: {fileCount}\nFolders created: {folderCount}\nFiles not copied: {failedCount}"));
    }

    private static void CopyAllFiles(string sourceDir, string destDir)
    {
        // Check if the destination directory exists, if not create it
        if (!Directory.Exists(destDir))
        {
            Directory.CreateDirectory(destDir);
            // Counts only folders that did not exist before, so existing destination folders are
            // not included.
            folderCount++;
        }

        // Get all files in the source directory
        string[] files = Directory.GetFiles(sourceDir);

        // Copy each file to the destination directory
        foreach (string sourceFile in files)
        {
            string fileName = Path.GetFileName(sourceFile);
            string destFile = Path.Combine(destDir, fileName);
            try
            {
                // Overwrites existing destination files; a failure on one file is counted for the
                // summary and the loop continues.
                File.Copy(sourceFile, destFile, true);
                fileCount++;
            }
            catch (Exception ex)
            {
                failedCount++;
                if (test)
                {
                    File.AppendAllText(@"C:\Users\sampleuser\Desktop\log.txt", "Failed to copy " + sourceFile + ": " + ex.Message + Environment.NewLine);
                }
            }
        }

        // Recursively copy all subdirectories
        string[] subDirs = Directory.GetDirectories(sourceDir);
        foreach (string subDir in subDirs)
        {
            string dirName = Path.GetFileName(subDir);
            string destSubDir = Path.Combine(destDir, dirName);

            // Each subfolder maps to the same name under the destination, and the recursion
            // creates it on entry.
            CopyAllFiles(subDir, destSubDir);
        }
    }
}

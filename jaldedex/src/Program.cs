/*
 * Deletes the file whose path is the first command-line argument and shows a message box only when
 * the argument is missing, the file is not found or deletion throws; a successful delete exits
 * silently.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace jaldedex
{
    class Program
    {
        /// <summary>
        /// Windows Forms message boxes expect a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                MessageBox.Show("Missing file path argument.");
                return;
            }

            string filePath = args[0];
            DeleteFile(filePath);
        }

        static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                else
                {
                    MessageBox.Show("File not found: " + path);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error deleting file: " + ex.Message);
            }
        }
    }
}

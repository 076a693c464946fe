/*
 * Logs a user in to a shop server with email and password, downloads a product file through the
 * same cookie-holding HTTP client, and extracts it into an output folder if it is a zip archive.
 * ListView_MouseClick_log runs the steps in order: Main_login posts the credentials,
 * quick_download_protected_fileAsync streams the file to disk, validate_login_and_extract looks
 * for a short refusal text and unzips, process_post_download searches the folder for .max or image
 * files, and the downloaded file is then deleted with retries. The IsLoggedIn flag set through
 * SetLoginStatus decides whether post-processing runs, and DownloadsLeft raises an event on every
 * change. Message boxes raised from worker threads go through SafeMessageBox, which marshals them
 * to the thread that owns formq.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LoginLibrary
{

    public class loginClass
    {

        /// <summary>
        /// Backing field for DownloadsLeft; changing it only through that property keeps every
        /// change paired with a DownloadsLeftChanged event.
        /// </summary>
        private int _downloadsLeft = 0;
        public int opened_product_id = -1;
        /// <summary>
        /// Written by SetLoginStatus after each download attempt and read by process_post_download;
        /// it is separate from HttpClientHelper.IsLoggedIn.
        /// </summary>
        private bool IsLoggedIn;
        /// <summary>
        /// When true, Main_login and PerformAuthenticatedRequest send their requests to the local
        /// port 5000 address instead of the shop host.
        /// </summary>
        public bool UseLocalHost = false;

        /// <summary>
        /// Wraps one HttpClient and its handler's cookie container, so cookies set by the login
        /// response are sent with later requests made through the same helper.
        /// </summary>
        public class HttpClientHelper
        {
            public HttpClient _client;
            private readonly HttpClientHandler _handler;
            
            public bool IsLoggedIn { get; private set; } = false;

            public HttpClientHelper()
            {
                // This is a process-wide static setting, so constructing any helper changes it for
                // every connection in the application.
                ServicePointManager.DefaultConnectionLimit = 20; // allow more connections
                _handler = new HttpClientHandler
                {
                    UseCookies = true,
                    CookieContainer = new CookieContainer()
                };
                _client = new HttpClient(_handler);

                // A request that takes longer than 120 seconds is cancelled with an exception;
                // download_file_async and Main_login catch it and report the message.
                _client.Timeout = TimeSpan.FromSeconds(120);
            }
            public void SetDefaultHeaders()
            {
                // ParseAdd appends to the header collection, so calling this twice on one helper
                // adds the product token twice.
                _client.DefaultRequestHeaders.UserAgent.ParseAdd("MyDownloader/1.0");
            }

            public void SetLoginStatus(bool success)
            {
                IsLoggedIn = success;
            }

            public CookieContainer GetCookies()
            {
                // Returns the handler's own container, so cookies added to it here are used by
                // later requests.
                return _handler.CookieContainer;
            }

        }

        public Form formq;
        public event EventHandler<DownloadsChangedEventArgs>? DownloadsLeftChanged;
        protected virtual void OnDownloadsLeftChanged(int newValue)
        {
            // The delegate is copied to a local first, so a subscriber removed on another thread
            // between the null check and the call cannot make the call fail.
            var handler = DownloadsLeftChanged;
            if (handler != null)
            {
                var args = new DownloadsChangedEventArgs(newValue);
                handler(this, args);
            }
        }
        /// <summary>
        /// Setters run on whatever thread assigns the value; quick_download_protected_fileAsync
        /// assigns it on a thread-pool thread, so handlers that touch controls must marshal to the
        /// UI thread.
        /// </summary>
        public int DownloadsLeft
        {
            get => _downloadsLeft;
            set
            {
                // Assigning the current value raises no event.
                if (_downloadsLeft != value)
                {
                    _downloadsLeft = value;
                    // Notify subscribers that the value changed
                    OnDownloadsLeftChanged(value);
                }
            }
        }


        /// <summary>
        /// Runs the login and then the download on thread-pool threads and awaits each without
        /// coming back to the caller's context, so the caller's thread stays free to show the
        /// messages they send to it. The login result string is discarded; the download runs
        /// whether or not login succeeded.
        /// </summary>
        public async Task<string> ListView_MouseClick_log(object? sender, string[] myargs, int filesize, scroll_panel pnl)
        {
            // A null sender ends the call before any network request is made.
            if (sender == null) return "error";

            // One helper serves both steps, so the download request carries the session cookies
            // that the login response set.
            HttpClientHelper httpClient_Hlp = new HttpClientHelper();

           
            Task<string>? loginTask = Task.Run(async () =>
            {
                string result = await Main_login(myargs, httpClient_Hlp);
                return result;
            });
            // Main_login catches its own exceptions, so this await does not throw; its text is not
            // kept.
            await loginTask.ConfigureAwait(false);



            Task<string>? downloadTask = Task.Run(async () =>
            {
                
                string lvi_text = pnl.ImageInfo;
                string[] lines = lvi_text.Split(new[] { '\n' });
                string fileUrl = lines.Length > 1 ? lines[1] : ""; // Get the second line

                string outputFilePath = lines.Length > 2 ? lines[2] : ""; // Get the third line

                string outputDir = lines.Length > 3 ? lines[3] : ""; // Get the fourth line

                string rsl = await quick_download_protected_fileAsync(fileUrl, outputFilePath, outputDir, httpClient_Hlp).ConfigureAwait(false);

                return rsl;
            });

            string result = await downloadTask.ConfigureAwait(false);

            return result;
        }

        public async Task<string> quick_download_protected_fileAsync(string fileUrl, string outputFilePath, string outputDirectory, HttpClientHelper clienthlp)
        {


            // Any failure here or in validation clears IsLoggedIn and returns the same fixed text,
            // so callers cannot tell a network error from a refusal.
            bool success = await download_file_async(fileUrl, outputFilePath, clienthlp);
            if (!success)
            {
                SetLoginStatus(false);
                return "Login failed or unauthorized.";
            }

            if (!validate_login_and_extract(outputFilePath, outputDirectory))
            {
                SetLoginStatus(false);
                return "Login failed or unauthorized.";
            }
            // Must come before process_post_download, which returns at once while the flag is
            // false.
            SetLoginStatus(true);

            process_post_download(outputDirectory);

            // timeout & retry delay
            int timeoutMs = 5000;    // total wait: 5 seconds
            int retryDelayMs = 1000;    // wait 1 s between attempts

            // track how long we've been trying
            int elapsedMs = 0;

            // loop while file exists & we haven't exceeded timeout
            while (File.Exists(outputFilePath) && elapsedMs < timeoutMs)
            {
                // Deletion can fail while the file is still locked; each IOException or
                // UnauthorizedAccessException costs 1000 ms, so after five failed attempts
                // elapsedMs reaches 5000 and the loop stops.
                try
                {
                    File.Delete(outputFilePath);
                }
                catch (IOException)
                {
                    // still locked—wait and retry
                    Thread.Sleep(retryDelayMs);
                    elapsedMs += retryDelayMs;
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    // permission issue—wait and retry
                    Thread.Sleep(retryDelayMs);
                    elapsedMs += retryDelayMs;
                    continue;
                }

                // if we reach here, deletion succeeded
                break;
            }

            // final check & warning
            if (File.Exists(outputFilePath))
            {
                MessageBox.Show("Failed to delete the file after 5 seconds.");
            }
            try
            {
                // Raises DownloadsLeftChanged on this worker thread; the empty catch also absorbs
                // any exception thrown by a subscriber.
                DownloadsLeft += 1;
            }
            catch { }

            return "okok";
        }



        public void SetLoginStatus(bool success)
        {
            // Set local state for quick checks in loginClass
            this.IsLoggedIn = success;
        }


        /// <summary>
        /// Streams the body to disk in 512 KB chunks without holding it all in memory; returns
        /// false on a non-success status or on any exception, which is also shown through formq.
        /// </summary>
        private async Task<bool> download_file_async(string fileUrl, string outputFilePath, HttpClientHelper clienthlp)
        {
            try
            {
                using (HttpResponseMessage response = await clienthlp._client.GetAsync(
                     fileUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    // Returning here happens before the FileStream is opened, so no output file is
                    // created for a refused request.
                    if (!response.IsSuccessStatusCode) return false;

                    using (Stream contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream fileStream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write,
                                                                  FileShare.None, 524288, true))
                    {
                        byte[] buffer = new byte[524288];
                        int bytesRead;
                        while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead).ConfigureAwait(false);
                        }
                        await Task.Delay(5); //5ms

                        return true;
                    }

                }
            }
            catch (Exception ex)
            {
                SafeMessageBox.Show(formq,"Download error: " + ex.Message, "Login Error");
                return false;
            }
        }



        /// <summary>
        /// Expects the email in args[0] and the password in args[1]; a shorter array throws
        /// IndexOutOfRangeException, which the catch turns into a line of the returned text.
        /// </summary>
        public async Task<string> Main_login(string[] args, HttpClientHelper clienthlp)
        {
            StringBuilder result = new StringBuilder();

            try
            {
                string youremail = args[0];
                string yourpass = args[1];

                string url = (UseLocalHost ? "http://localhost:5000" : "https://model-shop.example") + "/account/loginCheck";
                // Both values are percent-encoded, so an '&' or '=' in a password cannot split the
                // form; a password "a&b" is sent as "a%26b".
                string urlencinput = URL_encoded(youremail, yourpass);

                // Perform login
                using var formData = new StringContent(urlencinput, Encoding.UTF8, "application/x-www-form-urlencoded");
                using HttpResponseMessage response = await clienthlp._client.PostAsync(url, formData);

                if (response.IsSuccessStatusCode)
                {

                    result.AppendLine("Login successful!");

                    // Not awaited because it is async void; it runs alongside the download and
                    // reports its own errors.
                    PerformAuthenticatedRequest(clienthlp);
                }
                else
                {
                    result.AppendLine($"Login failed: {response.StatusCode}");
                }

                if (response.Headers.Contains("Set-Cookie"))
                {
                    // Each Set-Cookie header value adds one "Cookie:" line to the returned text.
                    foreach (var cookie in response.Headers.GetValues("Set-Cookie"))
                    {
                        result.AppendLine("Cookie: " + cookie);
                    }
                }

            }
            catch (Exception ex)
            {
                result.AppendLine("Exception occurred: " + ex.Message);
            }

            return result.ToString();
        }



        /// <summary>
        /// Builds the form body, e.g. email "a b@x" and password "p" give
        /// "email=a%20b%40x&amp;password=p".
        /// </summary>
        private static string URL_encoded(string email, string password)
        {
            string encodedEmail = Uri.EscapeDataString(email);
            string encodedPassword = Uri.EscapeDataString(password);
            return $"email={encodedEmail}&password={encodedPassword}";
        }


        public void SetDoubleBuffered(Control control)
        {
            // In a terminal server session the control is left unchanged.
            if (SystemInformation.TerminalServerSession)
                return;

            // DoubleBuffered is a protected property of Control, so it is reached through
            // reflection with NonPublic and Instance flags.
            PropertyInfo aProp = typeof(Control).GetProperty("DoubleBuffered",
                BindingFlags.NonPublic | BindingFlags.Instance);

            if (aProp == null) return;
            aProp.SetValue(control, true, null);
        }


        /// <summary>
        /// Being async void, the caller cannot await it and exceptions cannot reach the caller, so
        /// every failure is caught here and shown through formq; the body is read but only the
        /// status code affects the outcome.
        /// </summary>
        private async void PerformAuthenticatedRequest(HttpClientHelper clienthlp)
        {

            string redirectedUrl = (UseLocalHost ? "http://localhost:5000" : "https://model-shop.example") + "/products/";
            try
            {
                HttpResponseMessage response = await clienthlp._client.GetAsync(redirectedUrl);
                if (response.IsSuccessStatusCode)
                {
                    await response.Content.ReadAsStringAsync();
                }
                else
                {
                    SafeMessageBox.Show(formq,"Error accessing " + redirectedUrl + ": " + response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                SafeMessageBox.Show(formq, "Error accessing " + redirectedUrl + ": " + ex.Message);
            }
        }

        private bool validate_login_and_extract(string outputFilePath, string outputDirectory)
        {
            // Validate login token and detect error strings
            FileInfo fi = new FileInfo(outputFilePath);
            // Only files under 100 bytes are read as text; if the refusal phrase is present the
            // file is deleted and false is returned, while any other file, including an empty one,
            // goes on to extraction.
            if (fi.Exists && fi.Length < 100)
            {
                string content = System.IO.File.ReadAllText(outputFilePath);

                if (content.Contains("you must log in first!"))
                {
                    File.Delete(outputFilePath);
                    return false;
                }
            }
            // A zip archive is extracted into the output folder, where post-processing looks for
            // its files; entries that would land outside the folder are skipped.
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(outputFilePath))
                {
                    // The trailing separator keeps a sibling folder from passing the prefix check:
                    // with base "C:\out\" an entry resolving to "C:\out2\x" is rejected.
                    string baseDirectory = Path.GetFullPath(outputDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string path = Path.GetFullPath(Path.Combine(outputDirectory, entry.FullName));
                        // An empty Name marks a directory entry; folders are created from the
                        // parent paths of file entries instead.
                        if (entry.Name.Length == 0 || !path.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // Passing true overwrites files left by an earlier extraction into the
                        // same folder.
                        entry.ExtractToFile(path, true);
                    }
                }
            }
            catch (InvalidDataException) { } // not an archive: post-processing finds no files
            return true;
        }

        private void process_post_download(string outputDirectory)
        {
            // IsLoggedIn is set once the server has not refused the login for this download.
            if (!IsLoggedIn) return; //  Skip processing due to failed login


            List<string> filePaths = null;

            // Check for .max and .hdri files or folders
            try
            {
                // A missing or blank folder throws ArgumentException, which leaves filePaths null
                // so the message below is shown.
                filePaths = LoginLibrary.loginClass.GetMaxFilesOrHdri(outputDirectory);
            }
            catch (ArgumentException ex) { Console.WriteLine("Invalid folder: " + ex.Message); }

            // Handle download limit reached or no files found

            if (filePaths == null || filePaths.Count == 0)
            {

                // Shown when the folder is invalid or holds no .max or image file.
                SafeMessageBox.Show(formq, "Login failed or you have reached your download limit for this plan.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

        }


        /// <summary>
        /// If any .max file exists anywhere under the folder, only those are returned; otherwise
        /// each image pattern is searched in turn and all matches are collected, so a folder with
        /// both gets only the .max files.
        /// </summary>
        public static List<string> GetMaxFilesOrHdri(string mainFolder)
        {
            if (string.IsNullOrWhiteSpace(mainFolder) || !System.IO.Directory.Exists(mainFolder))
                throw new System.ArgumentException("Invalid folder path.", nameof(mainFolder));

            var results = new List<string>();

            try
            {
                // Search for .max files
                var maxFiles = System.IO.Directory.GetFiles(mainFolder, "*.max", System.IO.SearchOption.AllDirectories);
                if (maxFiles.Length > 0)
                {
                    results.AddRange(maxFiles);
                    return results;
                }

                // If no .max files found, search for image files
                string[] imgExtensions = new[] { "*.hdr", "*.exr", "*.tiff", "*.tif", "*.png", "*.jpg", "*.jpeg" };
                // A three-letter pattern such as "*.tif" or "*.jpg" also matches longer extensions
                // on Windows, so .tiff and .jpeg files can appear twice in the result.
                foreach (var ext in imgExtensions)
                {
                    // Each pattern has its own try, so an error in one search is logged and the
                    // remaining patterns are still searched; one inaccessible subfolder aborts
                    // that pattern's whole recursive search.
                    try
                    {
                        var matches = System.IO.Directory.GetFiles(mainFolder, ext, System.IO.SearchOption.AllDirectories);
                        if (matches.Length > 0)
                        {
                            results.AddRange(matches);
                        }
                    }
                    catch (System.UnauthorizedAccessException uaEx)
                    {
                        System.Console.WriteLine("Access denied to some folders: " + uaEx.Message);
                    }
                    catch (System.Exception ex)
                    {
                        System.Console.WriteLine("Unexpected error while searching " + ext + ": " + ex.Message);
                    }
                }
            }
            catch (System.UnauthorizedAccessException uaEx)
            {
                System.Console.WriteLine("Access denied to some folders: " + uaEx.Message);
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Unexpected error: " + ex.Message);
            }

            return results;
        }

    }


    /// <summary>
    /// Shows a message box on the thread that owns the given control, so it can be called from
    /// worker threads.
    /// </summary>
    public static class SafeMessageBox
    {
        public static void Show(Control uiControl,
                                string text = "An error occurred",
                                string caption = "Notice",
                                MessageBoxButtons buttons = MessageBoxButtons.OK, 
                                MessageBoxIcon icon = MessageBoxIcon.Information)
        {
            // With a null or disposed control the message is dropped without any notice, so an
            // unset formq hides every error routed here.
            if (uiControl == null || uiControl.IsDisposed)
                return;

            if (uiControl.InvokeRequired)
            {
                // Invoke blocks the calling worker thread until the user closes the box.
                uiControl.Invoke(new Action(() => MessageBox.Show(text, caption, buttons, icon)));
            }
            else
            {
                MessageBox.Show(text, caption, buttons, icon);
            }
        }
    }

    public class DownloadsChangedEventArgs : EventArgs
    {
        public int DownloadsLeft { get; }

        public DownloadsChangedEventArgs(int downloadsLeft)
        {
            DownloadsLeft = downloadsLeft;
        }
    }

    /// <summary>
    /// A Panel that carries the ImageInfo text which ListView_MouseClick_log splits into the
    /// download URL, the file path and the output folder.
    /// </summary>
    public class scroll_panel : Panel
    {
        private string imageInfo;
        public scroll_panel() { }

        public string ImageInfo // Public property for getter/setter access
        {
            get { return imageInfo; }
            set
            {
                imageInfo = value;
            }
        }
    }

}

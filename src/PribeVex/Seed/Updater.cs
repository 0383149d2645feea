/*
 * Compares a remote update listing with the files under the application root, queues downloads for
 * files that are new or changed, and copies downloaded files into place. RunUpdate builds the
 * platform's update URL and fetches the remote Version. It then builds a local Version by
 * MD5-hashing files not listed in ignore.txt, and diffs the two into ChangeData records.
 * PrepareUpdateQueue turns those records into downloads into a temporary folder, and
 * InstallUpdates copies that folder over the root. Window updates are posted through
 * Application.Invoke, and the constructor must run first because it sets the shared static root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Gtk;
using System.Runtime.Serialization.Formatters.Binary;
using Mono.Unix;
using System.Reflection;

namespace PribeVex.Seed
{
	/// <summary>
	/// Holds one window and one download client per instance, but keeps the application root in a
	/// static field, so constructing a second Updater changes the root every instance uses.
	/// </summary>
	public class Updater
	{
        /// <summary>
        /// Platform folder names appended to UPDATE_URL or SECURITY_URL by GetUpdateURL and
        /// GetSecurityURL; each ends in a slash, so UPDATE_FILE can be appended directly.
        /// </summary>
        const string WIN_UPDATE_URL = "windows/";
        const string OSX_UPDATE_URL = "osx/";
        const string LINUX_UPDATE_URL = "linux/";
		
		/// <summary>
		/// Listing file requested from either base URL, e.g. the update base followed by osx/ and
		/// then update.dat.
		/// </summary>
		const string UPDATE_FILE = "update.dat";
        const string UPDATE_URL = "http://devupdate.example/";
        const string SECURITY_URL = "http://devsecurity.example/";
		/// <summary>
		/// Base of every path this class builds (log, ignore list, temporary folder, install
		/// targets); only the constructor sets it, so Log and the other methods depend on an
		/// Updater having been constructed first.
		/// </summary>
		internal static string APPLICATION_ROOT;
		
        SEEDUpdate.winUpdater _window;

        /// <summary>
        /// Shared with the window: PrepareUpdateQueue adds downloads to its queue and RunUpdate
        /// starts that queue with BeginUpdateQueue.
        /// </summary>
        SEEDUpdate.DownloadClient _client;
        /// <summary>
        /// Appends one line to log.txt in the application root, opening and closing the file on
        /// each call; because the constructor deletes the previous log, the file covers only the
        /// current run.
        /// </summary>
        public void Log(string line)
        {
        	File.AppendAllText(APPLICATION_ROOT + Path.DirectorySeparatorChar + "log.txt", line + Environment.NewLine);
        }

		/// <summary>
		/// On macOS and Unix the root is the entry assembly's folder, elsewhere the process's
		/// current directory, both passed through EscapePath. The old log.txt is removed only after
		/// the root is known, so logging from this instance starts a fresh file.
		/// </summary>
		public Updater (SEEDUpdate.winUpdater window)
		{
			OperatingSystem osInfo = Environment.OSVersion;

			APPLICATION_ROOT = osInfo.Platform == PlatformID.MacOSX || osInfo.Platform == PlatformID.Unix?EscapePath(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location)): EscapePath(Environment.CurrentDirectory);
            _window = window;
            _client = new SEEDUpdate.DownloadClient(_window);
            if (File.Exists(APPLICATION_ROOT + Path.DirectorySeparatorChar + "log.txt"))
            {
            	File.Delete(APPLICATION_ROOT + Path.DirectorySeparatorChar + "log.txt");
            }

		}
		/// <summary>
		/// Runs the whole check on the calling thread, first posting status text and a zero
		/// progress bar. StateInfo is not read. A null from CheckForUpdates means nothing is queued
		/// and the queue is not started; an empty change list still starts the queue, with nothing
		/// added.
		/// </summary>
		public void RunUpdate(object StateInfo)
		{
			Application.Invoke(delegate(object sender, EventArgs args)
		                   { _window.UpdateTotalLabel("Checking for updates"); });	
            Application.Invoke(delegate(object sender, EventArgs args)
                               { _window.UpdateTotalProgress(0f); });
            string UpdateURL = GetUpdateURL() + UPDATE_FILE;

            List<ChangeData> changes = CheckForUpdates(UpdateURL);

            if (changes != null)
            {
                if (changes.Count > 0)
                {
                    PrepareUpdateQueue(changes);
                }
                _client.BeginUpdateQueue();
            }

		}
		
        public void HideWindow()
        {
            // Like every window call here, the hide is posted through Application.Invoke so it
            // runs on the GTK main loop rather than on the calling thread.
            Application.Invoke(delegate(object sender, EventArgs args)
                               { _window.Hide(); });
        }
        public void ShowWindow()
        {
            Application.Invoke(delegate(object sender, EventArgs args)
                               { _window.Show(); });
        }

        /// <summary>
        /// Gets the version data for the security levels..
        /// </summary>
        public Version GetSecurityVersion()
        {
           // Uses the same listing file name as the application update but the security base URL;
           // whatever the client returns is handed back unchanged.
           Log("Security URL: " + GetSecurityURL() + UPDATE_FILE);
           return _client.FetchRemoteVersion(GetSecurityURL() + UPDATE_FILE);
        }

        /// <summary>
        /// Checks for application updates and returns a list of <see cref="ChangeData"/> depending on the remote version.
        /// </summary>
        /// <param name="UpdateURL">
        /// A <see cref="System.String"/>
        /// </param>
        public List<ChangeData> CheckForUpdates(string UpdateURL)
        {
            Log("Checking for Updates...");

            Application.Invoke(delegate(object sender, EventArgs args)
                               { _window.UpdateCurrentLabel("Fetching Remote Version..."); });
            // The remote version is fetched first; building the local one needs ignore.txt in the
            // application root, since GenerateIgnoreList opens it without checking that it exists.
            Version rVer = _client.FetchRemoteVersion(UpdateURL);

            Application.Invoke(delegate(object sender, EventArgs args)
                               { _window.UpdateCurrentLabel("Generating Local Version..."); });

            // Local is passed as the old version and remote as the new, so the diff describes what
            // to download and which local entries the remote no longer lists.
            Version lVer = GenerateLocalVersion(APPLICATION_ROOT, GenerateIgnoreList(APPLICATION_ROOT));
            // Returns null rather than an empty list, which RunUpdate uses to skip starting the
            // download queue.
            if (rVer == null || lVer == null) return null;
            Application.Invoke(delegate(object sender, EventArgs args)
                               { _window.UpdateCurrentLabel("Comparing with remote files..."); });

            return GetVersionChanges(lVer, rVer);
        }

        /// <summary>
        /// Computes the URL to the Security Version files for the current platform.
        /// Mac and Unix use the OSX folder, all other platforms use the Windows folder.
        /// </summary>
        public string GetSecurityURL()
        {
      		OperatingSystem osInfo = Environment.OSVersion;

			switch (osInfo.Platform)
			{
				case PlatformID.MacOSX:
					return SECURITY_URL + OSX_UPDATE_URL;

				case PlatformID.Win32NT:
				case PlatformID.Win32S:
				case PlatformID.Win32Windows:
				case PlatformID.WinCE:
                    return SECURITY_URL + WIN_UPDATE_URL;
                    
                case PlatformID.Unix:
                    return SECURITY_URL + OSX_UPDATE_URL;

				default:
					return SECURITY_URL + WIN_UPDATE_URL;
			}
        }
        /// <summary>
        /// Computes the URL to the Update Files for the correct platform, will fall back upon <see cref="WIN_UPDATE_URL"/> if nothing is found.
        /// Mac and Unix use <see cref="OSX_UPDATE_URL"/>.
        /// </summary>
        public string GetUpdateURL()
        {
      		OperatingSystem osInfo = Environment.OSVersion;

			switch (osInfo.Platform)
			{
				case PlatformID.MacOSX:
					return UPDATE_URL + OSX_UPDATE_URL;

				case PlatformID.Win32NT:
				case PlatformID.Win32S:
				case PlatformID.Win32Windows:
				case PlatformID.WinCE:
                    return UPDATE_URL + WIN_UPDATE_URL;
                    
                case PlatformID.Unix:
                    return UPDATE_URL + OSX_UPDATE_URL;

				default:
					return UPDATE_URL + WIN_UPDATE_URL;
			}
        }


        /// <summary>
        /// Looks through list of <see cref="ChangeData"/> and determines the requirments for updates.
        /// It also appends them to the <see cref="SEEDUpdate.DownloadClient"/>'s update queue.
        /// </summary>
        /// <param name="changes">
        /// A <see cref="List<ChangeData>"/>
        /// </param>
        public void PrepareUpdateQueue(List<ChangeData> changes)
        {
            // Each change is logged, then handled one of three ways: added files (no OldFile) and
            // changed files (both sides, differing checksums) are queued for download into the
            // temporary folder, while removed files (no NewFile) match neither branch, so nothing
            // is deleted here.
            foreach (ChangeData change in changes)
            {
                Log("-------------------------------");
                if (change.OldFile != null) Log("OOD File: " + change.OldFile.Value.File);
                if (change.OldFile != null) Log("OOD Checksum: " + Convert.ToBase64String(change.OldFile.Value.CheckSum));
                if (change.NewFile != null) Log("UTD URI: " + change.NewFile.Value.remoteURI);
                if (change.NewFile != null) Log("UTP Checksum: " + Convert.ToBase64String(change.NewFile.Value.CheckSum));
                if (change.OldFile == null) //If the old file is not avalible, it must be new!
                {
                    // The temporary folder under the root is created on demand; each download
                    // target keeps the change's relative File path inside it.
                    if (!Directory.Exists(APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30")) Directory.CreateDirectory(APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30");
                    string temp = APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30" + Path.DirectorySeparatorChar + change.NewFile.Value.File;
                    // A File such as ../x.dll resolves outside the temporary folder; that change
                    // is logged and skipped with continue, and the loop moves to the next change.
                    if (!IsWithinFolder(APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30", temp))
                    {
                        Log("Skipping file outside of the update folder: " + change.NewFile.Value.File);
                        continue;
                    }

                    bool download = true;
                    Log("temp: " + temp);
                    if (File.Exists(temp))
                    {
                        //Generate checksum for existing file.
                        // If the checksums match, the file exists, so we won't download it.

                        if (Convert.ToBase64String(GenerateCheckSum(temp)) == Convert.ToBase64String(change.NewFile.Value.CheckSum)) download = false;

                    }
                    if (download)
                    {
                        _client.AddDownloadToQueue(new SEEDUpdate.Download(temp, change.NewFile.Value.remoteURI));
                        Log("Appended to Download Queue: " + change.NewFile.Value.remoteURI);
                    }


                }
                else if (change.NewFile != null)
                {
                    // Checksums are turned into Base64 text so they are compared by content; == on
                    // two byte arrays would compare only references. Equal checksums queue
                    // nothing.
                    if (Convert.ToBase64String(change.OldFile.Value.CheckSum) != Convert.ToBase64String(change.NewFile.Value.CheckSum))
                    {
                        if (!Directory.Exists(APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30")) Directory.CreateDirectory(APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30");
                        string temp = APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30" + Path.DirectorySeparatorChar + change.NewFile.Value.File;
                        if (!IsWithinFolder(APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30", temp))
                        {
                            Log("Skipping file outside of the update folder: " + change.NewFile.Value.File);
                            continue;
                        }

                        bool download = true;
                        Log("temp: " + temp);
                        if (File.Exists(temp))
                        {
                            //Generate checksum for existing file.
                            // If the checksums match, the file exists, so we won't download it.

                            if (Convert.ToBase64String(GenerateCheckSum(temp)) == Convert.ToBase64String(change.NewFile.Value.CheckSum)) download = false;

                        }
                        if (download)
                        {
                        Log("Added to the Update Queue!");
                        // Downloads for SEEDUpdate.exe and SEEDUpdater_mac.exe are saved under a
                        // suffixed name, which GenerateLocalVersion leaves out when versioning
                        // subfolders. Only the changed-file branch renames; an added file keeps
                        // its name.
                        if (Path.GetFileName(temp) == "SEEDUpdate.exe")
                            {
                                temp = temp.Replace("SEEDUpdate.exe", "SEEDUpdate_7482nd83n282ms091n.exe");
                            }
                            if (Path.GetFileName(temp) == "SEEDUpdater_mac.exe")
                            {
                                temp = temp.Replace("SEEDUpdater_mac.exe", "SEEDUpdater_mac_7482nd83n282ms091n.exe");
                            }
                            _client.AddDownloadToQueue(new SEEDUpdate.Download(temp, change.NewFile.Value.remoteURI));
                        }
                    }
                }
            }
  

        }

        /// <summary>
        /// Generates the md5 checksum from a file.
        /// </summary>
        /// <param name="path">Path to the file</param>
        public byte[] GenerateCheckSum(string path)
        {
            // Returns the 16-byte MD5 of the file's contents, or null after logging if the file
            // cannot be opened or read; GenerateLocalVersion treats null as a file to leave out of
            // the version.
            try
            {
                byte[] hash = null;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    using (var stream = File.OpenRead(path))
                    {
                        hash = md5.ComputeHash(stream);
                    }
                }

                return hash;
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Saves Version data to a location via serialization.
        /// </summary>
        /// <param name="path">The path to save to.</param>
        /// <param name="version">The <see cref="PribeVex.Seed.Version"/> to save</param>
        public void SaveVersionData(string path, Version version)
        {

            // BinaryFormatter writes the whole Version object graph, which needs each type in it,
            // including the VersionedFile entries in Files, to be marked Serializable.
            using (FileStream fs = File.OpenWrite(path))
            {
                Application.Invoke(delegate(object sender, EventArgs args)
                           { _window.UpdateCurrentLabel("Exporting local version to serialized file..."); });
                BinaryFormatter bFormatter = new BinaryFormatter();
                bFormatter.Serialize(fs, version);
            }
        }
        /// <summary>
        /// Returns a <see cref="PribeVex.Seed.Version"/> from a location via deserialization.
        /// </summary>
        /// <param name="path">A <see cref="System.String"/>
        /// Path to the file.
        /// </param>
        public Version OpenVersionData(string path)
        {
            // Reads back what SaveVersionData wrote; the cast throws InvalidCastException if the
            // file holds another type, and deserialization errors reach the caller because nothing
            // is caught here.
            using (FileStream fs = File.OpenRead(path))
            {
                BinaryFormatter bFormatter = new BinaryFormatter();

                return (Version)bFormatter.Deserialize(fs);
            }
        }

        /// <summary>
        /// Generates the <see cref="System.Diagnostics.ProcessStartInfo"/> to launch SEED.
        /// </summary>
        public ProcessStartInfo GetSEEDStartInfo()
        {
            // On macOS and Unix the executable inside the SEED_Universal.app bundle
            // (Contents/MacOS/SEED_Universal) is started; on Windows and unlisted platforms,
            // SEED_app.exe in the root. With UseShellExecute off, the path is run as a program
            // rather than opened by the shell. The log line shows the bundle path on every
            // platform.
            OperatingSystem osInfo = Environment.OSVersion;

            Log(APPLICATION_ROOT + Path.DirectorySeparatorChar + "SEED_Universal.app");
            switch (osInfo.Platform)
            {
                case PlatformID.MacOSX:
                    return new ProcessStartInfo(APPLICATION_ROOT + Path.DirectorySeparatorChar + "SEED_Universal.app" + Path.DirectorySeparatorChar + "Contents" + Path.DirectorySeparatorChar + "MacOS" + Path.DirectorySeparatorChar + "SEED_Universal") { UseShellExecute = false };


                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.WinCE:
                    return new ProcessStartInfo(APPLICATION_ROOT + Path.DirectorySeparatorChar + "SEED_app.exe") { UseShellExecute = false };

                    case PlatformID.Unix:
                        return new ProcessStartInfo(APPLICATION_ROOT + Path.DirectorySeparatorChar + "SEED_Universal.app" + Path.DirectorySeparatorChar + "Contents" + Path.DirectorySeparatorChar + "MacOS" + Path.DirectorySeparatorChar + "SEED_Universal") { UseShellExecute = false };

                default:
                    return new ProcessStartInfo(APPLICATION_ROOT + Path.DirectorySeparatorChar + "SEED_app.exe") { UseShellExecute = false };
            }
        }
        /// <summary>
        /// Installs the downloaded updates.
        /// </summary>
        public void InstallUpdates()
        {
            Application.Invoke(delegate(object sender, EventArgs args)
           { _window.UpdateTotalLabel("Installing Updates..."); });
            Application.Invoke(delegate(object sender, EventArgs args)
                               { _window.UpdateTotalProgress(0f); });
            ShowWindow();
            // Before anything is copied, the process table is searched under five names SEED can
            // run as; if any is found, the updater starts SEED and exits at once with code 0,
            // leaving the temporary folder in place.
            int totalSEED = 0;
            Process[] processes = Process.GetProcessesByName("SEED_app");
            totalSEED = totalSEED + processes.Length;
            processes = Process.GetProcessesByName("SEED_Universal");
            totalSEED = totalSEED + processes.Length;
            processes = Process.GetProcessesByName("SEED_Universal.app");
            totalSEED = totalSEED + processes.Length;
            processes = Process.GetProcessesByName("SEED_app.exe");
            totalSEED = totalSEED + processes.Length;
            processes = Process.GetProcessesByName("SEED_x86_64");
            totalSEED = totalSEED + processes.Length;
            if (totalSEED != 0) 
            {
                Process.Start(GetSEEDStartInfo());
                Environment.Exit(0);
            }
            Log(APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30");
            bool copied = true;
            // Two passes: the first walks every subfolder of the temporary folder at any depth and
            // mirrors each file to the same relative place under the root; the second copies the
            // folder's own top-level files and is the only one that moves the progress bar.
            if (Directory.Exists(APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30"))
            {

                foreach (string dirPath in Directory.GetDirectories(APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30", "*",
                    SearchOption.AllDirectories))
                {

                    foreach (string newPath in Directory.GetFiles(dirPath))
                    {
                        // Cuts the root and the temporary folder name off the subfolder path,
                        // leaving its part inside that folder: for root /app and subfolder
                        // /app/uptempjrvw7n30/lib the cut at 4 + 14 + 1 = 19 leaves /lib, which is
                        // then joined to the file name.
                        string relativePath = dirPath.Substring(APPLICATION_ROOT.Length + "uptempjrvw7n30".Length + 1) + Path.DirectorySeparatorChar + Path.GetFileName(newPath);
                        Log(relativePath);
                        try
                        {
                            // Missing target folders are created first, because File.Copy does not
                            // create them; overwrite is true, so installed files are replaced.
                            if (!Directory.Exists(Path.GetDirectoryName(APPLICATION_ROOT + Path.DirectorySeparatorChar + relativePath)))
                            {
                                Log("Creating Directory: " + Path.GetDirectoryName(APPLICATION_ROOT + Path.DirectorySeparatorChar + relativePath));
                                Directory.CreateDirectory(Path.GetDirectoryName(APPLICATION_ROOT + Path.DirectorySeparatorChar + relativePath));
                            }
                            Log("Copying: " + APPLICATION_ROOT + Path.DirectorySeparatorChar + relativePath);
                            File.Copy(newPath, APPLICATION_ROOT + Path.DirectorySeparatorChar + relativePath, true);
                        }
                        catch (Exception ex)
                        {
                            // A failed copy is logged and marks the run incomplete, but the
                            // remaining files are still copied.
                            Log(ex.ToString());
                            copied = false;
                        }

                    }
                }

                string[] files = Directory.GetFiles(APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30");
                int total = files.Length;
                int count = 0;
                foreach (string file in files)
                {

                    try
                    {
                        Application.Invoke(delegate(object sender, EventArgs args)
                                               { _window.UpdateCurrentLabel("Installing: " + APPLICATION_ROOT + Path.DirectorySeparatorChar + Path.GetFileName(file)); });

                        Log("Copying: " + APPLICATION_ROOT + Path.DirectorySeparatorChar + Path.GetFileName(file));
                        File.Copy(file, APPLICATION_ROOT + Path.DirectorySeparatorChar + Path.GetFileName(file), true);

                    }
                    catch (Exception ex)
                    {
                        Log(ex.ToString());
                        copied = false;
                    }
                    count++;
                    // Progress is count over top-level files only, e.g. the 3rd of 4 files posts
                    // 0.75; with no top-level files the loop never runs, so there is no division
                    // by zero.
                    float progress = (float)count / total;
                    // progress is a new local each iteration, so each delegate queued on the main
                    // loop keeps the value from its own iteration.
                    Application.Invoke(delegate(object sender, EventArgs args)
                                       { _window.UpdateTotalProgress(progress); });

                }

            }
            try
            {
                Application.Invoke(delegate(object sender, EventArgs args)
                           { _window.UpdateTotalLabel("Removing Temporary Directory..."); });

                //Keep what could not be copied for the next run.
                if (copied && Directory.Exists(APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30"))
                {
                    Log("Deleting temporary Directory: " + APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30w");
                    Directory.Delete(APPLICATION_ROOT + Path.DirectorySeparatorChar + "uptempjrvw7n30", true);
                }
                Application.Invoke(delegate(object sender, EventArgs args)
                                       { _window.UpdateTotalProgress(1); });
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
            // Posted again outside the try, so the bar reaches full even when removing the
            // temporary folder throws.
            Application.Invoke(delegate(object sender, EventArgs args)
                                       { _window.UpdateTotalProgress(1); });
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// Generates a collection of files that WILL NOT BE UPDATED. Please put these in ignore.txt, with the "-d" prefix to indicate the ignore of a directory of files.
        /// </summary>
        /// <param name="UpdatePath">
        /// A <see cref="System.String"/>
        /// </param>
        public List<string> GenerateIgnoreList(string UpdatePath)
        {
            List<string> ignoreList = new List<string>();
            // The list file is read from APPLICATION_ROOT whatever UpdatePath is, and a missing
            // ignore.txt makes the StreamReader constructor throw.
            using (StreamReader sr = new StreamReader(APPLICATION_ROOT + Path.DirectorySeparatorChar + "ignore.txt"))
            {
                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    string type = "";
                    string fileraw = "";
                    // Only lines of three or more characters are split into a prefix and a name:
                    // -d plugins gives type "-d " and folder UpdatePath/plugins, while a shorter
                    // or empty line keeps an empty type and goes to default.
                    if (line.Length >= 3)
                    {
                        type = line.Substring(0, 3);
                        fileraw = UpdatePath + Path.DirectorySeparatorChar + line.Substring(3);
                    }

                    switch (type)
                    {
                        case "-d "://If line starts with "-d ", it is a directory! Make sure to stack this list up HIGH.
                            // Every file in the folder, at any depth, is added as a full path; a
                            // folder that does not exist adds nothing.
                            if (Directory.Exists(fileraw))
                            {
                                foreach (string dirPath in Directory.GetDirectories(fileraw, "*",
                                        SearchOption.AllDirectories))
                                {
                                    foreach (string newPath in Directory.GetFiles(dirPath))
                                    {
                                        ignoreList.Add(Path.GetFullPath(newPath));
                                    }
                                }
                                foreach (string file in Directory.GetFiles(fileraw))
                                {
                                    ignoreList.Add(Path.GetFullPath(file));
                                }
                            }
                            break;
                        default:
                            // Matched later by exact string equality in GenerateLocalVersion, so a
                            // plain line must be written as the enumerated path will end, using
                            // the platform's separator.
                            ignoreList.Add(UpdatePath + Path.DirectorySeparatorChar + line);
                            break;
                    }
                }
            }
            return ignoreList;
        }

        private string EscapePath(string input)
        {
            OperatingSystem osInfo = Environment.OSVersion;

            return osInfo.Platform == PlatformID.Unix ||
                osInfo.Platform == PlatformID.MacOSX ? input.Replace(' ', ' ') : input;
        }
        /// <summary>
        /// Both paths are made absolute, which resolves .. segments, and the folder gets exactly
        /// one trailing separator before the prefix test. For base /app/tmp, /app/tmp/a/b.dll
        /// passes, /app/tmp/../b.dll becomes /app/b.dll and fails, and /app/tmpx/b.dll fails on the
        /// separator. The comparison is ordinal and case-sensitive, and any exception from
        /// GetFullPath counts as outside.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            try
            {
                string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }
        private string EscapeURI(string input)
        {
            // Turns a relative file path into URL form: backslashes become slashes and spaces
            // become %20; other characters are left as they are.
            return input.Replace(" ", "%20").Replace("\\", "/");
        }
        /// <summary>
        /// Generates a <see cref="PribeVex.Seed.Version"/> object of the current local version.
        /// </summary>
        /// <param name="path">
        /// A <see cref="System.String"/>
        /// </param>
        public Version GenerateLocalVersion(string path, List<string> ignore = null, string uriReplace = null)
        {

            // Builds the Version in two passes, first subfolders at any depth and then the root's
            // own files, with paths relative to path. Each file is hashed before the ignore check;
            // files with a null hash, a full path in ignore, or an exception during their own
            // processing are left out.
            Application.Invoke(delegate(object sender, EventArgs args)
                               { _window.UpdateCurrentLabel("Generating local version data.."); });
            if (ignore == null) ignore = new List<string>();
            Version ver = new Version();



            foreach (string dirPath in Directory.GetDirectories(EscapePath(path), "*",
                SearchOption.AllDirectories))
            {
                foreach (string newPath in Directory.GetFiles(dirPath))
                {


                    try
                    {
                        // Relative names come from cutting path and one separator off the folder
                        // path: path /app, folder /app/lib/sub and file a b.dll give lib/sub/a
                        // b.dll, and with uriReplace base the remote URI is
                        // base/lib/sub/a%20b.dll. This requires path without a trailing separator
                        // and folders that start with path.
                        string fileURI = dirPath.Substring(path.Length + 1) + Path.DirectorySeparatorChar + Path.GetFileName(newPath);
                        string remoteURI = null;
                        if (uriReplace != null)
                        {
                            string end = dirPath.Substring(path.Length + 1) + "/" + Path.GetFileName(newPath);
                            remoteURI = EscapeURI(uriReplace + "/" + end);
                        }
                        VersionedFile vf = new VersionedFile(EscapePath(fileURI), GenerateCheckSum(EscapePath(dirPath + Path.DirectorySeparatorChar + Path.GetFileName(newPath))), remoteURI);
                        if (vf.CheckSum != null)
                        {
                            if (!ignore.Contains(dirPath + Path.DirectorySeparatorChar + Path.GetFileName(newPath)))
                            {
                            	// Suffixed copies of the updater executables, the names
                            	// PrepareUpdateQueue downloads them under, are kept out only in
                            	// this subfolder pass; the root pass below has no such filter.
                            	if (!Path.GetFileName(newPath).Contains("SEEDUpdate_7482nd83n282ms091n.exe") & !Path.GetFileName(newPath).Contains("SEEDUpdater_mac_7482nd83n282ms091n.exe"))
                            	{
                                Log("ADDING VERSIONED FILE: " + fileURI);
                                Application.Invoke(delegate(object sender, EventArgs args)
                                                       { _window.UpdateCurrentLabel("Generating Checksum: " + fileURI); });
                                ver.Files.Add(vf);
                            	}
                            	else
                            	{
                            		Log("SEEDUpdate_7482nd83n282ms091n.exe found, skipping.");
                            	}
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Log(ex.Message);
                    }

                }
            }
            
            // Files directly in path: the relative name is just the file name, and the remote URI
            // is uriReplace, a slash and that name.
            foreach (string filePath in Directory.GetFiles(path))
            {
                try
                {
                    string fileName = Path.GetFileName(filePath);
                    string remoteURI = null;
                    if (uriReplace != null)
                    {

                        string end = Path.GetFileName(filePath);
                        remoteURI = EscapeURI(uriReplace + "/" + end);
                    }
                    VersionedFile vf = new VersionedFile(EscapePath(fileName), GenerateCheckSum(EscapePath(path + Path.DirectorySeparatorChar + Path.GetFileName(filePath))), remoteURI);
                    if (vf.CheckSum != null)
                    {
                        if (!ignore.Contains(path + Path.DirectorySeparatorChar + Path.GetFileName(filePath)))
                        {
                            Log("ADDING VERSIONED FILE: " + fileName);
                            ver.Files.Add(vf);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                }
            }




            return ver;
        }




        /// <summary>
        /// Gets the required changes for an update.
        /// </summary>
        /// <param name="v_old">
        /// The older version.
        /// <see cref="PribeVex.Seed.Version"/>
        /// </param>
        /// <param name="v_new">
        /// The new version.
        /// <see cref="PribeVex.Seed.Version"/>
        /// </param>
        public List<ChangeData> GetVersionChanges(Version v_old, Version v_new)
        {
            // Matches entries by File compared case-insensitively, and if several old entries
            // match, the last one wins. Example: old {a.dll:X, b.dll:Y} and new {A.dll:X, c.dll:Z}
            // give (null, c.dll) and (b.dll, null); a.dll has equal checksums and produces
            // nothing. Each pass costs old count times new count comparisons.
            List<ChangeData> changes = new List<ChangeData>();

            foreach (VersionedFile file in v_new.Files)
            {
                VersionedFile? ood = null;
                foreach (VersionedFile old in v_old.Files)
                {
                    if (old.File.ToLower() == file.File.ToLower()) ood = old;
                }
                if (ood == null) changes.Add(new ChangeData(null, file)); //UTP but not UTD
                else if (Convert.ToBase64String(file.CheckSum) != Convert.ToBase64String(((VersionedFile)ood).CheckSum)) changes.Add(new ChangeData((VersionedFile)ood, file)); //UTD and outdated.
            }

            // Finds old files with no counterpart in the new version; they are added after all
            // additions and modifications, so the list is ordered by pass.
            foreach (VersionedFile file in v_old.Files)
            {
                bool removed = true;
                foreach (VersionedFile newFile in v_new.Files)
                {
                    if (newFile.File.ToLower() == file.File.ToLower()) removed = false;
                }
                if (removed) changes.Add(new ChangeData(file, null)); //OOD but not UTD
            }
            return changes;
        }
	}

    /// <summary>
    /// A file with it's checksum, and optionally the remote URI needed to download the file.
    /// </summary>
    [Serializable()]      
    public struct VersionedFile
    {
        /// <summary>
        /// The relative path, to be appended onto a url path for update/remotes.
        /// </summary>
        public string File;
        /// <summary>
        /// The checksum of the file.
        /// </summary>
        public byte[] CheckSum;
        /// <summary>
        /// The URI where the remote will download the file.
        /// </summary>
        public string remoteURI;
        /// <summary>
        /// remoteURI stays null unless given; GenerateLocalVersion passes one only when uriReplace
        /// is set.
        /// </summary>
        public VersionedFile(string File, byte[] checkSum, string remoteURI = null)
        {
            CheckSum = checkSum;
            this.File = File;
            this.remoteURI = remoteURI;
        }
    }

    /// <summary>
    /// Contains two <see cref="PribeVex.Seed.VersionedFile"/> objects to compare changes between.
    /// </summary>
    [Serializable()]      
    public struct ChangeData
    {
        /// <summary>
        /// The old file.
        /// </summary>
        public VersionedFile? OldFile;
        /// <summary>
        /// The new file.
        /// </summary>
        public VersionedFile? NewFile;
        /// <summary>
        /// A null OldFile marks a file only in the new version and a null NewFile one only in the
        /// old; GetVersionChanges never builds one with both null.
        /// </summary>
        public ChangeData(VersionedFile? oldfile, VersionedFile? newfile)
        {
            this.OldFile = oldfile;
            this.NewFile = newfile;
        }
    }
}

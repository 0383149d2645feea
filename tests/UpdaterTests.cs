/*
 * Runs the built SEEDUpdate.exe under mono as a child process, one fresh temporary folder per run,
 * and checks the files, log lines and exit codes it leaves behind. A Python HTTP server started
 * once per fixture serves a tree of release files plus two update listings, and each run reaches
 * it by having http_proxy point at that server. The listings are binary-serialized Version
 * objects, and SetUp copies a published one back over both before every test. Run polls log.txt
 * and, when asked, closes the program's X11 windows through CloseWindows so that tests reaching a
 * dialog can finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Threading;
using NUnit.Framework;
using PribeVex.Seed;
using Version = PribeVex.Seed.Version;

namespace SEEDUpdate.Tests
{
    /// <summary>
    /// Runs the real bin/SEEDUpdate.exe in fresh application folders, against stubs/update_server.py.
    /// </summary>
    [TestFixture]
    public class UpdaterTests
    {
        /// <summary>
        /// Folder of the test assembly; SEEDUpdate.exe and the stubs folder are found relative to
        /// it.
        /// </summary>
        static readonly string Bin = Path.GetDirectoryName(typeof(UpdaterTests).Assembly.Location);
        /// <summary>
        /// Base URI written into generated listings, so every entry's remoteURI is this plus its
        /// relative path.
        /// </summary>
        const string Files = "http://devupdate.example/files";
        /// <summary>
        /// _serverProxy is the server's address and _proxy the one the next Run uses; _published
        /// holds the listing generated once from the served files.
        /// </summary>
        Process _server;
        string _serverProxy, _proxy, _www, _published;

        /// <summary>
        /// Listing the updater reads for what to download, served from under _www.
        /// </summary>
        string UpdateData { get { return Path.Combine(_www, "devupdate.example/osx/update.dat"); } }
        /// <summary>
        /// Second listing that the downloaded files must also match; a test makes it differ from
        /// UpdateData to trigger a mismatch.
        /// </summary>
        string SecurityData { get { return Path.Combine(_www, "devsecurity.example/osx/update.dat"); } }

        [TestFixtureSetUp]
        public void StartServer()
        {
            // The server is told the port, so it must be known before the process starts.
            int port = FreePort();
            _serverProxy = "http://127.0.0.1:" + port;
            _www = LayOut(false, "devupdate.example/files/a.txt", "alpha", "devupdate.example/files/b.txt", "beta", "devupdate.example/files/sub/c.txt", "gamma");
            Directory.CreateDirectory(Path.GetDirectoryName(UpdateData));
            Directory.CreateDirectory(Path.GetDirectoryName(SecurityData));
            _server = Process.Start(new ProcessStartInfo("python3", Path.Combine(Bin, "../stubs/update_server.py") + " " + port + " " + _www) { UseShellExecute = false });
            _published = Path.Combine(_www, "published.dat");
            // Generates the reference listing in a blank application folder from the served files,
            // with remoteURIs under Files.
            Assert.AreEqual(0, Run(LayOut(true), null, "gen", Path.Combine(_www, "devupdate.example/files"), _published, Files));
            // Waits up to about 5 seconds (51 tries, 100 ms apart) for the server to accept
            // connections, then rethrows the last SocketException.
            for (int tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) { if (tries > 50) throw; Thread.Sleep(100); }
            }
        }

        [TestFixtureTearDown]
        public void StopServer()
        {
            _server.Kill();
        }

        [SetUp]
        public void Publish()
        {
            // Resets _proxy, because RefusedConnectionChangesNothingAndIsLogged points it at a
            // port with no listener.
            _proxy = _serverProxy;
            // Several tests overwrite both listings, so each test starts with both equal to the
            // reference listing.
            File.Copy(_published, UpdateData, true);
            File.Copy(_published, SecurityData, true);
        }

        [Test]
        public void UpdateDownloadsVerifiesInstallsAndStartsSeed()
        {
            string app = LayOut(true, "a.txt", "old");
            Assert.AreEqual(0, Run(app, null));
            Assert.AreEqual("alpha", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.AreEqual("beta", File.ReadAllText(Path.Combine(app, "b.txt")));
            Assert.AreEqual("gamma", File.ReadAllText(Path.Combine(app, "sub/c.txt")));
            // The download folder is expected to be gone after a fully successful install.
            Assert.IsFalse(Directory.Exists(Path.Combine(app, "uptempjrvw7n30")));
            Assert.IsTrue(File.Exists(Path.Combine(app, "seed_started.txt")));
            StringAssert.Contains("End of Download Queue", File.ReadAllText(Path.Combine(app, "log.txt")));
        }

        [Test]
        public void GenWritesEachFileWithChecksumAndUriLessIgnored()
        {
            // Overwrites the default ignore.txt: log.txt and skip.txt are ignored by name, and the
            // "-d saves" line leaves out the saves folder, as the expected list below shows.
            string app = LayOut(true, "ignore.txt", "log.txt\nskip.txt\n-d saves\n");
            string root = LayOut(false, "a.txt", "alpha", "sub/c.txt", "gamma", "skip.txt", "x", "saves/s.txt", "x");
            string output = Path.Combine(app, "out.dat");
            // The root is given relative to the application folder, which works because both
            // folders sit in the same temp directory.
            Assert.AreEqual(0, Run(app, null, "gen", Path.Combine("..", Path.GetFileName(root)), output, "http://host/files"));
            Version version;
            using (FileStream stream = File.OpenRead(output))
                version = (Version)new BinaryFormatter().Deserialize(stream);
            List<string> seen = new List<string>();
            foreach (VersionedFile file in version.Files)
            {
                seen.Add(file.File);
                // Each entry's checksum must be the MD5 of the file's bytes, and its path uses
                // forward slashes.
                Assert.AreEqual(MD5.Create().ComputeHash(File.ReadAllBytes(Path.Combine(root, file.File))), file.CheckSum);
                Assert.AreEqual("http://host/files/" + file.File, file.remoteURI);
            }
            seen.Sort();
            CollectionAssert.AreEqual(new[] { "a.txt", "sub/c.txt" }, seen);
        }

        [Test]
        public void UpToDateFolderStartsSeed()
        {
            string app = LayOut(true, "a.txt", "alpha", "b.txt", "beta", "sub/c.txt", "gamma");
            // With every served file already present, ins must still start the program.
            Assert.AreEqual(0, Run(app, null, "ins"));
            Assert.IsTrue(File.Exists(Path.Combine(app, "seed_started.txt")));
            string exact = LayOut(true, "a.txt", "alpha");
            // Generating the listing from the folder itself, including SEEDUpdate.exe and the
            // program bundle, makes the listing match the folder exactly.
            Assert.AreEqual(0, Run(exact, null, "gen", exact, UpdateData, Files));
            // Both listings must agree, or the security check would fail.
            File.Copy(UpdateData, SecurityData, true);
            Assert.AreEqual(0, Run(exact, null));
            Assert.IsTrue(File.Exists(Path.Combine(exact, "seed_started.txt")));
        }

        [Test]
        public void ServExitsAndUnknownCommandIsLogged()
        {
            string app = LayOut(true);
            Assert.AreEqual(0, Run(app, null, "serv"));
            Assert.IsFalse(File.Exists(Path.Combine(app, "seed_started.txt")));
            // The until text makes Run close the program's windows once the message is logged; the
            // exit code is not checked.
            Run(app, "Invalid Command", "bogus");
            StringAssert.Contains("Invalid Command", File.ReadAllText(Path.Combine(app, "log.txt")));
        }

        [Test]
        public void PublicCallsReadGenDataAndListNewChangedAndRemovedFiles()
        {
            // The constructor needs an entry assembly, which the test runner lacks; these calls use no state.
            Updater updater = (Updater)FormatterServices.GetUninitializedObject(typeof(Updater));
            // Reads the reference listing straight from disk, without the network.
            Version published = updater.OpenVersionData(_published);
            Version local = new Version();
            // The upper-case name with an equal checksum is expected to produce no change, so
            // matching treats names without regard to case; Clone keeps this entry off the
            // published entry's array.
            local.Files.Add(new VersionedFile("A.TXT", (byte[])published.Files.Find(f => f.File == "a.txt").CheckSum.Clone()));
            // An all-zero checksum differs from the real one, so b.txt counts as changed.
            local.Files.Add(new VersionedFile("b.txt", new byte[16]));
            local.Files.Add(new VersionedFile("gone.txt", new byte[16]));
            List<string> changes = new List<string>();
            // OldFile and NewFile are nullable, so a null side marks an added (null old) or
            // removed (null new) file, shown as "-".
            foreach (ChangeData change in updater.GetVersionChanges(local, published))
                changes.Add((change.OldFile == null ? "-" : change.OldFile.Value.File) + ">" + (change.NewFile == null ? "-" : change.NewFile.Value.File));
            changes.Sort();
            CollectionAssert.AreEqual(new[] { "->sub/c.txt", "b.txt>b.txt", "gone.txt>-" }, changes);
        }

        [Test]
        public void SecurityMismatchDeletesTheDownloadAndInstallsNothing()
        {
            string files = Path.Combine(_www, "devupdate.example/files");
            // Adds an updater file to the served tree, so the listing below includes it and the
            // updater's own file takes part in the check.
            File.WriteAllText(Path.Combine(files, "SEEDUpdater_mac.exe"), "mac");
            Assert.AreEqual(0, Run(LayOut(true), null, "gen", files, UpdateData, Files));
            string tampered = LayOut(false, "a.txt", "tampered", "b.txt", "beta", "sub/c.txt", "gamma", "SEEDUpdater_mac.exe", "tampered");
            // The security listing disagrees with the update listing for a.txt and
            // SEEDUpdater_mac.exe only.
            Assert.AreEqual(0, Run(LayOut(true), null, "gen", tampered, SecurityData, Files));
            string app = LayOut(true, "a.txt", "old", "SEEDUpdater_mac.exe", "old");
            Run(app, "There was an error updating one or more files!");
            // Downloads whose checksum disagrees with the security listing are deleted, while
            // b.txt, which agrees, stays in the download folder.
            Assert.IsFalse(File.Exists(Path.Combine(app, "uptempjrvw7n30/a.txt")));
            // The asserted path shows the updater file is saved in the download folder under a
            // different name from the one in the listing.
            Assert.IsFalse(File.Exists(Path.Combine(app, "uptempjrvw7n30/SEEDUpdater_mac_7482nd83n282ms091n.exe")));
            Assert.IsTrue(File.Exists(Path.Combine(app, "uptempjrvw7n30/b.txt")));
            Assert.AreEqual("old", File.ReadAllText(Path.Combine(app, "a.txt")));
            // A mismatch installs nothing, not even the files that matched.
            Assert.IsFalse(File.Exists(Path.Combine(app, "b.txt")));
            StringAssert.Contains("There was an error updating one or more files!", File.ReadAllText(Path.Combine(app, "log.txt")));
            // ins with the downloads already in place: the dialog comes before anything is installed or started.
            string ins = LayOut(true, "a.txt", "old", "uptempjrvw7n30/a.txt", "alpha", "uptempjrvw7n30/b.txt", "beta", "uptempjrvw7n30/sub/c.txt", "gamma", "uptempjrvw7n30/SEEDUpdater_mac.exe", "mac");
            Run(ins, "There was an error updating one or more files!", "ins");
            Assert.IsFalse(File.Exists(Path.Combine(ins, "b.txt")));
            Assert.IsFalse(File.Exists(Path.Combine(ins, "seed_started.txt")));
        }

        [Test]
        public void FailedDownloadsAreLoggedAndInstallNothing()
        {
            Version version;
            using (FileStream stream = File.OpenRead(_published))
                version = (Version)new BinaryFormatter().Deserialize(stream);
            // VersionedFile is a value type (it is used as a nullable above), so each edited copy
            // must be written back into the list.
            for (int i = 0; i < version.Files.Count; i++)
            {
                VersionedFile file = version.Files[i];
                // A path the server lacks, so the download gets a 404.
                if (file.File == "a.txt") file.remoteURI = Files + "/missing.txt";
                // A relative URI, which the updater rejects as invalid.
                if (file.File == "b.txt") file.remoteURI = "files/b.txt";
                version.Files[i] = file;
            }
            // Writing both listings keeps them equal, so only download errors are tested.
            foreach (string data in new[] { UpdateData, SecurityData })
                using (FileStream stream = File.Create(data))
                    new BinaryFormatter().Serialize(stream, version);
            string app = LayOut(true, "a.txt", "old");
            Run(app, "There was an error updating one or more files!");
            string log = File.ReadAllText(Path.Combine(app, "log.txt"));
            StringAssert.Contains("(404) File not found", log);
            StringAssert.Contains("Invalid URI", log);
            StringAssert.Contains("There was an error updating one or more files!", log);
            Assert.AreEqual("old", File.ReadAllText(Path.Combine(app, "a.txt")));
            // c.txt downloads fine but is not installed, because a failed download stops the
            // install.
            Assert.IsFalse(File.Exists(Path.Combine(app, "sub/c.txt")));
        }

        [Test]
        public void FailedCopyKeepsTheDownloadsForTheNextRun()
        {
            // A file named sub blocks creating the sub folder, so copying sub/c.txt fails.
            string app = LayOut(true, "a.txt", "old", "sub", "a file where the release has a folder");
            Assert.AreEqual(0, Run(app, null));
            Assert.AreEqual("alpha", File.ReadAllText(Path.Combine(app, "a.txt")));
            // The file that failed to copy stays in the download folder, while a.txt is still
            // installed and the exit code is 0.
            Assert.AreEqual("gamma", File.ReadAllText(Path.Combine(app, "uptempjrvw7n30/sub/c.txt")));
        }

        [Test]
        public void EntryOutsideTheUpdateFolderIsSkipped()
        {
            Version version = new Version();
            // The path climbs out of the application folder; only UpdateData is rewritten here.
            version.Files.Add(new VersionedFile("../outside.txt", new byte[16], Files + "/a.txt"));
            using (FileStream stream = File.Create(UpdateData))
                new BinaryFormatter().Serialize(stream, version);
            string app = LayOut(true);
            Assert.AreEqual(0, Run(app, null));
            Assert.IsFalse(File.Exists(Path.Combine(app, "outside.txt")));
            StringAssert.Contains("Skipping file outside of the update folder", File.ReadAllText(Path.Combine(app, "log.txt")));
        }

        [Test]
        public void RefusedConnectionChangesNothingAndIsLogged()
        {
            // A port freed by FreePort with nothing listening, so every request through the proxy
            // is refused.
            _proxy = "http://127.0.0.1:" + FreePort();
            string app = LayOut(true, "a.txt", "old");
            // Waits for the log to list local file a.txt, then closes any windows; the exit code
            // must still be 0.
            Assert.AreEqual(0, Run(app, "ADDING VERSIONED FILE: a.txt"));
            Assert.AreEqual("old", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.IsFalse(Directory.Exists(Path.Combine(app, "uptempjrvw7n30")));
            StringAssert.Contains("Connection refused", File.ReadAllText(Path.Combine(app, "log.txt")));
        }

        /// <summary>
        /// A new folder holding the given files (path and content pairs); an application folder also gets
        /// SEEDUpdate.exe, an ignore.txt and the SEED stand-in.
        /// </summary>
        static string LayOut(bool application, params string[] files)
        {
            // A GUID-named folder under the temp directory keeps every run's files apart.
            string folder = Path.Combine(Path.GetTempPath(), "seedupdate-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            if (application)
            {
                File.Copy(Path.Combine(Bin, "SEEDUpdate.exe"), Path.Combine(folder, "SEEDUpdate.exe"));
                // Default ignore list; a pair in files naming ignore.txt is written afterwards and
                // replaces it.
                File.WriteAllText(Path.Combine(folder, "ignore.txt"), "log.txt\n");
                Directory.CreateDirectory(Path.Combine(folder, "SEED_Universal.app/Contents/MacOS"));
                File.Copy(Path.Combine(Bin, "../stubs/SEED_Universal"), Path.Combine(folder, "SEED_Universal.app/Contents/MacOS/SEED_Universal"));
            }
            // files holds path and content pairs, so an odd length makes files[i + 1] throw.
            for (int i = 0; i < files.Length; i += 2)
            {
                // Creates parent folders so nested paths such as sub/c.txt work.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, files[i])));
                File.WriteAllText(Path.Combine(folder, files[i]), files[i + 1]);
            }
            return folder;
        }

        /// <summary>
        /// Runs SEEDUpdate.exe in the folder through the current proxy until it exits, or 30 seconds have passed;
        /// once log.txt holds <paramref name="until"/>, closes its windows as a user would and gives it 5 seconds.
        /// Returns its exit code, or -1 where it was ended.
        /// </summary>
        int Run(string folder, string until, params string[] args)
        {
            // The working directory is the application folder, which the updater works in.
            ProcessStartInfo info = new ProcessStartInfo("mono", "SEEDUpdate.exe " + string.Join(" ", args)) { UseShellExecute = false, WorkingDirectory = folder };
            // Routes the updater's HTTP requests to the test server, which is how the listings'
            // host names resolve.
            info.EnvironmentVariables["http_proxy"] = _proxy;
            using (Process child = Process.Start(info))
            {
                string log = Path.Combine(folder, "log.txt");
                // Polls every 100 ms for at most 30 seconds; with until null it only waits for
                // exit.
                for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(100))
                {
                    if (child.HasExited)
                        return child.ExitCode;
                    if (until != null && File.Exists(log) && File.ReadAllText(log).Contains(until))
                    {
                        CloseWindows();
                        if (child.WaitForExit(5000))
                            return child.ExitCode;
                        // If it is still running 5 seconds after its windows were closed, it falls
                        // through to be killed.
                        break;
                    }
                }
                // Waiting after Kill makes sure the process is gone before the test goes on.
                child.Kill();
                child.WaitForExit();
                return -1;
            }
        }

        [DllImport("libX11.so.6")]
        static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")]
        static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")]
        static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11.so.6")]
        static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")]
        static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref ClientMessage message);
        [DllImport("libX11.so.6")]
        static extern int XFree(IntPtr data);
        [DllImport("libX11.so.6")]
        static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// Matches the X11 client-message event layout, padded to 192 bytes, the size of an XEvent
        /// with 8-byte longs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 192)]
        struct ClientMessage
        {
            public int Type;
            public IntPtr Serial;
            /// <summary>
            /// The default bool marshalling is a 4-byte int, matching the X11 Bool field.
            /// </summary>
            public bool SendEvent;
            public IntPtr Display, Window, MessageType;
            public int Format;
            /// <summary>
            /// With Format 32 these fill the first two longs of the event data: the
            /// WM_DELETE_WINDOW atom and a zero time.
            /// </summary>
            public IntPtr Protocol, Time;
        }

        /// <summary>
        /// Sends WM_DELETE_WINDOW to each top-level window on the display, as a window manager does when the
        /// user closes a window.
        /// </summary>
        static void CloseWindows()
        {
            // A null display name makes Xlib use the DISPLAY environment variable.
            IntPtr display = XOpenDisplay(IntPtr.Zero), root, parent, children;
            int count;
            // The root window's children are the top-level windows; children is an array that Xlib
            // allocates and XFree releases.
            XQueryTree(display, XDefaultRootWindow(display), out root, out parent, out children, out count);
            // Type 33 is the X11 ClientMessage event type.
            ClientMessage message = new ClientMessage { Type = 33, MessageType = XInternAtom(display, "WM_PROTOCOLS", false), Format = 32, Protocol = XInternAtom(display, "WM_DELETE_WINDOW", false) };
            for (int i = 0; i < count; i++)
            {
                message.Window = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                // An empty event mask sends the event to the client that created the window, which
                // is the program under test.
                XSendEvent(display, message.Window, false, IntPtr.Zero, ref message);
            }
            XFree(children);
            XCloseDisplay(display);
        }

        static int FreePort()
        {
            // Port 0 lets the operating system choose an unused port; the listener is stopped so
            // that the port is free for whoever binds it next.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

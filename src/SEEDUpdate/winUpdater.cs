/*
 * Builds the updater's Gtk window and drives the update flow from a worker thread. The constructor
 * lays out the widgets, creates the shared Updater and sets the application root. Run then
 * dispatches on the command line: no argument or "ins" runs an update, "serv" exits, and "gen"
 * writes version data for a folder. When downloads end, EndOfQueue_Callback runs RunSecurityCheck,
 * which compares file checksums in a fixed subfolder of the root against the record from
 * GetSecurityVersion and deletes any mismatches. On success the updates are installed and the main
 * application is launched; otherwise an error dialog ends the process.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Gtk;
using PribeVex.Seed;
namespace SEEDUpdate
{
    public class winUpdater : Gtk.Window
    {
        /// <summary>
        /// Static; every path built in this class starts from it, and the "gen" command replaces it
        /// with the folder being scanned.
        /// </summary>
        static string APPLICATION_ROOT = "";
        /// <summary>
        /// Static and created in the constructor; every branch of Update and the security check log
        /// through it, so it must exist before Run is called.
        /// </summary>
        static Updater _updater;
        Gtk.Fixed fixed1;
        Gtk.Label lblStatus;
        Gtk.ProgressBar pbCurrent;
        Gtk.ProgressBar pbTotal;
        Gtk.Label lblVersion;
        public winUpdater() : base(Gtk.WindowType.Toplevel)
        {
			// Closing the window goes through md_Destroy, which quits the main loop and exits the
			// process.
			this.DeleteEvent += delegate { this.md_Destroy(this, null); };
            Build();
            _updater = new Updater(this);
            // On Unix and MacOSX the root is the directory of the entry assembly; on any other
            // platform it is the process's current directory.
            APPLICATION_ROOT = Environment.OSVersion.Platform == PlatformID.MacOSX || Environment.OSVersion.Platform == PlatformID.Unix ? EscapePath(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)) : EscapePath(Environment.CurrentDirectory);
        }
        string EscapePath(string input)
        {
            return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX ? input.Replace(' ', ' ') : input;
        }

        /// <summary>
        /// Entry point for the worker thread. Any exception escaping Update is only logged, so the
        /// thread ends quietly while the window stays open.
        /// </summary>
        public void Run(string[] args)
        {
            try
            {
                this.Update(args);
            }
            catch (Exception e)
            {
                _updater.Log(e.Message);
            }
        }

		public void UpdateTotalProgress(float val)
		{
            // Out-of-range values are ignored rather than clamped, so a value of 1.2 leaves the
            // bar at its last fraction.
            if(val <= 1.0 && val >= 0)
	            pbTotal.Fraction = val;
		}

		public void UpdateCurrentProgress(float val)
		{
            // Uses the same 0 to 1 guard as the total bar.
            if (val <= 1.0 && val >= 0)
	            pbCurrent.Fraction = val;
		}

        public void UpdateTotalLabel(string val)
        {
            pbTotal.Text = val;
        }

		public void UpdateStatusLabel(string val)
		{
			lblStatus.Text = val;
		}

        public void UpdateCurrentLabel(string val)
        {
            pbCurrent.Text = val;
        }

        public void UpdateVersionLabel(string val)
        {
            lblVersion.Text = "Remote Version: " +val;
        }

        public void LaunchSeed()
        {
			System.Diagnostics.Process.Start(GetSEEDStartInfo());
        }

        /// <summary>
        /// Returns true when the subfolder is absent or every compared file matches. Each mismatch
        /// is logged, its copy is deleted and the result is set to false, but the loop continues,
        /// so one failed check still removes every bad file.
        /// </summary>
        public bool RunSecurityCheck()
        {
            _updater.Log("Validating security files...");
            //Grab the secure version.
            bool result = true;
            if (Directory.Exists(APPLICATION_ROOT + System.IO.Path.DirectorySeparatorChar + "uptempjrvw7n30"))
            {
                PribeVex.Seed.Version secureData = _updater.GetSecurityVersion();
                // Builds checksums for the files in the subfolder, passing null where the gen
                // command passes an ignore list and a version label.
                PribeVex.Seed.Version localData = _updater.GenerateLocalVersion(APPLICATION_ROOT + System.IO.Path.DirectorySeparatorChar + "uptempjrvw7n30", null, null);
                // Every secure entry is checked against every local entry, so the cost is the
                // product of the two counts. Local files with no matching secure entry are never
                // compared and do not affect the result.
                foreach (VersionedFile sdata in secureData.Files)
                {
                    foreach (VersionedFile tFile in localData.Files)
                    {
                        string secureFile = tFile.File;
                        // Two files are stored under altered names in the subfolder; their names
                        // are mapped back to the plain names before they are compared with the
                        // secure list.
                        if (tFile.File.Contains("SEEDUpdate_7482nd83n282ms091n.exe"))
                        {
                            secureFile = tFile.File.Replace("SEEDUpdate_7482nd83n282ms091n.exe", "SEEDUpdate.exe");
                        }
                        if (tFile.File.Contains("SEEDUpdater_mac_7482nd83n282ms091n.exe"))
                        {
                            secureFile = tFile.File.Replace("SEEDUpdater_mac_7482nd83n282ms091n.exe", "SEEDUpdater_mac.exe");
                        }
                        if (secureFile == sdata.File)
                        {
                            Gtk.Application.Invoke(delegate {
                                UpdateCurrentLabel("Validating: " + tFile.File);
                            });
                            // Comparing the Base64 strings compares the byte arrays by content
                            // rather than by reference.
                            if (Convert.ToBase64String(tFile.CheckSum) != Convert.ToBase64String(sdata.CheckSum))
                            {
                                _updater.Log("---Some fishy file was found!");
                                _updater.Log("File: " + tFile.File);
                                _updater.Log("security checksum: " + Convert.ToBase64String(sdata.CheckSum));
                                _updater.Log("temporary checksum: " + Convert.ToBase64String(tFile.CheckSum));
                                _updater.Log("---");
                                //get the full path.
                                if (File.Exists(APPLICATION_ROOT + System.IO.Path.DirectorySeparatorChar + "uptempjrvw7n30" + System.IO.Path.DirectorySeparatorChar + tFile.File))
                                {
                                    File.Delete(APPLICATION_ROOT + System.IO.Path.DirectorySeparatorChar + "uptempjrvw7n30" + System.IO.Path.DirectorySeparatorChar + tFile.File);
                                }
                                result = false;
                            }
                            else
                            {
                                _updater.Log("Validating: " + tFile.File + " | GOOD!");
                            }
                        }
                    }
                }
            }
            return result;
        }

        public void Update(string[] args)
        {
            // With no arguments the window is shown and the update runs; any exception is only
            // logged.
            if (args.Length == 0)
            {
                try
                {
					_updater.ShowWindow();
                    _updater.RunUpdate(null);
                }
                catch(Exception ex)
                {
                    _updater.Log(ex.ToString());
                }
            }
            else
            {
                // "ins" runs the update and then the end-of-queue step directly. If either one
                // throws, the error is logged and the main application is still launched before
                // the process exits.
                if(args[0] == "ins")
                {
                    try
                    {
						_updater.ShowWindow();
                        _updater.RunUpdate(null);
                        this.EndOfQueue_Callback();
                    }
                    catch (Exception ex)
                    {
                        _updater.Log(ex.ToString());
                    }
                    this.LaunchSeed();
                    System.Environment.Exit(0);
                }
                else if(args[0] == "serv")
                {
                    // The exit is posted to the main loop instead of being called on the worker
                    // thread.
                    Gtk.Application.Invoke(delegate {
                        System.Environment.Exit(0);
                    });
                }
                else if(args.Length == 4 && args[0] == "gen")
                {
                    //the following code handles processing of version data info.
                    /*
                     * gen [appRootPath] [output destination] [version]
                     */
                    APPLICATION_ROOT = System.IO.Path.GetFullPath(args[1]);
                    Gtk.Application.Invoke(delegate {
                        UpdateTotalLabel("Creating Current Version Data");
                    });
                    Gtk.Application.Invoke(delegate {
                        UpdateStatusLabel("Generating version file...");
                    });
					// Builds the ignore list from the scanned folder, generates version data for
					// that folder with args[3] as the version, and saves it to args[2]. This work
					// runs on the worker thread, and only the label changes are posted to the main
					// loop.
					_updater.SaveVersionData(args[2],_updater.GenerateLocalVersion(APPLICATION_ROOT,_updater.GenerateIgnoreList(APPLICATION_ROOT),args[3]));
                    Gtk.Application.Invoke(delegate {
                        UpdateTotalLabel("Your version data has been successfully saved!");
                    });
                    Gtk.Application.Invoke(delegate {
                        UpdateCurrentLabel("Done!");
                    });
                    Gtk.Application.Invoke(delegate {
                        UpdateStatusLabel("Done!");
                    });
                    Gtk.Application.Invoke(delegate {
                        System.Environment.Exit(0);
                    });
                }
                else
                {
                    _updater.Log("Invalid Command");
                }
            }
        }
        /// <summary>
        /// Will run the security check.
        /// </summary>
		public void EndOfQueue_Callback(bool downloaded = true)
		{
            Gtk.Application.Invoke(delegate {
                UpdateTotalLabel("[Security] Validating Files...");
            });
            //Run the security checks.
			if (!this.RunSecurityCheck() || !downloaded)
			{
                Gtk.Application.Invoke(delegate {
                    UpdateTotalLabel("ERROR!");
                });
                Gtk.Application.Invoke(delegate {
                    UpdateCurrentLabel("ERROR!");
                });
                Gtk.Application.Invoke(delegate {
                    //Failed the security test....
                    _updater.Log("There was an error updating one or more files!");
					MessageDialog md = new MessageDialog(this, 
						DialogFlags.DestroyWithParent, MessageType.Other, 
						ButtonsType.Ok, "There was an error updating one or more files!");
					md.Run();
					md.ButtonPressEvent += new Gtk.ButtonPressEventHandler(this.md_Close);
					md.DestroyEvent += new Gtk.DestroyEventHandler(this.md_Destroy);
					md.Destroy();
                    System.Environment.Exit(0);
                });
                //The dialog ends the program: go no further.
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
			}
			else
			{
                //Win, install updates.
                _updater.InstallUpdates();
                // The main application is started only after InstallUpdates returns; the updater
                // then quits its main loop and exits.
                this.LaunchSeed();
				Gtk.Application.Quit();
                Environment.Exit(0);
			}

		}

		/// <summary>
		/// Ends the process outright after stopping the main loop.
		/// </summary>
		public void md_Close(object sender, Gtk.ButtonPressEventArgs e)
		{
			Gtk.Application.Quit();
            System.Environment.Exit(0);
		}

		/// <summary>
		/// Also handles the window's delete event, which calls it with null arguments; the
		/// arguments are not used.
		/// </summary>
		public void md_Destroy(object sender, Gtk.DestroyEventArgs e)
		{
			Gtk.Application.Quit();
            System.Environment.Exit(0);
		}

		/// <summary>
		/// Unix and MacOSX both start the executable inside the SEED_Universal.app bundle, and
		/// every other platform starts SEED_app.exe from the root. UseShellExecute is false, so the
		/// path is started directly as a program.
		/// </summary>
		public ProcessStartInfo GetSEEDStartInfo()
		{
			_updater.Log(APPLICATION_ROOT + System.IO.Path.DirectorySeparatorChar + "SEED_Universal.app");
			switch (Environment.OSVersion.Platform)
			{
				case PlatformID.Unix:
                    return new ProcessStartInfo(APPLICATION_ROOT + System.IO.Path.DirectorySeparatorChar +
                                                "SEED_Universal.app" +
                                                System.IO.Path.DirectorySeparatorChar + "Contents" + System.IO.Path.DirectorySeparatorChar + "MacOS" + System.IO.Path.DirectorySeparatorChar + "SEED_Universal")
					{ UseShellExecute = false };
				case PlatformID.MacOSX:
                    return new ProcessStartInfo(APPLICATION_ROOT + System.IO.Path.DirectorySeparatorChar +
                                                "SEED_Universal.app" +
                                                System.IO.Path.DirectorySeparatorChar + "Contents" + System.IO.Path.DirectorySeparatorChar + "MacOS" + System.IO.Path.DirectorySeparatorChar + "SEED_Universal")
					{ UseShellExecute = false };
				case PlatformID.Win32S:
				case PlatformID.Win32Windows:
				case PlatformID.Win32NT:
				case PlatformID.WinCE:
                    return new ProcessStartInfo(APPLICATION_ROOT + System.IO.Path.DirectorySeparatorChar + "SEED_app.exe") { UseShellExecute = false };
				default:
                    return new ProcessStartInfo(APPLICATION_ROOT + System.IO.Path.DirectorySeparatorChar + "SEED_app.exe") { UseShellExecute = false };
			}
		}

        /// <summary>
        /// Lays out the widgets at absolute pixel offsets in a Fixed container: the total bar at
        /// the top, the current-file bar below it, then the status label on the left and the
        /// version label on the right in one row.
        /// </summary>
        protected virtual void Build()
        {
            Stetic.Gui.Initialize(this);
            this.WidthRequest = 430;
            this.Name = "SEEDUpdate.winUpdater";
            this.Title = Mono.Unix.Catalog.GetString("SEED Updater");
            this.Icon = Stetic.IconLoader.LoadIcon(this, "gtk-execute", Gtk.IconSize.Menu);
            this.WindowPosition = Gtk.WindowPosition.Center;
            this.Resizable = false;
            this.AllowGrow = false;

            fixed1 = new Gtk.Fixed();
            fixed1.Name = "fixed1";
            fixed1.HasWindow = false;

            lblStatus = new Gtk.Label();
            lblStatus.Name = "lblStatus";
            lblStatus.LabelProp = Mono.Unix.Catalog.GetString("Checking for updates...");
            fixed1.Add(lblStatus);
            Gtk.Fixed.FixedChild statusChild = (Gtk.Fixed.FixedChild)fixed1[lblStatus];
            statusChild.X = 7;
            statusChild.Y = 59;

            pbCurrent = new Gtk.ProgressBar();
            pbCurrent.WidthRequest = 420;
            pbCurrent.Name = "pbCurrent";
            pbCurrent.Text = Mono.Unix.Catalog.GetString("Fetching Version Data...");
            fixed1.Add(pbCurrent);
            Gtk.Fixed.FixedChild currentChild = (Gtk.Fixed.FixedChild)fixed1[pbCurrent];
            currentChild.X = 4;
            currentChild.Y = 34;

            pbTotal = new Gtk.ProgressBar();
            pbTotal.WidthRequest = 420;
            pbTotal.Name = "pbTotal";
            pbTotal.Text = Mono.Unix.Catalog.GetString("UpdateProgress...");
            pbTotal.Fraction = 0.75;
            fixed1.Add(pbTotal);
            Gtk.Fixed.FixedChild totalChild = (Gtk.Fixed.FixedChild)fixed1[pbTotal];
            totalChild.X = 4;
            totalChild.Y = 6;

            lblVersion = new Gtk.Label();
            lblVersion.Name = "lblVersion";
            lblVersion.LabelProp = Mono.Unix.Catalog.GetString("Version: 1.0.0.1");
            lblVersion.Justify = Gtk.Justification.Right;
            fixed1.Add(lblVersion);
            Gtk.Fixed.FixedChild versionChild = (Gtk.Fixed.FixedChild)fixed1[lblVersion];
            versionChild.X = 342;
            versionChild.Y = 60;

            this.Add(fixed1);
            if (this.Child != null)
            {
                this.Child.ShowAll();
            }
            this.DefaultWidth = 447;
            this.DefaultHeight = 118;
            this.Show();
        }
    }
}

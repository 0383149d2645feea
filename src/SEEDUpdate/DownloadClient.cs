/*
 * Downloads a queue of remote files one at a time into local paths and reports progress to the
 * updater window. It also fetches a remote version record, which is read by a binary formatter
 * whose type binder limits the types it can build. BeginUpdateQueue records the queue size and
 * calls DownloadNextFile, which always works on the head of the queue. Each download's completion
 * handler removes that head, updates the overall progress and calls DownloadNextFile again, so the
 * chain runs until the queue is empty. Window changes are posted to the Gtk main loop with
 * Application.Invoke because the work runs off the UI thread, and any failed file sets a flag that
 * is passed to the window's end-of-queue callback.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
namespace SEEDUpdate
{

    /// <summary>
    /// Pairs the local destination path of one file with the address it is downloaded from;
    /// RemoteDirectory is passed to new Uri, so it must be a full absolute address.
    /// </summary>
    public struct Download
    {
        public string LocalDirectory;
        public string RemoteDirectory;
        public Download(string localDirectory, string remoteDirectory)
        {
            LocalDirectory = localDirectory;
            RemoteDirectory = remoteDirectory;
        }
    }

    /// <summary>
    /// Lets the version data name only the types that a <see cref="PribeVex.Seed.Version"/> is made of,
    /// whichever build of SEEDUpdate wrote it.
    /// </summary>
    class VersionBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Only these three types can be produced; any other type name in the stream stops
            // deserialization with the exception below.
            foreach (Type type in new Type[] { typeof(PribeVex.Seed.Version), typeof(PribeVex.Seed.VersionedFile), typeof(List<PribeVex.Seed.VersionedFile>) })
            {
                // The assembly name argument is ignored and only the text before the first comma
                // is compared, so the stream's assembly and version do not matter; for the generic
                // list that cut falls inside the bracketed argument, giving
                // "System.Collections.Generic.List`1[[PribeVex.Seed.VersionedFile" on both sides.
                if (typeName.Split(',')[0] == type.FullName.Split(',')[0])
                    return type;
            }
            throw new SerializationException("Unexpected type in the version data: " + typeName);
        }
    }

	public class DownloadClient
    {
        #region Variables
        winUpdater _window;
        /// <summary>
        /// Pending downloads; index 0 is always the item in progress, and it is removed only when
        /// its completion handler runs.
        /// </summary>
        List<Download> _queue = new List<Download>();
        /// <summary>
        /// Queue size captured when the run begins, used as the denominator for total progress.
        /// </summary>
        int _totalFiles = 0;
        /// <summary>
        /// Set by any failed download and not cleared in this class, so one failure makes the
        /// end-of-queue callback receive false.
        /// </summary>
        bool _failed = false;
        #endregion
        #region Constructor

        public DownloadClient(winUpdater window)
        {
            _window = window;
        }
        #endregion

        #region Client
        public void AddDownloadToQueue(Download download)
        {
            _queue.Add(download);
        }

        /// <summary>
        /// Downloads the whole response into memory and deserializes it as a Version. It returns
        /// null after a web error, while other exceptions, including the binder's
        /// SerializationException, reach the caller.
        /// </summary>
        public PribeVex.Seed.Version FetchRemoteVersion(String uri)
        {
            try
            {

                using (WebClient webClient = new WebClient())
                {
                    webClient.Credentials = new System.Net.NetworkCredential("autoupdater", "UPDATE_SERVER_PASSWORD");
                    byte[] downloadedData = webClient.DownloadData(new Uri(uri));
                    using (MemoryStream memStream = new MemoryStream(downloadedData))
                    {
                        BinaryFormatter binFormatter = new BinaryFormatter();
                        binFormatter.Binder = new VersionBinder();
                        return (PribeVex.Seed.Version)binFormatter.Deserialize(memStream);
                    }
                }
            }
            catch (System.Net.WebException e)
            {
				// A name resolution failure is treated as having no network: the dialog is shown
				// on the UI thread and the main loop quits after it closes. Other web errors are
				// only logged.
				if (e.Status == WebExceptionStatus.NameResolutionFailure)
				{
                    Gtk.Application.Invoke(delegate {
                        Gtk.MessageDialog cant_connect_dialog = new Gtk.MessageDialog(_window, Gtk.DialogFlags.DestroyWithParent, Gtk.MessageType.Other, Gtk.ButtonsType.Ok, "Could not connect to the update server." + Environment.NewLine + "Please check your network connection and try again." + Environment.NewLine + Environment.NewLine + "If the problem continues, please contact support.");
						cant_connect_dialog.Run();
						cant_connect_dialog.Destroy();
						Gtk.Application.Quit();
					});
				}
                Log(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Download the specified file to the path provided.
        /// </summary>
        /// <param name="localFile">Local file.</param>
        /// <param name="uri">URI.</param>
        public void DownloadFile(String localFile, String uri)
        {
            try
            {
                Gtk.Application.Invoke(delegate {
                    _window.UpdateCurrentProgress(0f);
                });

                WebClient webClient = new WebClient();
                webClient.Credentials = new System.Net.NetworkCredential("autoupdater", "UPDATE_SERVER_PASSWORD");

                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
                webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(wc_DownloadFileCompleted);


                // The parent folder is created first, because the download cannot write into a
                // directory that does not exist.
                if (!Directory.Exists(Path.GetDirectoryName(localFile)))
                    Directory.CreateDirectory(Path.GetDirectoryName(localFile));
                webClient.DownloadFileAsync(new Uri(uri), localFile);
            }
            catch (Exception ex)
            {
                // A synchronous failure, such as a bad address or a directory error, goes through
                // the same completion handler so the item is still dequeued, marked as failed, and
                // the chain continues.
                wc_DownloadFileCompleted(this, new AsyncCompletedEventArgs(ex, false, null));
            }
        }

		public void Log(String line)
		{
			// Appends one line to log.txt under the updater's application root, creating the file
			// if it does not exist.
			File.AppendAllText(PribeVex.Seed.Updater.APPLICATION_ROOT + Path.DirectorySeparatorChar + "log.txt", line + Environment.NewLine);
		}

		public void BeginUpdateQueue()
		{

			// Fixes the total before any item is removed; with 4 files, each completion adds 0.25
			// to the total bar.
			_totalFiles = _queue.Count;
			Gtk.Application.Invoke (delegate {
				_window.UpdateStatusLabel("Downloading up-to-date files");
			});
            Gtk.Application.Invoke(delegate {
                _window.UpdateTotalLabel("Downloading Updates...");
            });
            // With an empty queue this goes straight to the end-of-queue branch, so no division by
            // the zero total happens.
            DownloadNextFile ();
		}
        #endregion
        #region Threading Stuff
        public void DownloadNextFile()
        {
            if (_queue.Count > 0)
            {
                // The server prefix is dropped only for display and logging; the full address is
                // still what DownloadFile receives.
                string strippedFile = _queue[0].RemoteDirectory.Replace("https://update.example/", "");
                Gtk.Application.Invoke(delegate {
                    _window.UpdateCurrentLabel("Fetching File: " + strippedFile);
                });
                Log("Fetching File" + strippedFile);
                DownloadFile(_queue[0].LocalDirectory, _queue[0].RemoteDirectory);
            }
            else
            {
                Gtk.Application.Invoke(delegate {
                    _window.UpdateCurrentProgress(1f);
                });
                Gtk.Application.Invoke(delegate {
                    _window.UpdateCurrentLabel("Done!");
                });
                Gtk.Application.Invoke(delegate {
                    _window.UpdateCurrentLabel("Download Complete");
                });
                Log("End of Download Queue");
                //End of queue!
                _window.EndOfQueue_Callback(!_failed);
                Gtk.Application.Invoke(delegate {
                    _window.UpdateTotalProgress(1f);
                });
            }
        }

        /// <summary>
        /// Runs once per file, either from the WebClient or from DownloadFile's catch. An error is
        /// only logged, and the head item is removed either way, so each call shrinks the queue by
        /// one.
        /// </summary>
        private void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Log(e.Error.Message);
                _failed = true;
            }
            _queue.RemoveAt(0);
            Gtk.Application.Invoke(delegate {
                _window.UpdateCurrentLabel("File Complete...");
            });
            Gtk.Application.Invoke(delegate {
                _window.UpdateCurrentProgress(1f);
            });

            // Example: with 5 queued and 3 left after this removal, completed is 2 and the ratio
            // is 2 / 5 = 0.4.
            int completed = _totalFiles - _queue.Count;
            float completedRatio = (float)completed / _totalFiles;
            Gtk.Application.Invoke(delegate {
                _window.UpdateTotalProgress(completedRatio);
            });
            DownloadNextFile();
        }

        private void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs from 0 to 100, so 37 becomes 0.37 for the progress bar.
            float completedRatio = e.ProgressPercentage / 100f;
            Gtk.Application.Invoke(delegate {
                _window.UpdateCurrentProgress(completedRatio);
            });
        }
        #endregion
    }
}

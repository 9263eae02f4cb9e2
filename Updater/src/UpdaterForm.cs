/*
 * Shows a small status window that runs an update on a thread-pool thread once it is displayed,
 * then closes itself. The worker reads the install folder from a "dir:" argument and downloads an
 * installer into the temp folder. It polls until the download finishes, fails or ten minutes pass.
 * It then runs the installer silently, choosing components by which executables already exist in
 * that folder. After a zero exit code it starts whichever UI and tray executables are present.
 * Every status message goes through SetStatus, which moves onto the UI thread and also writes to
 * the console.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Updater
{
    public partial class UpdaterForm : Form
    {
        #region MARK: Members

        private System.ComponentModel.IContainer components = null;

        #endregion

        #region MARK: Constructors

        public UpdaterForm(string[] args)
        {
            InitializeComponent();

            // Work starts on Shown, not in the constructor, so the form has a handle and is
            // visible; SetStatus needs both to marshal a call and to update controls.
            Shown += (sender, eventArgs) =>
                     {
                         ThreadPool.QueueUserWorkItem(obj =>
                                                      {
                                                          Update(this, args);
                                                          // Close is called through Invoke because the worker
                                                          // thread cannot touch the form directly; it runs
                                                          // after every return path of Update, including the
                                                          // early failures.
                                                          Invoke(new MethodInvoker(Close));
                                                      });
                     };
        }
        
        #endregion

        #region MARK: Impl.

        static void Update(UpdaterForm statusForm, string[] args)
        {
            var dir = GetDir(args);
            if (dir == null)
            {
                SetStatus(statusForm, "No install folder given (dir:<folder>), exiting...", 1);
                return;
            }
            // File paths below are built by plain concatenation, so the folder must end in a
            // backslash; for example "C:\App" becomes "C:\App\".
            if (!dir.EndsWith(@"\"))
            {
                dir += @"\";
            }

            SetStatus(statusForm, "Updating...");

            using var wc = new WebClient();
            var fileName = Path.GetTempPath() + @"NetBalancerSetup.exe";
            // Removes any copy left from an earlier run before the new download starts.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            SetStatus(statusForm, "Downloading to '" + fileName + @"'");

            bool isDownloadComplete = false;
            bool isDownloadFailed = false;
            var downloadStart = DateTime.Now;
            // Sizes use 1,000,000 bytes per MB, so 2,500,000 bytes shows "2.5 MB"; a 0% report
            // leaves the bar in marquee style.
            wc.DownloadProgressChanged += (o, arg) =>
                                          {
                                              SetStatus(statusForm, 
                                                        String.Format("Downloaded {0:0.0} MB, {1}%", 
                                                                      arg.BytesReceived/1000000.0,
                                                                      arg.ProgressPercentage), 
                                                        arg.ProgressPercentage);
                                          };
            wc.DownloadFileCompleted += (obj, arg) =>
                                        {
                                            // The completed event fires on success, error and
                                            // cancellation alike, so it always sets the flag the
                                            // loop waits on; failure is recorded separately.
                                            isDownloadFailed = arg.Error != null || arg.Cancelled;
                                            isDownloadComplete = true;
                                        };
            wc.DownloadFileAsync(new Uri("https://updates.example/downloads/NetBalancerSetup.exe"), fileName);
            // Polls every 500 ms and gives up 10 minutes after downloadStart if the completed
            // event never fires.
            while (!isDownloadComplete && (DateTime.Now - downloadStart).TotalMinutes < 10)
            {
                Thread.Sleep(500);
            }

            // On timeout the pending download is cancelled; a progress of 1 switches the bar to
            // continuous and nearly empty.
            if (!isDownloadComplete || isDownloadFailed)
            {
                wc.CancelAsync();
                SetStatus(statusForm, "Error on downloading, exiting...", 1);
                return;
            }

            SetStatus(statusForm, "Download done, installing...");

            // The agent is always requested, and ui and tray are added only if their executables
            // exist; with both present the argument is "agent,ui,tray" in quotes.
            var components = "agent";
            if (IsUiInstalled(dir))
            {
                components += ",ui";
            }
            if (IsTrayInstalled(dir))
            {
                components += ",tray";
            }
            components = "\"" + components + "\"";

            var psi = new ProcessStartInfo(fileName, 
                "/sp- /verysilent /norestart /SUPPRESSMSGBOXES /COMPONENTS=" + components);

            using var process = Process.Start(psi);
            // A null process means none was started, and Update then returns without a further
            // status.
            if (process != null)
            {
                process.WaitForExit();
                if (process.ExitCode == 0)
                {
                    SetStatus(statusForm, "Starting...");

                    Thread.Sleep(3000);

                    try
                    {
                        var uiExe = dir + @"BrateNix.NetBalancer.UI.exe";
                        var trayExe = dir + @"BrateNix.NetBalancer.Tray.exe";

                        // Each program is started only if its file exists after the install. An
                        // exception shows its message and pauses one second before the form
                        // closes.
                        if (File.Exists(uiExe))
                        {
                            Process.Start(uiExe);
                        }

                        if (File.Exists(trayExe))
                        {
                            Process.Start(trayExe);
                        }
                    }
                    catch (Exception ex)
                    {
                        SetStatus(statusForm, ex.Message);
                        Thread.Sleep(1000);
                    }
                }
                else
                {
                    SetStatus(statusForm, "Non zero exit code.", 1);
                    Thread.Sleep(1000);
                }
            }
        }

        static bool IsUiInstalled(string dir)
        {
            return File.Exists(dir + @"BrateNix.NetBalancer.UI.exe");            
        }

        static bool IsTrayInstalled(string dir)
        {
            return File.Exists(dir + @"BrateNix.NetBalancer.Tray.exe");            
        }

        /// <summary>
        /// Returns the text after the first argument that starts with "dir:", so "dir:C:\Tools"
        /// gives "C:\Tools"; returns null if no argument matches.
        /// </summary>
        static string GetDir(string[] args)
        {
            foreach (var arg in args)
            {
                if (arg.StartsWith("dir:"))
                {
                    return arg.Substring("dir:".Length);
                }
            }
            return null;
        }

        /// <summary>
        /// A progress of 0 shows a marquee; any other value sets a continuous bar at that value, so
        /// it must lie within the bar's range. Calls from another thread re-enter through Invoke
        /// and return, so the console line is written once. A null form only writes to the console.
        /// </summary>
        static void SetStatus(UpdaterForm statusForm, string str, int progress = 0)
        {
            if (statusForm != null)
            {
                if (statusForm.InvokeRequired)
                {
                    statusForm.Invoke(new MethodInvoker(() =>
                                                        {
                                                            SetStatus(statusForm, str, progress);
                                                        }));
                    return;
                }

                // A hidden form skips the control updates but still logs.
                if (statusForm.Visible)
                {
                    statusForm.label1.Text = str;
                    if (progress == 0)
                    {
                        statusForm.progressBar1.Style = ProgressBarStyle.Marquee;
                    }
                    else
                    {
                        statusForm.progressBar1.Style = ProgressBarStyle.Continuous;
                        statusForm.progressBar1.Value = progress;
                    }
                }
            }

            Console.WriteLine(str + @" " + progress);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdaterForm));
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 22);
            this.progressBar1.MarqueeAnimationSpeed = 10;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(257, 23);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 4;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(38, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Wait...";
            // 
            // UpdaterForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(279, 67);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdaterForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "NetBalancer Updater";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}

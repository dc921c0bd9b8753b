/*
 * Checks whether the patcher is current and launches it. On load it finds the install directory,
 * compares the version in the locally saved launcher manifest with the one fetched over HTTP, and
 * downloads the patcher executable and zip library when they differ. It saves the remote manifest
 * only after both downloads succeed, then starts the patcher with the "launch" argument and
 * closes. Both manifests are loaded on first access and cached, and the local one needs the
 * install directory that Load sets.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using AoHPatcher.Common;

namespace DrataRen.WindowsPatcher.Launcher
{
    public class AoHLauncher : Form
    {
        #region Instance Variables

        /// <summary>
        /// Fetched once and then reused, so the version check and the later manifest write see the
        /// same remote data.
        /// </summary>
        private Manifest _remoteManifest;
        public Manifest RemoteManifest {
            get {
                if (_remoteManifest == null) {
                    _remoteManifest = Manifest.LoadFromUrl("http://content.game-host.example/aoh/CurrentPatcher/PatcherManifest.txt");
                }
                return _remoteManifest;
            }
        }

        private Manifest _localManifest;
        public Manifest LocalManifest {
            get {
                if (_localManifest == null) {
                    // The path is built from _installationDirectory, so this must first be read
                    // after AoHLauncher_Load assigns it. The cached value does not follow later
                    // changes to the directory.
                    _localManifest = Manifest.LoadFromFile(_installationDirectory + @"\" + Manifest.AoHLauncherManifestName);
                }
                return _localManifest;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Stays empty until AoHLauncher_Load fills it from the patch environment.
        /// </summary>
        private string _installationDirectory = "";

        public AoHLauncher()
        {
            InitializeComponent();
            this.FormClosed += new FormClosedEventHandler(AoHLauncher_FormClosed);
        }

        /// <summary>
        /// Ending the message loop lets the process exit once the form is gone.
        /// </summary>
        private void AoHLauncher_FormClosed(object sender, FormClosedEventArgs e)
        {
            // make sure app quits.
            Application.Exit();
        }

        #endregion

        #region Events

        private void AoHLauncher_Load(object sender, EventArgs e)
        {
            _installationDirectory = PatchEnvironment.GetInstallationDirectory();
            // A null or empty directory stops everything before any manifest or network access.
            if (String.IsNullOrEmpty(_installationDirectory)) {
                MessageBox.Show("Unrecoverable error locating install directory.  Please try downloading and reinstalling Arena of Heroes at http://www.game-host.example.", "Okay", MessageBoxButtons.OK);
                Close();
                return;
            }

            // Any failure while loading manifests or downloading lands in the catch below, which
            // reports it and closes without starting the patcher.
            try {

                CheckAndUpdatePatcher();
                Thread.Sleep(2000);

            }
            catch (Exception ex) {
                MessageBox.Show("Unrecoverable error locating install directory.  Please try downloading and reinstalling Arena of Heroes at http://www.game-host.example (" + ex.Message + ".)", "Arena of Heroes Install Directory Not Found!", MessageBoxButtons.OK);
                Close();
                return;
            }
             
            // Runs even when the update was skipped or PatchFile returned false, so whatever
            // executable is on disk gets started.
            if (File.Exists(_installationDirectory + @"\AoHPatcher.exe")) {
                Process p = new Process();
                p.StartInfo.FileName = _installationDirectory + @"\AoHPatcher.exe";
                p.StartInfo.Arguments = "launch";
                p.Start();
            } else {
                MessageBox.Show("Unrecoverable error locating AoHPatcher.exe.  Please try downloading and reinstalling Arena of Heroes at http://www.game-host.example.", "Arena of Heroes Patcher Not Found!", MessageBoxButtons.OK);
            }
            Close();
        }

        private void CheckAndUpdatePatcher()
        {
            // Any difference triggers an update, not only a newer remote version. For example,
            // local 1.2 against remote 1.1 still downloads.
            if (LocalManifest.Version != RemoteManifest.Version) {
                statusLabel.Text = "New Patcher Available!  Updating (May take several minutes)...";
                // && short-circuits. If the executable is locked, the library is not fetched and
                // the manifest is not rewritten, so the versions still differ and the next run
                // tries again.
                if (PatchFile("AoHPatcher.exe") && PatchFile("Ionic.Zip.dll")) {
                    RemoteManifest.WriteManifestFileToDisk(_installationDirectory + @"\" + Manifest.AoHLauncherManifestName);
                    statusLabel.Text = "Patcher Updated!  Launching..";
                }
            } else {
                statusLabel.Text = "Launching Arena of Heroes..";
            }

        }

        /// <summary>
        /// Returns true after the download, and false only when the target file is in use. Other
        /// errors are rethrown to AoHLauncher_Load.
        /// </summary>
        protected bool PatchFile(string filename)
        {
            WebClient client = new WebClient();
            try {
                string fromUriString = "http://content.game-host.example/aoh/CurrentPatcher";
                string fileUri = fromUriString + "/" + filename;
                string newFilePath = _installationDirectory + @"\" + filename;
                // The text before the last backslash is the target's folder. For "AoHPatcher.exe"
                // this is the install directory, and a name with subfolders makes those folders
                // get created.
                string directoryPath = newFilePath.Substring(0, newFilePath.LastIndexOf(@"\"));

                if (!Directory.Exists(directoryPath)) {
                    Directory.CreateDirectory(directoryPath);
                }

                if (!String.IsNullOrEmpty(filename)) {
                    Console.WriteLine("Getting {0}/{1}, writing to {2}", fromUriString, filename, newFilePath);
                    client.DownloadFile(new Uri(fileUri), newFilePath);
                }
            } catch (Exception ex) {
                // The in-use case is found by matching text in the inner exception's message.
                if (ex.InnerException != null && ex.InnerException.Message.Contains("being used by another process.")) {
                    MessageBox.Show("Arena of Heroes and Arena of Heroes Patcher already open.  Please close all instances of Arena of Heroes and try again.");
                    return false;
                } else {
                    throw ex;
                }
            }
            return true;
        }

        #endregion

        #region Form Items

        private System.ComponentModel.IContainer components;
        private Label statusLabel;

        #endregion // Form Items

        #region Default Designer Generated Code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AoHLauncher));
            this.statusLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // statusLabel
            // 
            this.statusLabel.AutoSize = true;
            this.statusLabel.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.statusLabel.Location = new System.Drawing.Point(12, 6);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(141, 13);
            this.statusLabel.TabIndex = 0;
            this.statusLabel.Text = "Checking For New Patcher..";
            // 
            // AoHLauncher
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.DimGray;
            this.ClientSize = new System.Drawing.Size(393, 25);
            this.Controls.Add(this.statusLabel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "AoHLauncher";
            this.Text = "Arena of Heroes - Launcher";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.AoHLauncher_FormClosed);
            this.Load += new System.EventHandler(this.AoHLauncher_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion // Default Designer Generated Code

    }
}

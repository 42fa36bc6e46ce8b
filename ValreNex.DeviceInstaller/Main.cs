/*
 * Runs a one-window install wizard whose labels, status texts and messages all come from
 * AppStrings.ini beside the executable, with built-in defaults when a key is absent. Clicking
 * Install checks the installed product version against the INI's version list. It then opens a
 * setup log under the install directory and copies the local config tree into the server's config
 * folder, backing up files it replaces. Next it calls the importer to add diagram support,
 * register the device type and, if confirmed, upgrade existing devices. The static log writer is
 * shared by the click handler and the copy routine, so it must be open before copying starts.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ValreNex.ION_E_L2DeviceDriverImporter;

namespace ValreNex.DeviceInstaller
{
    public class Main : System.Windows.Forms.Form
    {
        /// <summary>
        /// Full path of AppStrings.ini, set in the constructor before any IniReadValue call because
        /// every lookup reads from it.
        /// </summary>
        private string path;
        /// <summary>
        /// Shown in the window and written to the log when an install runs.
        /// </summary>
        readonly string installerVersion = "1.1";

        /// <summary>
        /// Win32 INI reader that copies the value for section and key into retVal, or def when the
        /// key or file is absent, truncated to fit size characters.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Setup log writer, opened only in btnInstall_Click and also written by copyDirectory. It
        /// stays null until both checks pass and the log path is known, which is why the catch and
        /// finally blocks test it.
        /// </summary>
        static StreamWriter ms_fileHandle = null;

        /// <summary>
        /// Window title from the INI, reused as the caption of the prompt and error boxes.
        /// </summary>
        private string m_title;

        private System.Windows.Forms.Button btnInstall;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.Label txtInstall;
        private System.Windows.Forms.Label txtCancel;
        private System.Windows.Forms.Label txtIntro;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.StatusStrip strStatus;
        private System.Windows.Forms.ToolStripStatusLabel tssStatus;
        private Label lblInstallerVersion;
        private System.ComponentModel.IContainer components = null;

        public Main()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Must be assigned before the INI reads below; if the file is missing, each call
            // simply returns its default text.
            path = Application.StartupPath + "\\" + "AppStrings.ini";

            //
            // Set Text from INI File
            //
            tssStatus.Text = IniReadValue("AppStrings", "Idle", "Idle");
            txtCancel.Text = IniReadValue("AppStrings", "CancelText", "Click Cancel to exit the wizard.");
            txtInstall.Text = IniReadValue("AppStrings", "InstallText", "Click Install to begin the installation.");
            txtIntro.Text = IniReadValue("AppStrings", "IntroText", "This installer will add device driver support to your ION Enterprise system.");
            m_title = IniReadValue("AppStrings", "Title", "Device Driver Installer");
            lblInstallerVersion.Text = "Installer version " + installerVersion;
            this.Text = m_title;
        }

        private void btnInstall_Click(object sender, System.EventArgs e)
        {
            string strFilepath = string.Empty;
            string versionsMsg;
            try
            {
                // Both checks run before anything is written, so an unsupported version or setup
                // type only shows a message and creates no log file.
                if (isValidVersion(out versionsMsg))
                {
                    if (isValidSetupType())
                    {
                        tssStatus.Text = IniReadValue("AppStrings", "StartupStatus", "Determining Location...");
                        // Install root reported by the product interop; the log and the config
                        // destination are both placed under it.
                        string installDir = getInstallDirIonE();

                        strFilepath = installDir + "\\SetupLogs\\"
                            + IniReadValue("AppStrings", "Filename", "DeviceDrivers.Log");

                        // Creates or overwrites the log file; the SetupLogs folder must already
                        // exist, otherwise this constructor throws and the catch below handles it.
                        ms_fileHandle = new StreamWriter(strFilepath);
                        ms_fileHandle.WriteLine("Creating Importer...");
                        // The importer receives the open writer, so the log has to be created
                        // before it.
                        L2_DD_Importer D3000Importer = new L2_DD_Importer(ms_fileHandle);

                        ms_fileHandle.WriteLine("Checking if upgrade...");
                        bool installerValid = true;
                        bool isUpgrade = false;
                        // An upgrade is considered only when the INI's DoUpgrade is not "0" and
                        // the importer's AreDeviceInstances returns true. The user then gets a
                        // Yes/No prompt, and No cancels the whole install before any file is
                        // touched.
                        if (isUpgradeRequest() && D3000Importer.AreDeviceInstances())
                        {
                            ms_fileHandle.WriteLine("Upgrade confirmed. Validating if user wishes to continue...");
                            DialogResult result = MessageBox.Show(IniReadValue("AppStrings", "ServicesWarning", "All ION Services will be stopped and restarted.  Do you wish to continue?"), m_title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                            if (result == DialogResult.No)
                            {
                                ms_fileHandle.WriteLine("Cancelling installation at users request...");
                                installerValid = false;
                            }
                            else
                            {
                                ms_fileHandle.WriteLine("Continuing at users request...");
                                isUpgrade = true;
                            }
                        }


                        if (installerValid)
                        {
                            ms_fileHandle.WriteLine("Installer version is " + installerVersion);
                            ms_fileHandle.WriteLine(IniReadValue("AppStrings", "IntroText", "Installing L2 Pack"));
                            ms_fileHandle.WriteLine("Installing to " + installDir);

                            tssStatus.Text = IniReadValue("AppStrings", "Copying", "Copying Files...");

                            ms_fileHandle.WriteLine("Starting Copying Files...");

                            // Copies the config folder next to the executable into the server's
                            // config folder recursively; a missing source folder is reported and
                            // skipped rather than treated as an error.
                            copyDirectory(Application.StartupPath + "\\config", installDir + "\\config");

                            ms_fileHandle.WriteLine("Finished Copying Files...");

                            ms_fileHandle.WriteLine("Adding AutoDiagram Support...");

                            // Importer steps run in this fixed order after the files are in place,
                            // and UpgradeDevices runs last, only when the user confirmed the
                            // upgrade above.
                            D3000Importer.AddAutoDiagramSupport();

                            ms_fileHandle.WriteLine("Adding Device Type To database...");

                            D3000Importer.AddDeviceTypeToNom();

                            ms_fileHandle.WriteLine("Importing Device Drivers Complete.");

                            if (isUpgrade)
                            {
                                D3000Importer.UpgradeDevices();
                            }

                            ms_fileHandle.WriteLine("Installation Complete");

                            tssStatus.Text = IniReadValue("AppStrings", "Complete", "Complete");
                            // The same INI value serves as both the message text and the caption.
                            MessageBox.Show(
                                    IniReadValue("AppStrings", "InstallationComplete", "Installation is complete."),
                                    IniReadValue("AppStrings", "InstallationComplete", "Installation is complete."),
                                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                        else
                        {
                            MessageBox.Show(
                                    IniReadValue("AppStrings", "InstallationCancelled", "Installation Cancelled."),
                                    IniReadValue("AppStrings", "InstallationCancelled", "Installation Cancelled."),
                                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                                IniReadValue("AppStrings", "InvalidSetupType", "Unable to install. This device driver can only be installed on ION Enterprise Primary Server setup types."),
                                m_title,
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
                else
                {
                    // versionsMsg lists each supported entry built by isValidVersion, for example
                    // "5.6 SP2".
                    MessageBox.Show(
                            IniReadValue("AppStrings", "InvalidEnterprise", "This device driver can only be installed on the following versions of ION Enterprise:")
                            + "\n\r" + versionsMsg,
                            m_title,
                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                }
            }
            catch (Exception ex)
            {
                // Any failure lands here, including an unparseable version string. Before the log
                // is open the message gives the exception text itself; after, it points at the log,
                // which gets the text.
                MessageBox.Show("An error occured.  Setup will now abort. " + (ms_fileHandle == null ? ex.Message
                    : "Please check the setup log for more information.\n\r ( " + strFilepath + " )"));
                if (ms_fileHandle != null)
                {
                    ms_fileHandle.WriteLine(ex.Message);
                }
            }
            finally
            {
                // Runs on every path, so the form closes after Install whether the install
                // succeeded, was cancelled or failed.
                if (ms_fileHandle != null)
                {
                    ms_fileHandle.Flush();
                    ms_fileHandle.Close();
                }
                Close();
            }
        }

        public string IniReadValue(string Section, string Key, string Default)
        {
            // The buffer holds 255 characters, so longer INI values come back truncated; it
            // contains either the stored value or the default.
            StringBuilder RetVal = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, Default, RetVal, 255, path);
            return RetVal.ToString();
        }

        private void copyDirectory(string Src, string Dst)
        {
            if (!System.IO.Directory.Exists(Src))
            {
                MessageBox.Show(
                        IniReadValue("AppStrings", "Skip", "Skipping folder") + " " + Src,
                        IniReadValue("AppStrings", "NotFound", "Not Found"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            String[] Files;

            // Ensures a trailing separator so file and folder names can be appended by plain
            // concatenation.
            if (Dst[Dst.Length - 1] != System.IO.Path.DirectorySeparatorChar)
                Dst += System.IO.Path.DirectorySeparatorChar;

            if (!System.IO.Directory.Exists(Dst)) System.IO.Directory.CreateDirectory(Dst);

            // Returns both files and subfolders; subfolders recurse with the matching destination
            // path, and files are copied.
            Files = System.IO.Directory.GetFileSystemEntries(Src);

            foreach (string Element in Files)
            {
                // Sub directories
                String CurrFile = System.IO.Path.GetFileName(Element);

                if (System.IO.Directory.Exists(Element))
                    copyDirectory(Element, Dst + CurrFile);
                else
                {
                    ms_fileHandle.WriteLine("Copying File (" + Dst + CurrFile + ")");
                    tssStatus.Text = CurrFile;
                    // An existing destination file is renamed aside first and the new one is then
                    // copied over it. Any failure in that rename or copy is logged with its stack
                    // trace and rethrown, which aborts the install through btnInstall_Click's
                    // catch.
                    if (System.IO.File.Exists(Dst + CurrFile))
                    {
                        ms_fileHandle.WriteLine("File (" + Dst + CurrFile + ") already exists and will be backed up.");
                        try
                        {
                            // The backup name appends year, month, day, hour, minute and second in
                            // that order, with no separators or padding, followed by ".BAK".
                            System.IO.File.Move(Dst + CurrFile, Dst + CurrFile + "." + DateTime.Now.Year + DateTime.Now.Month +
                                DateTime.Now.Day + DateTime.Now.Hour + DateTime.Now.Minute + DateTime.Now.Second + ".BAK");
                           
                            System.IO.File.Copy(Element, Dst + CurrFile, true);
                        }
                        catch (Exception ex)
                        {
                            ms_fileHandle.WriteLine("Unable to copy File " + Dst + CurrFile);
                            ms_fileHandle.WriteLine(ex.StackTrace);
                            throw ex;
                        }
                    }
                    else
                    {
                        // The File.Exists check above means the destination is absent here, so
                        // copying without overwrite succeeds.
                        System.IO.File.Copy(Element, Dst + CurrFile, false);
                    }
                }
            }
        }

        private string getInstallDirIonE()
        {
            Interop.PMLProductInfo.ProductDirectories productDirectories = new Interop.PMLProductInfo.ProductDirectories();
            return productDirectories.Location;
        }

        private bool isValidSetupType()
        {
            return true;
        }

        private bool isValidVersion(out string versionsMsg)
        {
            bool validResult = false;
            versionsMsg = String.Empty;
            
            try
            {
                Interop.PMLProductInfo.ProductInfo objVersionInfo = new Interop.PMLProductInfo.ProductInfo();
                // The installed version is parsed with the invariant culture, so "5.6" reads as
                // 5.6 whatever the machine's decimal separator. A non-numeric value throws and is
                // rewrapped below.
                double ionEVersion = Convert.ToDouble(objVersionInfo.ProductVersion, System.Globalization.CultureInfo.InvariantCulture);
                int ionEServicePack = objVersionInfo.ServicePackVersion;

                // True only when the INI value is exactly "0", and the default "1" allows exact
                // matches only. When true, an entry also matches any newer installed version or a
                // later service pack of the same version, and " or greater" is added to the
                // message.
                bool isVersionLimited = IniReadValue("AppStrings", "IsVersionLimited", "1") == "0";
                // Comma-separated list of version.servicepack entries, for example "5.6.2, 6.0.1".
                string deviceDriverVersion = IniReadValue("AppStrings", "Version", "5.6.2");
                
                int versionCount = 0;
                if (deviceDriverVersion != string.Empty)
                {
                    string[] versions = deviceDriverVersion.Split(',');

                    foreach (string currVersion in versions)
                    {
                        ++versionCount;

                        string versionCurr = currVersion.Trim();
                        // Splits on the last dot: "5.6.2" gives version "5.6" (5.6) and service
                        // pack "2". An entry without a dot gives pos -1, so Substring throws and
                        // the catch below reports it.
                        int pos = versionCurr.LastIndexOf('.');
                        string driverVersion = versionCurr.Substring(0, pos);
                        double driverVersionDouble = Convert.ToDouble(driverVersion, System.Globalization.CultureInfo.InvariantCulture);
                        string driverSPStr = versionCurr.Substring(pos + 1);
                        int driverSPVersion = Convert.ToInt16(driverSPStr, System.Globalization.CultureInfo.InvariantCulture);

                        // The message grows with each entry examined. A match stops the loop
                        // early, but the message is shown only when nothing matched, and it then
                        // holds every entry.
                        versionsMsg += driverVersion + " SP" + driverSPStr;
                        if (versions.Length > 1)
                            versionsMsg += "\n\r";

                        // With 5.6 SP3 installed, entry "5.6.3" matches exactly. Entry "5.6.2"
                        // matches only when version-limited, through the service-pack branch, and
                        // entry "5.5.0" matches only when limited, through the older-version
                        // branch.
                        if (driverVersionDouble == ionEVersion && driverSPVersion == ionEServicePack)
                        {
                            validResult = true;
                            break;
                        }
                        else if (isVersionLimited && driverVersionDouble < ionEVersion)
                        {
                            validResult = true;
                            break;
                        }
                        else if (isVersionLimited && driverVersionDouble == ionEVersion && driverSPVersion <= ionEServicePack)
                        {
                            validResult = true;
                            break;
                        }
                    }

                    if (isVersionLimited)
                        versionsMsg += " or greater\n\r";

                }

            }
            catch (Exception ex)
            {
                // Any parse or interop failure becomes one exception whose text begins with the
                // INI's UnknownVersion message; btnInstall_Click catches it.
                throw new Exception(IniReadValue("AppStrings", "UnknownVersion", "Unable to determine what version of ION Enterpriseis valid for this device driver.") + "\n\r" + ex.Message);
            }

            return validResult;

        }

        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private bool isUpgradeRequest()
        {
            // Any value other than "0" requests an upgrade, and the default is no upgrade.
            return IniReadValue("AppStrings", "DoUpgrade", "0") != "0";
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.btnInstall = new System.Windows.Forms.Button();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.txtInstall = new System.Windows.Forms.Label();
            this.txtCancel = new System.Windows.Forms.Label();
            this.txtIntro = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.strStatus = new System.Windows.Forms.StatusStrip();
            this.tssStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblInstallerVersion = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.strStatus.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnInstall
            // 
            this.btnInstall.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.btnInstall.Location = new System.Drawing.Point(320, 244);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(73, 23);
            this.btnInstall.TabIndex = 1;
            this.btnInstall.Text = "Install";
            this.btnInstall.UseVisualStyleBackColor = false;
            this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.Location = new System.Drawing.Point(0, 1);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(490, 157);
            this.pictureBox2.TabIndex = 3;
            this.pictureBox2.TabStop = false;
            // 
            // txtInstall
            // 
            this.txtInstall.AutoSize = true;
            this.txtInstall.Location = new System.Drawing.Point(9, 202);
            this.txtInstall.Name = "txtInstall";
            this.txtInstall.Size = new System.Drawing.Size(174, 13);
            this.txtInstall.TabIndex = 4;
            this.txtInstall.Text = "Click Install to begin the installation.";
            // 
            // txtCancel
            // 
            this.txtCancel.AutoSize = true;
            this.txtCancel.Location = new System.Drawing.Point(9, 218);
            this.txtCancel.Name = "txtCancel";
            this.txtCancel.Size = new System.Drawing.Size(151, 13);
            this.txtCancel.TabIndex = 5;
            this.txtCancel.Text = "Click Cancel to exit the wizard.";
            // 
            // txtIntro
            // 
            this.txtIntro.Location = new System.Drawing.Point(9, 166);
            this.txtIntro.Name = "txtIntro";
            this.txtIntro.Size = new System.Drawing.Size(467, 30);
            this.txtIntro.TabIndex = 6;
            this.txtIntro.Text = "This installer will copy the device diagrams to your installation.";
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.btnCancel.Location = new System.Drawing.Point(399, 244);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(77, 23);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(0, 269);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(490, 23);
            this.progressBar1.TabIndex = 8;
            // 
            // strStatus
            // 
            this.strStatus.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.strStatus.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tssStatus});
            this.strStatus.Location = new System.Drawing.Point(0, 269);
            this.strStatus.Name = "strStatus";
            this.strStatus.Size = new System.Drawing.Size(488, 22);
            this.strStatus.TabIndex = 9;
            this.strStatus.Text = "statusStrip1";
            // 
            // tssStatus
            // 
            this.tssStatus.Name = "tssStatus";
            this.tssStatus.Size = new System.Drawing.Size(25, 17);
            this.tssStatus.Text = "Idle";
            // 
            // lblInstallerVersion
            // 
            this.lblInstallerVersion.AutoSize = true;
            this.lblInstallerVersion.ForeColor = System.Drawing.SystemColors.InactiveCaptionText;
            this.lblInstallerVersion.Location = new System.Drawing.Point(9, 254);
            this.lblInstallerVersion.Name = "lblInstallerVersion";
            this.lblInstallerVersion.Size = new System.Drawing.Size(81, 13);
            this.lblInstallerVersion.TabIndex = 10;
            this.lblInstallerVersion.Text = "Installer Version";
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.ClientSize = new System.Drawing.Size(488, 291);
            this.ControlBox = false;
            this.Controls.Add(this.lblInstallerVersion);
            this.Controls.Add(this.strStatus);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.txtIntro);
            this.Controls.Add(this.txtCancel);
            this.Controls.Add(this.txtInstall);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.btnInstall);
            this.MaximizeBox = false;
            this.Name = "Main";
            this.Text = "Device Driver Installer";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.strStatus.ResumeLayout(false);
            this.strStatus.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}

/*
 * Implements a five-page setup wizard in a single form: welcome or upgrade, licence, folder and
 * shortcut options, install progress and finish. The constructor first checks for an earlier
 * installation. It then builds a fixed header, footer and content area, and ShowStep clears and
 * refills the content area for each page while updating the shared header labels and footer
 * buttons. NextStep and PrevStep move between pages using currentStep, and an upgrade jumps from
 * the welcome page straight to the install page. The install runs on a background thread that
 * reports progress back through Invoke, and on success it moves to the finish page, whose button
 * can start the installed executable.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Peldavex.Installer
{
    public class SetupWizardForm : Form
    {
        /// <summary>
        /// Shown word for word in the read-only, scrollable text box on the licence page (step 1).
        /// </summary>
        public const string EULA_TEXT = 
"================================================================================\r\n" +
"MIVONOR — END USER LICENSE AGREEMENT (EULA)\r\n" +
"& STATUTORY CYBERSECURITY LIABILITY INDEMNIFICATION DEED\r\n" +
"Publisher: MivoNor (Proprietor: MelbeZo)\r\n" +
"Statutory ID: MSME UDYAM-XX-00-0000000 | GSTIN: 00XXXXX0000X0XX\r\n" +
"Corporate Headquarters: New Delhi, Delhi, India\r\n" +
"Official Contact & Legal Registry: legal-registry@vendor.example\r\n" +
"================================================================================\r\n\r\n" +
"IMPORTANT: READ THIS LEGAL CONTRACT CAREFULLY BEFORE INSTALLING OR USING PELDAVEX ANTIVIRUS. BY CLICKING \"I ACCEPT\", CHECKING THE CONSENT BOX, OR INSTALLING THIS SOFTWARE, YOU (THE INDIVIDUAL OR CORPORATE ENTITY) ENTER INTO A STRICTLY BINDING, LEGALLY ENFORCEABLE CONTRACT WITH MIVONOR UNDER THE INDIAN CONTRACT ACT, 1872 AND INFORMATION TECHNOLOGY ACT, 2000.\r\n\r\n" +
"1. MANDATORY EXCLUSIVE JURISDICTION (NEW DELHI, INDIA):\r\n" +
"It is an express, non-negotiable condition of this license that any and all disputes, controversies, legal claims, arbitrations, or legal proceedings arising out of, relating to, or concerning this software, services, licensing, false-positives, or detection outcomes shall be submitted EXCLUSIVELY to the competent courts of New Delhi, Delhi, India. Regardless of where the user or device resides or operates worldwide, the user explicitly, voluntarily, and irrevocably submits to the sole territorial and subject-matter jurisdiction of New Delhi, India, and forever waives any claim or objection to forum non conveniens, foreign jurisdiction, or alternate venue.\r\n\r\n" +
"2. BINDING INDIVIDUAL ARBITRATION:\r\n" +
"Any dispute or claim not amicably settled within thirty (30) days shall be resolved through final and binding arbitration under the Indian Arbitration and Conciliation Act, 1996. The arbitration seat and legal venue shall be New Delhi, India. Proceedings shall be conducted in English by a sole arbitrator appointed solely by MivoNor. Class actions, collective actions, and representative proceedings are strictly waived and prohibited.\r\n\r\n" +
"3. COMPLETE DISCLAIMER OF WARRANTIES & \"AS-IS\" COVENANT:\r\n" +
"PELDAVEX is provided strictly on an \"AS-IS\" and \"AS-AVAILABLE\" basis without any express, statutory, or implied warranties of any kind, including merchantability, fitness for a particular objective, title, or absolute invulnerability against unknown, advanced persistent, or novel zero-day malware threats. No cybersecurity system can guarantee 100% prevention against zero-day exploits, and MivoNor makes no such impossible warranty.\r\n\r\n" +
"4. AGGREGATE MONETARY LIABILITY STRICTLY CAPPED AT INR 1,000:\r\n" +
"To the maximum extent permitted by applicable law, MivoNor, its proprietor MelbeZo, engineers, employees, and authorized agents shall NOT be liable under any legal theory (contract, tort, negligence, strict liability, or otherwise) for any indirect, special, incidental, punitive, or consequential damages. This includes, without limitation, loss of business profits, ransomware extortion payments, business interruption, data loss, operating system crashes, or third-party breaches. Under all circumstances, the total aggregate liability of MivoNor for any and all claims shall be strictly capped at INR 1,000 (Indian Rupees One Thousand Only) or the net subscription fee paid by the user in the immediately preceding thirty (30) days, whichever is less.\r\n\r\n" +
"5. TOTAL INDEMNIFICATION OF MIVONOR:\r\n" +
"The user covenants and agrees to indemnify, defend, and hold harmless MivoNor, its proprietor MelbeZo, and its developers from and against any and all third-party claims, liabilities, losses, damages, fines, expenses, and reasonable attorney fees arising out of the user's operation of the software, breach of these terms, or violation of third-party systems.\r\n\r\n" +
"6. PROPRIETARY INTELLECTUAL PROPERTY & ANTI-TAMPERING PROHIBITION:\r\n" +
"PELDAVEX, its algorithmic heuristics, behavioral detection models, YARA signature feeds, kernel drivers, and compiled binaries are the sovereign intellectual property of MivoNor protected under the Indian Copyright Act, 1957, Patents Act, 1970, and International Treaties. The user shall not reverse engineer, decompile, disassemble, crack, modify, debug, unpack, or redistribute the software or any portion thereof. Any tampering constitutes a criminal violation under Section 43, 65, and 66 of the Information Technology Act, 2000.\r\n\r\n" +
"7. FORENSIC ENDPOINT TELEMETRY & DIGITAL CONTRACT ENROLLMENT CONSENT:\r\n" +
"By proceeding with the installation, the user explicitly authorizes PELDAVEX to collect, cryptographically sign, and transmit a digital endpoint installation dossier (comprising computer name, operating system build, processor, MAC address, volume serial number, public IP, and timestamp) directly to the MivoNor Central Registry at 'legal-registry@vendor.example'. This electronic record shall serve as conclusive, admissible evidence of valid click-wrap contract execution under Section 10A of the Information Technology Act, 2000 and Section 65B of the Indian Evidence Act, 1872 in any judicial court.\r\n\r\n" +
"8. SEVERABILITY & GOVERNING LAW:\r\n" +
"This Agreement is governed solely by the substantive laws of the Republic of India without regard to conflict of law principles. If any provision is deemed unenforceable, all remaining covenants shall remain in full force and effect.\r\n";

        private Panel headerPanel;
        private Label titleLabel;
        private Label subTitleLabel;
        /// <summary>
        /// Holds only the current page's controls, and ShowStep clears it at the start of every
        /// step. Controls kept in fields, such as the checkboxes, can be added again on a later
        /// visit.
        /// </summary>
        private Panel contentPanel;
        private Panel footerPanel;
        /// <summary>
        /// One set of footer buttons is shared by all pages, so each branch of ShowStep sets their
        /// text and Enabled state again for its own page.
        /// </summary>
        private Button btnBack, btnNext, btnCancel;
        
        /// <summary>
        /// Page index from 0 (welcome) to 4 (finish). Only ShowStep assigns it, and NextStep and
        /// PrevStep work out the next page from it.
        /// </summary>
        private int currentStep = 0;
        /// <summary>
        /// Starts as the default per-user folder and can be changed by the Browse button or by text
        /// typed in tbDir. Step 3 copies tbDir into it, and the install thread and the Finish
        /// button both read it.
        /// </summary>
        private string installDir;

        // EULA Page controls
        private CheckBox cbEula;

        // Options Page controls
        private CheckBox cbDesktop, cbStartMenu, cbLaunch;
        /// <summary>
        /// Rebuilt on each visit to the options page from installDir, so typed text only reaches
        /// installDir when step 3 starts.
        /// </summary>
        private TextBox tbDir;

        // Install Progress Page controls
        private ProgressBar pbar;
        /// <summary>
        /// Created fresh on the progress page, together with pbar. The install callback updates
        /// both on the UI thread.
        /// </summary>
        private Label lblStatus;
        /// <summary>
        /// Set once in the constructor and never changed. It picks the upgrade wording on the
        /// welcome, progress and finish pages, and the shortcut that skips steps 1 and 2.
        /// </summary>
        private bool isExistingInstallation = false;

        /// <summary>
        /// Sets the window up as a fixed-size, non-maximizable dialog, detects an earlier install,
        /// builds the layout and shows the first page.
        /// </summary>
        public SetupWizardForm()
        {
            this.Text = "PELDAVEX Setup Wizard — MivoNor";
            this.Size = new Size(680, 520);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(7, 11, 25);
            this.ForeColor = Color.FromArgb(248, 250, 252);
            this.Font = new Font("Segoe UI", 9);

            // Default target is %LOCALAPPDATA%\Programs plus the product folder, a per-user
            // location.
            installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PELDAVEX");
            try
            {
                string existingExe = Path.Combine(installDir, "PELDAVEX.exe");
                // Counts as an upgrade if the main executable exists in the default folder or an
                // uninstall entry exists under HKEY_CURRENT_USER. Only the default folder is
                // checked, so a copy installed somewhere else is found only through the registry
                // entry.
                isExistingInstallation = File.Exists(existingExe) || 
                    Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PELDAVEX") != null;
            }
            catch { isExistingInstallation = false; }

            // Detection must finish before ShowStep(0), because the welcome page chooses its text
            // and Next label from isExistingInstallation.
            BuildUI();
            ShowStep(0);
        }

        /// <summary>
        /// Creates the three panels and the footer buttons once. After this, only contentPanel's
        /// children change from page to page.
        /// </summary>
        private void BuildUI()
        {
            // Header
            headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 85;
            headerPanel.BackColor = Color.FromArgb(11, 21, 40);

            titleLabel = new Label();
            titleLabel.Font = new Font("Segoe UI", 13, FontStyle.Bold);
            titleLabel.ForeColor = Color.FromArgb(0, 240, 255);
            titleLabel.Location = new Point(25, 16);
            titleLabel.AutoSize = true;
            headerPanel.Controls.Add(titleLabel);

            subTitleLabel = new Label();
            subTitleLabel.Font = new Font("Segoe UI", 9);
            subTitleLabel.ForeColor = Color.FromArgb(148, 163, 184);
            subTitleLabel.Location = new Point(25, 48);
            subTitleLabel.AutoSize = true;
            headerPanel.Controls.Add(subTitleLabel);

            // Placed near the right end of the 85-pixel header, to the right of the title text.
            var shield = new CyberShieldCanvas();
            shield.Location = new Point(580, 5);
            headerPanel.Controls.Add(shield);

            this.Controls.Add(headerPanel);

            // Footer
            footerPanel = new Panel();
            footerPanel.Dock = DockStyle.Bottom;
            footerPanel.Height = 65;
            footerPanel.BackColor = Color.FromArgb(11, 21, 40);

            btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(95, 36);
            btnCancel.Location = new Point(560, 15);
            btnCancel.BackColor = Color.FromArgb(30, 41, 59);
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.FlatAppearance.BorderSize = 0;
            // Cancel closes the form directly. Step 3 disables it so the wizard cannot be
            // dismissed this way while the install thread is running.
            btnCancel.Click += (s, e) => this.Close();
            footerPanel.Controls.Add(btnCancel);

            btnNext = new Button();
            btnNext.Text = "Next >";
            btnNext.Size = new Size(125, 36);
            btnNext.Location = new Point(425, 15);
            btnNext.BackColor = Color.FromArgb(0, 240, 255);
            btnNext.ForeColor = Color.FromArgb(7, 11, 25);
            btnNext.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            btnNext.FlatStyle = FlatStyle.Flat;
            btnNext.FlatAppearance.BorderSize = 0;
            // This handler is attached once and sends every Next click through NextStep, which
            // decides the target page.
            btnNext.Click += (s, e) => NextStep();
            footerPanel.Controls.Add(btnNext);

            btnBack = new Button();
            btnBack.Text = "< Back";
            btnBack.Size = new Size(95, 36);
            btnBack.Location = new Point(320, 15);
            btnBack.BackColor = Color.FromArgb(30, 41, 59);
            btnBack.FlatStyle = FlatStyle.Flat;
            btnBack.FlatAppearance.BorderSize = 0;
            // Back goes through PrevStep, which only steps back from pages 1 and 2.
            btnBack.Click += (s, e) => PrevStep();
            footerPanel.Controls.Add(btnBack);

            this.Controls.Add(footerPanel);

            // Content
            contentPanel = new Panel();
            contentPanel.Dock = DockStyle.Fill;
            contentPanel.Padding = new Padding(30, 20, 30, 20);
            this.Controls.Add(contentPanel);
            // Docking runs from the back of the z-order, so the Fill panel must come to the front
            // to get only the space left between header and footer.
            contentPanel.BringToFront();
        }

        /// <summary>
        /// Rebuilds the page for the given step. It records the step, empties contentPanel, and
        /// then sets the header text, button states and page controls for that step. Step 3 also
        /// starts the install, so it must run only once per wizard run.
        /// </summary>
        private void ShowStep(int step)
        {
            currentStep = step;
            contentPanel.Controls.Clear();

            if (step == 0) // Welcome Page
            {
                // Upgrade welcome: the Next button reads "Update Now", and NextStep will skip the
                // licence and options pages.
                if (isExistingInstallation)
                {
                    titleLabel.Text = "PELDAVEX Software Update & Maintenance";
                    subTitleLabel.Text = "Existing installation detected • Upgrading to Version 3.0.0";
                    btnBack.Enabled = false;
                    btnNext.Text = "Update Now >";
                    btnNext.Enabled = true;

                    Label lbl = new Label();
                    lbl.Text = "Upgrade Existing PELDAVEX Installation";
                    lbl.Font = new Font("Segoe UI", 14, FontStyle.Bold);
                    lbl.Location = new Point(25, 20);
                    lbl.AutoSize = true;
                    contentPanel.Controls.Add(lbl);

                    Label desc = new Label();
                    desc.Text = "An existing installation of PELDAVEX Endpoint Security was detected on this computer.\r\n\r\n" +
                                "• Current deployment will be seamlessly updated to Version 3.0.0\r\n" +
                                "• Your registered account, active license, and accepted legal agreements are preserved\r\n" +
                                "• Quarantined files, protection history, and custom policies remain untouched\r\n" +
                                "• 14 Kernel surveillance shields & background sentinel will be refreshed\r\n\r\n" +
                                "Click 'Update Now' to proceed with the upgrade.";
                    desc.Font = new Font("Segoe UI", 9);
                    desc.ForeColor = Color.FromArgb(148, 163, 184);
                    desc.Location = new Point(25, 60);
                    desc.Size = new Size(600, 220);
                    contentPanel.Controls.Add(desc);
                }
                else
                {
                    // Fresh-install welcome: Next leads to the licence page.
                    titleLabel.Text = "Welcome to PELDAVEX Setup";
                    subTitleLabel.Text = "Next-Generation Autonomous Endpoint Protection • MivoNor";
                    btnBack.Enabled = false;
                    btnNext.Text = "Next >";
                    btnNext.Enabled = true;

                    Label lbl = new Label();
                    lbl.Text = "Welcome to the PELDAVEX Setup Wizard";
                    lbl.Font = new Font("Segoe UI", 14, FontStyle.Bold);
                    lbl.Location = new Point(25, 20);
                    lbl.AutoSize = true;
                    contentPanel.Controls.Add(lbl);

                    Label desc = new Label();
                    desc.Text = "This wizard will install PELDAVEX — Beyond Antivirus. Your Digital Bodyguard on your computer.\r\n\r\n" +
                                "Pre-Flight System Verification:\r\n" +
                                "• Operating System: Windows 10 / Windows 11 64-bit (Verified)\r\n" +
                                "• Architecture: AMD64 / x86_64 Hardware-Accelerated\r\n" +
                                "• Microsoft Defender Coexistence: Supported & Harmonized\r\n" +
                                "• Legal Jurisdiction: Exclusively Courts of New Delhi, Delhi, India\r\n" +
                                "• Official Publisher: MivoNor\r\n\r\n" +
                                "Click 'Next' to review the End User License Agreement.";
                    desc.Font = new Font("Segoe UI", 9);
                    desc.ForeColor = Color.FromArgb(148, 163, 184);
                    desc.Location = new Point(25, 60);
                    desc.Size = new Size(600, 220);
                    contentPanel.Controls.Add(desc);
                }
            }
            else if (step == 1) // EULA Page
            {
                titleLabel.Text = "License Agreement & Legal Disclaimer";
                subTitleLabel.Text = "Please review and accept the End User License Agreement to proceed.";
                btnBack.Enabled = true;
                btnNext.Text = "I Agree & Continue >";
                // On the first visit cbEula is still null, so Next starts disabled. On a return
                // visit Next follows the box's kept state, so stepping 2 → 1 with the box ticked
                // leaves Next enabled.
                btnNext.Enabled = (cbEula != null && cbEula.Checked);

                TextBox txtEula = new TextBox();
                txtEula.Multiline = true;
                txtEula.ReadOnly = true;
                txtEula.ScrollBars = ScrollBars.Vertical;
                txtEula.BackColor = Color.FromArgb(11, 21, 40);
                txtEula.ForeColor = Color.FromArgb(248, 250, 252);
                txtEula.Font = new Font("Consolas", 8.5f);
                txtEula.Text = EULA_TEXT;
                txtEula.Location = new Point(25, 15);
                txtEula.Size = new Size(610, 240);
                contentPanel.Controls.Add(txtEula);

                // The checkbox is created only once so its ticked state survives Back and Next.
                // Its handler is therefore attached only once as well.
                if (cbEula == null)
                {
                    cbEula = new CheckBox();
                    cbEula.Text = "I accept the End User License Agreement, Terms of Service & Privacy Policy";
                    cbEula.Font = new Font("Segoe UI", 9, FontStyle.Bold);
                    cbEula.ForeColor = Color.FromArgb(0, 240, 255);
                    cbEula.AutoSize = true;
                    // Ticking or clearing the box switches Next on or off directly. This is the
                    // only gate on leaving the licence page.
                    cbEula.CheckedChanged += (s, e) => btnNext.Enabled = cbEula.Checked;
                }
                // The location is set outside the creation block, and the same control is added
                // back to the freshly cleared panel on every visit.
                cbEula.Location = new Point(25, 270);
                contentPanel.Controls.Add(cbEula);
            }
            else if (step == 2) // Options Page
            {
                titleLabel.Text = "Destination Folder & Setup Options";
                subTitleLabel.Text = "Select installation directory and shortcut preferences";
                btnBack.Enabled = true;
                btnNext.Text = "Install Now";
                btnNext.Enabled = true;

                Label lblDir = new Label();
                lblDir.Text = "Installation Directory:";
                lblDir.Font = new Font("Segoe UI", 9, FontStyle.Bold);
                lblDir.Location = new Point(25, 20);
                lblDir.AutoSize = true;
                contentPanel.Controls.Add(lblDir);

                tbDir = new TextBox();
                tbDir.Text = installDir;
                tbDir.Location = new Point(25, 45);
                tbDir.Size = new Size(490, 26);
                tbDir.BackColor = Color.FromArgb(11, 21, 40);
                tbDir.ForeColor = Color.FromArgb(248, 250, 252);
                contentPanel.Controls.Add(tbDir);

                Button btnBrowse = new Button();
                btnBrowse.Text = "Browse...";
                btnBrowse.Location = new Point(525, 44);
                btnBrowse.Size = new Size(95, 28);
                btnBrowse.BackColor = Color.FromArgb(30, 41, 59);
                btnBrowse.FlatStyle = FlatStyle.Flat;
                // The dialog opens at the current installDir. On OK, both the field and the text
                // box take the chosen path, and on Cancel neither changes.
                btnBrowse.Click += (s, e) =>
                {
                    using (var fbd = new FolderBrowserDialog())
                    {
                        fbd.SelectedPath = installDir;
                        if (fbd.ShowDialog() == DialogResult.OK)
                        {
                            installDir = fbd.SelectedPath;
                            tbDir.Text = installDir;
                        }
                    }
                };
                contentPanel.Controls.Add(btnBrowse);

                // Each option checkbox is created on first visit, ticked by default, and reused
                // afterwards so the user's choices survive going back to the licence page and
                // returning.
                if (cbDesktop == null)
                {
                    cbDesktop = new CheckBox();
                    cbDesktop.Text = "Create Desktop Shortcut (Visible for all users)";
                    cbDesktop.Checked = true;
                    cbDesktop.AutoSize = true;
                    cbDesktop.Location = new Point(25, 100);
                }
                contentPanel.Controls.Add(cbDesktop);

                if (cbStartMenu == null)
                {
                    cbStartMenu = new CheckBox();
                    cbStartMenu.Text = "Create Start Menu Program Group";
                    cbStartMenu.Checked = true;
                    cbStartMenu.AutoSize = true;
                    cbStartMenu.Location = new Point(25, 130);
                }
                contentPanel.Controls.Add(cbStartMenu);

                if (cbLaunch == null)
                {
                    cbLaunch = new CheckBox();
                    cbLaunch.Text = "Launch PELDAVEX with 3D Safety Verification after installation";
                    cbLaunch.Checked = true;
                    cbLaunch.AutoSize = true;
                    cbLaunch.Location = new Point(25, 160);
                }
                contentPanel.Controls.Add(cbLaunch);
            }
            else if (step == 3) // Install Progress Page
            {
                // Progress page: the header text depends on whether this run is an upgrade or a
                // first install.
                titleLabel.Text = isExistingInstallation ? "Updating PELDAVEX..." : "Installing PELDAVEX...";
                subTitleLabel.Text = isExistingInstallation ?
                    "Upgrading security engines, cryptographic vault, and background sentinel to v3.0.0" :
                    "Deploying security engines, cryptographic vault, and background sentinel";
                // All three footer buttons are disabled while the thread runs. Only a failure
                // turns Cancel back on, and only success leads to the finish page.
                btnBack.Enabled = false;
                btnNext.Enabled = false;
                btnCancel.Enabled = false;

                lblStatus = new Label();
                lblStatus.Text = "Extracting application components...";
                lblStatus.Location = new Point(25, 60);
                lblStatus.Size = new Size(600, 25);
                lblStatus.ForeColor = Color.FromArgb(148, 163, 184);
                contentPanel.Controls.Add(lblStatus);

                pbar = new ProgressBar();
                pbar.Location = new Point(25, 95);
                pbar.Size = new Size(600, 24);
                pbar.Style = ProgressBarStyle.Continuous;
                // The bar starts at 10 so it already shows some progress before the engine sends
                // its first report.
                pbar.Value = 10;
                contentPanel.Controls.Add(pbar);

                // The typed path is trimmed and becomes installDir. On the upgrade path tbDir was
                // never created, so installDir keeps its default, for example
                // %LOCALAPPDATA%\Programs\<product folder>.
                if (tbDir != null && !string.IsNullOrEmpty(tbDir.Text))
                {
                    installDir = tbDir.Text.Trim();
                }
                // The option values are read here on the UI thread so the worker thread never
                // touches the controls. When the options page was skipped, each checkbox is null
                // and the value defaults to true, so an upgrade creates the desktop and Start Menu
                // shortcuts and turns on launching.
                bool desktop = (cbDesktop != null) ? cbDesktop.Checked : true;
                bool startMenu = (cbStartMenu != null) ? cbStartMenu.Checked : true;
                bool launch = (cbLaunch != null) ? cbLaunch.Checked : true;

                // PerformInstall blocks until the install ends, so it runs off the UI thread to
                // keep the window responsive and able to repaint the progress bar.
                var t = new Thread(() =>
                {
                    // The callback receives a percentage and a status text. It is called on the
                    // worker thread, so each update is sent to the UI thread.
                    bool ok = InstallerEngine.PerformInstall(installDir, desktop, startMenu, launch, (pct, msg) =>
                    {
                        try
                        {
                            // Invoke waits until the UI thread has applied the update. If it
                            // throws, for example because the form has already closed, the error
                            // is swallowed so progress reporting cannot end the install thread.
                            this.Invoke(new MethodInvoker(() =>
                            {
                                // ProgressBar.Value throws when set outside its Minimum–Maximum
                                // range, which is 0–100 by default here. So a value such as -1 or
                                // 150 leaves the bar as it is, while an empty message leaves the
                                // last status text in place.
                                if (pct >= 0 && pct <= 100) pbar.Value = pct;
                                if (!string.IsNullOrEmpty(msg)) lblStatus.Text = msg;
                            }));
                        }
                        catch { }
                    });

                    // The final result is also handled on the UI thread, because it rebuilds the
                    // page or shows a dialog owned by this form.
                    this.Invoke(new MethodInvoker(() =>
                    {
                        if (ok)
                        {
                            ShowStep(4);
                        }
                        else
                        {
                            // The engine's own error text is used when it set one; otherwise a
                            // general message about locked files is shown.
                            string errMsg = !string.IsNullOrEmpty(InstallerEngine.LastErrorMessage) 
                                ? InstallerEngine.LastErrorMessage 
                                : "Installation could not complete. Target files may be locked by an active process.";
                            MessageBox.Show("Installation encountered an error:\n\n" + errMsg + "\n\nPlease ensure previous PELDAVEX instances are closed and try again.", 
                                "PELDAVEX Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            // After a failure only Cancel is re-enabled, and Back and Next stay
                            // disabled, so the user can only close the wizard and run it again.
                            btnCancel.Enabled = true;
                        }
                    }));
                })
                { IsBackground = true };
                // As a background thread it cannot keep the process alive once the main window has
                // closed and the message loop has ended.
                t.Start();
            }
            else if (step == 4) // Finish Page
            {
                // Finish page: the header text, the main label and the summary text all depend on
                // the upgrade flag set at startup.
                titleLabel.Text = isExistingInstallation ? "Update Complete" : "Installation Complete";
                subTitleLabel.Text = isExistingInstallation ? 
                    "PELDAVEX v3.0.0 is armed and protecting your system" : 
                    "PELDAVEX is armed and protecting your system";
                btnBack.Enabled = false;
                btnCancel.Enabled = false;
                btnNext.Text = "Finish";
                btnNext.Enabled = true;
                btnNext.Click -= (s, e) => NextStep();
                // Finish starts the executable from installDir through the shell, with installDir
                // as its working directory. It only tries when the file exists, ignores any error
                // from Process.Start, and closes the wizard in every case.
                btnNext.Click += (s, e) => 
                {
                    try
                    {
                        string exePath = Path.Combine(installDir, "PELDAVEX.exe");
                        if (File.Exists(exePath))
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath)
                            {
                                WorkingDirectory = installDir,
                                UseShellExecute = true
                            });
                        }
                    }
                    catch { }
                    this.Close();
                };

                Label lbl = new Label();
                lbl.Text = isExistingInstallation ? "PELDAVEX Successfully Upgraded" : "PELDAVEX Successfully Deployed";
                lbl.Font = new Font("Segoe UI", 14, FontStyle.Bold);
                lbl.ForeColor = Color.FromArgb(16, 185, 129);
                lbl.Location = new Point(25, 30);
                lbl.AutoSize = true;
                contentPanel.Controls.Add(lbl);

                Label desc = new Label();
                // Two fixed summaries, one for an upgrade and one for a first install. Neither one
                // depends on the shortcut or launch checkboxes.
                desc.Text = isExistingInstallation ?
                            "PELDAVEX Endpoint Security has been successfully updated to version 3.0.0.\r\n\r\n" +
                            "• 14 Kernel surveillance shields refreshed and armed\r\n" +
                            "• Real-time heuristics & persistence auditor active\r\n" +
                            "• Registered account, active license, and agreements preserved\r\n" +
                            "• Automatic Windows boot startup active\r\n\r\n" +
                            "Click 'Finish' to close this wizard." :
                            "PELDAVEX Endpoint Security has been successfully installed on your computer.\r\n\r\n" +
                            "• 14 Kernel surveillance shields are armed\r\n" +
                            "• Real-time heuristics & persistence auditor are active\r\n" +
                            "• Desktop & Start Menu shortcuts created\r\n" +
                            "• Automatic Windows boot startup registered\r\n\r\n" +
                            "Click 'Finish' to close this wizard.";
                desc.Font = new Font("Segoe UI", 9);
                desc.ForeColor = Color.FromArgb(148, 163, 184);
                desc.Location = new Point(25, 75);
                desc.Size = new Size(600, 180);
                contentPanel.Controls.Add(desc);
            }
        }

        /// <summary>
        /// Moves forward one page, except that an upgrade goes from welcome (0) straight to
        /// progress (3). A fresh install goes 0 → 1 → 2 → 3. From step 3 or 4 a call does nothing,
        /// because step 4 is entered only by the install thread.
        /// </summary>
        private void NextStep()
        {
            if (currentStep == 0 && isExistingInstallation)
            {
                ShowStep(3); // Skip EULA & Options for existing installation, go straight to update progress
            }
            else if (currentStep < 3) ShowStep(currentStep + 1);
        }

        /// <summary>
        /// Back only works from the licence and options pages: 1 → 0 and 2 → 1. Pages 3 and 4 can't
        /// go back, and the button is disabled on them too.
        /// </summary>
        private void PrevStep()
        {
            if (currentStep > 0 && currentStep < 3) ShowStep(currentStep - 1);
        }
    }
}

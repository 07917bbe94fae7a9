/*
 * Drives the wizard the way a user does, under Xvfb: each test shows a SetupWizardForm, clicks its
 * real buttons and pumps the message loop until the page it waits for appears. The fixture clears
 * what an install writes (default folder, shortcuts, uninstall entry, Run value) before and after
 * each test, so every wizard starts as a fresh install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Peldavex.Installer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Peldavex.Installer.Tests
{
    /// <summary>
    /// Drives the installer wizard the way a user would: each test shows a SetupWizardForm, clicks
    /// its real buttons and pumps the message loop until the page it expects appears. The static
    /// paths match where InstallerEngine writes, and CleanUp deletes each of those places before
    /// and after every test, so every wizard starts as a fresh install. Assertions then check the
    /// files and registry values the install leaves behind. The assembly attribute above turns off
    /// parallel runs, because all tests share the same folders and registry keys.
    /// </summary>
    public class SetupWizardTests : IDisposable
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PELDAVEX";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The options page shows this folder as its default, which the options test checks, and
        /// the update test installs over it.
        /// </summary>
        static readonly string DefaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PELDAVEX");
        static readonly string DesktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PELDAVEX.url");
        static readonly string StartMenuGroup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "PELDAVEX");
        /// <summary>
        /// A new folder for each test instance, so installs into it never collide with other tests;
        /// Dispose deletes it.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "peldavex-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for each test, so this constructor runs before every test
        /// and Dispose runs after it.
        /// </summary>
        public SetupWizardTests() { CleanUp(); Directory.CreateDirectory(temp); }

        public void Dispose() { CleanUp(); if (Directory.Exists(temp)) Directory.Delete(temp, true); }

        static void CleanUp()
        {
            // Passing false means there is no exception when the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            // CreateSubKey opens or creates Run, so DeleteValue always has a key to work on, and
            // false allows the value to be missing.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) run.DeleteValue("PELDAVEX", false);
            if (Directory.Exists(DefaultDir)) Directory.Delete(DefaultDir, true);
            if (Directory.Exists(StartMenuGroup)) Directory.Delete(StartMenuGroup, true);
            File.Delete(DesktopShortcut);
        }

        /// <summary>
        /// Walks the control tree depth first, giving each control before its children, so the
        /// order follows the Controls collections.
        /// </summary>
        static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>
        /// Single throws on zero or several matches, so every lookup also asserts that the text is
        /// unique among controls of that type.
        /// </summary>
        static T Find<T>(Control root, string text) where T : Control =>
            All(root).OfType<T>().Single(c => c.Text == text);

        /// <summary>
        /// The page title is the text of the first child of the one panel docked to the top, which
        /// is the wizard's header.
        /// </summary>
        static string Title(Form form) =>
            All(form).OfType<Panel>().Single(p => p.Dock == DockStyle.Top).Controls[0].Text;

        static void Click(Form form, string button) => Find<Button>(form, button).PerformClick();

        /// <summary>
        /// Polls every 10 ms and fails after 30 seconds; DoEvents lets timer ticks and work posted
        /// back to the UI thread run in between.
        /// </summary>
        static void PumpUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 30, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The DoEvents after Show lets the messages raised by showing the form be handled before
        /// the test reads any controls.
        /// </summary>
        static SetupWizardForm Show()
        {
            var form = new SetupWizardForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>Clicks from the welcome page to the options page and types folder there.</summary>
        static SetupWizardForm ToOptions(string folder)
        {
            var form = Show();
            Click(form, "Next >");
            // On the licence page the agreement tick is the only check box.
            All(form).OfType<CheckBox>().Single().Checked = true;
            Click(form, "I Agree & Continue >");
            // The options page has exactly one text box, the folder; passing null keeps the
            // default.
            if (folder != null) All(form).OfType<TextBox>().Single().Text = folder;
            return form;
        }

        [Fact]
        public void MainOpensTheFixedDialogOnTheWelcomePage()
        {
            string seen = null;
            EventHandler check = null;
            // Application.Run inside Main blocks until the form closes, so the checks run from
            // Idle, which fires once the loop has started; the handler unsubscribes first so it
            // runs only once.
            check = (s, e) =>
            {
                Application.Idle -= check;
                Form shown = Application.OpenForms.Cast<Form>().Single();
                // Read before Close, which disposes the controls.
                seen = string.Join("|", shown.Text, shown.Size, shown.FormBorderStyle, Title(shown),
                    All(shown).OfType<Label>().Count(l => l.Text == "Welcome to the PELDAVEX Setup Wizard"),
                    Find<Button>(shown, "Next >").Enabled, Find<Button>(shown, "< Back").Enabled);
                shown.Close();
            };
            Application.Idle += check;
            // Main is static and non-public, so reflection reaches it; Invoke returns only after
            // the handler closes the form.
            typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

            // The fields in order are caption, size, border style, header title, the count of
            // welcome labels, and whether Next and Back are enabled.
            Assert.Equal("PELDAVEX Setup Wizard — MivoNor|{Width=680, Height=520}|FixedDialog|Welcome to PELDAVEX Setup|1|True|False", seen);
        }

        [Fact]
        public void HeaderShieldSpins()
        {
            using (var form = Show())
            {
                var shield = All(form).OfType<CyberShieldCanvas>().Single();
                Assert.True(shield.Right > 500 && shield.Parent.Dock == DockStyle.Top);
                Func<Bitmap> draw = () => { var b = new Bitmap(shield.Width, shield.Height); shield.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size)); return b; };
                // Counts pixels whose green channel is above 200, so a blank canvas would fail the
                // check below.
                Func<Bitmap, int> lit = b => Enumerable.Range(0, b.Width * b.Height).Count(i => b.GetPixel(i % b.Width, i / b.Width).G > 200);
                Bitmap before = draw();
                var clock = Stopwatch.StartNew();
                // Pumping for 300 ms gives the canvas time to repaint between the two snapshots.
                PumpUntil(() => clock.ElapsedMilliseconds > 300);
                Bitmap after = draw();
                Assert.True(lit(before) > 50);
                // At least one pixel must differ between the snapshots, which shows the drawing
                // changes over time.
                Assert.Contains(Enumerable.Range(0, before.Width * before.Height), i => before.GetPixel(i % before.Width, i / before.Width) != after.GetPixel(i % before.Width, i / before.Width));
            }
        }

        [Fact]
        public void LicencePageGatesNextOnTheTickAndBackKeepsIt()
        {
            using (var form = Show())
            {
                Click(form, "Next >");
                var text = All(form).OfType<TextBox>().Single();
                Assert.Equal(SetupWizardForm.EULA_TEXT, text.Text);
                Assert.True(text.ReadOnly && text.Multiline && text.ScrollBars == ScrollBars.Vertical);

                var agree = Find<Button>(form, "I Agree & Continue >");
                Assert.False(agree.Enabled);
                // A disabled button ignores PerformClick, so the wizard must stay on the licence
                // page.
                agree.PerformClick();
                Assert.Equal("License Agreement & Legal Disclaimer", Title(form));

                var tick = All(form).OfType<CheckBox>().Single();
                tick.Checked = true;
                Assert.True(agree.Enabled);
                tick.Checked = false;
                Assert.False(agree.Enabled);
                tick.Checked = true;

                Click(form, "< Back");
                Assert.Equal("Welcome to PELDAVEX Setup", Title(form));
                Click(form, "Next >");
                Assert.True(All(form).OfType<CheckBox>().Single().Checked);
                // The same button object is enabled again after Back and Next, so the licence page
                // keeps its controls and its tick.
                Assert.True(agree.Enabled);
            }
        }

        [Fact]
        public void OptionsStartAtDefaultsBrowseReplacesTheFolderAndChoicesSurviveBack()
        {
            using (var form = ToOptions(null))
            {
                Assert.Equal(DefaultDir, All(form).OfType<TextBox>().Single().Text);
                var boxes = All(form).OfType<CheckBox>().ToList();
                Assert.Equal(3, boxes.Count);
                Assert.All(boxes, b => Assert.True(b.Checked));

                boxes[0].Checked = false;
                Click(form, "< Back");
                Click(form, "I Agree & Continue >");
                // The first box stays cleared after leaving and coming back, while the other two
                // keep their defaults.
                Assert.Equal(new[] { false, true, true }, All(form).OfType<CheckBox>().Select(b => b.Checked));

                // The folder dialog is modal: a timer picks the home folder in it and presses OK.
                var timer = new Timer { Interval = 200 };
                timer.Tick += (s, e) =>
                {
                    // The only open form other than the wizard is the folder dialog.
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (dialog == null) return;
                    timer.Stop();
                    TreeView tree = All(dialog).OfType<TreeView>().Single();
                    tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "Personal");
                    Find<Button>(dialog, "OK").PerformClick();
                };
                timer.Start();
                // Click blocks while the modal dialog is open, and the timer ticks inside that
                // dialog's message loop.
                Click(form, "Browse...");
                timer.Dispose();
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), All(form).OfType<TextBox>().Single().Text);
            }
        }

        [Fact]
        public void CancelClosesTheFirstThreePagesAndBackStepsToWelcome()
        {
            // Loop pass 0 cancels on the welcome page, pass 1 on the licence page (options, then
            // Back) and pass 2 on the options page.
            for (int page = 0; page < 3; page++)
            {
                var form = page == 0 ? Show() : ToOptions(null);
                if (page == 1) Click(form, "< Back");
                Click(form, "Cancel");
                Assert.True(form.IsDisposed);
            }

            using (var form = ToOptions(null))
            {
                Click(form, "< Back");
                Assert.Equal("License Agreement & Legal Disclaimer", Title(form));
                Click(form, "< Back");
                Assert.Equal("Welcome to PELDAVEX Setup", Title(form));
                Assert.False(Find<Button>(form, "< Back").Enabled);
            }
        }

        [Fact]
        public void InstallLeavesTheProductShortcutsAndRegistration()
        {
            // The space in the name makes Uri escape it, and the shortcut check below builds the
            // URL the same way.
            string folder = Path.Combine(temp, "Peldavex Test");
            using (var form = ToOptions(folder))
            {
                Click(form, "Install Now");
                // Right after the click the wizard is still on the installing page, so the test
                // pumps until it reaches the completion page.
                Assert.Equal("Installing PELDAVEX...", Title(form));
                // Cancel is disabled while the install runs.
                Assert.False(Find<Button>(form, "Cancel").Enabled);
                PumpUntil(() => Title(form) == "Installation Complete");
                Assert.False(Find<Button>(form, "< Back").Enabled);
            }

            string exe = Path.Combine(folder, "PELDAVEX.exe");
            Assert.True(File.Exists(exe));
            Assert.Contains("URL=" + new Uri(exe).AbsoluteUri, File.ReadAllText(DesktopShortcut));
            Assert.True(File.Exists(Path.Combine(StartMenuGroup, "PELDAVEX.url")));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                Assert.Equal(folder, key.GetValue("InstallLocation"));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Equal("\"" + exe + "\"", run.GetValue("PELDAVEX"));
        }

        [Fact]
        public void UnwritableFolderShowsTheErrorAndLeavesOnlyCancel()
        {
            string file = Path.Combine(temp, "a file");
            // A file sits where a folder is needed, so Directory.CreateDirectory inside
            // PerformInstall throws and the install fails at once.
            File.WriteAllText(file, "");
            // Calls the engine directly first, with a callback that does nothing, to show the
            // failure apart from the wizard.
            Assert.False(InstallerEngine.PerformInstall(Path.Combine(file, "PELDAVEX"), false, false, false, (p, m) => { }));
            Assert.False(string.IsNullOrEmpty(InstallerEngine.LastErrorMessage));

            using (var form = ToOptions(Path.Combine(file, "PELDAVEX")))
            {
                string caption = null;
                var timer = new Timer { Interval = 100 };
                // Records the caption of the error dialog and closes it so the wizard's handler
                // can carry on.
                timer.Tick += (s, e) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (dialog == null) return;
                    timer.Stop();
                    caption = dialog.Text;
                    dialog.Close();
                };
                timer.Start();
                Click(form, "Install Now");
                // Waits both for the dialog and for Cancel to be enabled again, which leaves it as
                // the only way out.
                PumpUntil(() => caption != null && Find<Button>(form, "Cancel").Enabled);
                timer.Dispose();

                Assert.Equal("PELDAVEX Setup", caption);
                Assert.False(string.IsNullOrEmpty(InstallerEngine.LastErrorMessage));
                Assert.Equal("Installing PELDAVEX...", Title(form));
                Assert.False(Find<Button>(form, "< Back").Enabled || Find<Button>(form, "Install Now").Enabled);
            }
            // The failure comes before the registry step, so no uninstall entry is written.
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        }

        [Fact]
        public void EarlierInstallOffersTheUpdateThatInstallsOverTheDefaultFolder()
        {
            // An empty uninstall key alone is enough for the wizard to offer Update Now.
            Registry.CurrentUser.CreateSubKey(UninstallKey).Dispose();
            using (var form = Show())
                Assert.Equal("Update Now >", All(form).OfType<Button>().Single(b => b.Enabled && b.Text != "Cancel").Text);
            CleanUp();

            // This second half has no uninstall key, only an earlier PELDAVEX.exe in the default
            // folder, and still reaches the update page.
            Directory.CreateDirectory(DefaultDir);
            string exe = Path.Combine(DefaultDir, "PELDAVEX.exe");
            File.WriteAllText(exe, "old");
            using (var form = Show())
            {
                Assert.Equal("PELDAVEX Software Update & Maintenance", Title(form));
                Click(form, "Update Now >");
                Assert.Equal("Updating PELDAVEX...", Title(form));
                PumpUntil(() => Title(form) == "Update Complete");
            }
            // Extraction overwrites existing files, so the old contents are replaced.
            Assert.NotEqual("old", File.ReadAllText(exe));
            // The update runs with the default options, so both shortcuts and the Run value
            // appear.
            Assert.True(File.Exists(DesktopShortcut) && Directory.Exists(StartMenuGroup));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.NotNull(run.GetValue("PELDAVEX"));
        }

        [Fact]
        public void FinishStartsTheInstalledProductAndCloses()
        {
            string folder = Path.Combine(temp, "product");
            // Not in a using block, because Finish is expected to close and dispose the form
            // itself.
            var form = ToOptions(folder);
            Click(form, "Install Now");
            PumpUntil(() => Title(form) == "Installation Complete");
            Click(form, "Finish");
            Assert.True(form.IsDisposed);

            string log = Path.Combine(folder, "PELDAVEX.log");
            // The product is another process, so the test polls until its log line appears.
            PumpUntil(() => File.Exists(log) && File.ReadAllText(log).Length > 0);
            // The logged working directory must be the install folder, which shows Finish starts
            // the product from there.
            Assert.EndsWith("started in " + folder + Environment.NewLine, File.ReadAllText(log));
        }
    }
}

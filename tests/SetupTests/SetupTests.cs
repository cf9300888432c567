/*
 * These xUnit tests run SetupForm in the test process, show it, press buttons found by their text,
 * and pump Windows Forms messages until an expected label or log text appears. Mono's registry is
 * pointed at a folder under Root by the static constructor, and Dispose closes every open form and
 * deletes the startup and uninstall keys, so each test starts with no recorded install. Parallel
 * runs are switched off because all tests share that registry, the Root folder and
 * Application.OpenForms. A test typically calls Show, then Click and Find, then WaitFor; Answer
 * must be armed before any click that opens a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValsaNex;

/// <summary>
/// Drives the wizard as a user does. The registry (HKLM, HKCR) lives in a temporary folder, set
/// before the first registry use; RegAsm.exe must lie in the runtime directory (see README).
/// </summary>
public class SetupTests : IDisposable
{
        /// <summary>
        /// The same Guid as the Addin class, in the braced form that RegAsm writes with
        /// {type.GUID:B}.
        /// </summary>
        const string Clsid = "{B8A3F1D2-4C6E-4A9B-8D7F-2E1C5A0B3D6F}";
        const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BriririoSolidWorksAddin";
        /// <summary>
        /// The process id keeps separate test runs apart; within one run every test installs into
        /// its own subfolder of Root.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "briririo-tests-" + Process.GetCurrentProcess().Id);

        static SetupTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public void Dispose()
        {
            // The list is copied first because disposing a form takes it out of OpenForms, which
            // would change the collection while it is being enumerated.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
            // With false, a key that is missing does not throw. The CLSID key under HKCR is not
            // removed here, and a later install writes it again.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\SolidWorks\AddInsStartup\" + Clsid, false);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKeyPath, false);
        }

        [Fact]
        public void Main_OpensTheWizardThatTheCommandLineAsksFor()
        {
            // Each call runs Application.Run on this thread until the Idle handler closes the
            // form, so the two wizards open one after the other.
            Assert.Equal("Uninstall - BRIRIRIO SolidWorks Add-in", RunMainAndClose("/uninstall"));
            Assert.Equal("Setup - BRIRIRIO SolidWorks Add-in", RunMainAndClose());
        }

        [Fact]
        public void LocationPage_BackSitsBesideCancelAndReturnsToWelcome()
        {
            var form = Show(new SetupForm(false));
            Click(form, "Next");
            Button back = Find<Button>(form, b => b.Text == "Back");
            Button cancel = Find<Button>(form, b => b.Text == "Cancel");
            Assert.True(back.Visible);
            // Back must not overlap Cancel on the location page.
            Assert.False(back.Bounds.IntersectsWith(cancel.Bounds));

            back.PerformClick();
            Assert.True(Find<Label>(form, l => l.Text == "Welcome").Visible);
        }

        [Fact]
        public void Install_PlacesFilesAndRegistersTheAddIn()
        {
            string dir = Path.Combine(Root, "install", "Add-in");
            Install(dir);

            string dll = Path.Combine(dir, "BriririoSolidWorksAddin.dll");
            string setupExe = Path.Combine(dir, "BRIRIRIO-SolidWorks-Addin-Setup.exe");
            Assert.True(File.Exists(dll));
            Assert.True(File.Exists(Path.Combine(dir, "Newtonsoft.Json.dll")));
            Assert.True(File.Exists(setupExe));
            using (var key = Registry.ClassesRoot.OpenSubKey($@"CLSID\{Clsid}\InprocServer32"))
                Assert.Equal(new Uri(dll).AbsoluteUri, key.GetValue("CodeBase"));
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\AddInsStartup\" + Clsid))
                Assert.Equal(1, key.GetValue(null));
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKeyPath))
            {
                Assert.Equal(dir, key.GetValue("InstallLocation"));
                // The path is quoted so that a folder with spaces stays one argument, and
                // /uninstall is the switch Program.Main looks for.
                Assert.Equal($"\"{setupExe}\" /uninstall", key.GetValue("UninstallString"));
            }
        }

        [Fact]
        public void Install_RemovesTheEarlierInstallRecordedInTheUninstallEntry()
        {
            string earlier = Path.Combine(Root, "earlier", "Add-in");
            string later = Path.Combine(Root, "later", "Add-in");
            Install(earlier);
            // The second install finds the first folder through InstallLocation in the uninstall
            // entry and deletes it.
            Install(later);

            Assert.False(Directory.Exists(earlier));
            Assert.True(File.Exists(Path.Combine(later, "BriririoSolidWorksAddin.dll")));
        }

        [Fact]
        public void Install_WithoutAFolder_LogsAnErrorAndOffersRetry()
        {
            var form = Show(new SetupForm(false));
            Click(form, "Next");
            // t => true takes the first TextBox found, which this test treats as the folder box.
            Find<TextBox>(form, t => true).Text = "";
            Click(form, "Install");

            // Retry is awaited only once it is enabled, that is, after the failed install has
            // finished.
            WaitFor(() => Find<Button>(form, b => b.Text == "Retry" && b.Enabled) != null);
            Assert.Contains("ERROR", Find<RichTextBox>(form, r => true).Text);

            string dir = Path.Combine(Root, "retry", "Add-in");
            Find<TextBox>(form, t => true).Text = dir;
            Click(form, "Retry");
            WaitFor(() => Find<Label>(form, l => l.Text == "Installation Complete!") != null);
            Assert.True(File.Exists(Path.Combine(dir, "BriririoSolidWorksAddin.dll")));
        }

        [Fact]
        public void Uninstall_AsksBeforeClosingSolidWorksAndKeepsTheUsersFiles()
        {
            string dir = Path.Combine(Root, "uninstall", "Tools");
            Directory.CreateDirectory(dir);
            string notes = Path.Combine(dir, "notes.txt");
            // A file the user placed in the folder beforehand must still exist after the
            // uninstall.
            File.WriteAllText(notes, "kept");
            Install(dir);
            string sldworks = Path.Combine(Root, "SLDWORKS");
            // A copy of /bin/sleep named SLDWORKS gives a running process with that name; the
            // argument 60 keeps it alive for up to 60 seconds.
            File.Copy("/bin/sleep", sldworks, true);
            using var solidWorks = Process.Start(sldworks, "60");

            using (var refused = Show(new SetupForm(true)))
            {
                // Answer is armed before the click because the message box is modal and Click does
                // not return until it is answered.
                Answer("No");
                Click(refused, "Uninstall");
                WaitFor(() => Find<RichTextBox>(refused, r => r.Text.Contains("cancelled")) != null);
                // Answering No leaves the process running, and the log reports that the uninstall
                // was cancelled.
                Assert.False(solidWorks.HasExited);
            }

            var form = Show(new SetupForm(true));
            Answer("Yes");
            Click(form, "Uninstall");
            form.Close();
            // A Close request during the uninstall is refused, so the form stays visible.
            Assert.True(form.Visible);

            WaitFor(() => Find<Label>(form, l => l.Text == "Uninstall Complete") != null);
            Assert.True(solidWorks.WaitForExit(5000));
            Assert.False(File.Exists(Path.Combine(dir, "BriririoSolidWorksAddin.dll")));
            Assert.True(File.Exists(notes));
            // The whole CLSID key is gone, not only its InprocServer32 subkey.
            Assert.Null(Registry.ClassesRoot.OpenSubKey($@"CLSID\{Clsid}"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKeyPath));
        }

        static string RunMainAndClose(params string[] args)
        {
            string title = null;
            EventHandler onIdle = null;
            // The handler waits until Main has created a form, then unsubscribes so that it runs
            // only once, records the title, and closes the form, which ends Application.Run and
            // lets Main return.
            onIdle = (s, e) =>
            {
                if (Application.OpenForms.Count == 0) return;
                Application.Idle -= onIdle;
                title = Application.OpenForms[0].Text;
                Application.OpenForms[0].Close();
            };
            Application.Idle += onIdle;
            Program.Main(args);
            return title;
        }

        static void Install(string dir)
        {
            // The form is disposed as soon as the install completes.
            using var form = Show(new SetupForm(false));
            Click(form, "Next");
            Find<TextBox>(form, t => true).Text = dir;
            Click(form, "Install");
            WaitFor(() => Find<Label>(form, l => l.Text == "Installation Complete!") != null);
        }

        /// <summary>Clicks the button of this text in the next message box that opens.</summary>
        static void Answer(string text)
        {
            // A Windows Forms Timer ticks on the UI thread, and it keeps ticking inside a message
            // box's modal loop.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms)
                {
                    // The wizard itself is skipped, so only a separate box holding a button with
                    // this text matches; disposing the timer stops any further ticks.
                    if (box is SetupForm || Find<Button>(box, b => b.Text == text) is not Button button) continue;
                    timer.Dispose();
                    button.PerformClick();
                    return;
                }
            };
            timer.Start();
        }

        static SetupForm Show(SetupForm form)
        {
            form.Show();
            // DoEvents lets the form handle its show and layout messages before the tests look up
            // its controls.
            Application.DoEvents();
            return form;
        }

        static void Click(Control form, string text) =>
            Find<Button>(form, b => b.Text == text && b.Visible).PerformClick();

        static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                // The search is depth-first in Controls order and returns the first match; the
                // parent control itself is never tested.
                if (child is T found && match(found)) return found;
                T inner = Find(child, match);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>Pumps messages, so the wizard's awaits resume, until the condition holds.</summary>
        static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // The wait gives up after 20 seconds; each pass sleeps 20 ms, so the loop runs
                // about a thousand times at most.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }
}

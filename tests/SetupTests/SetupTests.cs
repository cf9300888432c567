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
        const string Clsid = "{B8A3F1D2-4C6E-4A9B-8D7F-2E1C5A0B3D6F}";
        const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BriririoSolidWorksAddin";
        static readonly string Root = Path.Combine(Path.GetTempPath(), "briririo-tests-" + Process.GetCurrentProcess().Id);

        static SetupTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public void Dispose()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\SolidWorks\AddInsStartup\" + Clsid, false);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKeyPath, false);
        }

        [Fact]
        public void Main_OpensTheWizardThatTheCommandLineAsksFor()
        {
            Assert.Equal("Uninstall - BRIRIRIO SolidWorks Add-in", RunMainAndClose("/uninstall"));
            Assert.Equal("Setup - BRIRIRIO SolidWorks Add-in", RunMainAndClose());
        }

        static string RunMainAndClose(params string[] args)
        {
            string title = null;
            EventHandler onIdle = null;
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

        /// <summary>Pumps messages, so the wizard's awaits resume, until the condition holds.</summary>
        static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }
}

/*
 * Walks the user through installing or removing a SolidWorks add-in in a fixed-size Windows Forms
 * wizard, with the mode chosen once by the constructor flag. ShowStep moves a single step index,
 * restyles the side-panel labels and shows only the controls that step needs; reaching the working
 * step calls RunInstall or RunUninstall, which run on the UI thread between their awaits, write
 * coloured lines to the log box and move the progress bar. Installing closes SolidWorks if the
 * user agrees, unregisters and clears earlier copies, writes the embedded resources into the
 * chosen folder, registers the main DLL through RegAsm, switches the add-in on for the current
 * user, records an uninstall entry and copies the setup program beside the files. Uninstalling
 * undoes those steps from the recorded folder. Each run ends either by moving to the completion
 * step or by turning Next into Retry, and _isWorking keeps the window open while a run is in
 * progress.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValsaNex;

/// <summary>
/// Installer / uninstaller for the BRIRIRIO SolidWorks add-in.
/// </summary>
public class SetupForm : Form
{
        // ---- install-dir / release metadata --------------------------------
        // The current default applies to fresh installs only.
        static readonly string DefaultInstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "BRIRIRIO SolidWorks Add-in");

        // Older installs landed here.  They are removed during a new
        // install so an upgrade never leaves a stale second copy behind.
        static readonly string LegacyInstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Instruction Manual Maker", "SolidWorks Add-in");

        // ---- embedded resources --------------------------------------------
        // These are embedded into the installer assembly
        static readonly string[] EmbeddedDlls = new[]
        {
            "BriririoSolidWorksAddin.dll",
            "BriririoSolidWorksAddin.dll.config",
            "SharpGLTF.Core.dll",
            "SharpGLTF.Runtime.dll",
            "SharpGLTF.Toolkit.dll",
            "Newtonsoft.Json.dll",
            "System.Numerics.Vectors.dll",
            "System.Buffers.dll",
            "System.Memory.dll",
            "System.Runtime.CompilerServices.Unsafe.dll",
            "System.Text.Encodings.Web.dll",
            "System.Text.Json.dll",
            "System.Threading.Tasks.Extensions.dll",
            "System.ValueTuple.dll",
            "Microsoft.Bcl.AsyncInterfaces.dll"
        };

        // ---- theme ----------------------------------------------------------
        static readonly Color BrandBlue      = Color.FromArgb(37, 99, 235);
        /// <summary>
        /// Used only as the mouse-over background of primary buttons in CreateButton, one shade
        /// darker than BrandBlue.
        /// </summary>
        static readonly Color BrandBlueHover = Color.FromArgb(29, 78, 216);
        static readonly Color DarkBg         = Color.FromArgb(15, 23, 42);
        static readonly Color LightBg        = Color.White;
        static readonly Color SubtleGray     = Color.FromArgb(100, 116, 139);
        static readonly Color BorderGray     = Color.FromArgb(226, 232, 240);
        static readonly Color SuccessGreen   = Color.FromArgb(22, 163, 74);
        static readonly Color ErrorRed       = Color.FromArgb(220, 38, 38);

        // ---- layout ---------------------------------------------------------
        const int SidePanelWidth = 200;
        /// <summary>
        /// Left margin of every content control, and also the spacing term PositionBottomButtons
        /// uses to place Back to the left of Next.
        /// </summary>
        const int ContentLeft    = 24;

        // ---- state ----------------------------------------------------------
        readonly bool _uninstallMode;
        /// <summary>
        /// Index into the step list of the current mode: 0 to 3 when installing, 0 to 2 when
        /// uninstalling. ShowStep writes it, and Back, Next and Retry read it to pick the step they
        /// show next.
        /// </summary>
        int _currentStep;
        /// <summary>
        /// True from the start of RunInstall or RunUninstall until their finally block; while it is
        /// set, OnFormClosing cancels every attempt to close the window.
        /// </summary>
        bool _isWorking;
        /// <summary>
        /// Target folder for both flows. The path box's TextChanged handler and the Browse dialog
        /// keep it equal to the text the user sees, and the install and uninstall runs read it
        /// rather than the text box.
        /// </summary>
        string _installDir;

        // ---- controls -------------------------------------------------------
        Panel _sidePanel;
        Panel _contentPanel;
        Panel _buttonPanel;
        Button _nextButton;
        Button _cancelButton;
        Button _backButton;
        RichTextBox _logBox;
        ProgressBar _progressBar;
        Label _stepTitle;
        Label _stepDescription;
        TextBox _pathBox;
        Button _browseButton;
        Label _statusLabel;
        /// <summary>
        /// One label per step, in step order, so ShowStep can use the step number directly as the
        /// list index when it restyles them.
        /// </summary>
        readonly List<Label> _stepLabels = new();

        /// <summary>Uninstall registry key of the add-in.</summary>
        const string UninstallKeyPath =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BriririoSolidWorksAddin";

        /// <summary>
        /// In uninstall mode the folder is taken from the InstallLocation value of a previous
        /// install and falls back to the default. A fresh install always starts from the default,
        /// even when an earlier install went elsewhere; RunInstall cleans that earlier folder
        /// later. The three calls must stay in this order, because ShowStep(0) reads controls that
        /// only BuildLayout creates.
        /// </summary>
        public SetupForm(bool uninstallMode)
        {
            _uninstallMode = uninstallMode;
            _installDir    = uninstallMode
                ? (PreviousInstallDir() ?? DefaultInstallDir)
                : DefaultInstallDir;
            _currentStep   = 0;

            InitializeForm();
            BuildLayout();
            ShowStep(0);
        }

        /// <summary>
        /// The window cannot be resized or maximised, so the absolute positions BuildLayout and
        /// PositionBottomButtons compute once stay valid for the life of the form.
        /// </summary>
        private void InitializeForm()
        {
            Text          = _uninstallMode ? "Uninstall - BRIRIRIO SolidWorks Add-in" : "Setup - BRIRIRIO SolidWorks Add-in";
            Size          = new Size(680, 480);
            MinimumSize   = new Size(680, 480);
            MaximizeBox   = false;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            BackColor     = LightBg;
            Font          = new Font("Segoe UI", 9.5f);
        }

        /// <summary>
        /// Builds every control once up front. Steps only toggle visibility and text, and several
        /// controls overlap at the same position because no step shows them together.
        /// </summary>
        private void BuildLayout()
        {
            // Paired with ResumeLayout(true) at the end, so docking and auto-sizing are computed
            // once after all controls exist.
            SuspendLayout();

            // ── Left side panel ──────────────────────────────────────────
            _sidePanel = new Panel
            {
                Dock      = DockStyle.Left,
                Width     = SidePanelWidth,
                BackColor = DarkBg,
            };

            var titleLabel = new Label
            {
                Text      = "Instruction\nManual Maker",
                Font      = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = Color.White,
                Location  = new Point(20, 28),
                AutoSize  = true,
            };
            _sidePanel.Controls.Add(titleLabel);

            // The version shown here is a separate literal from the DisplayVersion written in
            // CreateUninstallEntry, so a version change has to update both.
            var versionLabel = new Label
            {
                Text      = "SolidWorks Add-in v1.1.0",
                Font      = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location  = new Point(20, 80),
                AutoSize  = true,
            };
            _sidePanel.Controls.Add(versionLabel);

            // Step indicators
            string[] steps = _uninstallMode
                ? new[] { "Confirm", "Uninstalling", "Complete" }
                : new[] { "Welcome", "Location", "Installing", "Complete" };

            // Labels are spaced 32 px apart from y = 130, so the four install steps sit at 130,
            // 162, 194 and 226.
            int y = 130;
            for (int i = 0; i < steps.Length; i++)
            {
                var stepLabel = new Label
                {
                    Text      = $"  {i + 1}. {steps[i]}",
                    Font      = new Font("Segoe UI", 9.5f),
                    ForeColor = SubtleGray,
                    Location  = new Point(20, y),
                    AutoSize  = true,
                    Tag       = i,
                };
                _sidePanel.Controls.Add(stepLabel);
                _stepLabels.Add(stepLabel);
                y += 32;
            }

            // ── Bottom button panel ──────────────────────────────────────
            _buttonPanel = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 60,
                BackColor = Color.FromArgb(248, 250, 252),
            };

            // Top border
            var borderPanel = new Panel
            {
                Dock     = DockStyle.Top,
                Height   = 1,
                BackColor = BorderGray,
            };
            // A one-pixel strip docked to the top of the button panel draws the dividing line
            // above the buttons.
            _buttonPanel.Controls.Add(borderPanel);

            // Buttons
            _cancelButton = CreateButton("Cancel", false);
            // Closing goes through OnFormClosing, which refuses while work is running; during work
            // this button is hidden anyway.
            _cancelButton.Click += (s, e) => Close();
            _buttonPanel.Controls.Add(_cancelButton);

            _backButton = CreateButton("Back", false);
            _backButton.Visible = false;
            // Back is shown only on install step 1, so in practice this always returns to the
            // Welcome step.
            _backButton.Click += (s, e) => ShowStep(_currentStep - 1);
            _buttonPanel.Controls.Add(_backButton);

            // The handler wired here is swapped for RetryButton_Click by OfferRetry after a failed
            // run and restored by RetryButton_Click.
            _nextButton = CreateButton(_uninstallMode ? "Uninstall" : "Next", true);
            _nextButton.Click += NextButton_Click;
            _buttonPanel.Controls.Add(_nextButton);

            // ── Content panel ────────────────────────────────────────────
            _contentPanel = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = LightBg,
            };

            // Shared width of the content controls. The path box takes 320 px from x = 24 to 344,
            // and Browse is placed at 24 + 410 − 84 = 350, leaving a 6 px gap before the box's
            // right edge reaches the button.
            int contentWidth = 410;
            _stepTitle = new Label
            {
                Font      = new Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = DarkBg,
                Location  = new Point(ContentLeft, 28),
                AutoSize  = true,
            };
            _contentPanel.Controls.Add(_stepTitle);

            // A maximum height of 0 means no height limit, so AutoSize wraps text at 410 px and
            // lets the label grow downward.
            _stepDescription = new Label
            {
                Font      = new Font("Segoe UI", 9.5f),
                ForeColor = SubtleGray,
                Location  = new Point(ContentLeft, 66),
                MaximumSize = new Size(contentWidth, 0),
                AutoSize  = true,
            };
            _contentPanel.Controls.Add(_stepDescription);

            _pathBox = new TextBox
            {
                Text     = _installDir,
                Font     = new Font("Segoe UI", 9.5f),
                Location = new Point(ContentLeft, 130),
                Size     = new Size(contentWidth - 90, 28),
                BackColor = Color.FromArgb(248, 250, 252),
                BorderStyle = BorderStyle.FixedSingle,
                Visible  = false,
            };
            // No validation happens here. An empty or unusable path only shows up when RunInstall
            // creates the folder, where the exception is logged and Retry is offered.
            _pathBox.TextChanged += (s, e) => _installDir = _pathBox.Text;
            _contentPanel.Controls.Add(_pathBox);

            _browseButton = CreateButton("Browse...", false);
            _browseButton.Location = new Point(ContentLeft + contentWidth - 84, 128);
            _browseButton.Size = new Size(84, 30);
            _browseButton.Visible = false;
            _browseButton.Click += BrowseButton_Click;
            _contentPanel.Controls.Add(_browseButton);

            // Range 0 to 100. All updates go through SetProgress, which clamps values into that
            // range.
            _progressBar = new ProgressBar
            {
                Location = new Point(ContentLeft, 130),
                Size     = new Size(contentWidth, 14),
                Style    = ProgressBarStyle.Continuous,
                Minimum  = 0,
                Maximum  = 100,
                Visible  = false,
            };
            _contentPanel.Controls.Add(_progressBar);

            // Read-only output area. Log writes each line in its own colour by setting the
            // selection colour before appending.
            _logBox = new RichTextBox
            {
                Location   = new Point(ContentLeft, 155),
                Size       = new Size(contentWidth, 200),
                Font       = new Font("Consolas", 9f),
                BackColor  = Color.FromArgb(248, 250, 252),
                ForeColor  = SubtleGray,
                BorderStyle = BorderStyle.None,
                ReadOnly   = true,
                Visible    = false,
                ScrollBars = RichTextBoxScrollBars.Vertical,
            };
            _contentPanel.Controls.Add(_logBox);

            // Shown only on the completion steps, at y = 110 above where the path box and progress
            // bar would sit, and used in place of the description text there.
            _statusLabel = new Label
            {
                Font      = new Font("Segoe UI", 10f),
                ForeColor = SubtleGray,
                Location  = new Point(ContentLeft, 110),
                MaximumSize = new Size(contentWidth, 0),
                AutoSize  = true,
                Visible   = false,
            };
            _contentPanel.Controls.Add(_statusLabel);

            // ── Z-order ──────────────────────────────────────────────────
            Controls.Add(_contentPanel);
            Controls.Add(_buttonPanel);
            Controls.Add(_sidePanel);

            ResumeLayout(true);
            // Runs after ResumeLayout so the button panel already has its docked width when the
            // right-aligned buttons are placed.
            PositionBottomButtons();
        }

        private void PositionBottomButtons()
        {
            // Positions are computed once and the buttons are not anchored. For a panel 464 px
            // wide, Next lands at 464 − 100 − 16 = 348 and Back at 464 − 100 − 100 − 24 = 240; the
            // gap between them is ContentLeft − 16 = 8 px whatever the width.
            int buttonsWidth = _buttonPanel.ClientSize.Width;
            // Cancel sits just right of the side panel: the side panel is docked first and runs the
            // full height, so the docked button panel starts at its right edge.
            _cancelButton.Location = new Point(16, 16);
            _nextButton.Location = new Point(buttonsWidth - _nextButton.Width - 16, 16);
            _backButton.Location = new Point(buttonsWidth - _nextButton.Width - _backButton.Width - ContentLeft, 16);
        }

        /// <summary>
        /// Earlier steps turn green, the current one white and bold, and later ones stay grey.
        /// Because the working steps start their run from inside the per-mode method, any call that
        /// lands on install step 2 or uninstall step 1, including a Retry, starts the work again
        /// from the beginning.
        /// </summary>
        private void ShowStep(int step)
        {
            _currentStep = step;

            // Update step indicators
            for (int i = 0; i < _stepLabels.Count; i++)
            {
                if (i == step)
                {
                    _stepLabels[i].ForeColor = Color.White;
                    _stepLabels[i].Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                }
                else if (i < step)
                {
                    _stepLabels[i].ForeColor = Color.FromArgb(74, 222, 128);
                    _stepLabels[i].Font = new Font("Segoe UI", 9.5f);
                }
                else
                {
                    _stepLabels[i].ForeColor = SubtleGray;
                    _stepLabels[i].Font = new Font("Segoe UI", 9.5f);
                }
            }

            // Hide everything first
            _pathBox.Visible     = false;
            _browseButton.Visible = false;
            _progressBar.Visible = false;
            _logBox.Visible      = false;
            _statusLabel.Visible = false;
            _backButton.Visible  = false;

            if (_uninstallMode)
            {
                ShowUninstallStep(step);
            }
            else
            {
                ShowInstallStep(step);
            }
        }

        /// <summary>
        /// An index with no case leaves only the hiding done by ShowStep, with the titles and
        /// buttons unchanged.
        /// </summary>
        private void ShowInstallStep(int step)
        {
            switch (step)
            {
                case 0: // Welcome
                    _stepTitle.Text = "Welcome";
                    _stepDescription.Text =
                        "This will install the Instruction Manual Maker\n" +
                        "add-in for SolidWorks.\n\n" +
                        "The add-in exports assembly data as .briririo files\n" +
                        "that can be uploaded to the web app for\n" +
                        "instruction manual creation.\n\n" +
                        "Click Next to continue.";
                    // The text is reset here because step 1 changes it to "Install", and Back can
                    // return to this step.
                    _nextButton.Text = "Next";
                    _nextButton.Enabled = true;
                    _cancelButton.Visible = true;
                    break;

                case 1: // Install location
                    _stepTitle.Text = "Install Location";
                    _stepDescription.Text = "Choose where to install the add-in files:";
                    _pathBox.Visible = true;
                    _browseButton.Visible = true;
                    _nextButton.Text = "Install";
                    _nextButton.Enabled = true;
                    _backButton.Visible = true;
                    _cancelButton.Visible = true;
                    break;

                // Next is disabled and Cancel hidden before RunInstall starts, because RunInstall
                // begins logging and moving the progress bar straight away and runs without a
                // break until its first await.
                case 2: // Installing
                    _stepTitle.Text = "Installing...";
                    _stepDescription.Text = "Please wait while the add-in is installed.";
                    _progressBar.Visible = true;
                    _progressBar.Value = 0;
                    _logBox.Visible = true;
                    _logBox.Clear();
                    _nextButton.Enabled = false;
                    _cancelButton.Visible = false;
                    _backButton.Visible = false;
                    RunInstall();
                    break;

                // Next becomes Finish, and NextButton_Click closes the form when clicked on step
                // 3.
                case 3: // Complete
                    _stepTitle.Text = "Installation Complete!";
                    _stepDescription.Text = "";
                    _statusLabel.Visible = true;
                    _statusLabel.ForeColor = SuccessGreen;
                    _statusLabel.Text =
                        "The BRIRIRIO SolidWorks Add-in has been installed\n" +
                        "successfully.\n\n" +
                        "To get started:\n" +
                        "  1. Open SolidWorks\n" +
                        "  2. Go to Tools → Add-Ins\n" +
                        "  3. Enable \"BRIRIRIO Export\"\n" +
                        "  4. Open an assembly and use the BRIRIRIO Export\n" +
                        "      task pane\n\n" +
                        "To uninstall, use Windows Settings → Apps.";
                    _nextButton.Text = "Finish";
                    _nextButton.Enabled = true;
                    _cancelButton.Visible = false;
                    break;
            }
        }

        /// <summary>
        /// Uninstall has no location step: Next on step 0 goes straight to step 1, which starts
        /// removal in the folder chosen in the constructor.
        /// </summary>
        private void ShowUninstallStep(int step)
        {
            switch (step)
            {
                case 0:
                    _stepTitle.Text = "Uninstall";
                    _stepDescription.Text =
                        "This will remove the BRIRIRIO SolidWorks Add-in\n" +
                        "from your computer.\n\n" +
                        "The add-in files and COM registration will be\n" +
                        "removed.\n\n" +
                        "Click Uninstall to continue.";
                    _nextButton.Text = "Uninstall";
                    _nextButton.Enabled = true;
                    _cancelButton.Visible = true;
                    break;

                // Back needs no handling here because ShowStep has already hidden it and no
                // uninstall step shows it.
                case 1:
                    _stepTitle.Text = "Uninstalling...";
                    _stepDescription.Text = "Please wait while the add-in is removed.";
                    _progressBar.Visible = true;
                    _progressBar.Value = 0;
                    _logBox.Visible = true;
                    _logBox.Clear();
                    _nextButton.Enabled = false;
                    _cancelButton.Visible = false;
                    RunUninstall();
                    break;

                case 2:
                    _stepTitle.Text = "Uninstall Complete";
                    _stepDescription.Text = "";
                    _statusLabel.Visible = true;
                    _statusLabel.ForeColor = SuccessGreen;
                    _statusLabel.Text =
                        "The BRIRIRIO SolidWorks Add-in has been\n" +
                        "removed successfully.";
                    _nextButton.Text = "Finish";
                    _nextButton.Enabled = true;
                    _cancelButton.Visible = false;
                    break;
            }
        }

        /// <summary>
        /// Moves forward one step, or closes on the last step of the current mode. While a run is
        /// active the button is disabled, so this handler does not fire then.
        /// </summary>
        private void NextButton_Click(object sender, EventArgs e)
        {
            if (_uninstallMode)
            {
                if (_currentStep == 2)
                {
                    Close();
                    return;
                }
                ShowStep(_currentStep + 1);
            }
            else
            {
                if (_currentStep == 3)
                {
                    Close();
                    return;
                }
                ShowStep(_currentStep + 1);
            }
        }

        /// <summary>
        /// The normal Next handler is restored before the current step is shown again. That re-runs
        /// RunInstall or RunUninstall with a cleared log and the progress bar at 0; if it fails
        /// again, OfferRetry swaps the handlers back.
        /// </summary>
        private void RetryButton_Click(object sender, EventArgs e)
        {
            _nextButton.Click -= RetryButton_Click;
            _nextButton.Click += NextButton_Click;
            ShowStep(_currentStep);
        }

        // ----------------------------------------------------------------
        // Helpers
        // ----------------------------------------------------------------

        /// <summary>Turns the Next button into Retry after failed install or uninstall work.</summary>
        private void OfferRetry()
        {
            // Both handlers are removed before Retry is added. Removing a handler that is not
            // attached does nothing, so repeated calls still leave exactly one handler. Cancel is
            // shown again, and _isWorking is already false by now, so the user can close instead.
            _nextButton.Text = "Retry";
            _nextButton.Enabled = true;
            _nextButton.Click -= NextButton_Click;
            _nextButton.Click -= RetryButton_Click;
            _nextButton.Click += RetryButton_Click;
            _cancelButton.Visible = true;
        }

        /// <summary>
        /// ProgressBar.Value throws outside Minimum to Maximum, so values are clamped first: 120
        /// becomes 100 and −5 becomes 0.
        /// </summary>
        private void SetProgress(int value)
        {
            _progressBar.Value = Math.Min(Math.Max(value, 0), 100);
        }

        /// <summary>
        /// Every exit sets success before the finally block runs. The early returns (user declines,
        /// SolidWorks still running, nothing to install, main DLL missing, registration failed) and
        /// caught exceptions all leave it false and lead to Retry. Because the method is async
        /// void, nothing can observe failure except this finally block.
        /// </summary>
        private async void RunInstall()
        {
            // Set before the first await, so the window cannot be closed during the delays that
            // hand control back to the message loop.
            _isWorking = true;
            bool success = false;
            try
            {
                Log("Checking for running SolidWorks...");
                SetProgress(5);

                // Once the user agrees, all SLDWORKS processes are killed and the code waits 3 s
                // for them to exit. Declining ends the run and leads to Retry.
                if (IsSolidWorksRunning())
                {
                    Log("SolidWorks is running.", ErrorRed);
                    var result = MessageBox.Show(
                        "SolidWorks must be closed before installing.\nClose it now?",
                        "SolidWorks Running",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    if (result == DialogResult.Yes)
                    {
                        Log("Closing SolidWorks...");
                        KillSolidWorks();
                        await Task.Delay(3000);
                    }
                    else
                    {
                        Log("Installation cancelled — SolidWorks must be closed.", ErrorRed);
                        return;
                    }

                    // Verify the process is really gone before the installer
                    // touches loaded DLLs.
                    if (IsSolidWorksRunning())
                    {
                        Log("ERROR: Could not close SolidWorks. Please close it manually.", ErrorRed);
                        return;
                    }

                    Log("SolidWorks closed.");
                }
                else
                {
                    Log("SolidWorks is not running. Good.");
                }

                SetProgress(10);

                // Remove any earlier installation first: the chosen folder,
                // the legacy folder and the previously recorded install folder.
                // Folders listed more than once are handled only once.
                var installedDirs = new List<string> { _installDir, LegacyInstallDir };
                string previousInstallDir = PreviousInstallDir();
                if (previousInstallDir != null)
                {
                    installedDirs.Add(previousInstallDir);
                }
                var cleanedDirs = new List<string>();
                foreach (string dir in installedDirs)
                {
                    // Only exact text differences that ignore case are treated as duplicates; the
                    // same folder written with a trailing backslash or as a relative path counts
                    // as a different entry.
                    if (cleanedDirs.Exists(d => string.Equals(
                        d, dir, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    cleanedDirs.Add(dir);

                    string installedDll = Path.Combine(dir, "BriririoSolidWorksAddin.dll");
                    if (File.Exists(installedDll))
                    {
                        Log($"Removing previous installation in {dir}...");
                        // Quiet unregistering ignores both the result and any output, because an
                        // old copy may never have been registered.
                        RunRegAsm("/unregister", installedDll, quiet: true);
                    }

                    // The chosen folder itself is never deleted, only unregistered. The extraction
                    // below overwrites its files with FileMode.Create. Other folders in the list
                    // lose the installed files, and the folder too once nothing else is left.
                    if (!string.Equals(dir, _installDir, StringComparison.OrdinalIgnoreCase)
                        && Directory.Exists(dir))
                    {
                        // A folder that cannot be cleaned only produces a grey log line, and the
                        // loop moves on to the next folder.
                        try
                        {
                            RemoveInstalledFiles(dir);
                            Log($"Removed the old files in {dir}.");
                        }
                        catch (Exception ex)
                        {
                            Log($"  Could not remove {dir}: {ex.Message}", SubtleGray);
                        }
                    }
                }

                // Create directory
                SetProgress(15);
                Log($"Creating directory: {_installDir}");
                // This does nothing when the folder already exists, which is the normal case for
                // an upgrade in place.
                Directory.CreateDirectory(_installDir);

                // Extract embedded DLLs
                SetProgress(20);
                Log("Extracting add-in files...");
                // Resources are looked up by the bare file name, so each manifest resource must be
                // named exactly like its entry in EmbeddedDlls.
                var assembly = Assembly.GetExecutingAssembly();
                int extractedCount = 0;

                foreach (var resourceName in EmbeddedDlls)
                {
                    // Returns null when no resource has that name; the file is then reported as
                    // skipped and not counted.
                    var stream = assembly.GetManifestResourceStream(resourceName);
                    if (stream != null)
                    {
                        // FileMode.Create replaces an existing file. A file still locked by
                        // another process throws here and ends the run through the catch block.
                        using (var fileStream = new FileStream(
                            Path.Combine(_installDir, resourceName),
                            FileMode.Create, FileAccess.Write))
                        {
                            stream.CopyTo(fileStream);
                        }
                        Log($"  Extracted: {resourceName}");
                        extractedCount++;
                    }
                    else
                    {
                        Log($"  Skipped (not embedded): {resourceName}", SubtleGray);
                    }
                    // Extraction fills the 20 to 70 part of the bar. With 6 of the 15 entries
                    // extracted the value is 20 + 6/15 × 50 = 40, and 70 is reached only if all 15
                    // are embedded.
                    SetProgress(20 + (int)((double)extractedCount / EmbeddedDlls.Length * 50));
                }

                // The fallback runs only when nothing at all was embedded. A partial set of
                // resources is used as it is.
                if (extractedCount == 0)
                {
                    Log("WARNING: No DLLs were embedded.",
                        Color.FromArgb(234, 179, 8));

                    // Fallback: check if DLLs exist next to setup.exe
                    string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                    if (File.Exists(Path.Combine(exeDir, "BriririoSolidWorksAddin.dll")))
                    {
                        Log("Found DLLs next to installer, copying...");
                        foreach (var dll in Directory.GetFiles(exeDir, "*.dll"))
                        {
                            string dest = Path.Combine(_installDir, Path.GetFileName(dll));
                            File.Copy(dll, dest, true);
                            Log($"  Copied: {Path.GetFileName(dll)}");
                        }
                    }
                    else
                    {
                        Log("ERROR: No add-in DLLs found.", ErrorRed);
                        return;
                    }
                }

                // Register COM
                SetProgress(75);
                Log("Registering COM assembly...");
                // Checked again here because neither the extraction nor the fallback guarantees
                // the main DLL arrived.
                string mainDll = Path.Combine(_installDir, "BriririoSolidWorksAddin.dll");
                if (!File.Exists(mainDll))
                {
                    Log("ERROR: BriririoSolidWorksAddin.dll not found.", ErrorRed);
                    return;
                }

                // With /codebase the registration records the DLL's full path, so the classes load
                // from this folder.
                if (!RunRegAsm("/codebase", mainDll))
                {
                    Log("ERROR: COM registration failed.", ErrorRed);
                    return;
                }
                Log("COM registration successful.", SuccessGreen);
                // Switching the add-in on is best effort: failures only log a grey line and do not
                // stop the install.
                EnableAddInForCurrentUser();

                // Create uninstaller entry
                SetProgress(85);
                Log("Creating uninstaller entry...");
                // Errors while writing this entry are swallowed inside the method, so this step
                // never fails the install.
                CreateUninstallEntry();

                // Copy setup executable to install dir for uninstall
                SetProgress(90);
                // This copy is what the UninstallString written just above points at. The exact,
                // case-sensitive path comparison skips the copy when the installer is already
                // running from that file, which could not overwrite itself.
                string setupExe = Path.Combine(_installDir, "BRIRIRIO-SolidWorks-Addin-Setup.exe");
                string currentExe = Assembly.GetExecutingAssembly().Location;
                if (File.Exists(currentExe) && currentExe != setupExe)
                {
                    File.Copy(currentExe, setupExe, true);
                    Log("Installer copied for future uninstall.");
                }

                SetProgress(100);
                Log("");
                Log("Installation complete!", SuccessGreen);
                success = true;
            }
            catch (Exception ex)
            {
                // Any unexpected exception ends up here, including invalid install paths and files
                // locked during extraction or copying.
                Log($"ERROR: {ex.Message}", ErrorRed);
            }
            finally
            {
                // This also runs after the early returns. The 1 s delay on success keeps the final
                // log lines visible before the completion step replaces them.
                _isWorking = false;
                if (success)
                {
                    await Task.Delay(1000);
                    ShowStep(3);
                }
                else
                {
                    OfferRetry();
                }
            }
        }

        /// <summary>
        /// Continues past most failures. Unregistering is quiet, a failed folder delete only logs a
        /// warning, and registry removal swallows errors, so only a refusal to close SolidWorks or
        /// an unexpected exception prevents reaching step 2; the Next button then turns into Retry.
        /// </summary>
        private async void RunUninstall()
        {
            // Set before the first await so closing is blocked during the wait after killing
            // SolidWorks.
            _isWorking = true;
            bool success = false;

            try
            {
                Log("Checking for running SolidWorks...");
                SetProgress(10);

                // Kill SolidWorks
                if (IsSolidWorksRunning())
                {
                    var result = MessageBox.Show(
                        "SolidWorks must be closed before uninstalling.\nClose it now?",
                        "SolidWorks Running",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);
                    if (result != DialogResult.Yes)
                    {
                        Log("Uninstall cancelled — SolidWorks must be closed.", ErrorRed);
                        return;
                    }
                    Log("Closing SolidWorks...");
                    KillSolidWorks();
                    await Task.Delay(3000);
                }

                SetProgress(30);

                // Unregister COM
                string dllPath = Path.Combine(_installDir, "BriririoSolidWorksAddin.dll");
                if (File.Exists(dllPath))
                {
                    Log("Unregistering COM assembly...");
                    // The return value is not checked, so the success line below is logged however
                    // RegAsm ends.
                    RunRegAsm("/unregister", dllPath, quiet: true);
                    Log("COM unregistered.", SuccessGreen);
                }

                SetProgress(60);

                // Remove files
                if (Directory.Exists(_installDir))
                {
                    Log($"Removing files from {_installDir}...");
                    try
                    {
                        RemoveInstalledFiles(_installDir);
                        Log("Files removed.", SuccessGreen);
                    }
                    catch (Exception ex)
                    {
                        Log($"Warning: {ex.Message}", Color.FromArgb(234, 179, 8));
                    }
                }

                // Try to remove parent dir if empty
                string parentDir = Path.GetDirectoryName(_installDir);
                if (parentDir != null && Directory.Exists(parentDir))
                {
                    try
                    {
                        if (Directory.GetFileSystemEntries(parentDir).Length == 0)
                            Directory.Delete(parentDir);
                    }
                    catch { }
                }

                SetProgress(80);

                // Remove uninstall registry entry
                Log("Removing registry entries...");
                // Errors are swallowed inside the method, so reaching this line means the run will
                // count as successful.
                RemoveUninstallEntry();

                SetProgress(100);
                Log("");
                Log("Uninstall complete!", SuccessGreen);
                success = true;
            }
            catch (Exception ex)
            {
                Log($"ERROR: {ex.Message}", ErrorRed);
            }
            finally
            {
                // The 1 s delay on success shows the final log before step 2. Any other exit,
                // including the user refusing to close SolidWorks, leads to Retry.
                _isWorking = false;
                if (success)
                {
                    await Task.Delay(1000);
                    ShowStep(2);
                }
                else
                {
                    OfferRetry();
                }
            }
        }

        /// <summary>
        /// Calls from other threads are posted back to the UI thread with BeginInvoke and return at
        /// once. On the UI thread the caret moves to the end, the selection colour is set (grey by
        /// default), the line is appended and the box scrolls to it.
        /// </summary>
        private void Log(string message, Color? color = null)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Log(message, color)));
                return;
            }
            _logBox.SelectionStart = _logBox.TextLength;
            _logBox.SelectionColor = color ?? SubtleGray;
            _logBox.AppendText(message + "\n");
            _logBox.ScrollToCaret();
        }

        /// <summary>
        /// Deletes the files the installer puts in <paramref name="dir"/>, then the folder itself
        /// only when nothing else is left in it, so files the user keeps there stay.
        /// </summary>
        private static void RemoveInstalledFiles(string dir)
        {
            // File.Delete does not throw for a missing file, so a partial install is cleaned
            // without checks. Callers make sure the folder itself exists first.
            foreach (string name in EmbeddedDlls)
                File.Delete(Path.Combine(dir, name));
            File.Delete(Path.Combine(dir, "BRIRIRIO-SolidWorks-Addin-Setup.exe"));
            // Anything not in the list, such as extra DLLs copied by the RunInstall fallback or
            // the user's own files, keeps the folder in place.
            if (Directory.GetFileSystemEntries(dir).Length == 0)
                Directory.Delete(dir);
        }

        /// <summary>
        /// Matches by process name without the .exe extension.
        /// </summary>
        private bool IsSolidWorksRunning()
        {
            return Process.GetProcessesByName("SLDWORKS").Length > 0;
        }

        /// <summary>
        /// Errors from Kill, such as a process that already exited or access being denied, are
        /// ignored. Kill does not wait for the process to end, so callers wait and, in the install
        /// flow, check again.
        /// </summary>
        private void KillSolidWorks()
        {
            foreach (var p in Process.GetProcessesByName("SLDWORKS"))
            {
                try { p.Kill(); } catch { }
            }
        }

        /// <summary>
        /// Locates RegAsm.exe: first in the directory of the current runtime,
        /// then at the known Framework64 and Framework paths.
        /// </summary>
        private string FindRegAsm()
        {
            // RegAsm.exe in the directory of the current runtime.
            string runtimeRegAsm = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "RegAsm.exe");
            // The runtime directory is tried first. The fixed paths below are checked in the order
            // listed, and null means none exists, which RunRegAsm treats as failure.
            if (File.Exists(runtimeRegAsm)) return runtimeRegAsm;

            string[] candidates =
            {
                @"C:\Windows\Microsoft.NET\Framework64\v4.0.30319\RegAsm.exe",
                @"C:\Windows\Microsoft.NET\Framework\v4.0.30319\RegAsm.exe",
            };
            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Runs RegAsm.exe and returns true only when it succeeds. The
        /// /unregister verb legitimately fails when nothing is registered yet,
        /// so call sites pass quiet: true for that case.
        /// </summary>
        private bool RunRegAsm(string args, string dllPath, bool quiet = false)
        {
            string regasm = FindRegAsm();
            if (regasm == null)
            {
                if (!quiet) Log("ERROR: RegAsm.exe not found.", ErrorRed);
                return false;
            }

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = regasm,
                    Arguments = $"\"{dllPath}\" {args}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                psi.WorkingDirectory = Path.GetDirectoryName(dllPath) ?? "";
                if (!quiet) Log($"  Running: RegAsm.exe \"{Path.GetFileName(dllPath)}\" {args}");

                var proc = Process.Start(psi);
                if (proc == null) return false;

                string stdout = proc.StandardOutput.ReadToEnd();
                string stderr = proc.StandardError.ReadToEnd();
                proc.WaitForExit(30000);

                // On failure both streams are logged, stdout in grey and stderr in red; on success
                // only stdout is logged.
                if (proc.ExitCode != 0 && !quiet)
                {
                    if (!string.IsNullOrWhiteSpace(stdout))
                        Log($"  {stdout.Trim()}", SubtleGray);
                    if (!string.IsNullOrWhiteSpace(stderr))
                        Log($"  {stderr.Trim()}", ErrorRed);
                }
                else if (!quiet && !string.IsNullOrWhiteSpace(stdout))
                {
                    Log($"  {stdout.Trim()}", SubtleGray);
                }

                return proc.ExitCode == 0;
            }
            catch (Exception ex)
            {
                if (!quiet) Log($"RegAsm error: {ex.Message}", ErrorRed);
                return false;
            }
        }

        /// <summary>
        /// Writes DWORD 1 as the default value of a key named by a fixed GUID literal in the
        /// current user's hive; the GUID is not read from the extracted DLL. Failures only log a
        /// grey line.
        /// </summary>
        private void EnableAddInForCurrentUser()
        {
            try
            {
                const string clsid = "{B8A3F1D2-4C6E-4A9B-8D7F-2E1C5A0B3D6F}";
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    $@"Software\SolidWorks\AddInsStartup\{clsid}"))
                {
                    key?.SetValue(null, 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
                Log("Enabled in SolidWorks for the current user.");
            }
            catch (Exception ex)
            {
                Log($"  Could not switch the add-in on automatically: {ex.Message}", SubtleGray);
            }
        }

        /// <summary>Install folder recorded by a previous installation, if any.</summary>
        private static string PreviousInstallDir()
        {
            // A missing key, a registry error, a non-string value or a blank value all give null,
            // so callers fall back or skip the entry.
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(UninstallKeyPath))
                {
                    string dir = key?.GetValue("InstallLocation") as string;
                    return string.IsNullOrWhiteSpace(dir) ? null : dir;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the HKLM uninstall entry that Windows lists under installed apps. InstallLocation
        /// is what PreviousInstallDir reads back later, and both uninstall strings start the copied
        /// setup with /uninstall. Integer values are stored as DWORDs; Windows reads EstimatedSize
        /// in kilobytes, so 5000 is roughly 5 MB. Any failure, such as missing rights to HKLM, is
        /// silently ignored.
        /// </summary>
        private void CreateUninstallEntry()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(UninstallKeyPath);
                if (key != null)
                {
                    string setupPath = Path.Combine(_installDir, "BRIRIRIO-SolidWorks-Addin-Setup.exe");
                    key.SetValue("DisplayName", "BRIRIRIO SolidWorks Add-in");
                    key.SetValue("DisplayVersion", "1.1.0");
                    key.SetValue("Publisher", "Instruction Manual Maker");
                    key.SetValue("InstallLocation", _installDir);
                    key.SetValue("UninstallString", $"\"{setupPath}\" /uninstall");
                    key.SetValue("QuietUninstallString", $"\"{setupPath}\" /uninstall");
                    key.SetValue("NoModify", 1);
                    key.SetValue("NoRepair", 1);
                    key.SetValue("EstimatedSize", 5000);
                }
            }
            catch { }
        }

        /// <summary>
        /// Passing false means a missing key is not an error; any other failure is swallowed as
        /// well.
        /// </summary>
        private void RemoveUninstallEntry()
        {
            try
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(UninstallKeyPath, false);
            }
            catch { }
        }

        /// <summary>
        /// The dialog opens at the current folder. Setting the text afterwards also fires
        /// TextChanged, which writes the same value into _installDir again.
        /// </summary>
        private void BrowseButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose installation folder";
                dialog.SelectedPath = _installDir;
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    _installDir = dialog.SelectedPath;
                    _pathBox.Text = _installDir;
                }
            }
        }

        /// <summary>
        /// Primary buttons are filled blue with bold white text; the others are white with a grey
        /// border. All start at 100×34, which Browse overrides.
        /// </summary>
        private Button CreateButton(string text, bool primary)
        {
            return new Button
            {
                Text      = text,
                Size      = new Size(100, 34),
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular),
                Cursor    = Cursors.Hand,
                BackColor = primary ? BrandBlue : Color.White,
                ForeColor = primary ? Color.White : Color.FromArgb(55, 65, 81),
                FlatAppearance = {
                    BorderColor = primary ? BrandBlue : BorderGray,
                    BorderSize  = 1,
                    MouseOverBackColor = primary ? BrandBlueHover : Color.FromArgb(248, 250, 252),
                },
            };
        }

        /// <summary>
        /// Cancelling here covers every way of closing, including the title-bar close button and
        /// Alt+F4, not just the Cancel button, which is hidden during work anyway.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_isWorking)
            {
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }
}

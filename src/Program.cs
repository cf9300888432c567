using System;
using System.Windows.Forms;

namespace ValsaNex;

/// <summary>
/// Entry point: the uninstall entry starts the installer with /uninstall.
/// </summary>
public static class Program
{
        [STAThread]
        public static void Main(string[] args)
        {
            bool uninstallMode = Array.Exists(args, a => string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase));
            Application.EnableVisualStyles();
            Application.Run(new SetupForm(uninstallMode));
        }
}

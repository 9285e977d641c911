// Stand-in for Autodesk Revit 2026, which is a host program and is not rebuilt here. It is not
// the real product: it only gives the setup a process named Revit with one main window, so that
// IsRevitRunning sees it, RequestRevitClose ends it and OpenRevitButton_Click starts it again.

using System;

namespace FenlaTix.Stubs.Revit
{
    public static class RevitStandIn
    {
        [STAThread]
        public static void Main()
        {
            // Run returns, and the process exits, when the main window is closed.
            new System.Windows.Application().Run(
                new System.Windows.Window
                {
                    Title = "Autodesk Revit 2026 (stand-in)",
                    Width = 800,
                    Height = 600
                });
        }
    }
}

/*
 * Adds a single BrowserView item to its own Toolbox tab each time Visual Studio initializes or
 * upgrades the Toolbox. Both events lead to one rebuild, which first removes the tab through
 * IVsToolbox and then adds the item again through IToolboxService. The rebuild runs on the UI
 * thread, and any failure goes to the activity log instead of out of the event handler.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using RenlaBex.DotNetBrowser.WinForms.VSIX.Toolbox;

namespace RenlaBex.DotNetBrowser.WinForms.VSIX
{
    /// <summary>
    /// Adds the DotNetBrowser <c>BrowserView</c> control to the Toolbox
    /// of .NET Framework WinForms projects.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration("DotNetBrowser",
        "Adds the DotNetBrowser BrowserView control to the Toolbox of .NET Framework WinForms projects.",
        "4.5.0.8763")]
    [Guid(DotNetBrowserPackage.PackageGuidString)]
    [ProvideToolboxItems(3, true)]
    [ProvideBindingPath]
    public sealed class DotNetBrowserPackage : AsyncPackage
    {
        public const string PackageGuidString = "336017b6-247f-403e-9063-7a2295f8238c";

        public DotNetBrowserPackage()
        {
            // ToolboxInitialized and ToolboxUpgraded, which follows a change of the version given
            // in ProvideToolboxItems, both need the same full rebuild.
            ToolboxInitialized += OnToolboxChanged;
            ToolboxUpgraded += OnToolboxChanged;
        }

        private void OnToolboxChanged(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            ResetToolboxItems();
        }

        private void ResetToolboxItems()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                var vsToolbox = GetService(typeof(SVsToolbox)) as IVsToolbox;
                if (vsToolbox != null)
                {
                    // Removing the tab first drops entries from earlier registrations, so the add
                    // below leaves one item; without IVsToolbox the removal is skipped and the add
                    // still runs.
                    vsToolbox.RemoveTab("DotNetBrowser.WinForms");
                }

                var toolboxService = GetService(typeof(System.Drawing.Design.IToolboxService)) as System.Drawing.Design.IToolboxService;
                // Without IToolboxService nothing can be added, so a warning is logged and the
                // Toolbox is left without the tab.
                if (toolboxService == null)
                {
                    ActivityLog.TryLogWarning("DotNetBrowser", "The Toolbox service isn't available.");
                    return;
                }

                var item = BrowserViewToolboxItem.Create();
                // The category must match the tab name removed above, so the next rebuild deletes
                // this same tab.
                toolboxService.AddToolboxItem(item, "DotNetBrowser.WinForms");
                ActivityLog.TryLogInformation("DotNetBrowser",
                    "Added " + item.DisplayName + " to the DotNetBrowser.WinForms Toolbox tab.");
            }
            catch (Exception ex)
            {
                // Exceptions from the services or from item creation are logged in full and
                // swallowed, so they don't escape the Toolbox event.
                ActivityLog.TryLogError("DotNetBrowser", $"Failed to set up the Toolbox items: {ex}");
            }
        }
    }
}

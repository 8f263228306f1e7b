using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using NuGet.VisualStudio;

namespace RenlaBex.DotNetBrowser.WinForms.VSIX.Toolbox
{
    /// <summary>
    /// Installs the DotNetBrowser NuGet package into a project and tells the user about it.
    /// </summary>
    internal static class NuGetPackageInstaller
    {
        private const string PackageId = "DotNetBrowser.WinForms";

        /// <summary>
        /// The project files of the projects which the package is being installed into.
        /// </summary>
        private static readonly HashSet<string> installingProjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Checks whether the package is being installed into the <paramref name="project"/>.
        /// </summary>
        internal static bool IsInstalling(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread("IsInstalling");
            return installingProjects.Contains(project?.FullName);
        }

        /// <summary>
        /// Installs the latest package into the <paramref name="project"/> in the background while the
        /// progress window is shown, then calls <paramref name="createAfterInstall"/>; when it returns false,
        /// the user is asked to drag the control again. A failure is reported together with the
        /// <paramref name="removedReferences"/>, because they are already gone from the project.
        /// </summary>
        internal static void StartInstall(Project project, Func<bool> createAfterInstall, IReadOnlyList<string> removedReferences)
        {
            ThreadHelper.ThrowIfNotOnUIThread("StartInstall");
            var projectFile = project?.FullName;
            var projectName = project?.Name;
            installingProjects.Add(projectFile);
            var window = InstallProgressWindow.Show($"Installing {PackageId} into {projectName}",
                "BrowserView is added to the form once the package has been installed.");
            var componentModel = ServiceProvider.GlobalProvider.GetService(typeof(SComponentModel)) as IComponentModel;
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                Exception failure = null;
                try
                {
                    var installer = componentModel?.GetService<IVsPackageInstaller>()
                        ?? throw new InvalidOperationException("The NuGet package installer isn't available.");
                    // The install can take long, so it runs off the UI thread.
                    await TaskScheduler.Default;
                    installer.InstallPackage(null, project, PackageId, null, false);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                installingProjects.Remove(projectFile);
                window?.CloseIfShown();
                if (failure == null)
                {
                    if (!createAfterInstall())
                    {
                        ShowDragAgain(projectName);
                    }
                    return;
                }
                ActivityLog.TryLogError("DotNetBrowser", $"Failed to install {PackageId} into {projectName}: {failure}");
                var message = $"Failed to install {PackageId} into {projectName}: {failure.Message}";
                if (removedReferences.Count > 0)
                {
                    message += "\n\nThese references were removed before the installation: "
                        + string.Join(", ", removedReferences) + ".";
                }
                Show(message, OLEMSGICON.OLEMSGICON_CRITICAL);
            }).FileAndForget("dotnetbrowser/vsix/install");
        }

        /// <summary>
        /// Tells the user that the package is still being installed into the project.
        /// </summary>
        internal static void ShowInstalling(string projectName)
        {
            ThreadHelper.ThrowIfNotOnUIThread("ShowInstalling");
            Show($"{PackageId} is being installed into {projectName}. BrowserView can be added once the installation has completed.",
                OLEMSGICON.OLEMSGICON_INFO);
        }

        /// <summary>
        /// Tells the user that the <c>BrowserView</c> type can't be resolved from the project's reference.
        /// </summary>
        internal static void ShowTypeUnavailable(string projectName)
        {
            ThreadHelper.ThrowIfNotOnUIThread("ShowTypeUnavailable");
            Show($"BrowserView can't be loaded from the {PackageId} reference of {projectName ?? "the project"}. "
                + "Restore the project's NuGet packages or build the project, then drag BrowserView onto the form again.",
                OLEMSGICON.OLEMSGICON_WARNING);
        }

        /// <summary>
        /// Tells the user that the package has been installed, but the control has to be dragged again.
        /// </summary>
        internal static void ShowDragAgain(string projectName)
        {
            ThreadHelper.ThrowIfNotOnUIThread("ShowDragAgain");
            Show($"{PackageId} has been installed into {projectName}. Drag BrowserView onto the form again.",
                OLEMSGICON.OLEMSGICON_INFO);
        }

        /// <summary>
        /// Asks the user whether the <paramref name="staleReferences"/> may be removed before the package is
        /// installed. Returns true on Yes.
        /// </summary>
        internal static bool ConfirmMigration(string projectName, IReadOnlyList<string> staleReferences)
        {
            ThreadHelper.ThrowIfNotOnUIThread("ConfirmMigration");
            var answer = Show($"{projectName} references assemblies of a previous DotNetBrowser version:\n\n"
                + string.Join("\n", staleReferences)
                + $"\n\nThese references will be removed before {PackageId} is installed from NuGet. Continue?",
                OLEMSGICON.OLEMSGICON_QUERY, OLEMSGBUTTON.OLEMSGBUTTON_YESNO);
            return answer == (int)VSConstants.MessageBoxResult.IDYES;
        }

        private static int Show(string message, OLEMSGICON icon, OLEMSGBUTTON buttons = OLEMSGBUTTON.OLEMSGBUTTON_OK)
        {
            ThreadHelper.ThrowIfNotOnUIThread("Show");
            return VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider, message, "DotNetBrowser", icon, buttons,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }
}

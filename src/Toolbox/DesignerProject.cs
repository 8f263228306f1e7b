using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using NuGet.VisualStudio;
using VSLangProj;

namespace RenlaBex.DotNetBrowser.WinForms.VSIX.Toolbox
{
    /// <summary>
    /// Checks whether a WinForms project references the DotNetBrowser extensions.
    /// </summary>
    internal static class DesignerProject
    {
        /// <summary>
        /// Returns the project of the design which is hosted by the <paramref name="designer"/>.
        /// </summary>
        internal static Project Get(IServiceProvider designer)
        {
            ThreadHelper.ThrowIfNotOnUIThread("Get");
            // A design with a project item is resolved through it; otherwise the hierarchy root's
            // automation object is used.
            var projectItem = designer.GetService(typeof(ProjectItem)) as ProjectItem;
            if (projectItem != null)
            {
                return projectItem.ContainingProject;
            }
            var hierarchy = designer.GetService(typeof(IVsHierarchy)) as IVsHierarchy;
            if (hierarchy != null
                && ErrorHandler.Succeeded(hierarchy.GetProperty((uint)VSConstants.VSITEMID.Root,
                    (int)__VSHPROPID.VSHPROPID_ExtObject, out var extObject)))
            {
                return extObject as Project;
            }
            return null;
        }

        /// <summary>
        /// Checks whether the design hosted by the <paramref name="designer"/> is about the active document;
        /// true is returned when the design has no document.
        /// </summary>
        internal static bool IsActiveDocument(IServiceProvider designer)
        {
            ThreadHelper.ThrowIfNotOnUIThread("IsActiveDocument");
            var projectItem = designer.GetService(typeof(ProjectItem)) as ProjectItem;
            if (projectItem?.Document == null)
            {
                // A design with no document is treated as active, so creation isn't left waiting
                // for an activation that may never come.
                return true;
            }
            return string.Equals(projectItem.DTE.ActiveDocument?.FullName, projectItem.Document.FullName,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks whether the <paramref name="project"/> has a resolved reference to DotNetBrowser.WinForms to resolve the <c>BrowserView</c> from.
        /// </summary>
        internal static bool ReferencesDotNetBrowser(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread("ReferencesDotNetBrowser");
            return GetWinFormsReferenceState(project) == ReferenceState.Resolved;
        }

        /// <summary>
        /// Checks whether the <paramref name="project"/> already declares the DotNetBrowser extensions,
        /// either as a reference or as an installed NuGet package.
        /// </summary>
        internal static bool DeclaresDotNetBrowser(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread("DeclaresDotNetBrowser");
            // Declared also covers an unresolved reference or an installed package that didn't
            // produce a resolved reference.
            return GetWinFormsReferenceState(project) != ReferenceState.None || HasDotNetBrowserPackage(project);
        }

        /// <summary>
        /// Checks whether the <paramref name="project"/> references <c>DotNetBrowser.WinForms.dll</c>
        /// and whether that reference is resolved.
        /// </summary>
        private static ReferenceState GetWinFormsReferenceState(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetWinFormsReferenceState");
            if (!(project?.Object is VSProject vsProject))
            {
                return ReferenceState.None;
            }
            var state = ReferenceState.None;
            foreach (var reference in vsProject.References.Cast<Reference>())
            {
                if (!string.Equals(reference.Name, "DotNetBrowser.WinForms", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A reference counts as resolved only when its path exists on disk; a later entry
                // with the same name can still return Resolved.
                if (!string.IsNullOrEmpty(reference.Path) && File.Exists(reference.Path))
                {
                    return ReferenceState.Resolved;
                }
                state = ReferenceState.Unresolved;
            }
            return state;
        }

        /// <summary>
        /// Checks whether a DotNetBrowser WinForms NuGet package is installed into the <paramref name="project"/>.
        /// </summary>
        private static bool HasDotNetBrowserPackage(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread("HasDotNetBrowserPackage");
            if (project == null)
            {
                return false;
            }
            try
            {
                // Any failure while querying NuGet is treated as no package, so the caller falls
                // through to installing.
                var componentModel = ServiceProvider.GlobalProvider.GetService(typeof(SComponentModel)) as IComponentModel;
                var packages = componentModel?.GetService<IVsPackageInstallerServices>();
                return packages != null
                    && packages.GetInstalledPackages(project).Any(IsWinFormsPackage);
            }
            catch (Exception ex)
            {
                ActivityLog.TryLogWarning("DotNetBrowser",
                    $"Failed to get the NuGet packages of {project.Name}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Checks whether the <paramref name="package"/> is the DotNetBrowser WinForms package or one of its sub-packages.
        /// </summary>
        private static bool IsWinFormsPackage(IVsPackageMetadata package) =>
            package.Id.Equals("DotNetBrowser.WinForms", StringComparison.OrdinalIgnoreCase)
            || package.Id.StartsWith("DotNetBrowser.WinForms.", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns references of the <paramref name="project"/> which look like the DotNetBrowser extensions left from the previous versions.
        /// </summary>
        internal static IReadOnlyList<string> GetStaleExtensionReferences(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetStaleExtensionReferences");
            var projectFile = project?.FullName;
            if (string.IsNullOrEmpty(projectFile) || !File.Exists(projectFile))
            {
                return Array.Empty<string>();
            }
            try
            {
                var staleExtensions = GetMissingExtensionReferences(projectFile);
                // The runtime dependency references are added only when stale extension references
                // were found, so a project without them is left alone.
                if (staleExtensions.Count > 0)
                {
                    staleExtensions.AddRange(GetVisualStudioDependencyReferences(project));
                }
                return staleExtensions;
            }
            catch (Exception ex)
            {
                ActivityLog.TryLogWarning("DotNetBrowser",
                    $"Failed to read the references of {projectFile}: {ex}");
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Returns references of the project file which look like the DotNetBrowser extensions left from
        /// the previous versions and whose referenced file doesn't exist.
        /// </summary>
        private static List<string> GetMissingExtensionReferences(string projectFile)
        {
            var projectDirectory = Path.GetDirectoryName(projectFile);
            // The project file is read directly because the references it names may be missing on
            // disk, which the project system might not report.
            return XDocument.Load(projectFile).Descendants()
                .Where(element => element.Name.LocalName == "Reference")
                .Select(element => new
                {
                    Name = ((string)element.Attribute("Include"))?.Split(',')[0].Trim(),
                    HintPath = element.Elements().FirstOrDefault(child => child.Name.LocalName == "HintPath")?.Value
                })
                .Where(reference => reference.Name != null
                    && ExtensionAssemblyNames.Contains(reference.Name)
                    && IsMissingExtensionFile(projectDirectory, reference.HintPath))
                .Select(reference => reference.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns references of the <paramref name="project"/> to the runtime dependency assemblies
        /// which resolve to files inside the Visual Studio installation directory.
        /// </summary>
        private static IEnumerable<string> GetVisualStudioDependencyReferences(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetVisualStudioDependencyReferences");
            // The install directory is taken as the folder of the IDE executable, and only
            // references below it are returned.
            var installationDirectory = Path.GetDirectoryName(project.DTE.FullName);
            if (!(project.Object is VSProject vsProject) || string.IsNullOrEmpty(installationDirectory))
            {
                return Array.Empty<string>();
            }
            var references = new List<string>();
            foreach (var reference in vsProject.References.Cast<Reference>())
            {
                if (RuntimeDependencyNames.Contains(reference.Name)
                    && !string.IsNullOrEmpty(reference.Path)
                    && reference.Path.StartsWith(installationDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    references.Add(reference.Name);
                }
            }
            return references;
        }

        /// <summary>
        /// Removes the references of the <paramref name="project"/> which are named as the
        /// <paramref name="assemblyNames"/>.
        /// Returns the assembly names which were actually removed.
        /// </summary>
        internal static IReadOnlyList<string> RemoveReferences(Project project, IReadOnlyCollection<string> assemblyNames)
        {
            ThreadHelper.ThrowIfNotOnUIThread("RemoveReferences");
            var removed = new List<string>();
            if (!(project?.Object is VSProject vsProject))
            {
                return removed;
            }
            // The list is copied first, because removing a reference changes the live collection
            // while it is being enumerated.
            var references = vsProject.References.Cast<Reference>().ToList();
            foreach (var reference in references.Where(reference =>
                assemblyNames.Contains(reference.Name, StringComparer.OrdinalIgnoreCase)))
            {
                var name = reference.Name;
                try
                {
                    reference.Remove();
                    removed.Add(name);
                    ActivityLog.TryLogInformation("DotNetBrowser", $"Removed the reference to {name} from {project.Name}.");
                }
                catch (Exception ex)
                {
                    ActivityLog.TryLogWarning("DotNetBrowser",
                        $"Failed to remove the reference to {name} from {project.Name}: {ex}");
                }
            }
            return removed;
        }

        private static bool IsMissingExtensionFile(string projectDirectory, string hintPath)
        {
            if (string.IsNullOrWhiteSpace(hintPath))
            {
                return false;
            }
            var fullPath = Path.GetFullPath(Path.Combine(projectDirectory, hintPath));
            // A reference is stale only when its hint path points under a Visual Studio Extensions
            // folder and the file is gone.
            return fullPath.IndexOf(@"\VisualStudio\", StringComparison.OrdinalIgnoreCase) >= 0
                && fullPath.IndexOf(@"\Extensions\", StringComparison.OrdinalIgnoreCase) >= 0
                && !File.Exists(fullPath);
        }

        private static readonly HashSet<string> ExtensionAssemblyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DotNetBrowser",
            "DotNetBrowser.Core",
            "DotNetBrowser.Logging",
            "DotNetBrowser.WinForms",
            "DotNetBrowser.Chromium.Win-x86",
            "DotNetBrowser.Chromium.Win-x64",
            "DotNetBrowser.Chromium.Win-arm64",
            "Google.Protobuf"
        };

        private static readonly HashSet<string> RuntimeDependencyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System.Buffers",
            "System.Memory",
            "System.Numerics.Vectors",
            "System.Runtime.CompilerServices.Unsafe"
        };

        private enum ReferenceState
        {
            None,
            Unresolved,
            Resolved
        }
    }
}

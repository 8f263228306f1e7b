using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using NuGet.VisualStudio;

namespace RenlaBex.DotNetBrowser.WinForms.VSIX.Toolbox
{
    /// <summary>
    /// Represents the DotNetBrowser <c>BrowserView</c> control in the Toolbox.
    /// </summary>
    /// <remarks>
    /// Dropping <c>BrowserView</c> onto the form of a project which doesn't reference
    /// <c>DotNetBrowser.WinForms.dll</c> installs the package into the project, and only after that
    /// creates the control - on <see cref="IDesignerEventService.ActiveDesignerChanged"/> when the design
    /// of that host becomes active again.
    /// </remarks>
    [Serializable]
    internal sealed class BrowserViewToolboxItem : ToolboxItem
    {
        /// <summary>
        /// The name of the embedded resource that LoadBitmap reads; if it matches no resource,
        /// LoadBitmap returns null.
        /// </summary>
        private const string BitmapResourceName = "DotNetBrowser.Toolbox.png";

        /// <summary>
        /// Is true while the control is being created as a consequence of the installing of the package
        /// into the project.
        /// </summary>
        private static bool creatingAfterInstall;

        private BrowserViewToolboxItem()
        {
        }

        /// <summary>
        /// Creates the locked Toolbox item of <c>DotNetBrowser.WinForms.BrowserView</c>, shown to WinForms designers only.
        /// </summary>
        internal static BrowserViewToolboxItem Create()
        {
            ThreadHelper.ThrowIfNotOnUIThread("Create");
            var item = new BrowserViewToolboxItem
            {
                TypeName = "DotNetBrowser.WinForms.BrowserView",
                AssemblyName = new AssemblyName("DotNetBrowser.WinForms"),
                DisplayName = "BrowserView",
                Bitmap = LoadBitmap(),
                Filter = new[] { new ToolboxItemFilterAttribute("System.Windows.Forms") }
            };
            item.Lock();
            return item;
        }

        /// <summary>
        /// Needed for deserialization, because the item is marked Serializable.
        /// </summary>
        private BrowserViewToolboxItem(SerializationInfo info, StreamingContext context)
        {
            Deserialize(info, context);
        }

        /// <summary>
        /// Starts the installing of the package into the project when the DotNetBrowser extensions
        /// aren't referenced by the project, and creates the control in the rest of the cases.
        /// </summary>
        protected override IComponent[] CreateComponentsCore(IDesignerHost host, IDictionary defaultValues)
        {
            ThreadHelper.ThrowIfNotOnUIThread("CreateComponentsCore");
            if (host == null)
            {
                // With no host there is no project to check, so creation goes straight to the base
                // class.
                return base.CreateComponentsCore(null, defaultValues);
            }
            var project = DesignerProject.Get(host);
            // While creating after an install, the reference check is skipped so the creation
            // isn't turned into another install.
            if (!creatingAfterInstall && !DesignerProject.ReferencesDotNetBrowser(project))
            {
                // A second drop during an install only tells the user, so two installs never run
                // for one project.
                if (NuGetPackageInstaller.IsInstalling(project))
                {
                    NuGetPackageInstaller.ShowInstalling(project.Name);
                    return Array.Empty<IComponent>();
                }
                var staleReferences = DesignerProject.GetStaleExtensionReferences(project);
                // Stale references are removed before installing; if the user declines, nothing is
                // installed or created.
                if (staleReferences.Count > 0)
                {
                    if (NuGetPackageInstaller.ConfirmMigration(project.Name, staleReferences))
                    {
                        var cleanedReferences = DesignerProject.RemoveReferences(project, staleReferences);
                        StartInstall(project, host, defaultValues, cleanedReferences);
                    }
                    return Array.Empty<IComponent>();
                }
                // If the project declares the library but the reference isn't resolved, installing
                // again wouldn't help, so the user is told instead.
                if (DesignerProject.DeclaresDotNetBrowser(project))
                {
                    NuGetPackageInstaller.ShowTypeUnavailable(project.Name);
                    return Array.Empty<IComponent>();
                }
                StartInstall(project, host, defaultValues, Array.Empty<string>());
                // An empty array means nothing is placed on the form now; the control is created
                // once the install completes.
                return Array.Empty<IComponent>();
            }
            var components = base.CreateComponentsCore(host, defaultValues);
            if (components == null || components.Length == 0)
            {
                // On the install path, TryCreate reports the failure itself, so this message is
                // shown only for an ordinary drop.
                if (!creatingAfterInstall)
                {
                    NuGetPackageInstaller.ShowTypeUnavailable(project?.Name);
                }
            }
            return components;
        }

        /// <summary>
        /// Returns the type of the control for adding it to the Toolbox.
        /// </summary>
        protected override Type GetType(IDesignerHost host, AssemblyName assemblyName, string typeName, bool reference)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetType");
            var typeResolutionService = host?.GetService(typeof(ITypeResolutionService)) as ITypeResolutionService;
            // throwOnError is false, so a type that can't be resolved gives null instead of an
            // exception.
            return typeResolutionService?.GetType(typeName, throwOnError: false);
        }

        /// <summary>
        /// Installs the package into the project of the <paramref name="host"/> and returns
        /// to the <paramref name="host"/> for creating the control afterwards.
        /// </summary>
        private void StartInstall(Project project, IDesignerHost host, IDictionary defaultValues,
            IReadOnlyList<string> removedReferences)
        {
            ThreadHelper.ThrowIfNotOnUIThread("StartInstall");
            // The drop values are captured now, because the parent control can move or be deleted
            // before the install completes.
            var values = new DropValues(defaultValues);
            NuGetPackageInstaller.StartInstall(project, () => CreateAfterInstall(host, values), removedReferences);
        }

        /// <summary>
        /// Creates the <c>BrowserView</c> as soon as the <paramref name="host"/> is the active design,
        /// or right away when it is.
        /// </summary>
        private bool CreateAfterInstall(IDesignerHost host, DropValues values)
        {
            ThreadHelper.ThrowIfNotOnUIThread("CreateAfterInstall");
            // False is returned when the host can't take the control, or when the reference still
            // isn't resolved after the install.
            if (!IsAvailable(host) || !DesignerProject.ReferencesDotNetBrowser(DesignerProject.Get(host)))
            {
                return false;
            }
            var designerEvents = host.GetService(typeof(IDesignerEventService)) as IDesignerEventService;
            // Without the designer event service there is nothing to wait on, so creation is tried
            // right away.
            if (designerEvents == null || DesignerProject.IsActiveDocument(host))
            {
                return TryCreate(host, values);
            }
            ActiveDesignerEventHandler onActivated = null;
            DesignerEventHandler onDisposed = null;
            // Both handlers are removed together, so whichever event fires first stops the other
            // from firing later.
            Action unsubscribe = () =>
            {
                designerEvents.ActiveDesignerChanged -= onActivated;
                designerEvents.DesignerDisposed -= onDisposed;
            };
            onActivated = (sender, args) =>
            {
                // The event fires for every designer that becomes active; only a switch to this
                // host counts.
                if (!ReferenceEquals(args.NewDesigner, host))
                {
                    return;
                }
                unsubscribe();
                // Creation is deferred until idle, because creating components while the designer
                // is still being activated isn't done here.
                ThreadHelper.JoinableTaskFactory.StartOnIdle(() =>
                {
                    if (!IsAvailable(host) || !TryCreate(host, values))
                    {
                        NuGetPackageInstaller.ShowDragAgain(DesignerProject.Get(host)?.Name);
                    }
                }, VsTaskRunContext.UIThreadBackgroundPriority).FileAndForget("dotnetbrowser/vsix/createonactivation");
            };
            onDisposed = (sender, args) =>
            {
                if (ReferenceEquals(args.Designer, host))
                {
                    // If the designer is closed before it is activated again, the handlers are
                    // dropped and nothing is created.
                    unsubscribe();
                }
            };
            designerEvents.ActiveDesignerChanged += onActivated;
            designerEvents.DesignerDisposed += onDisposed;
            // True means creation is pending, not that the control exists yet.
            return true;
        }

        /// <summary>
        /// A host that is still loading, or whose root component has no site, can't take the
        /// control.
        /// </summary>
        private static bool IsAvailable(IDesignerHost host) => !host.Loading && host.RootComponent?.Site != null;

        private static bool IsDropTargetAvailable(IDesignerHost host, IDictionary defaultValues)
        {
            var parent = defaultValues?["Parent"] as IComponent;
            // With no recorded parent, the control goes to the host's root.
            return parent == null || IsSitedIn(parent, host.Container);
        }

        private static bool IsSitedIn(IComponent component, IContainer container)
        {
            // Walks up through the owners of nested containers, giving up after 32 steps so a
            // cycle can't loop forever.
            for (var i = 0; i < 32 && component?.Site?.Container is IContainer owner; i++)
            {
                if (ReferenceEquals(owner, container))
                {
                    return true;
                }
                component = (owner as INestedContainer)?.Owner;
            }
            return false;
        }

        /// <summary>
        /// Creates the <c>BrowserView</c> in the <paramref name="host"/>. Returns false when the control
        /// couldn't be created.
        /// </summary>
        private bool TryCreate(IDesignerHost host, DropValues values)
        {
            ThreadHelper.ThrowIfNotOnUIThread("TryCreate");
            var defaultValues = values.GetCurrent();
            if (!IsDropTargetAvailable(host, defaultValues))
            {
                ActivityLog.TryLogInformation("DotNetBrowser", "The control BrowserView was dropped onto has been deleted.");
                return false;
            }
            try
            {
                using (var transaction = host.CreateTransaction("Create " + DisplayName))
                {
                    // Set inside the transaction so CreateComponentsCore, which CreateComponents
                    // calls, goes straight to the base creation.
                    creatingAfterInstall = true;
                    var components = CreateComponents(host, defaultValues);
                    if (components == null || components.Length == 0)
                    {
                        // Cancelling undoes anything that was partly added, so a failed creation
                        // leaves the designer unchanged.
                        transaction.Cancel();
                        return false;
                    }
                    transaction.Commit();
                    // Leave the control selected.
                    (host.GetService(typeof(ISelectionService)) as ISelectionService)
                        ?.SetSelectedComponents(components, SelectionTypes.Replace);
                    return true;
                }
            }
            catch (Exception ex)
            {
                ActivityLog.TryLogError("DotNetBrowser", $"Failed to create BrowserView: {ex}");
                return false;
            }
            finally
            {
                creatingAfterInstall = false;
            }
        }

        private static Bitmap LoadBitmap()
        {
            using (var stream = typeof(BrowserViewToolboxItem).Assembly.GetManifestResourceStream(BitmapResourceName))
            {
                if (stream == null)
                {
                    return null;
                }
                using (var image = new Bitmap(stream))
                {
                    // The bitmap is copied so it doesn't depend on the stream, which is disposed
                    // on return.
                    return new Bitmap(image);
                }
            }
        }

        /// <summary>
        /// Remembers where the control was dropped as a control position rather than a screen position:
        /// while the package is being installed it could shift, so the control is then created at the
        /// position it's over by the time of the creation.
        /// </summary>
        private sealed class DropValues
        {
            private readonly Hashtable values;
            private readonly Control parent;
            private readonly Point? locationInParent;

            internal DropValues(IDictionary defaultValues)
            {
                values = defaultValues == null ? null : new Hashtable(defaultValues);
                // The location is stored relative to the parent only when the parent has a handle;
                // otherwise the values are kept as they came.
                if (values?["Location"] is Point screenLocation
                    && values["Parent"] is Control parent
                    && parent.IsHandleCreated)
                {
                    this.parent = parent;
                    // For example, a drop at screen (500, 300) over a parent whose client origin
                    // is at (400, 200) is stored as (100, 100).
                    locationInParent = parent.PointToClient(screenLocation);
                }
            }

            internal IDictionary GetCurrent()
            {
                // If the parent has been disposed or has lost its handle, the original values are
                // returned unchanged.
                if (values == null || !locationInParent.HasValue || parent.IsDisposed || !parent.IsHandleCreated)
                {
                    return values;
                }
                // A new table is returned, so the captured values stay the same for every call.
                return new Hashtable(values) { ["Location"] = parent.PointToScreen(locationInParent.Value) };
            }
        }
    }
}

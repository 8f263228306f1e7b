// Stand-in of Visual Studio itself, the host of the extension: its Toolbox, the services it hands to a
// package, NuGet's installed packages and a form designer, each plain, for running the extension
// outside Visual Studio.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using NuGet.VisualStudio;

namespace VisualStudioStandIn
{
    /// <summary>
    /// Starts on the thread that becomes the UI thread; its services are the ones that Visual Studio
    /// offers a package and the global service provider.
    /// </summary>
    public sealed class Host : IServiceProvider, IComponentModel, IVsPackageInstallerServices
    {
        public Host()
        {
            ThreadHelper.SetUIThread();
            ServiceProvider.GlobalProvider = new ServiceProvider(this);
            Services[typeof(SVsToolbox)] = Toolbox;
            Services[typeof(IToolboxService)] = Toolbox;
            Services[typeof(SComponentModel)] = this;
            Services[typeof(IVsPackageInstallerServices)] = this;
            // Mono's control designer can't initialize a new control, so the host's own one is used.
            TypeDescriptor.AddAttributes(typeof(Control), new DesignerAttribute(typeof(DropDesigner), typeof(IDesigner)));
        }

        public Dictionary<Type, object> Services { get; } = new Dictionary<Type, object>();

        public Toolbox Toolbox { get; } = new Toolbox();

        public object GetService(Type serviceType) => Services.TryGetValue(serviceType, out var service) ? service : null;

        public T GetService<T>() where T : class => GetService(typeof(T)) as T;

        /// <summary>
        /// The packages installed into a project are its <c>PackageReference</c> items.
        /// </summary>
        public IEnumerable<IVsPackageMetadata> GetInstalledPackages(Project project) =>
            XDocument.Load(project.FullName).Descendants()
                .Where(element => element.Name.LocalName == "PackageReference")
                .Select(element => new PackageMetadata { Id = (string)element.Attribute("Include") })
                .ToList();

        /// <summary>
        /// Opens the designer of a new form of the project in <paramref name="projectFile"/>.
        /// </summary>
        public IDesignerHost OpenFormDesigner(string projectFile)
        {
            var project = new Project(projectFile);
            var services = new ServiceContainer(this);
            services.AddService(typeof(ProjectItem), new ProjectItem(project));
            services.AddService(typeof(ITypeResolutionService), new ReferenceTypeResolution(project));
            var surface = new DesignSurface(services);
            // This stub loads a new, empty Form as the root component instead of a form file of
            // the project. Visual Studio's designer loads the form being edited.
            surface.BeginLoad(typeof(Form));
            return (IDesignerHost)surface.GetService(typeof(IDesignerHost));
        }

        private sealed class PackageMetadata : IVsPackageMetadata
        {
            public string Id { get; set; }
        }
    }

    /// <summary>
    /// Puts a new control into <c>defaultValues["Parent"]</c>, or the form, at <c>defaultValues["Location"]</c>,
    /// a screen point, as Visual Studio's control designer does on a drop.
    /// </summary>
    internal sealed class DropDesigner : ComponentDesigner
    {
        public override void InitializeNewComponent(IDictionary defaultValues)
        {
            var control = (Control)Component;
            var parent = defaultValues?["Parent"] as Control
                ?? (Control)((IDesignerHost)GetService(typeof(IDesignerHost))).RootComponent;
            parent.Controls.Add(control);
            if (defaultValues?["Location"] is Point location)
            {
                control.Location = parent.PointToClient(location);
            }
        }
    }

    /// <summary>
    /// Resolves types from the project's references whose files exist.
    /// </summary>
    internal sealed class ReferenceTypeResolution : ITypeResolutionService
    {
        private readonly Project project;

        internal ReferenceTypeResolution(Project project) => this.project = project;

        /// <summary>
        /// Only reference files that exist on disk are searched, in project order, and each is
        /// loaded with Assembly.LoadFrom. A framework type that is not among them gives null or
        /// TypeLoadException here. Visual Studio's type resolution service also resolves the
        /// project's framework types.
        /// </summary>
        public Type GetType(string name, bool throwOnError, bool ignoreCase) =>
            ((VSLangProj.VSProject)project.Object).References.Cast<VSLangProj.Reference>()
                .Where(reference => File.Exists(reference.Path))
                .Select(reference => Assembly.LoadFrom(reference.Path).GetType(name, false, ignoreCase))
                .FirstOrDefault(type => type != null)
            ?? (throwOnError ? throw new TypeLoadException(name) : (Type)null);

        public Type GetType(string name, bool throwOnError) => GetType(name, throwOnError, false);

        public Type GetType(string name) => GetType(name, false, false);

        /// <summary>
        /// The assembly members throw here, unlike Visual Studio's type resolution service, which
        /// answers them.
        /// </summary>
        public Assembly GetAssembly(AssemblyName name) => throw new NotSupportedException();

        public Assembly GetAssembly(AssemblyName name, bool throwOnError) => throw new NotSupportedException();

        public string GetPathOfAssembly(AssemblyName name) => throw new NotSupportedException();

        public void ReferenceAssembly(AssemblyName name) => throw new NotSupportedException();
    }

    /// <summary>
    /// Tabs of Toolbox items, by tab name.
    /// </summary>
    public sealed class Toolbox : IVsToolbox, IToolboxService
    {
        public Dictionary<string, List<ToolboxItem>> Tabs { get; } = new Dictionary<string, List<ToolboxItem>>();

        public int RemoveTab(string lpszTab)
        {
            Tabs.Remove(lpszTab);
            return VSConstants.S_OK;
        }

        public void AddToolboxItem(ToolboxItem toolboxItem, string category)
        {
            if (!Tabs.TryGetValue(category, out var items))
            {
                Tabs[category] = items = new List<ToolboxItem>();
            }
            items.Add(toolboxItem);
        }

        // What the extension doesn't call isn't part of the stand-in.
        CategoryNameCollection IToolboxService.CategoryNames => throw new NotSupportedException();
        string IToolboxService.SelectedCategory { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        void IToolboxService.AddCreator(ToolboxItemCreatorCallback creator, string format) => throw new NotSupportedException();
        void IToolboxService.AddCreator(ToolboxItemCreatorCallback creator, string format, IDesignerHost host) => throw new NotSupportedException();
        void IToolboxService.AddLinkedToolboxItem(ToolboxItem toolboxItem, IDesignerHost host) => throw new NotSupportedException();
        void IToolboxService.AddLinkedToolboxItem(ToolboxItem toolboxItem, string category, IDesignerHost host) => throw new NotSupportedException();
        void IToolboxService.AddToolboxItem(ToolboxItem toolboxItem) => throw new NotSupportedException();
        ToolboxItem IToolboxService.DeserializeToolboxItem(object serializedObject) => throw new NotSupportedException();
        ToolboxItem IToolboxService.DeserializeToolboxItem(object serializedObject, IDesignerHost host) => throw new NotSupportedException();
        ToolboxItem IToolboxService.GetSelectedToolboxItem() => throw new NotSupportedException();
        ToolboxItem IToolboxService.GetSelectedToolboxItem(IDesignerHost host) => throw new NotSupportedException();
        ToolboxItemCollection IToolboxService.GetToolboxItems() => throw new NotSupportedException();
        ToolboxItemCollection IToolboxService.GetToolboxItems(IDesignerHost host) => throw new NotSupportedException();
        ToolboxItemCollection IToolboxService.GetToolboxItems(string category) => throw new NotSupportedException();
        ToolboxItemCollection IToolboxService.GetToolboxItems(string category, IDesignerHost host) => throw new NotSupportedException();
        bool IToolboxService.IsSupported(object serializedObject, IDesignerHost host) => throw new NotSupportedException();
        bool IToolboxService.IsSupported(object serializedObject, ICollection filterAttributes) => throw new NotSupportedException();
        bool IToolboxService.IsToolboxItem(object serializedObject) => throw new NotSupportedException();
        bool IToolboxService.IsToolboxItem(object serializedObject, IDesignerHost host) => throw new NotSupportedException();
        void IToolboxService.Refresh() => throw new NotSupportedException();
        void IToolboxService.RemoveCreator(string format) => throw new NotSupportedException();
        void IToolboxService.RemoveCreator(string format, IDesignerHost host) => throw new NotSupportedException();
        void IToolboxService.RemoveToolboxItem(ToolboxItem toolboxItem) => throw new NotSupportedException();
        void IToolboxService.RemoveToolboxItem(ToolboxItem toolboxItem, string category) => throw new NotSupportedException();
        void IToolboxService.SelectedToolboxItemUsed() => throw new NotSupportedException();
        object IToolboxService.SerializeToolboxItem(ToolboxItem toolboxItem) => throw new NotSupportedException();
        bool IToolboxService.SetCursor() => throw new NotSupportedException();
        void IToolboxService.SetSelectedToolboxItem(ToolboxItem toolboxItem) => throw new NotSupportedException();
    }
}

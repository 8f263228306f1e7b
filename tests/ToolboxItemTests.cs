using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using RenlaBex.DotNetBrowser.WinForms.VSIX.Toolbox;
using VisualStudioStandIn;
using Xunit;

// The host's UI thread is the thread that started it, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenlaBex.DotNetBrowser.WinForms.VSIX.Tests
{
    /// <summary>
    /// The jobs of the package and its Toolbox item, run in the stand-in host as Visual Studio joins them.
    /// </summary>
    public sealed class ToolboxItemTests : IDisposable
    {
        /// <summary>
        /// The start of the warning that ShowTypeUnavailable prints; the tests match on this prefix
        /// only.
        /// </summary>
        private const string TypeUnavailable = "BrowserView can't be loaded";
        /// <summary>
        /// BaseDirectory is the test output folder, such as tests/bin/Debug/&lt;framework&gt;/, so
        /// four levels up reach the folder that holds tests and example.
        /// </summary>
        private static readonly string Projects = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/projects");
        private static readonly string IdeFolder = Path.GetDirectoryName(typeof(DTE).Assembly.Location);
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        private readonly Host host;
        private readonly DotNetBrowserPackage package = new DotNetBrowserPackage();

        public ToolboxItemTests()
        {
            // Captures everything the package, the ActivityLog and the message boxes print during
            // this test, so it can be matched afterwards.
            Console.SetOut(output);
            // Constructing the Host makes this thread the UI thread and replaces the static global
            // service provider, so it must come before any package call that checks the thread or
            // reads global services.
            host = new Host();
            package.SetSite(host);
        }

        public void Dispose() => Console.SetOut(console);

        [Fact]
        public void ToolboxResetsLeaveOneBrowserViewItem()
        {
            package.ResetDefaults((uint)__VSPKGRESETFLAGS.PKGRF_TOOLBOXITEMS);
            package.ResetDefaults((uint)__VSPKGRESETFLAGS.PKGRF_TOOLBOXSETUP);

            // Single fails if the two resets together leave zero items, or more than one, in the
            // tab.
            Assert.Equal("BrowserView", host.Toolbox.Tabs["DotNetBrowser.WinForms"].Single().DisplayName);
            Assert.Contains("Added BrowserView to the DotNetBrowser.WinForms Toolbox tab.", output.ToString());
        }

        [Fact]
        public void ToolboxResetWithoutToolboxServiceLogsWarningAndAddsNothing()
        {
            // Only the IToolboxService entry is removed, and SVsToolbox stays registered, so this
            // checks the path where that one service is missing.
            host.Services.Remove(typeof(System.Drawing.Design.IToolboxService));

            package.ResetDefaults((uint)__VSPKGRESETFLAGS.PKGRF_TOOLBOXITEMS);

            Assert.Empty(host.Toolbox.Tabs);
            Assert.Contains("ActivityLog Warning DotNetBrowser: The Toolbox service isn't available.", output.ToString());
        }

        [Fact]
        public void DropOnReferencingProjectCreatesBrowserViewInParentAtDropPoint()
        {
            // The panel sits at (10, 20) on the form. Drop turns (30, 40) in the panel into a
            // screen point, and DropDesigner turns it back with the panel's PointToClient, so the
            // control should land at (30, 40) inside the panel, wherever the form is on screen.
            var panel = new Panel { Location = new Point(10, 20), Size = new Size(300, 200) };

            var form = Drop(Path.Combine(Projects, "Referencing.csproj"), panel, new Point(30, 40));

            // Drop adds the panel to the form before the drop, so the panel's screen coordinates
            // are defined.
            Assert.Same(form, panel.Parent);
            var control = Assert.Single(panel.Controls.Cast<Control>());
            Assert.Equal("DotNetBrowser.WinForms.BrowserView", control.GetType().FullName);
            Assert.Equal(new Point(30, 40), control.Location);
            Assert.DoesNotContain(TypeUnavailable, output.ToString());
        }

        [Theory]
        [InlineData("MissingFile.csproj")]
        [InlineData("PackageOnly.csproj")]
        [InlineData("OtherAssembly.csproj")]
        public void DropWithoutResolvableBrowserViewShowsTypeUnavailable(string projectFile)
        {
            var form = Drop(Path.Combine(Projects, projectFile));

            // Nothing is added when the type can't be resolved, and the user is told why.
            Assert.Empty(form.Controls);
            Assert.Contains(TypeUnavailable, output.ToString());
        }

        [Fact]
        public void DropWithStaleReferencesAsksFirstAndAnsweredNoChangesNothing()
        {
            // Both names appear in the question at 897, so the missing extension file and the
            // IDE-folder System.Memory reference are both treated as stale.
            var projectFile = WriteProject(
                Reference("DotNetBrowser.WinForms", @"C:\Users\dev\AppData\Local\Microsoft\VisualStudio\17.0\Extensions\x\DotNetBrowser.WinForms.dll"),
                Reference("System.Memory", Path.Combine(IdeFolder, "System.Memory.dll")));
            var before = File.ReadAllText(projectFile);

            var form = Drop(projectFile, answer: "n");

            // ConfirmMigration lists the names one per line between ":\n\n" and "\n\n", in
            // project-file order.
            Assert.Contains(":\n\nDotNetBrowser.WinForms\nSystem.Memory\n\n", output.ToString());
            Assert.Empty(form.Controls);
            // An unchanged file means no reference was removed after the No answer.
            Assert.Equal(before, File.ReadAllText(projectFile));
        }

        [Fact]
        public void StaleReferencesAreMissingExtensionFilesAndBringIdeDependenciesOnlyWithThem()
        {
            var ideDependency = Reference("System.Memory", Path.Combine(IdeFolder, "System.Memory.dll"));
            // A relative HintPath resolves against the project folder through Reference.Path; the
            // next line creates that file, so this extension reference exists.
            var existingFile = WriteProject(Reference("DotNetBrowser.Core", @"ext\VisualStudio\Extensions\DotNetBrowser.Core.dll"), ideDependency);
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(existingFile), @"ext\VisualStudio\Extensions\DotNetBrowser.Core.dll"), "");
            var outsideExtensions = WriteProject(Reference("DotNetBrowser.Core", @"C:\libs\DotNetBrowser.Core.dll"), ideDependency);
            var otherName = WriteProject(Reference("Newtonsoft.Json", @"C:\VisualStudio\Extensions\Newtonsoft.Json.dll"), ideDependency);

            // In each case the System.Memory reference is not reported, because there is no
            // missing extension file beside it.
            Assert.Empty(DesignerProject.GetStaleExtensionReferences(new Project(existingFile)));
            Assert.Empty(DesignerProject.GetStaleExtensionReferences(new Project(outsideExtensions)));
            Assert.Empty(DesignerProject.GetStaleExtensionReferences(new Project(otherName)));
        }

        [Fact]
        public void RemoveReferencesRemovesTheNamedOnesAndSaves()
        {
            var projectFile = WriteProject(Reference("DotNetBrowser", "a.dll"), Reference("Google.Protobuf", "b.dll"), Reference("System.Memory", "c.dll"));

            // "google.protobuf" still removes Google.Protobuf, so names match without regard to
            // case. "Absent" matches nothing and is left out of the result.
            var removed = DesignerProject.RemoveReferences(new Project(projectFile), new[] { "DotNetBrowser", "google.protobuf", "Absent" });

            // The result holds the project's own spelling, in project-file order.
            Assert.Equal(new[] { "DotNetBrowser", "Google.Protobuf" }, removed);
            // Descendants("Reference") finds the items without a namespace because WriteProject
            // writes no xmlns.
            Assert.Equal(new[] { "System.Memory" },
                XDocument.Load(projectFile).Descendants("Reference").Select(reference => (string)reference.Attribute("Include")));
        }

        private Form Drop(string projectFile, Control parent = null, Point? point = null, string answer = "")
        {
            Console.SetIn(new StringReader(answer));
            package.ResetDefaults((uint)__VSPKGRESETFLAGS.PKGRF_TOOLBOXITEMS);
            var designer = host.OpenFormDesigner(projectFile);
            var form = (Form)designer.RootComponent;
            var target = parent ?? form;
            if (parent != null)
            {
                form.Controls.Add(parent);
            }
            // Location is a screen point because DropDesigner converts it with the parent's
            // PointToClient. The default (120, 80) is taken in the target's client area.
            host.Toolbox.Tabs["DotNetBrowser.WinForms"].Single().CreateComponents(designer,
                new Hashtable { ["Parent"] = target, ["Location"] = target.PointToScreen(point ?? new Point(120, 80)) });
            return form;
        }

        private static string Reference(string name, string hintPath) =>
            $"<Reference Include=\"{name}\"><HintPath>{hintPath}</HintPath></Reference>";

        private static string WriteProject(params string[] references)
        {
            // A new GUID-named folder for each project keeps tests from sharing or overwriting
            // project files.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var projectFile = Path.Combine(folder, "App.csproj");
            File.WriteAllText(projectFile, $"<Project Sdk=\"Microsoft.NET.Sdk\"><ItemGroup>{string.Concat(references)}</ItemGroup></Project>");
            return projectFile;
        }
    }
}

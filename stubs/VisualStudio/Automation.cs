// Stand-in of Visual Studio's project automation (EnvDTE, VSLangProj): a project read from its
// project file, its references named by Include with their HintPath, as the extension reads them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using EnvDTE;
using VSLangProj;

namespace EnvDTE
{
    public class DTE
    {
        /// <summary>
        /// The IDE's executable: the stand-in itself, so its folder is the IDE's installation folder.
        /// </summary>
        public string FullName => typeof(DTE).Assembly.Location;

        public Document ActiveDocument { get; }
    }

    public class Document
    {
        public string FullName { get; }
    }

    public class Project
    {
        public Project(string fullName)
        {
            FullName = System.IO.Path.GetFullPath(fullName);
            Object = new VSProject(this);
        }

        public string Name => System.IO.Path.GetFileNameWithoutExtension(FullName);

        public string FullName { get; }

        public object Object { get; }

        public DTE DTE { get; } = new DTE();
    }

    public class ProjectItem
    {
        public ProjectItem(Project containingProject) => ContainingProject = containingProject;

        public Project ContainingProject { get; }

        public Document Document { get; }

        public DTE DTE => ContainingProject.DTE;
    }
}

namespace VSLangProj
{
    public class VSProject
    {
        internal VSProject(Project project) => References = new References(project);

        public References References { get; }
    }

    /// <summary>
    /// The project file's <c>Reference</c> items, read anew each time.
    /// </summary>
    public class References : IEnumerable
    {
        private readonly Project project;

        internal References(Project project) => this.project = project;

        public IEnumerator GetEnumerator() =>
            Reference.Elements(XDocument.Load(project.FullName)).Select(element => new Reference(project,
                (string)element.Attribute("Include"),
                element.Elements().FirstOrDefault(child => child.Name.LocalName == "HintPath")?.Value)).GetEnumerator();
    }

    public class Reference
    {
        private readonly Project project;
        private readonly string include;
        private readonly string hintPath;

        internal Reference(Project project, string include, string hintPath)
        {
            this.project = project;
            this.include = include;
            this.hintPath = hintPath;
        }

        public string Name => include.Split(',')[0].Trim();

        public string Path => hintPath == null ? ""
            : System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(project.FullName), hintPath));

        /// <summary>
        /// Removes the reference from the project file and saves it.
        /// </summary>
        public void Remove()
        {
            var document = XDocument.Load(project.FullName, LoadOptions.PreserveWhitespace);
            Elements(document).First(element => (string)element.Attribute("Include") == include).Remove();
            document.Save(project.FullName);
        }

        internal static IEnumerable<XElement> Elements(XDocument document) =>
            document.Descendants().Where(element => element.Name.LocalName == "Reference");
    }
}

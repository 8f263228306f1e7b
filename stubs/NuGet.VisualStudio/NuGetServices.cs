// Stand-in of NuGet's Visual Studio services (NuGet.VisualStudio, not served here): the members
// that the extension calls. In Visual Studio, NuGet implements them; outside it, the stand-in host does.
using System.Collections.Generic;
using EnvDTE;

namespace NuGet.VisualStudio
{
    public interface IVsPackageInstaller
    {
        void InstallPackage(string source, Project project, string packageId, string version, bool ignoreDependencies);
    }

    public interface IVsPackageInstallerServices
    {
        IEnumerable<IVsPackageMetadata> GetInstalledPackages(Project project);
    }

    public interface IVsPackageMetadata
    {
        string Id { get; }
    }
}

// The start: runs the extension in the stand-in of Visual Studio (stubs/VisualStudio) as Visual Studio
// joins it: the package sets up the Toolbox, then its BrowserView item is dropped on a new form of the
// WinForms project given on the command line.
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;
using RenlaBex.DotNetBrowser.WinForms.VSIX;
using VisualStudioStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1 && args.Length != 3)
        {
            Console.WriteLine("Usage: Example.exe path/to/App.csproj [x y]");
            return 2;
        }
        var host = new Host();
        var package = new DotNetBrowserPackage();
        package.SetSite(host);
        package.ResetDefaults((uint)__VSPKGRESETFLAGS.PKGRF_TOOLBOXITEMS);
        foreach (var tab in host.Toolbox.Tabs)
        {
            Console.WriteLine($"Toolbox tab {tab.Key}: {string.Join(", ", tab.Value.Select(item => item.DisplayName))}");
        }

        var designer = host.OpenFormDesigner(args[0]);
        var form = (Form)designer.RootComponent;
        var point = args.Length == 3 ? new Point(int.Parse(args[1]), int.Parse(args[2])) : new Point(120, 80);
                try
        {
            host.Toolbox.Tabs["DotNetBrowser.WinForms"].Single()
                .CreateComponents(designer, new Hashtable { ["Parent"] = form, ["Location"] = form.PointToScreen(point) });
        }
        catch (Exception ex)
        {
            // Visual Studio's designer reports a failed drop the same way.
            Console.WriteLine($"Failed to create the component BrowserView: {ex.Message}");
        }
        Console.WriteLine($"The form holds {form.Controls.Count} control(s) after the drop at {point}");
        foreach (Control control in form.Controls)
        {
            Console.WriteLine($"  {control.GetType().FullName} in {control.Parent.GetType().Name} at {control.Location}");
        }
        return 0;
    }
}

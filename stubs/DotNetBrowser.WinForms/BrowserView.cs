// Stand-in of the DotNetBrowser.WinForms library (not served here): the assembly that a WinForms
// project references, holding the BrowserView control that the Toolbox item creates. It shows no page.
using System.Windows.Forms;

namespace DotNetBrowser.WinForms
{
    public class BrowserView : Control
    {
    }
}

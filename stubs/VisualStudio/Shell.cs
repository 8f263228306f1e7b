// Stand-in of the Visual Studio SDK members that the extension calls (Microsoft.VisualStudio.Shell.15.0,
// Shell.Framework, Shell.Interop, Interop, ComponentModelHost): same namespaces and signatures, doing
// plainly what Visual Studio does, so that the extension runs outside it. The host is in Host.cs.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio
{
    public static class ErrorHandler
    {
        public static bool Succeeded(int hr) => hr >= 0;
    }

    public static class VSConstants
    {
        public const int S_OK = 0;

        public enum VSITEMID : uint
        {
            Root = 0xFFFFFFFE
        }

        public enum MessageBoxResult
        {
            IDOK = 1,
            IDYES = 6,
            IDNO = 7
        }
    }
}

namespace Microsoft.VisualStudio.Shell
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
        public bool AllowsBackgroundLoading { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InstalledProductRegistrationAttribute : Attribute
    {
        /// <summary>
        /// This stub discards the constructor arguments and registers nothing. Visual Studio's
        /// registration attributes are turned into the package's registration entries.
        /// </summary>
        public InstalledProductRegistrationAttribute(string productName, string productDetails, string productId)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProvideToolboxItemsAttribute : Attribute
    {
        public ProvideToolboxItemsAttribute(int version, bool needsCallbackAfterReset)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProvideBindingPathAttribute : Attribute
    {
    }

    /// <summary>
    /// The package that Visual Studio creates, sites and resets; a reset with the Toolbox flags raises the
    /// Toolbox events.
    /// </summary>
    public abstract class AsyncPackage
    {
        private IServiceProvider site;

        public event EventHandler ToolboxInitialized;

        public event EventHandler ToolboxUpgraded;

        public int SetSite(IServiceProvider serviceProvider)
        {
            site = serviceProvider;
            return VSConstants.S_OK;
        }

        public int ResetDefaults(uint grfFlags)
        {
            if ((grfFlags & (uint)__VSPKGRESETFLAGS.PKGRF_TOOLBOXITEMS) != 0)
            {
                ToolboxInitialized?.Invoke(this, EventArgs.Empty);
            }
            if ((grfFlags & (uint)__VSPKGRESETFLAGS.PKGRF_TOOLBOXSETUP) != 0)
            {
                ToolboxUpgraded?.Invoke(this, EventArgs.Empty);
            }
            return VSConstants.S_OK;
        }

        protected object GetService(Type serviceType) => site?.GetService(serviceType);
    }

    /// <summary>
    /// The UI thread is the one that started the host.
    /// </summary>
    public static class ThreadHelper
    {
        private static JoinableTaskContext context;

        public static JoinableTaskFactory JoinableTaskFactory => context.Factory;

        public static void ThrowIfNotOnUIThread([CallerMemberName] string callerMemberName = "")
        {
            if (context?.IsOnMainThread != true)
            {
                throw new InvalidOperationException(callerMemberName + " must be called on the UI thread.");
            }
        }

        internal static void SetUIThread() =>
            context = new JoinableTaskContext(Thread.CurrentThread, SynchronizationContext.Current);
    }

    public enum VsTaskRunContext
    {
        UIThreadBackgroundPriority = 2
    }

    public static class VsTaskLibraryHelper
    {
        /// <summary>
        /// This stub ignores the priority argument and runs the action on the next turn of the UI
        /// thread. Visual Studio waits until the UI is idle and uses that priority.
        /// </summary>
        public static JoinableTask StartOnIdle(this JoinableTaskFactory joinableTaskFactory, Action action,
            VsTaskRunContext priority = VsTaskRunContext.UIThreadBackgroundPriority) =>
            joinableTaskFactory.RunAsync(async () =>
            {
                await joinableTaskFactory.SwitchToMainThreadAsync(alwaysYield: true);
                action();
            });

        /// <summary>
        /// This stub writes a fault to the console log, with the event name as its source. Visual
        /// Studio posts a fault telemetry event instead.
        /// </summary>
        public static void FileAndForget(this JoinableTask joinableTask, string faultEventName) =>
            _ = joinableTask.Task.ContinueWith(task => ActivityLog.TryLogError(faultEventName, task.Exception.ToString()),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    /// <summary>
    /// Writes each entry as one line on the console.
    /// </summary>
    public static class ActivityLog
    {
        public static bool TryLogError(string source, string message) => Log("Error", source, message);

        public static bool TryLogWarning(string source, string message) => Log("Warning", source, message);

        public static bool TryLogInformation(string source, string message) => Log("Information", source, message);

        private static bool Log(string type, string source, string message)
        {
            Console.WriteLine($"ActivityLog {type} {source}: {message.Replace('\n', ' ')}");
            return true;
        }
    }

    public sealed class ServiceProvider : IServiceProvider
    {
        private readonly IServiceProvider provider;

        internal ServiceProvider(IServiceProvider provider) => this.provider = provider;

        public static ServiceProvider GlobalProvider { get; internal set; }

        public object GetService(Type serviceType) => provider.GetService(serviceType);
    }

    /// <summary>
    /// Prints the message box; the answer to a Yes/No question is read from standard input.
    /// </summary>
    public static class VsShellUtilities
    {
        /// <summary>
        /// This stub ignores the icon and the default button. Any reply that doesn't start with y,
        /// including empty input or no input, counts as No.
        /// </summary>
        public static int ShowMessageBox(IServiceProvider serviceProvider, string message, string title,
            OLEMSGICON icon, OLEMSGBUTTON msgButton, OLEMSGDEFBUTTON defaultButton)
        {
            Console.WriteLine($"[{title}] {message}");
            if (msgButton != OLEMSGBUTTON.OLEMSGBUTTON_YESNO)
            {
                return (int)VSConstants.MessageBoxResult.IDOK;
            }
            Console.WriteLine("Yes/No?");
            var answer = Console.ReadLine()?.Trim() ?? "";
            return (int)(answer.StartsWith("y", StringComparison.OrdinalIgnoreCase)
                ? VSConstants.MessageBoxResult.IDYES
                : VSConstants.MessageBoxResult.IDNO);
        }
    }

    public static class VsResourceKeys
    {
        public static object ButtonStyleKey { get; } = nameof(ButtonStyleKey);
    }
}

namespace Microsoft.VisualStudio.Shell.Interop
{
    public interface SVsToolbox
    {
    }

    public interface IVsToolbox
    {
        int RemoveTab(string lpszTab);
    }

    public interface SVsUIShell
    {
    }

    public interface IVsUIShell
    {
        int GetDialogOwnerHwnd(out IntPtr phwnd);
    }

    public interface IVsHierarchy
    {
        int GetProperty(uint itemid, int propid, out object pvar);
    }

    public enum __VSHPROPID
    {
        VSHPROPID_ExtObject = -2027
    }

    public enum __VSPKGRESETFLAGS
    {
        PKGRF_TOOLBOXITEMS = 1,
        PKGRF_TOOLBOXSETUP = 2
    }

    public enum OLEMSGICON
    {
        OLEMSGICON_CRITICAL = 1,
        OLEMSGICON_QUERY = 2,
        OLEMSGICON_WARNING = 3,
        OLEMSGICON_INFO = 4
    }

    public enum OLEMSGBUTTON
    {
        OLEMSGBUTTON_OK = 0,
        OLEMSGBUTTON_YESNO = 4
    }

    public enum OLEMSGDEFBUTTON
    {
        OLEMSGDEFBUTTON_FIRST = 0
    }
}

namespace Microsoft.VisualStudio.ComponentModelHost
{
    public interface SComponentModel
    {
    }

    public interface IComponentModel
    {
        T GetService<T>() where T : class;
    }
}

namespace Microsoft.VisualStudio.PlatformUI
{
    public class DialogWindow : System.Windows.Window
    {
        /// <summary>
        /// These only store a value here. Visual Studio's dialog window hides its minimize and
        /// maximize buttons when they are false.
        /// </summary>
        public bool HasMinimizeButton { get; set; }
        public bool HasMaximizeButton { get; set; }
    }

    public static class EnvironmentColors
    {
        public static object ToolWindowBackgroundBrushKey { get; } = nameof(ToolWindowBackgroundBrushKey);
        public static object ToolWindowTextBrushKey { get; } = nameof(ToolWindowTextBrushKey);
    }
}

/*
 * Shows a small themed WPF window during a package installation, with a heading, a message, an
 * endless progress bar and a Hide button. Show builds the window, makes the shell's dialog owner
 * window its owner when possible, and displays it without blocking, so the caller gets the window
 * back and can close it when the work ends. Show returns null when the window can't be displayed,
 * so callers must check for null. Hide and Escape only close the window, and nothing in this class
 * stops the installation. CloseIfShown then skips a window that the user has already closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace RenlaBex.DotNetBrowser.WinForms.VSIX.Toolbox
{
    /// <summary>
    /// The non-modal progress window shown during the installation of the DotNetBrowser package.
    /// </summary>
    internal sealed class InstallProgressWindow : DialogWindow
    {
        /// <summary>
        /// The title parameter becomes the bold heading, while the caption bar always shows the
        /// fixed text set below.
        /// </summary>
        private InstallProgressWindow(string title, string message)
        {
            Title = "DotNetBrowser";
            HasMinimizeButton = false;
            HasMaximizeButton = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Resource references track the theme keys live, so the colors follow a theme switch
            // while the window is open.
            this.SetResourceReference(BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
            this.SetResourceReference(ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            // IsCancel lets Escape press this button, and the underscore makes H its access key.
            var hideButton = new Button
            {
                Content = "_Hide",
                IsCancel = true,
                MinWidth = 75,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            hideButton.SetResourceReference(StyleProperty, VsResourceKeys.ButtonStyleKey);
            hideButton.Click += (sender, args) => Close();
            // With the panel fixed at 420 wide, the text blocks wrap, so with SizeToContent the
            // window grows in height only.
            Content = new StackPanel
            {
                Width = 420,
                Margin = new Thickness(16),
                Children =
                {
                    new TextBlock
                    {
                        Text = title,
                        FontWeight = FontWeights.SemiBold,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = message,
                        Margin = new Thickness(0, 8, 0, 12),
                        TextWrapping = TextWrapping.Wrap
                    },
                    new ProgressBar
                    {
                        IsIndeterminate = true,
                        Height = 6
                    },
                    hideButton
                }
            };
        }

        /// <summary>
        /// Shows the window non-modally to the user and returns it so it can be closed 
        /// when the installation has completed. Returns null when the window couldn't be shown.
        /// </summary>
        internal static InstallProgressWindow Show(string title, string message)
        {
            ThreadHelper.ThrowIfNotOnUIThread("Show");
            try
            {
                var window = new InstallProgressWindow(title, message);
                // An owner keeps the window above the IDE and gives CenterOwner something to
                // center on; if the shell or the call fails, the window is shown without an owner.
                if (ServiceProvider.GlobalProvider.GetService(typeof(SVsUIShell)) is IVsUIShell uiShell
                    && ErrorHandler.Succeeded(uiShell.GetDialogOwnerHwnd(out var owner)))
                {
                    new System.Windows.Interop.WindowInteropHelper(window).Owner = owner;
                }
                // Show returns at once, unlike ShowDialog, so the UI thread keeps running while
                // the installation proceeds.
                window.Show();
                return window;
            }
            catch (Exception ex)
            {
                // A failure to build or show the window is logged, and null is returned instead of
                // an exception.
                ActivityLog.TryLogWarning("DotNetBrowser",
                    $"Failed to show the installation progress window: {ex}");
                return null;
            }
        }

        internal void CloseIfShown()
        {
            ThreadHelper.ThrowIfNotOnUIThread("CloseIfShown");
            // After Hide or Escape the window is no longer visible, so Close is not called on it
            // again.
            if (IsVisible)
            {
                Close();
            }
        }
    }
}

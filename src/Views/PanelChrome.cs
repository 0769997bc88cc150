/*
 * Replaces a WPF window's system frame with a custom header. Apply removes the window style,
 * installs WindowChrome with a HeaderHeight caption, moves the window's existing Content below a
 * header holding an icon, the title and a close button, and returns the header's button strip for
 * more actions. Clickable lets elements inside the caption area take clicks instead of dragging
 * the window. Apply must run after Content is set and while the named resources can be found.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace LocoSim.Views;

/// <summary>Shared frameless chrome (title bar + window controls) for the trackside panels.</summary>
public static class PanelChrome
{
    public const double HeaderHeight = 38;

    /// <summary>Applies the panel chrome and returns a StackPanel to place the panel's own action buttons.</summary>
    public static StackPanel Apply(Window window, string name, Action? onDoubleClick = null)
    {
        // Resize borders are 6 wide only when ResizeMode allows resizing; a NoResize window gets
        // 0.
        bool resizable = window.ResizeMode != ResizeMode.NoResize;
        window.WindowStyle = WindowStyle.None;
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = HeaderHeight,
            ResizeBorderThickness = new Thickness(resizable ? 6 : 0),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });

        window.StateChanged += (_, _) =>
        {
            // Any switch to Maximized, such as double-clicking the caption, is reverted to Normal,
            // and the optional callback runs instead.
            if (window.WindowState == WindowState.Maximized)
            {
                window.WindowState = WindowState.Normal;
                onDoubleClick?.Invoke();
            }
        };

        // Window-level rounded corners (Win11); with WindowChrome they still round
        // the window's exterior shape — panel background sits inside the rounding.
        window.SourceInitialized += (_, _) => RoundCorners(window);

        UIElement content = (UIElement)window.Content;
        // The old content is detached before it goes into the new DockPanel, because an element
        // can have only one logical parent.
        window.Content = null;

        Button close = new() { Style = (Style)window.FindResource("IconButton"), Content = "\uE8BB", FontSize = 12, ToolTip = "Close" };
        close.Click += (_, _) => window.Close();
        StackPanel actions = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The button lies within the caption height, so without Clickable its clicks would be
        // taken as window drags.
        actions.Children.Add(Clickable(close));
        // Added first and docked right, the strip claims the right edge; the title, as the last
        // child, fills what is left.
        DockPanel.SetDock(actions, Dock.Right);

        Border header = new()
        {
            Background = (Brush)window.FindResource("PanelDeepBrush"),
            BorderBrush = (Brush)window.FindResource("PanelLineBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Height = HeaderHeight,
            Padding = new Thickness(14, 0, 4, 0),
            Child = new DockPanel
            {
                Children =
                {
                    actions,
                    new Image { Style = (Style)window.FindResource("AppIconImage"), Margin = new Thickness(0, 0, 9, 0) },
                    new TextBlock { Text = name, Style = (Style)window.FindResource("Title"), FontSize = 15, VerticalAlignment = VerticalAlignment.Center }
                }
            }
        };
        // The content follows the header as the last child, so it fills the space below the
        // header.
        DockPanel.SetDock(header, Dock.Top);

        window.Content = new Border
        {
            BorderBrush = (Brush)window.FindResource("PanelLineBrush"),
            BorderThickness = new Thickness(1),
            Child = new DockPanel { Children = { header, content } }
        };
        return actions;
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    private static void RoundCorners(Window window)
    {
        nint hwnd = new WindowInteropHelper(window).Handle;
        int value = 2; // DWMWCP_ROUND
        // The handle stays zero until the native window exists, and the DWM call is skipped then.
        if (hwnd != IntPtr.Zero)
        {
            DwmSetWindowAttribute(hwnd, 33 /* DWMWA_WINDOW_CORNER_PREFERENCE */, ref value, sizeof(int));
        }
    }

    /// <summary>
    /// Returns the same element so the call can wrap it inline.
    /// </summary>
    public static T Clickable<T>(T element) where T : UIElement
    {
        WindowChrome.SetIsHitTestVisibleInChrome(element, true);
        return element;
    }
}

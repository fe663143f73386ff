/*
 * Gives a borderless window its own title bar and frame. ThemedWindow drops the system frame, adds
 * a WindowChrome with a 34-unit draggable caption and a 6-unit resize edge, and takes its look
 * from a themed template whose named buttons it wires to minimize, maximize/restore and close.
 * WindowChromeFix is an attached property: once set true, it hooks the window's message handling
 * and rewrites WM_GETMINMAXINFO so that a maximized window fills the work area of its nearest
 * monitor. The hook needs the window's HwndSource, so it is added at once or deferred until
 * SourceInitialized.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shell;

namespace brimeVel.Client.UI;

public class ThemedWindow : Window
{
    public ThemedWindow()
    {
        WindowStyle = WindowStyle.None;
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 34,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false
        });

        // Without this, maximizing falls back to the default bounds that Windows computes for the
        // window.
        WindowChromeFix.SetFixMaximizedBounds(this, true);

        // A resource reference rather than a one-time lookup, so the template follows any later
        // change to the "ThemedWindowTemplate" resource.
        SetResourceReference(TemplateProperty, "ThemedWindowTemplate");
    }

    /// <inheritdoc/>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Each part is optional: if a template lacks a part or it is not a Button, that button is
        // simply not wired.
        if (GetTemplateChild("MinimizeBtn") is Button min)
            min.Click += (_, _) => SystemCommands.MinimizeWindow(this);

        if (GetTemplateChild("MaxRestoreBtn") is Button max)
            max.Click += OnMaxRestoreClick;

        if (GetTemplateChild("CloseBtn") is Button close)
            close.Click += (_, _) => SystemCommands.CloseWindow(this);
    }

    /// <summary>
    /// Flips between Maximized and Normal; a Minimized window becomes Maximized.
    /// </summary>
    private void OnMaxRestoreClick(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
}

public static class WindowChromeFix
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public int dwFlags; }
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    private const int MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    public static readonly DependencyProperty FixMaximizedBoundsProperty =
        DependencyProperty.RegisterAttached(
            "FixMaximizedBounds",
            typeof(bool),
            typeof(WindowChromeFix),
            new PropertyMetadata(false, OnFixMaximizedBoundsChanged));

    public static void SetFixMaximizedBounds(Window window, bool value)
    {
        window.SetValue(FixMaximizedBoundsProperty, value);
    }

    public static bool GetFixMaximizedBounds(Window window)
    {
        return (bool)window.GetValue(FixMaximizedBoundsProperty);
    }

    private static void OnFixMaximizedBoundsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true on a Window acts; other values and objects are ignored.
        if (d is not Window window || e.NewValue is not true)
            return;

        // Hook now only if the window already has its handle; else wait for it
        if (PresentationSource.FromVisual(window) is HwndSource)
        {
            Hook(window);
        }
        else
        {
            window.SourceInitialized += (_, _) => Hook(window);
        }
    }

    private static void Hook(Window window)
    {
        // FromVisual yields no HwndSource until the native window exists, so a premature call adds
        // nothing.
        if (PresentationSource.FromVisual(window) is not HwndSource source)
            return;

        source.AddHook(WndProc);
    }

    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 0x0024) // WM_GETMINMAXINFO
        {
            WmGetMinMaxInfo(hwnd, lParam);
            // Marks the message handled so the values written into the buffer are what the window
            // uses.
            handled = true;
        }

        return IntPtr.Zero;
    }

    private static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
    {
        var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);

        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        if (monitor != IntPtr.Zero)
        {
            var monitorInfo = new MONITORINFO();
            // GetMonitorInfo reads cbSize to know which structure it is filling, so it is set
            // first.
            monitorInfo.cbSize = Marshal.SizeOf(typeof(MONITORINFO));

            GetMonitorInfo(monitor, ref monitorInfo);

            var work = monitorInfo.rcWork;
            var monitorArea = monitorInfo.rcMonitor;

            // The position is relative to the monitor's origin. Example: monitor
            // (1920,0)-(3840,1080) with a 40-pixel bottom taskbar gives work area
            // (1920,0)-(3840,1040), so position (0,0) and size 1920×1040.
            mmi.ptMaxPosition.X = work.Left - monitorArea.Left;
            mmi.ptMaxPosition.Y = work.Top - monitorArea.Top;

            mmi.ptMaxSize.X = work.Right - work.Left;
            mmi.ptMaxSize.Y = work.Bottom - work.Top;
        }

        // Copies the edited structure back into the caller's buffer; without this the changes stay
        // in the local copy.
        Marshal.StructureToPtr(mmi, lParam, true);
    }
}

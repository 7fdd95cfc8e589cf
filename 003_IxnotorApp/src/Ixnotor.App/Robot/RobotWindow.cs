/*
 * Creates borderless, always-on-top windows at a fixed desktop rectangle with a fully transparent
 * background, optionally letting clicks pass through to the desktop. The constructor sets the
 * presenter, extended styles, layer alpha, DWM blur-behind and bounds in that order, then shows
 * the window without activating it. Frame and Put work in desktop pixels while the Stage canvas
 * works in logical pixels, and Scale converts between them.
 */
using System.Runtime.InteropServices;
using Ixnotor.Core.Robot;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using WinRT.Interop;

namespace Ixnotor.App.Robot;

/// <summary>机器人用的无边框置顶小窗：底色全透明（分层窗口加透明系统背景），
/// clickThrough 时再加 WS_EX_TRANSPARENT，鼠标直接落到下面的桌面上。不进任务栏和 Alt+Tab，不抢焦点。</summary>
internal sealed class RobotWindow : Window
{
    private const int GwlExStyle = -20;
    /// <summary>
    /// Layered allows per-pixel alpha, tool-window keeps the window out of the taskbar and Alt+Tab,
    /// no-activate leaves focus where it was, and transparent lets mouse input fall through.
    /// </summary>
    private const int WsExLayered = 0x80000, WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExNoActivate = 0x8000000;

    /// <summary>系统 DPI 的缩放（桌面像素 / 逻辑像素）。</summary>
    public static double SystemScale => GetDpiForSystem() / 96.0;

    /// <summary>窗口在桌面上的矩形（桌面像素）。</summary>
    public Box Frame { get; }
    /// <summary>
    /// The window's DPI over 96, read once in the constructor; dividing desktop pixels by it gives
    /// logical pixels.
    /// </summary>
    public double Scale { get; }
    public Canvas Stage { get; } = new();

    public RobotWindow(Box bounds, bool clickThrough)
    {
        Frame = bounds;
        Content = Stage;
        SystemBackdrop = new ClearBackdrop();
        AppWindow.IsShownInSwitchers = false;
        var presenter = OverlappedPresenter.Create();
        presenter.SetBorderAndTitleBar(false, false);
        presenter.IsResizable = presenter.IsMinimizable = presenter.IsMaximizable = false;
        presenter.IsAlwaysOnTop = true;
        AppWindow.SetPresenter(presenter);

        var hwnd = WindowNative.GetWindowHandle(this);
        Scale = GetDpiForWindow(hwnd) / 96.0;
        SetWindowLongW(hwnd, GwlExStyle, GetWindowLongW(hwnd, GwlExStyle) | WsExLayered | WsExToolWindow | WsExNoActivate
            | (clickThrough ? WsExTransparent : 0));
        // Alpha 255 keeps the layer itself opaque, leaving transparency to the per-pixel content.
        SetLayeredWindowAttributes(hwnd, 0, 255, 2 /* LWA_ALPHA */);
        // 模糊区域放在窗口外：DWM 按像素的透明度合成，背景那层不再是黑底。
        var behind = new BlurBehind { Flags = 3, Enable = 1, Region = CreateRectRgn(-2, -2, -1, -1) };
        DwmEnableBlurBehindWindow(hwnd, ref behind);
        DeleteObject(behind.Region);
        // The origin is truncated and the size rounded up, so the window is never smaller than the
        // requested box.
        AppWindow.MoveAndResize(new RectInt32((int)bounds.X, (int)bounds.Y, (int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height)));
        AppWindow.Show(false);
    }

    /// <summary>把元素的中心摆到桌面上的一点。</summary>
    public void Put(FrameworkElement element, Point2 center)
    {
        // Example: Frame.X 100, center.X 400, scale 1.5 and a 64-wide element give left (400 −
        // 100) / 1.5 − 32 = 168.
        Canvas.SetLeft(element, (center.X - Frame.X) / Scale - element.Width / 2);
        Canvas.SetTop(element, (center.Y - Frame.Y) / Scale - element.Height / 2);
    }

    /// <summary>一个图层的图片（逻辑像素大小），皮肤没画好的用石墨底图。</summary>
    public static Image Picture(RobotSkin skin, string layer, double width, double height) => new()
    {
        Source = new BitmapImage(new Uri(RobotArt.Asset(skin, layer))),
        Width = width,
        Height = height,
        Stretch = Stretch.Uniform,
    };

    /// <summary>透明的系统背景：把窗口那层底刷成全透明。</summary>
    private sealed class ClearBackdrop : SystemBackdrop
    {
        /// <summary>
        /// Static, so all robot windows share one compositor and one dispatcher queue controller.
        /// </summary>
        private static Windows.UI.Composition.Compositor? _compositor;
        private static nint _queueController;

        protected override void OnTargetConnected(ICompositionSupportsSystemBackdrop target, XamlRoot root)
        {
            base.OnTargetConnected(target, root);
            // 系统合成器要求本线程有 Windows.System 的 DispatcherQueue。
            if (_compositor is null && Windows.System.DispatcherQueue.GetForCurrentThread() is null)
                CreateDispatcherQueueController(new QueueOptions { Size = Marshal.SizeOf<QueueOptions>(), ThreadType = 2, Apartment = 2 }, out _queueController);
            _compositor ??= new Windows.UI.Composition.Compositor();
            // A brush with alpha 0 makes the whole backdrop layer invisible.
            target.SystemBackdrop = _compositor.CreateColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        }

        protected override void OnTargetDisconnected(ICompositionSupportsSystemBackdrop target)
        {
            target.SystemBackdrop = null;
            base.OnTargetDisconnected(target);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QueueOptions { public int Size, ThreadType, Apartment; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BlurBehind { public uint Flags; public int Enable; public nint Region; public int TransitionOnMaximized; }

    [DllImport("user32.dll")] private static extern int GetWindowLongW(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLongW(nint hwnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern uint GetDpiForSystem();
    [DllImport("gdi32.dll")] private static extern nint CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint handle);
    [DllImport("dwmapi.dll")] private static extern int DwmEnableBlurBehindWindow(nint hwnd, ref BlurBehind behind);
    [DllImport("CoreMessaging.dll")] private static extern int CreateDispatcherQueueController(QueueOptions options, out nint controller);
}

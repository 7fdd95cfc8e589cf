using System.Runtime.InteropServices;

namespace Ixnotor.Platform.Desktop;

/// <summary>Reads the Windows desktop's own icon records.</summary>
/// <remarks>
/// The desktop is the shell's <c>SysListView32</c> inside the
/// <c>Progman</c> / <c>WorkerW</c> window, and every item is an ITEMIDLIST.
/// The desktop's folder view gives the item order, positions and grid
/// spacing; the list view window converts them to screen coordinates.
/// </remarks>
public static partial class DesktopIcons {
  /// <summary>One reading, shell order and measured grid.</summary>
  /// <param name="Icons">Item names with coordinates in virtual-desktop pixels.</param>
  /// <param name="AutoArrange">Whether the shell keeps icons snapped to grid cells.</param>
  /// <param name="Visible">Whether the desktop listview is shown.</param>
  public sealed record Snapshot(
    IReadOnlyList<DesktopIcon> Icons,
    int CellWidth,
    int CellHeight,
    bool AutoArrange,
    // The desktop's own icon size, not the whole cell. At high DPI the cell
    // is several times an icon.
    int IconSize = 48,
    bool Visible = true,
    // The desktop's grid, when off, is free placement.
    bool SnapToGrid = true) {
    /// <summary>Icon center for overview-to-screen comparisons.</summary>
    public (double X, double Y) Center(DesktopIcon icon) =>
      (icon.X + IconSize / 2.0, icon.Y + IconSize / 2.0);
  }

  const int SWC_DESKTOP = 8; // the desktop shell window
  /// <summary>
  /// Asks FindWindowSW for the window's dispatch object.
  /// </summary>
  const int SWFO_NEEDDISPATCH = 1;
  const uint SVGIO_ALLVIEW = 2; // every item in the view
  const uint SHGDN_FORPARSING = 0x8000; // full parsing path; distinguishes desktop twins
  /// <summary>
  /// Position only, with no selection flags, so the user's selection is left as it is.
  /// </summary>
  const uint SVSI_POSITIONITEM = 0x0080;
  // View folder flags: the desktop's grid. Off is free placement.
  const uint FWF_SNAPTOGRID = 0x00000004;
  const uint SPI_GETWORKAREA = 48;
  const uint SPI_GETDESKWALLPAPER = 0x0073;

  /// <summary>
  /// Returns an HRESULT, where zero is success.
  /// </summary>
  [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
  static extern int StrRetToBufW(ref STRRET strret, nint pidl, [Out] char[] buffer, int size);

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  static extern nint FindWindowW(string className, string windowName);

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  static extern nint FindWindowExW(
    nint parent,
    nint after,
    string className,
    string windowName
  );

  [DllImport("user32.dll")]
  [return: MarshalAs(UnmanagedType.Bool)]
  static extern bool ClientToScreen(nint hwnd, ref POINT point);

  [DllImport("user32.dll")]
  [return: MarshalAs(UnmanagedType.Bool)]
  static extern bool ScreenToClient(nint hwnd, ref POINT point);

  /// <summary>
  /// EnumDisplayMonitors calls back synchronously, so the delegate only needs to live for the call.
  /// </summary>
  delegate bool MonitorEnumProc(
    nint monitor,
    nint dc,
    nint rect,
    nint data
  );

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  static extern bool EnumDisplayMonitors(
    nint dc,
    nint clip,
    MonitorEnumProc callback,
    nint data
  );

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFO info);

  [DllImport("user32.dll")]
  static extern bool IsWindowVisible(nint hwnd);

  [DllImport("user32.dll")]
  static extern uint GetDpiForWindow(nint hwnd);

  [DllImport("user32.dll", SetLastError = true)]
  static extern bool SystemParametersInfoW(
    uint action,
    uint param,
    ref RECT value,
    uint winIni
  );

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  static extern bool SystemParametersInfoW(
    uint action,
    uint param,
    [Out] char[] value,
    uint winIni
  );

  /// <summary>Reads icon names and screen coordinates.</summary>
  /// <returns>Null when the desktop view can't be reached or read.</returns>
  public static Snapshot? Read() {
    try {
      IFolderView? iview = DesktopView(out var listView);
      if (iview is null) {
        return null;
      }

      iview.ItemCount(SVGIO_ALLVIEW, out var count);
      // The view's own folder, so names come from the same enumeration the
      // ItemCount above counted.
      var shellFolder = (IShellFolder)iview.GetFolder(typeof(IShellFolder).GUID);
      var cell = new POINT();
      iview.GetSpacing(ref cell);

      var icons = new List<DesktopIcon>(count);
      for (int i = 0; i < count; ++i) {
        iview.Item(i, out var pidl);
        try {
          iview.GetItemPosition(pidl, out var local);
          // The point comes back list-local; callers work in screen
          // coordinates.
          if (listView != nint.Zero) {
            // The return value is ignored. Without a list view the point stays list-local.
            ClientToScreen(listView, ref local);
          }

          // Unnamed items still get an entry, e.g. "#3" for the fourth item, so the count matches
          // ItemCount.
          icons.Add(new DesktopIcon(DisplayName(shellFolder, pidl) ?? $"#{i}", local.X, local.Y));
        } finally {
          // The caller owns each pidl from Item. It is freed even when the position or name lookup
          // throws.
          Marshal.FreeCoTaskMem(pidl);
        }
      }

      // GetAutoArrange keeps its raw HRESULT: S_OK (0) means auto-arrange is on, and S_FALSE or
      // any other value means off.
      bool auto = iview.GetAutoArrange() == 0;
      (int size, bool snap) = SizeAndSnap(iview, listView);
      // A missing list view is reported as visible.
      bool visible = listView == nint.Zero || IsWindowVisible(listView);

      return new Snapshot(icons, cell.X, cell.Y, auto, size, visible, snap);
    } catch (Exception) {
      return null;
    }
  }

  /// <summary>The shell's view settings, each read where it lives.</summary>
  /// <returns>Icon size scaled to the list view's DPI, and whether the view snaps to grid.</returns>
  /// <remarks>
  /// The configured icon size and the folder flags live on IFolderView2.
  /// </remarks>
  static (int Size, bool Snap) SizeAndSnap(IFolderView view, nint listView) {
    // Same as the Snapshot default, so both paths agree.
    const int fallbackSize = 48;
    int size = fallbackSize;
    bool snap = true;
    try {
      if (view is IFolderView2 view2) {
        view2.GetViewModeAndIconSize(out _, out int configured);
        // A zero or negative configured size keeps the fallback.
        if (configured > 0) {
          size = configured;
        }

        view2.GetCurrentFolderFlags(out uint flags);
        // Any other folder flag bits are ignored.
        snap = (flags & FWF_SNAPTOGRID) != 0;
      }
    } catch (Exception) {
      // An older view, or none worth asking; the default stands.
    }

    // Without a list view there is no window DPI, so 96 (unscaled) is used.
    uint dpi = listView != nint.Zero ? GetDpiForWindow(listView) : 96;
    // Scales the logical icon size to the list view's DPI. For example, 48 at 144 dpi rounds to
    // 72. A zero DPI from a failed call counts as 96, so the size stays unscaled.
    return ((int)Math.Round(size * (dpi == 0 ? 96 : dpi) / 96.0), snap);
  }

  /// <summary>Moves named icons via the desktop's own positioning.</summary>
  /// <remarks>
  /// Coordinates are virtual-desktop pixels, converted to list-view-local
  /// before the call. The shell may still snap or rearrange them, so callers
  /// should verify and reapply by name.
  /// </remarks>
  /// <returns>Icons positioned, matched by name.</returns>
  public static int Move(
    IReadOnlyList<(string Name, int X, int Y)> moves
  ) {
    // Also guards the moves[0] read below.
    if (moves.Count == 0) {
      return 0;
    }

    var allocated = new List<nint>();
    try {
      IFolderView? iview = DesktopView(out var listView);
      if (iview is null) {
        return 0;
      }

      var wanted = new Dictionary<string, (int X, int Y)>(
        StringComparer.OrdinalIgnoreCase
      ) {
        [moves[0].Name] = (moves[0].X, moves[0].Y)
      };

      for (int i = 1; i < moves.Count; ++i) {
        // Names match case-insensitively, and a later entry with the same name overwrites an
        // earlier one.
        wanted[moves[i].Name] = (moves[i].X, moves[i].Y);
      }

      iview.ItemCount(SVGIO_ALLVIEW, out var count);
      // Same folder the population came from; see the note in Read.
      var shellFolder = (IShellFolder)iview.GetFolder(typeof(IShellFolder).GUID);
      var points = new List<POINT>();
      // Stops once every distinct wanted name has a pidl. Duplicate names in moves collapse in the
      // dictionary, so wanted.Count can be less than moves.Count.
      for (int i = 0; i < count && allocated.Count < wanted.Count; ++i) {
        iview.Item(i, out var pidl);
        string? name = DisplayName(shellFolder, pidl);
        if (name is not null && wanted.TryGetValue(name, out var at)) {
          POINT screen = new() { X = at.X, Y = at.Y };
          if (listView != nint.Zero) {
            ScreenToClient(listView, ref screen);
          }

          // Matched pidls must stay alive until SelectAndPositionItems has used them. The finally
          // block frees them.
          allocated.Add(pidl);
          points.Add(screen);
        } else {
          // Unmatched pidls are freed right away, because nothing else holds them.
          Marshal.FreeCoTaskMem(pidl);
        }
      }

      if (allocated.Count == 0) {
        return 0;
      }

      // pidls and points are parallel arrays. Points are list-local after ScreenToClient.
      iview.SelectAndPositionItems(
        (uint)allocated.Count,
        allocated.ToArray(),
        points.ToArray(),
        SVSI_POSITIONITEM
      );
      // This counts items handed to the shell, not positions the shell kept.
      return allocated.Count;
    } catch (Exception) {
      // Any failure reports zero, even if some pidls were already matched.
      return 0;
    } finally {
      // Runs on every exit path, including exceptions, so each kept pidl is freed exactly once.
      foreach (nint pidl in allocated) {
        Marshal.FreeCoTaskMem(pidl);
      }
    }
  }

  /// <summary>The primary display's work area in desktop pixels.</summary>
  /// <remarks>
  /// Falls back to a fixed 1280×720 area at the origin when the call fails.
  /// </remarks>
  public static (int X, int Y, int Width, int Height) PrimaryWorkArea() {
    var r = new RECT();
    if (!SystemParametersInfoW(
      SPI_GETWORKAREA,
      0,
      ref r,
      0
    )) {
      return (0, 0, 1280, 720);
    }

    // Converts edges to a size, e.g. left 0, right 1920 gives width 1920.
    return (r.left, r.top, r.right - r.left, r.bottom - r.top);
  }

  /// <summary>The desktop's list view window, the one the icons live in; no other window is part of it.</summary>
  /// <returns>Zero when it can't be found.</returns>
  public static nint ListView() => FindListView(0);

  /// <summary>The current wallpaper's file.</summary>
  /// <returns>Null when there is no wallpaper or the call fails.</returns>
  public static string? Wallpaper() {
    char[] buffer = new char[260];
    if (!SystemParametersInfoW(SPI_GETDESKWALLPAPER, (uint)buffer.Length, buffer, 0)) {
      return null;
    }

    // The buffer starts zero-filled, so trimming NULs leaves just the path.
    string path = new string(buffer).TrimEnd('\0');
    // An empty result means no wallpaper is set.
    return path.Length == 0 ? null : path;
  }

  /// <summary>
  /// Every enabled monitor's work area, primary first.
  /// </summary>
  /// <remarks>
  /// Falls back to the primary work area when the enumeration yields nothing.
  /// </remarks>
  public static IReadOnlyList<(int X, int Y, int Width, int Height)> WorkAreas() {
    // The primary is moved to the front after the enumeration, whatever
    // order the monitors arrive in.
    var areas = new List<(int X, int Y, int Width, int Height, bool Primary)>();
    try {
      // The return value is ignored. A failed enumeration leaves areas empty and the primary
      // fallback applies.
      EnumDisplayMonitors(
        nint.Zero,
        nint.Zero,
        (
          monitor,
          _,
          _,
          _
        ) => {
          // cbSize must be set before the call, or GetMonitorInfoW fails.
          var info = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
          // The low bit of dwFlags marks the primary monitor.
          if (GetMonitorInfoW(monitor, ref info)) {
            // rcWork, not rcMonitor: the taskbar is off-limits.
            areas.Add((
              info.rcWork.left,
              info.rcWork.top,
              info.rcWork.right - info.rcWork.left,
              info.rcWork.bottom - info.rcWork.top,
              (info.dwFlags & 1u) != 0
            ));
          }
          // Returning true continues the enumeration to the next monitor.
          return true;
        },
        IntPtr.Zero
      );
    } catch (Exception) {
      // Enumeration failing leaves the primary alone.
    }
    // OrderByDescending is stable, so the primary comes first and the rest keep enumeration order.
    return areas.Count == 0
      ? [PrimaryWorkArea()]
      : [.. areas
        .OrderByDescending((area) => area.Primary)
        .Select((area) => (area.X, area.Y, area.Width, area.Height))];
  }

  // The desktop shell window's service provider, then its top-level browser.
  // The list view lives under its active folder view; Progman and WorkerW
  // windows in between depend on the desktop state, so search for the
  // view itself instead of a fixed ancestry.
  static IFolderView? DesktopView(out nint listView) {
    listView = nint.Zero;
    var shellWindows = (IShellWindows)new ShellWindows();

    object? location = 0;
    object? none = new();
    // SWFO_NEEDDISPATCH makes the result the window's dispatch object. hwnd receives the desktop
    // shell window.
    object shell = shellWindows.FindWindowSW(
      ref location,
      ref none,
      SWC_DESKTOP,
      out int hwnd,
      SWFO_NEEDDISPATCH
    );

    if (shell is not IServiceProvider provider) {
      return null;
    }

    Guid topLevelBrowser = SID_STopLevelBrowser;
    Guid shellBrowser = typeof(IShellBrowser).GUID;
    object browserObject;
    // This is not PreserveSig, so a failing HRESULT throws. Read and Move catch it.
    provider.QueryService(
      ref topLevelBrowser,
      ref shellBrowser,
      out browserObject
    );

    // Throws InvalidCastException when the service is not a shell browser. Callers catch it.
    var browser = (IShellBrowser)browserObject;
    browser.QueryActiveShellView(out object viewObject);

    // Searches from the hwnd FindWindowSW reported, falling back to Progman and WorkerW windows.
    listView = FindListView(hwnd);
    // Null when the active view does not expose IFolderView.
    return viewObject as IFolderView;
  }

  // SHELLDLL_DefView and its SysListView32 live under the folder's host
  // window: the desktop's own window, Progman, or a WorkerW. The known
  // anchors are tried first, then every top-level WorkerW in turn.
  static nint FindListView(nint desktop) {
    // Zero when either the SHELLDLL_DefView or its SysListView32 child is missing.
    nint Under(
      nint parent
    ) {
      nint view = FindWindowExW(
        parent,
        0,
        "SHELLDLL_DefView",
        null
      );

      return view != 0
        ? FindWindowExW(view, 0, "SysListView32", null)
        : 0;
    }

    // With desktop zero, FindWindowExW searches the top-level windows, which is how ListView()
    // looks.
    nint found = Under(desktop);
    if (found != 0) {
      return found;
    }

    found = Under(FindWindowW("Progman", null));
    nint walker = 0;
    while (found == 0) {
      // Each call resumes after the previous WorkerW, so every top-level WorkerW is tried once.
      walker = FindWindowExW(0, walker, "WorkerW", null);
      if (walker == 0) {
        break; // the end of enumeration
      }

      found = Under(walker);
    }

    return found;
  }

  // SHGDN_FORPARSING gives the item's full parsing path, so two items with
  // the same label stay apart. StrRetToBufW decodes whichever STRRET form
  // the folder returned.
  static string? DisplayName(
    IShellFolder folder,
    nint pidl
  ) {
    // GetDisplayNameOf keeps its HRESULT. Any nonzero value, success codes included, gives no
    // name.
    if (folder.GetDisplayNameOf(
      pidl,
      SHGDN_FORPARSING,
      out var name
    ) != 0) {
      return null;
    }

    char[] buffer = new char[1024];
    // StrRetToBufW also releases a string the STRRET holds, so name must not be read again after
    // this call.
    if (StrRetToBufW(ref name, pidl, buffer, buffer.Length) != 0) {
      return null;
    }

    return new string(buffer).TrimEnd('\0');
  }

  // The minimal shell-interface slice, in the shapes the functions above
  // call them.
  [ComImport]
  [Guid("000214E6-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IShellFolder {
    /// <summary>
    /// Members are declared in vtable order. Unused ones hold their slots so the called ones land
    /// correctly.
    /// </summary>
    void ParseDisplayName(
      nint hwnd,
      nint bindContext,
      [MarshalAs(UnmanagedType.LPWStr)] string name,
      out uint eaten,
      out nint pidl,
      ref uint attributes
    );

    void EnumObjects(
      nint hwnd,
      uint flags,
      out nint enumIdList
    );

    void BindToObject(
      nint pidl,
      nint bindContext,
      in Guid riid,
      out nint result
    );

    void BindToStorage(
      nint pidl,
      nint bindContext,
      in Guid riid,
      out nint result
    );

    [PreserveSig]
    int CompareIDs(nint lParam, nint pidl1, nint pidl2);

    void CreateViewObject(nint owner, in Guid riid, out nint result);

    void GetAttributesOf(
      uint count,
      [MarshalAs(UnmanagedType.LPArray)] nint[] pidls,
      ref uint attributes
    );

    void GetUIObjectOf(
      nint owner,
      uint count,
      [MarshalAs(UnmanagedType.LPArray)] nint[] pidls,
      in Guid riid,
      nint reserved,
      out nint result
    );

    [PreserveSig]
    int GetDisplayNameOf(nint pidl, uint flags, out STRRET name);

    void SetNameOf(
      nint hwnd,
      nint pidl,
      [MarshalAs(UnmanagedType.LPWStr)] string name,
      uint flags,
      out nint newPidl
    );
  }

  // The shell's window list (CLSID_ShellWindows), cast to IShellWindows.
  [ComImport]
  [Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")]
  class ShellWindows { }

  [ComImport]
  [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
  [InterfaceType(ComInterfaceType.InterfaceIsDual)]
  interface IShellWindows {
    /// <summary>
    /// Dual interface: the declaration order must match the vtable.
    /// </summary>
    int Count { get; }

    [return: MarshalAs(UnmanagedType.IDispatch)]
    object Item([Optional] object index);

    [return: MarshalAs(UnmanagedType.IUnknown)]
    object _NewEnum();

    int Register(
      [MarshalAs(UnmanagedType.IDispatch)] object pid,
      int hwnd,
      int swClass
    );

    int RegisterPending(
      int threadId,
      ref object loc,
      ref object locRoot,
      int swClass
    );

    void Revoke(int cookie);

    void OnNavigate(int cookie, ref object loc);

    void OnActivated(
      int cookie,
      [MarshalAs(UnmanagedType.VariantBool)] bool active
    );

    [return: MarshalAs(UnmanagedType.IDispatch)]
    object FindWindowSW(
      ref object loc,
      ref object locRoot,
      int swClass,
      out int hwnd,
      int options
    );

    void OnCreated(
      int cookie,
      [MarshalAs(UnmanagedType.IUnknown)] object punk
    );

    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool ProcessAttachDetach([MarshalAs(UnmanagedType.VariantBool)] bool attach);
  }

  [ComImport]
  [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IServiceProvider {
    void QueryService(
      ref Guid service,
      ref Guid riid,
      [MarshalAs(UnmanagedType.Interface)] out object result
    );
  }

  [ComImport]
  [Guid("000214E2-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IShellBrowser {
    /// <summary>
    /// GetWindow and ContextSensitiveHelp are the base interface's slots. Interop interfaces don't
    /// inherit, so they come first here.
    /// </summary>
    void GetWindow(out nint hwnd);

    void ContextSensitiveHelp(
      bool enter
    );

    void InsertMenusSB(nint shared, nint widths);

    void SetMenuSB(
      nint shared,
      nint oleMenu,
      nint active
    );

    void RemoveMenusSB(nint shared);

    void SetStatusTextSB(
      [MarshalAs(UnmanagedType.LPWStr)] string text
    );

    void EnableModelessSB(
      bool enable
    );

    void TranslateAcceleratorSB(nint msg, ushort id);

    void BrowseObject(nint pidl, uint flags);

    void GetViewStateStream(uint mode, out nint stream);

    void GetControlWindow(uint id, out nint hwnd);

    void SendControlMsg(
      uint id,
      uint msg,
      nint wParam,
      nint lParam,
      out nint result
    );

    void QueryActiveShellView(
      [MarshalAs(UnmanagedType.IUnknown)] out object view
    );

    void OnViewWindowActive(
      [MarshalAs(UnmanagedType.IUnknown)] object view
    );

    void SetToolbarItems(nint buttons, uint count, uint flags);
  }

  [ComImport]
  [Guid("cde725b0-ccc9-4519-917e-325d72fab4ce")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IFolderView {
    void GetCurrentViewMode(out uint mode);
    void SetCurrentViewMode(uint mode);

    [return: MarshalAs(UnmanagedType.IUnknown)]
    object GetFolder(in Guid riid);

    void Item(int index, out nint pidl);
    void ItemCount(uint flags, out int count);

    void Items(
      uint flags,
      in Guid riid,
      [MarshalAs(UnmanagedType.IUnknown)] out object items
    );

    void GetSelectionMarkedItem(out int item);
    void GetFocusedItem(out int item);
    void GetItemPosition(nint pidl, out POINT point);
    void GetSpacing(ref POINT point);
    void GetDefaultSpacing(out POINT point);

    /// <summary>
    /// Returns S_OK or S_FALSE, which Read tells apart.
    /// </summary>
    [PreserveSig]
    int GetAutoArrange();

    void SelectItem(int item, uint flags);

    void SelectAndPositionItems(
      uint count,
      [MarshalAs(UnmanagedType.LPArray)] nint[] pidls,
      [MarshalAs(UnmanagedType.LPArray)] POINT[] points,
      uint flags
    );
  }

  // The configured icon size and the folder flags live here, not on
  // IFolderView.
  [ComImport]
  [Guid("1af3a467-214f-4298-908e-06b03e0b39f9")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IFolderView2 {
    /// <summary>
    /// The IFolderView members are repeated first so the IFolderView2-only methods sit at the right
    /// slots.
    /// </summary>
    void GetCurrentViewMode(out uint mode);
    void SetCurrentViewMode(uint mode);

    [return: MarshalAs(UnmanagedType.IUnknown)]
    object GetFolder(in Guid riid);

    void Item(int index, out nint pidl);
    void ItemCount(uint flags, out int count);

    void Items(
      uint flags,
      in Guid riid,
      [MarshalAs(UnmanagedType.IUnknown)] out object items
    );

    void GetSelectionMarkedItem(out int item);
    void GetFocusedItem(out int item);
    void GetItemPosition(nint pidl, out POINT point);
    void GetSpacing(ref POINT point);
    void GetDefaultSpacing(out POINT point);

    [PreserveSig]
    int GetAutoArrange();

    void SelectItem(int item, uint flags);

    // Not called through this interface; declared for the slot order only.
    void SelectAndPositionItems(
      uint count,
      nint pidls,
      nint points,
      uint flags
    );

    void SetGroupBy(nint key, int ascending);
    void GetGroupBy(nint key, out int ascending);
    void SetViewProperty(nint pidl, nint key, nint value);
    void GetViewProperty(nint pidl, nint key, nint value);
    void SetTileViewProperties(nint pidl, nint list);
    void SetExtendedTileViewProperties(nint pidl, nint list);
    void SetText(int type, nint text);
    void SetCurrentFolderFlags(uint mask, uint flags);
    void GetCurrentFolderFlags(out uint flags);
    void GetSortColumnCount(out int count);
    void SetSortColumns(nint columns, int count);
    void GetSortColumns(nint columns, int count);
    void GetItem(int item, in Guid riid, out nint result);
    void GetVisibleItem(int start, int previous, out int item);
    void GetSelectedItem(int start, out int item);
    void GetSelection(int noneImpliesFolder, out nint items);
    void GetSelectionState(nint pidl, out uint flags);
    void InvokeVerbOnSelection(nint verb);
    void SetViewModeAndIconSize(int mode, int size);
    void GetViewModeAndIconSize(out int mode, out int size);
  }

  /// <summary>
  /// The service ID for QueryService that reaches the desktop's top-level browser.
  /// </summary>
  static readonly Guid SID_STopLevelBrowser = new(
    "4C96BE40-915C-11CF-99D3-00AA004AE837"
  );

  // STRRET is 272 bytes: a type tag followed by the union of its string
  // forms. Only the tag is declared; StrRetToBufW reads the rest.
  [StructLayout(LayoutKind.Explicit, Size = 272)]
  struct STRRET {
    /// <summary>
    /// Only the tag is declared. The explicit Size keeps the full union's bytes for StrRetToBufW.
    /// </summary>
    [FieldOffset(0)]
    public uint uType;
  }

  [StructLayout(LayoutKind.Sequential)]
  struct POINT {
    public int X;
    public int Y;
  }

  [StructLayout(LayoutKind.Sequential)]
  struct RECT {
    public int left;
    public int top;
    public int right;
    public int bottom;
  }

  // cbSize set to Marshal.SizeOf<MONITORINFO>() before the first call.
  [StructLayout(LayoutKind.Sequential)]
  struct MONITORINFO {
    public uint cbSize;
    public RECT rcMonitor;
    public RECT rcWork;
    public uint dwFlags;
  }

}

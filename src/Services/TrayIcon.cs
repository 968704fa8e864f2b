/*
 * Keeps a notification-area icon and the hidden window it reports to. The constructor registers a
 * window class around the _proc delegate, creates the window, loads the icon and adds it. Every
 * later Shell_NotifyIcon call builds its data with Data, so the window, id, callback message, icon
 * and current tip stay the same. OnMessage routes icon callbacks to the Open and BalloonClicked
 * events or to ShowMenu, which asks BuildMenu for items on each opening. Dispose removes the icon
 * before destroying the window and the icon handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SelviLio.Services;

// A hidden window receives the notification icon's callbacks (NOTIFYICON_VERSION_4): a click or
// keyboard select opens the app, a balloon click is forwarded, and WM_CONTEXTMENU shows a popup
// menu at the cursor position.
internal sealed class TrayIcon : IDisposable {
  /// <summary>
  /// WM_APP_TRAY lies in the WM_APP range and is the callback message placed in every icon data
  /// block.
  /// </summary>
  const int WM_APP_TRAY = 0x8001, WM_NULL = 0, WM_CONTEXTMENU = 0x007B, WM_LBUTTONDBLCLK = 0x0203;
  const int NIN_SELECT = 0x400, NIN_KEYSELECT = 0x401, NIN_BALLOONUSERCLICK = 0x405;
  const int NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
  const int NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4, NIF_INFO = 16, NIF_SHOWTIP = 0x80;
  const int NIIF_USER = 4, NIIF_NOSOUND = 16;

  public event Action? Open, BalloonClicked;
  /// <summary>
  /// Called on each menu opening; null entries become separators, and list index plus one is each
  /// item's command id.
  /// </summary>
  public Func<List<Item>>? BuildMenu;

  /// <summary>
  /// The delegate is held in a field so it is not collected while native code still calls through
  /// its function pointer.
  /// </summary>
  readonly WndProc _proc;
  readonly IntPtr _hwnd, _icon;
  /// <summary>
  /// Zero when registration fails; OnMessage checks this so a zero message never triggers a re-add.
  /// </summary>
  readonly uint _taskbarCreated;
  /// <summary>
  /// SetTip compares against this, so an unchanged tip is not re-sent.
  /// </summary>
  string _tip = "SelviLio";
  /// <summary>
  /// Records whether NIM_ADD succeeded; Dispose only sends NIM_DELETE when it did.
  /// </summary>
  bool _added;

  public TrayIcon(string icoPath) {
    _proc = OnMessage;
    var wc = new WNDCLASSEX { cbSize = Marshal.SizeOf<WNDCLASSEX>(),
      lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
      hInstance = GetModuleHandle(null), lpszClassName = "SelviLioTray" };
    RegisterClassEx(ref wc);
    // Zero size and no style keep the window invisible; it exists only to receive the icon's
    // messages.
    _hwnd = CreateWindowEx(0, "SelviLioTray", "SelviLio tray", 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
    _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
    // If loading fails, _icon stays zero and Dispose skips DestroyIcon.
    _icon = LoadImage(IntPtr.Zero, icoPath, 1 /*IMAGE_ICON*/, GetSystemMetrics(49), GetSystemMetrics(50), 0x10 /*LR_LOADFROMFILE*/);
    Add();
  }

  public void SetTip(string tip) {
    // Keeps 127 characters so the text plus terminator fits the 128-character szTip buffer.
    tip = tip.Length > 127 ? tip[..127] : tip;
    if (tip == _tip) return;
    _tip = tip;
    var d = Data(NIF_TIP | NIF_SHOWTIP);
    Shell_NotifyIcon(NIM_MODIFY, ref d);
  }

  public void Balloon(string title, string text, bool silent = false) {
    var d = Data(NIF_INFO);
    // Limits of 63 and 255 leave room for the terminator in the 64- and 256-character buffers.
    d.szInfoTitle = title.Length > 63 ? title[..63] : title;
    d.szInfo = text.Length > 255 ? text[..255] : text;
    d.dwInfoFlags = NIIF_USER | (silent ? NIIF_NOSOUND : 0);
    Shell_NotifyIcon(NIM_MODIFY, ref d);
  }

  /// <summary>
  /// Owned by the hidden window; MB_SETFOREGROUND and MB_TOPMOST bring it in front, and only Yes
  /// returns true.
  /// </summary>
  public bool Confirm(string text) => MessageBox(_hwnd, text, "SelviLio",
      0x20 /*MB_ICONQUESTION*/ | 0x04 /*MB_YESNO*/ | 0x10000 /*MB_SETFOREGROUND*/ | 0x40000 /*MB_TOPMOST*/) == 6 /*IDYES*/;

  public void Dispose() {
    if (_added) { var d = Data(0); Shell_NotifyIcon(NIM_DELETE, ref d); _added = false; }
    DestroyWindow(_hwnd);
    if (_icon != IntPtr.Zero) DestroyIcon(_icon);
  }

  void Add() {
    var d = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP);
    // Version 4 puts the event code in the low word of lParam, which OnMessage masks out.
    _added = Shell_NotifyIcon(NIM_ADD, ref d);
    d.uVersion = 4;
    Shell_NotifyIcon(NIM_SETVERSION, ref d);
  }

  /// <summary>
  /// uID 1 together with _hwnd identifies the icon, so modify and delete calls reach the icon added
  /// here.
  /// </summary>
  NOTIFYICONDATA Data(int flags) => new() { cbSize = Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = _hwnd,
    uID = 1, uFlags = flags, uCallbackMessage = WM_APP_TRAY, hIcon = _icon, szTip = _tip, szInfo = "", szInfoTitle = "" };

  IntPtr OnMessage(IntPtr h, uint msg, IntPtr w, IntPtr l) {
    if (msg == WM_APP_TRAY) {
      // E.g. lParam 0x0001007B has low word 0x7B, WM_CONTEXTMENU.
      switch ((int)(l.ToInt64() & 0xFFFF)) {
        case WM_LBUTTONDBLCLK: case NIN_SELECT: case NIN_KEYSELECT: Open?.Invoke(); break;
        case NIN_BALLOONUSERCLICK: BalloonClicked?.Invoke(); break;
        case WM_CONTEXTMENU: ShowMenu(); break;
      }
      return IntPtr.Zero;
    }
    // Explorer restarted: add the icon again.
    if (msg == _taskbarCreated && _taskbarCreated != 0) { _added = false; Add(); }
    // Everything else, including TaskbarCreated after the re-add, gets default handling.
    return DefWindowProc(h, msg, w, l);
  }

  void ShowMenu() {
    var items = BuildMenu?.Invoke();
    if (items == null) return;
    // Ids start at 1 because TrackPopupMenuEx returns 0 when nothing is chosen.
    var menu = CreatePopupMenu();
    for (var i = 0; i < items.Count; i++) {
      var it = items[i];
      if (it == null) AppendMenu(menu, 0x800 /*MF_SEPARATOR*/, 0, null);
      else {
        AppendMenu(menu, it.Enabled ? 0 : 0x1 /*MF_GRAYED*/, i + 1, it.Text);
        if (it.IsDefault) SetMenuDefaultItem(menu, i + 1, false);
      }
    }
    GetCursorPos(out var p);
    // The menu window must be in the foreground, or clicking elsewhere would not close the menu.
    SetForegroundWindow(_hwnd);
    // With RETURNCMD the chosen id is returned directly instead of being posted as WM_COMMAND.
    var cmd = TrackPopupMenuEx(menu, 0x102 /*RIGHTBUTTON|RETURNCMD*/, p.X, p.Y, _hwnd, IntPtr.Zero);
    // Posting WM_NULL lets the menu dismiss properly.
    PostMessage(_hwnd, WM_NULL, IntPtr.Zero, IntPtr.Zero);
    DestroyMenu(menu);
    // The action runs after the menu is destroyed; e.g. cmd 3 calls items[2].OnClick.
    if (cmd > 0 && cmd <= items.Count) items[cmd - 1]?.OnClick?.Invoke();
  }

  public sealed record Item(string Text, Action OnClick, bool Enabled = true, bool IsDefault = false);

  /// <summary>
  /// Field order and buffer sizes mirror the native structure; SetTip and Balloon truncate to these
  /// SizeConst limits.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct NOTIFYICONDATA {
    public int cbSize; public IntPtr hWnd; public int uID, uFlags, uCallbackMessage; public IntPtr hIcon;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip; public int dwState, dwStateMask;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo; public int uVersion;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle; public int dwInfoFlags;
    public Guid guidItem; public IntPtr hBalloonIcon;
  }
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct WNDCLASSEX {
    public int cbSize, style; public IntPtr lpfnWndProc; public int cbClsExtra, cbWndExtra;
    public IntPtr hInstance, hIcon, hCursor, hbrBackground;
    public string lpszMenuName, lpszClassName; public IntPtr hIconSm;
  }
  struct POINT { public int X, Y; }
  delegate IntPtr WndProc(IntPtr h, uint msg, IntPtr w, IntPtr l);

  [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern bool Shell_NotifyIcon(int msg, ref NOTIFYICONDATA d);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern ushort RegisterClassEx(ref WNDCLASSEX c);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr CreateWindowEx(int ex, string cls, string name,
      int style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
  [DllImport("user32.dll")] static extern IntPtr DefWindowProc(IntPtr h, uint msg, IntPtr w, IntPtr l);
  [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr h);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterWindowMessage(string s);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr LoadImage(IntPtr inst, string name,
      uint type, int cx, int cy, uint flags);
  [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);
  [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
  [DllImport("user32.dll")] static extern IntPtr CreatePopupMenu();
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool AppendMenu(IntPtr m, int flags, int id, string? text);
  [DllImport("user32.dll")] static extern bool SetMenuDefaultItem(IntPtr m, int id, bool byPos);
  [DllImport("user32.dll")] static extern int TrackPopupMenuEx(IntPtr m, int flags, int x, int y, IntPtr h, IntPtr tpm);
  [DllImport("user32.dll")] static extern bool DestroyMenu(IntPtr m);
  [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
  [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
  [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int MessageBox(IntPtr h, string text, string caption, uint type);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string? name);
}

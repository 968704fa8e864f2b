/*
 * Drives the taskbar button's progress indicator through the shell's taskbar list COM object. Set
 * creates and initialises that object on first use, sends the state only when it differs from the
 * last one sent, and sends the value only in Normal or Paused state. Any exception discards the
 * object, so the next call creates it again.
 */
using System;
using System.Runtime.InteropServices;

namespace SelviLio.Services;

// Shows progress on the window's taskbar button through ITaskbarList3; progress is in tenths
// of a percent and only re-sent when the state or value changes.
internal sealed class TaskbarProgress {
  public enum State { None = 0, Indeterminate = 1, Normal = 2, Paused = 8 }

  [ComImport, Guid("56fdf344-fd6d-11d0-958a-006097c9a090"), ClassInterface(ClassInterfaceType.None)]
  class TaskbarList { }

  /// <summary>
  /// COM calls go by method order, so every slot must stay declared in this order even though only
  /// three are called.
  /// </summary>
  [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface ITaskbarList3 {
    void HrInit();
    void AddTab(IntPtr h);
    void DeleteTab(IntPtr h);
    void ActivateTab(IntPtr h);
    void SetActiveAlt(IntPtr h);
    void MarkFullscreenWindow(IntPtr h, [MarshalAs(UnmanagedType.Bool)] bool full);
    void SetProgressValue(IntPtr h, ulong done, ulong total);
    void SetProgressState(IntPtr h, int flags);
  }

  ITaskbarList3? _list;
  State _state;
  /// <summary>
  /// -1 never equals a rounded value, so the first Normal or Paused call always sends one; a state
  /// change resets it for the same reason.
  /// </summary>
  int _pct = -1;

  public void Set(IntPtr hwnd, State state, double pct = 0) {
    try {
      if (_list == null) { _list = (ITaskbarList3)new TaskbarList(); _list.HrInit(); }
      // E.g. 42.37 becomes 424, sent as 424 of 1000.
      var p = (int)Math.Round(pct * 10);
      if (state != _state) { _list.SetProgressState(hwnd, (int)state); _state = state; _pct = -1; }
      if ((state == State.Normal || state == State.Paused) && p != _pct) { _list.SetProgressValue(hwnd, (ulong)p, 1000); _pct = p; }
    } catch { _list = null; }
  }
}

/*
 * Builds a subtitle-track menu for a LibVLCSharp player and pushes a subtitle margin into native
 * libvlccore objects. Dim and Fill both read tracks through Tracks, so the button dims and the
 * menu shows a placeholder in the same cases. Fill hands each raw track name to Label with one
 * dictionary per rebuild, so repeated names get numbered. SetMargin shares the static _noNative
 * flag across every call; once it is set, the native path is skipped and nothing here clears it
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using LibVLCSharp.Shared;
using LibVLCSharp.Shared.Structures;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelviLio.Services;

public static class SubtitleMenu {
  private const int VarInteger = 0x30; // VLC_VAR_INTEGER

  /// <summary>
  /// Set when the native library or an entry point is missing, or when a child list's count or
  /// array looks unreadable.
  /// </summary>
  static bool _noNative;

  [DllImport("libvlccore", CallingConvention = CallingConvention.Cdecl)]
  static extern nint vlc_list_children(nint obj);
  [DllImport("libvlccore", CallingConvention = CallingConvention.Cdecl)]
  static extern void vlc_list_release(nint list);
  [DllImport("libvlccore", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
  static extern int var_Type(nint obj, string name);
  [DllImport("libvlccore", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
  static extern int var_SetChecked(nint obj, string name, int type, long value);

  // Walks the player's child objects and sets the "sub-margin" variable on those that have it.
  // Disabled for good once the native library or its entry points are missing.
  public static void SetMargin(MediaPlayer mp, int px) {
    if (mp == null || _noNative || mp.NativeReference == IntPtr.Zero)
      return;
    // Negative margins are clamped to 0 before the walk, which starts at depth 0 on the player's
    // native handle.
    try { SetMargin(mp.NativeReference, Math.Max(0, px), 0); }
    catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { _noNative = true; }
  }

  /// <summary>
  /// A child that reports the variable gets the value and is not descended into; any other child is
  /// recursed into while depth &lt; 2, so objects up to three levels below the player are checked.
  /// </summary>
  static void SetMargin(nint obj, long px, int depth) {
    var lst = vlc_list_children(obj);
    if (lst == IntPtr.Zero)
      return;
    try {
      // The count is read at byte offset 4 and the child-array pointer at offset 8 of the returned
      // list.
      var n = Marshal.ReadInt32(lst, 4);
      var ch = Marshal.ReadIntPtr(lst, 8);
      // Stops rather than indexing into a list whose count is outside 0..4096 or whose array is
      // null with a non-zero count.
      if (n < 0 || n > 4096 || (n > 0 && ch == IntPtr.Zero)) {
        _noNative = true;
        return;
      }
      for (var i = 0; i < n; i++) {
        var o = Marshal.ReadIntPtr(ch, i * sizeof(long));
        // A non-zero type is taken to mean this object carries "sub-margin".
        if (var_Type(o, "sub-margin") != 0)
          var_SetChecked(o, "sub-margin", VarInteger, px);
        else if (depth < 2)
          SetMargin(o, px, depth + 1);
      }
    }
    finally { vlc_list_release(lst); }
  }

  /// <summary>
  /// The id -1 entry is left out because Fill offers "Turn subtitles off" separately; a null player
  /// gives an empty array.
  /// </summary>
  static TrackDescription[] Tracks(MediaPlayer? mp)
    => mp == null ? [] : [.. mp.SpuDescription.Where(t => t.Id != -1)];

  public static void Dim(Button btn, MediaPlayer mp) {
    if (btn != null)
      btn.Opacity = Tracks(mp).Length == 0 ? 0.45 : 1;
  }

  /// <summary>
  /// The flyout is rebuilt from scratch on each call, so stale items never survive.
  /// </summary>
  public static void Fill(MenuFlyout flyout, MediaPlayer mp, Action<string> osd) {
    flyout.Items.Clear();
    var tracks = Tracks(mp);
    if (mp == null || tracks.Length == 0) {
      flyout.Items.Add(new MenuFlyoutItem { Text = "No subtitles available", IsEnabled = false });
      return;
    }
    // Read once, so the check mark and the off item reflect the selection at build time.
    var curr = mp.Spu;
    var used = new Dictionary<string, int>();
    foreach (var t in tracks) {
      var (id, name) = (t.Id, Label(t.Name, used));
      var item = new MenuFlyoutItem {
        Text = name,
        Icon = curr == id ? new FontIcon { Glyph = "\uE73E"/*Check*/ } : null
      };
      // id and name are per-iteration locals, so each click selects its own track.
      item.Click += delegate { mp.SetSpu(id); osd($"Subtitles: {name}"); };
      flyout.Items.Add(item);
    }
    if (curr != -1) {
      flyout.Items.Add(new MenuFlyoutSeparator());
      var none = new MenuFlyoutItem { Text = "Turn subtitles off" };
      none.Click += delegate { mp.SetSpu(-1); osd("Subtitles off"); };
      flyout.Items.Add(none);
    }
  }

  /// <summary>
  /// Takes the last bracketed text at the end of the name, e.g. "Track 1 - [English]" gives
  /// "English"; a second "English" gives "English 2"; null or blank gives "Subtitles".
  /// </summary>
  public static string Label(string? raw, Dictionary<string, int> used) {
    var m = Regex.Match(raw ?? "", @"\[([^\]]+)\]\s*$");
    var v = (m.Success ? m.Groups[1].Value : raw ?? "").Trim();
    if (v.Length == 0) v = "Subtitles";
    used[v] = used.GetValueOrDefault(v) + 1;
    return used[v] == 1 ? v : $"{v} {used[v]}";
  }
}

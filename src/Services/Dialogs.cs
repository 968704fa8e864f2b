using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

namespace SelviLio.Services;

// Only one ContentDialog may be open at a time; a request while one is open is dropped.
public static class Dialogs {
  static bool _open;
  public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog) {
    // A second request returns None at once without showing anything.
    if (_open) return ContentDialogResult.None;
    _open = true;
    // A COMException from showing also yields None. The finally block always clears the flag.
    try { return await dialog.ShowAsync(); }
    catch (COMException) { return ContentDialogResult.None; }
    finally { _open = false; }
  }
}

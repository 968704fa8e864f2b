using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppLifecycle;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using WinRT;

namespace SelviLio;

/// <summary>
/// Entry point with single-instance control. A second launch hands its
/// activation to the running instance and exits; otherwise the XAML
/// application is started with a DispatcherQueueSynchronizationContext
/// on the UI thread.
/// </summary>
public static class Program
{
    /// <summary>
    /// Initializes the C#/WinRT COM wrappers, decides whether this launch
    /// should be redirected, and starts the application if not.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        ComWrappersSupport.InitializeComWrappers();

        if (!DecideRedirection())
        {
            Microsoft.UI.Xaml.Application.Start(p =>
            {
                // Bind a synchronization context to the UI thread's dispatcher queue
                // before the application object is created.
                SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                _ = new App();
            });
        }
        return 0;
    }

    // Single-instance registration. The first instance to register the
    // key becomes the main instance and listens for Activated, which just
    // raises its window. Any later instance redirects its activation
    // arguments to the main instance and stops. Returning false means we
    // proceed to launch the UI; any failure also falls back to launching.
    private static bool DecideRedirection()
    {
        try
        {
            var activationArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
            // The first process to register this key becomes the key instance; every later launch
            // gets that same instance back with IsCurrent false.
            var keyInstance = AppInstance.FindOrRegisterForKey("SelviLio-main");

            if (keyInstance.IsCurrent)
            {
                // Subscribe only in the key instance, since it is the one that receives redirected
                // activations.
                keyInstance.Activated += OnActivated;
                return false;
            }

            RedirectActivationTo(activationArgs, keyInstance);
            return true;
        }
        catch
        {
            // Any failure falls back to launching the UI, which may leave two instances running.
            return false;
        }
    }

    private static void OnActivated(object? sender, AppActivationArguments args)
    {
        var w = App.Main;
        // Activated is not raised on the UI thread, so the window is raised through its dispatcher
        // queue; a null App.Main means no window exists yet and the request is dropped.
        w?.DispatcherQueue.TryEnqueue(() => w.BringToFront());
    }

    // Blocks the calling thread until the key instance has taken the
    // activation, so this process does not exit before the redirect lands.
    private static void RedirectActivationTo(AppActivationArguments args, AppInstance keyInstance)
    {
        using var redirectDone = new System.Threading.Semaphore(0, 1);
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // RedirectActivationToAsync runs on a pool thread so the STA main thread only
                // blocks on the semaphore; if the redirect throws, the Wait rethrows on this task
                // and the finally still releases.
                keyInstance.RedirectActivationToAsync(args).AsTask().Wait();
            }
            finally
            {
                redirectDone.Release();
            }
        });
        // Without this wait Main would return and the process could exit before the key instance
        // received the arguments.
        redirectDone.WaitOne();
    }
}

/* Stand-in for the Windows App Runtime's native Microsoft.WindowsAppRuntime.dll, for test runs off
 * Windows only. The app's module initializer (src/WinRT/SelviLioGenericHelpers/winrt.generated.cs)
 * calls WindowsAppRuntime_EnsureIsLoaded() before any other code runs; on Windows the real runtime
 * answers. The test project builds this file as libMicrosoft.WindowsAppRuntime.dll.so so that the
 * call succeeds on Linux. It loads nothing: like the real function, it returns S_OK (0). */
int WindowsAppRuntime_EnsureIsLoaded(void)
{
    return 0;
}

/*
 * Windows helpers for the station window. KeepScreenOn sets the thread execution state to block
 * display and system sleep. ApplyKiosk switches a WPF window between borderless topmost fullscreen
 * and a normal resizable window. EnsureAutostartAsync asks StartupTask to enable launch at sign-in
 * and logs the result. The three methods share no state.
 */
using System.Runtime.InteropServices;
using System.Windows; using System.Windows.Interop; using Garvora.Core.Support;

namespace ValnoRen.Platform;

/// <summary>Экран не гаснет и не лочится во время работы, если включено; полноэкранный без рамки
/// в киоск-режиме; автозапуск при входе — через платформенный StartupTask (не пакет — только запись в лог).</summary>
public static class ScreenPlatform
{
    [Flags] private enum ExecutionState : uint
    {
        SystemRequired = 0x00000001,
        DisplayRequired = 0x00000002,
        Continuous = 0x80000000,
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(ExecutionState flags);

    public static void KeepScreenOn(bool on)
    {
        try
        {
            // Passing Continuous alone clears the display and system requirements set earlier; any
            // failure of the native call is swallowed.
            SetThreadExecutionState(on
                ? ExecutionState.Continuous | ExecutionState.DisplayRequired | ExecutionState.SystemRequired
                : ExecutionState.Continuous);
        }
        catch { }
    }

    public static void ApplyKiosk(Window w, bool on)
    {
        if (on)
        {
            w.WindowState = WindowState.Normal;
            w.WindowStyle = WindowStyle.None;
            w.ResizeMode = ResizeMode.NoResize;
            w.Topmost = true;
            w.WindowState = WindowState.Maximized;
        }
        else
        {
            w.Topmost = false;
            w.WindowStyle = WindowStyle.SingleBorderWindow;
            w.ResizeMode = ResizeMode.CanResize;
            w.WindowState = WindowState.Maximized;
        }
    }

    /// <summary>Идемпотентно просит систему запускать станцию при входе в Windows.</summary>
    public static async Task EnsureAutostartAsync(string taskId, ICoreLog? log)
    {
        try
        {
            Windows.ApplicationModel.StartupTask task = await Windows.ApplicationModel.StartupTask.GetAsync(taskId);
            // Enabling is requested only from the Disabled state; every other state is just
            // logged, so repeated calls are harmless.
            if (task.State == Windows.ApplicationModel.StartupTaskState.Disabled)
            {
                Windows.ApplicationModel.StartupTaskState result = await task.RequestEnableAsync();
                log?.Info("autostart", $"startupTask {taskId}: {result}");
            }
            else log?.Info("autostart", $"startupTask {taskId}: {task.State}");
        }
        catch (Exception ex)
        {
            // Failures, such as running without a package, are logged by exception type only and
            // are not rethrown.
            log?.Info("autostart", "startupTask недоступна (не пакет MSIX?): " + ex.GetType().Name);
        }
    }
}

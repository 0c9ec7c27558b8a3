/*
 * Windows window and power helpers: they toggle a borderless topmost fullscreen window, ask the OS
 * to keep the display and system awake, and request MSIX startup-task autostart, logging the
 * outcome.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace ValnoRen.Platform;

/// <summary>
/// Windows-специфичное поведение: киоск-режим окна; экран не гаснет; автозапуск.
/// </summary>
public static class ScreenPlatform
{
    [Flags]
    private enum ExecutionState : uint
    {
        SystemRequired = 0x00000001,
        DisplayRequired = 0x00000002,
        Continuous = 0x80000000
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(ExecutionState flags);

    /// <summary>Киоск-окно (полный экран без рамки) или обычное окно.</summary>
    public static void ApplyKiosk(Window w, bool on)
    {
        if (on)
        {
            // Dropping to Normal first and maximizing only after the style change makes the
            // maximized bounds get computed for the borderless window.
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

    /// <summary>Не даём дисплею и системе уснуть.</summary>
    public static void KeepScreenOn(bool on)
    {
        // Continuous makes the flags persist until the next call, and passing Continuous alone
        // clears the awake requirement. Failures are ignored.
        try { SetThreadExecutionState(on ? ExecutionState.Continuous | ExecutionState.SystemRequired | ExecutionState.DisplayRequired : ExecutionState.Continuous); }
        catch (Exception) { }
    }

    /// <summary>Включает автозапуск через <c>StartupTask</c> (пакет MSIX).</summary>
    public static async Task EnsureAutostartAsync(string taskId, Garvora.Core.Support.ICoreLog? log)
    {
        // Any failure, for example outside an MSIX package, is logged by its exception type name
        // instead of being thrown.
        try
        {
            var task = await Windows.ApplicationModel.StartupTask.GetAsync(taskId);
            // Enabling is requested only from Disabled; other states, such as one the user set,
            // are only logged.
            if (task.State == Windows.ApplicationModel.StartupTaskState.Disabled)
            {
                var result = await task.RequestEnableAsync();
                log?.Info("autostart", $"startupTask {taskId}: {result}");
            }
            else log?.Info("autostart", $"startupTask {taskId}: {task.State}");
        }
        catch (Exception ex) { log?.Info("autostart", "startupTask недоступна (не пакет MSIX?): " + ex.GetType().Name); }
    }
}

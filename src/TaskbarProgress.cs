using System;
using System.Runtime.InteropServices;

namespace SelteDex;

/// <summary>Progress states of a taskbar button: the Windows shell's TBPFLAG values, handed to it as they are.</summary>
public enum TaskbarState
{
    Indeterminate = 0x1,
    Normal = 0x2,
    Error = 0x4,
}

/// <summary>
/// Shows progress on the window's Windows taskbar button through the shell's ITaskbarList3. Where there
/// is no taskbar to talk to (another OS, a handle of 0, a shell that won't create the object) it does
/// nothing, so the installer runs the same everywhere.
/// </summary>
public class TaskbarProgress
{
    private ITaskbarList3? _taskbar;
    private bool _created;

    /// <summary>Sets the button's state and, for Normal and Error, its value out of 100.</summary>
    public void Set(nint hwnd, double value, TaskbarState state)
    {
        var taskbar = Taskbar(hwnd);
        if (taskbar is null) return;
        // A value set while indeterminate switches the button to Normal, so the value goes first.
        if (state is TaskbarState.Normal or TaskbarState.Error)
            taskbar.SetProgressValue(hwnd, (ulong)Math.Clamp(value, 0, 100), 100);
        taskbar.SetProgressState(hwnd, (int)state);
    }

    /// <summary>Takes the progress off the button (TBPF_NOPROGRESS).</summary>
    public void Clear(nint hwnd) => Taskbar(hwnd)?.SetProgressState(hwnd, 0);

    private ITaskbarList3? Taskbar(nint hwnd)
    {
        if (hwnd == 0 || !OperatingSystem.IsWindows()) return null;
        if (!_created)
        {
            _created = true;
            try
            {
                var type = Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11D0-958A-006097C9A090"));
                _taskbar = type is null ? null : Activator.CreateInstance(type) as ITaskbarList3;
                _taskbar?.HrInit();
            }
            catch (Exception)
            {
                _taskbar = null;
            }
        }
        return _taskbar;
    }

    // Declared in vtable order: ITaskbarList, then ITaskbarList2, then the ITaskbarList3 methods used here.
    [ComImport, Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(nint hwnd);
        void DeleteTab(nint hwnd);
        void ActivateTab(nint hwnd);
        void SetActiveAlt(nint hwnd);
        void MarkFullscreenWindow(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(nint hwnd, ulong completed, ulong total);
        void SetProgressState(nint hwnd, int state);
    }
}

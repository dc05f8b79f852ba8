/*
 * Window-level enums for the interface mode and which timeline thumb is being dragged, plus
 * sequential structs shaped like Win32 RECT and MONITORINFO.
 */
using System.Runtime.InteropServices;

namespace GlassVideoPlayer;

internal enum UiMode
{
    AutoByMouse,
    PauseOnly,
    MaximalPlayer,
    Premium
}

internal enum TimelineDragMode
{
    None,
    Playback,
    MarkerA,
    MarkerB
}

[StructLayout(LayoutKind.Sequential)]
internal struct RectStruct
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

[StructLayout(LayoutKind.Sequential)]
internal struct MonitorInfo
{
    public int CbSize;
    public RectStruct RcMonitor;
    public RectStruct RcWork;
    public int DwFlags;

    public MonitorInfo()
    {
        // MONITORINFO requires cbSize to hold the struct size before the call, so the constructor
        // fills it in.
        CbSize = Marshal.SizeOf<MonitorInfo>();
    }
}

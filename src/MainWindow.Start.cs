using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace GlassVideoPlayer;

public partial class MainWindow
{
    private string _playbackProxyCacheDirectory = string.Empty;
    private int _primaryGraphRebuildSerial = -1;
    private readonly double[] _rates = { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0, 3.0, 4.0 };
    private int _rateIndex = 3;
    private double _zoom = 1;
    private readonly DispatcherTimer _indicatorTimer = new();
    private readonly DispatcherTimer _uiTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly DispatcherTimer _playbackUiTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private readonly Stopwatch _telemetryClock = Stopwatch.StartNew();
    private readonly PlaybackTelemetry _playbackTelemetry = new();
    private readonly Process _currentProcess = Process.GetCurrentProcess();
    private FrameworkElement[] _draggablePanels = Array.Empty<FrameworkElement>();
    private DateTime _lastMouseMove;
    private DateTime _lastPausedFrameRefresh;
    private DateTime _lastPlaybackCheckpointUtc;
    private DateTime _audioLastHardSeekUtc;
    private DateTime _audioLastSyncCheckUtc;
    private DateTime _audioResyncNotBeforeUtc;
    private DateTime _audioStartupStartedUtc;
    private DateTime _audioStartupLastSampleUtc;
    private bool _mouseInside;
    private bool _videoBrightnessEnabled;
    private bool _subtitlesEnabled;
    private readonly AudioTrackController _audioTracks = new();
    private List<SubtitleTrackOption> _subtitleTracks = new();
    private TaskCompletionSource<bool>? _primaryRestartCompletion;
}

/*
 * Feeds LibVLC's decoded video into a WPF surface through memory callbacks: the player decodes
 * each picture into one of three pinned, 32-byte-aligned managed buffers, and the UI dispatcher
 * later hands the newest finished buffer to the surface. LockVideo and DisplayVideo run on
 * LibVLC's threads and PresentLatestFrame runs on the surface's dispatcher; all slot flags, sizes
 * and counters are shared under one lock. Configure must run before pictures arrive, because
 * LockVideo returns a null buffer until a discard buffer exists. When every slot is taken,
 * pictures go to the discard buffer and are never shown, and a failed presentation is retried by a
 * 16 ms timer.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;
using LibVLCSharp.Shared;

namespace GlassVideoPlayer;

internal sealed class LibVlcWpfFramePresenter : IDisposable {
    /// <summary>
    /// Number of slots that can hold decoded pictures at once; when all are taken, LockVideo falls
    /// back to the discard buffer.
    /// </summary>
    private const int PresentationBufferCount = 3;
    private const int BytesPerPixel = 4;
    /// <summary>
    /// Stride and buffer start are rounded up to this, which must be a power of two for the masks
    /// in Align to work.
    /// </summary>
    private const int BufferAlignment = 32;

    private readonly MediaPlayer _mediaPlayer;
    private readonly VideoFrameSurface _surface;
    /// <summary>
    /// Kept in fields so the delegates handed to native code stay referenced for as long as the
    /// presenter lives.
    /// </summary>
    private readonly MediaPlayer.LibVLCVideoLockCb _lockCallback;
    private readonly MediaPlayer.LibVLCVideoDisplayCb _displayCallback;
    private readonly object _gate = new();
    private readonly DispatcherTimer _presentationRetryTimer;
    /// <summary>
    /// The slot array and discard buffer are replaced together by Configure and emptied by
    /// ReleaseFrameBuffers, always under _gate.
    /// </summary>
    private FrameSlot[] _presentationBuffers = Array.Empty<FrameSlot>();
    private FrameSlot? _discardBuffer;
    private int _width;
    private int _height;
    private int _stride;
    private int _bufferSize;
    /// <summary>
    /// Increases once per displayed picture, so a higher Sequence on a slot marks a newer frame; 0
    /// on a slot means not displayed yet.
    /// </summary>
    private long _frameSequence;
    private int _lockCalls;
    private int _displayCalls;
    private long _presentedFrames;
    /// <summary>
    /// True while a PresentLatestFrame call is queued or running, so DisplayVideo posts only one at
    /// a time.
    /// </summary>
    private bool _renderQueued;
    private bool _disposed;

    public LibVlcWpfFramePresenter(MediaPlayer mediaPlayer, VideoFrameSurface surface) {
        _mediaPlayer = mediaPlayer ?? throw new ArgumentNullException(nameof(mediaPlayer));
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _lockCallback = LockVideo;
        _displayCallback = DisplayVideo;
        // Created on the surface's dispatcher so Tick, and the presentation it queues, run on the
        // UI thread.
        _presentationRetryTimer = new DispatcherTimer(DispatcherPriority.Background, _surface.Dispatcher) {
            Interval = TimeSpan.FromMilliseconds(16),
        };
        _presentationRetryTimer.Tick += PresentationRetryTimer_Tick;
        // No unlock callback is passed; the display callback alone tells when a picture is
        // finished.
        _mediaPlayer.SetVideoCallbacks(_lockCallback, null, _displayCallback);
    }

    public event EventHandler<VideoFramePresentedEventArgs>? FramePresented;

    public int VideoWidth {
        get { lock (_gate) return _width; }
    }

    public int VideoHeight {
        get { lock (_gate) return _height; }
    }

    public long PresentedFrameCount {
        get { lock (_gate) return _presentedFrames; }
    }

    public void Configure(int width, int height) {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (width <= 0 || height <= 0 || width > 16384 || height > 16384) {
            throw new ArgumentOutOfRangeException(nameof(width), "Недопустимый размер видеокадра.");
        }
        // Example: width 1001 gives 4004 bytes per row, rounded up to a stride of 4032; with
        // height 10 each buffer holds 40320 bytes. checked turns overflow into an exception before
        // anything is allocated.
        int stride = Align(checked(width * BytesPerPixel), BufferAlignment);
        int bufferSize = checked(stride * height);
        FrameSlot[] presentationBuffers = Enumerable.Range(0, PresentationBufferCount)
            .Select(_ => new FrameSlot(bufferSize, BufferAlignment))
            .ToArray();
        FrameSlot discardBuffer = new(bufferSize, BufferAlignment);
        // Buffers are built before the lock and swapped in only after SetVideoFormat succeeds; if
        // it throws, they are freed and the previous buffers stay in place.
        try {
            _mediaPlayer.SetVideoFormat("RV32", (uint)width, (uint)height, (uint)stride);
            lock (_gate) {
                // Old buffers are unpinned under the lock, so LockVideo cannot hand out one of
                // their pointers after the swap.
                ReleaseFrameBuffers();
                _presentationBuffers = presentationBuffers;
                _discardBuffer = discardBuffer;
                _width = width;
                _height = height;
                _stride = stride;
                _bufferSize = bufferSize;
                _frameSequence = 0;
                _lockCalls = 0;
                _displayCalls = 0;
                _presentedFrames = 0;
            }
            PlaybackDiagnostics.Info("video-frame", "format.configured",
                ("width", width),
                ("height", height),
                ("stride", stride));
        } catch {
            foreach (FrameSlot slot in presentationBuffers) {
                slot.Dispose();
            }
            discardBuffer.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs on a LibVLC thread for each picture: marks the chosen slot Busy, not Ready and Sequence
    /// 0, writes its address into the first plane, and returns that same address as the picture id
    /// that DisplayVideo later receives.
    /// </summary>
    private IntPtr LockVideo(IntPtr opaque, IntPtr planes) {
        lock (_gate) {
            if (_disposed || _discardBuffer == null) {
                return IntPtr.Zero;
            }
            if (++_lockCalls == 1) {
                PlaybackDiagnostics.Info("video-frame", "lock.first");
            }
            FrameSlot? selected = null;
            foreach (FrameSlot candidate in _presentationBuffers) {
                if (!candidate.Busy) {
                    selected = candidate;
                    break;
                }
            }
            // A picture that was locked and never displayed (a dropped late frame) gives its slot back.
            selected ??= _presentationBuffers.FirstOrDefault(candidate => !candidate.Ready && candidate.Sequence == 0);
            // With no slot to reuse, the picture is decoded into the discard buffer; DisplayVideo
            // finds no slot with that pointer and drops it.
            if (selected == null) {
                Marshal.WriteIntPtr(planes, _discardBuffer.Pointer);
                return _discardBuffer.Pointer;
            }
            selected.Busy = true;
            selected.Ready = false;
            selected.Sequence = 0;
            Marshal.WriteIntPtr(planes, selected.Pointer);
            return selected.Pointer;
        }
    }

    /// <summary>
    /// Matches the picture id against slot pointers, stamps the slot with the next sequence and
    /// marks it Ready; only a frame arriving while no presentation is queued posts a new one.
    /// </summary>
    private void DisplayVideo(IntPtr opaque, IntPtr picture) {
        bool queueRender = false;
        lock (_gate) {
            if (_disposed || picture == IntPtr.Zero || _bufferSize <= 0) {
                return;
            }
            if (++_displayCalls == 1) {
                PlaybackDiagnostics.Info("video-frame", "display.first");
            }
            FrameSlot? frame = null;
            foreach (FrameSlot candidate in _presentationBuffers) {
                if (candidate.Pointer == picture) {
                    frame = candidate;
                    break;
                }
            }
            if (frame == null) {
                return;
            }
            frame.Sequence = ++_frameSequence;
            frame.Ready = true;
            if (!_renderQueued) {
                _renderQueued = true;
                queueRender = true;
            }
        }
        // Posting happens outside the lock, so the decoder thread holds _gate only for the flag
        // updates.
        if (queueRender) {
            QueueLatestFrame();
        }
    }

    private void QueueLatestFrame() {
        if (_surface.Dispatcher.HasShutdownStarted) {
            return;
        }
        _surface.Dispatcher.BeginInvoke(new Action(PresentLatestFrame),
            DispatcherPriority.Render);
    }

    private void PresentationRetryTimer_Tick(object? sender, EventArgs e) {
        _presentationRetryTimer.Stop();
        QueueLatestFrame();
    }

    /// <summary>
    /// Drops every displayed but unshown frame and frees its slot; a slot still being decoded into,
    /// or being presented (Ready already false), keeps its flags.
    /// </summary>
    public void ClearPendingFrames() {
        _presentationRetryTimer.Stop();
        lock (_gate) {
            _renderQueued = false;
            foreach (FrameSlot slot in _presentationBuffers) {
                if (slot.Ready) {
                    slot.Ready = false;
                    slot.Busy = false;
                }
            }
        }
    }

    /// <summary>
    /// Runs on the UI dispatcher: picks the Ready slot with the highest Sequence, frees older Ready
    /// slots so the decoder can reuse them, then presents outside the lock. Example: slots with
    /// Sequence 4 and 6 both Ready gives 6 shown and 4 freed.
    /// </summary>
    private void PresentLatestFrame() {
        FrameSlot? slot;
        int width;
        int height;
        int stride;
        lock (_gate) {
            if (_disposed) {
                _renderQueued = false;
                return;
            }
            slot = null;
            foreach (FrameSlot candidate in _presentationBuffers) {
                if (candidate.Ready && (slot == null || candidate.Sequence > slot.Sequence)) {
                    slot = candidate;
                }
            }
            foreach (FrameSlot candidate in _presentationBuffers) {
                if (!ReferenceEquals(candidate, slot) && candidate.Ready) {
                    candidate.Ready = false;
                    candidate.Busy = false;
                }
            }
            if (slot == null) {
                _renderQueued = false;
                return;
            }
            // Ready is cleared but Busy and the nonzero Sequence stay, so neither LockVideo nor
            // another pass can take or free the slot while the surface reads it.
            slot.Ready = false;
            width = _width;
            height = _height;
            stride = _stride;
        }

        bool presented = false;
        try {
            // slot.Offset skips the bytes before the aligned start inside the pinned array.
            presented = _surface.PresentFrame(slot.Pixels, width, height, stride, slot.Offset);
            if (presented) {
                lock (_gate) {
                    _presentedFrames++;
                }
                FramePresented?.Invoke(this, new VideoFramePresentedEventArgs(width, height));
            }
        } finally {
            bool queueRetry = false;
            lock (_gate) {
                // A shown slot becomes free; an unshown one stays Ready and Busy, so the next pass
                // retries it unless a newer frame wins.
                slot.Ready = !presented;
                slot.Busy = !presented;
                _renderQueued = false;
                bool hasPendingFrame = false;
                foreach (FrameSlot candidate in _presentationBuffers) {
                    if (candidate.Ready) {
                        hasPendingFrame = true;
                        break;
                    }
                }
                if (!_disposed && !_renderQueued && hasPendingFrame) {
                    _renderQueued = true;
                    queueRetry = true;
                }
            }
            // After a success, remaining frames are posted at once; after a failure, the 16 ms
            // timer delays the retry instead of re-posting immediately.
            if (queueRetry) {
                if (presented) {
                    QueueLatestFrame();
                } else {
                    _presentationRetryTimer.Start();
                }
            }
        }
    }

    private void ReleaseFrameBuffers() {
        foreach (FrameSlot slot in _presentationBuffers) {
            slot.Dispose();
        }
        _discardBuffer?.Dispose();
        _presentationBuffers = Array.Empty<FrameSlot>();
        _discardBuffer = null;
    }

    /// <summary>
    /// Rounds up to the next multiple of a power-of-two alignment, e.g. 4004 with 32 gives 4032.
    /// </summary>
    private static int Align(int value, int alignment) => checked(value + alignment - 1 & ~(alignment - 1));

    /// <summary>
    /// Same rounding on an address; each slot allocates alignment - 1 spare bytes so the rounded
    /// address still leaves bufferSize bytes inside the array.
    /// </summary>
    private static IntPtr Align(IntPtr pointer, int alignment) {
        long raw = pointer.ToInt64();
        return new IntPtr(raw + alignment - 1 & ~((long)alignment - 1));
    }

    /// <summary>
    /// Buffers are released under the lock after _disposed is set, so later lock and display
    /// callbacks return early instead of touching freed slots.
    /// </summary>
    public void Dispose() {
        lock (_gate) {
            if (_disposed) {
                return;
            }
            _disposed = true;
            ReleaseFrameBuffers();
        }
        _presentationRetryTimer.Stop();
        _presentationRetryTimer.Tick -= PresentationRetryTimer_Tick;
        _surface.ClearFrame();
    }

    /// <summary>
    /// A pinned pixel buffer plus its state: Busy from lock until freed, Ready from display until
    /// presented or dropped, Sequence giving display order.
    /// </summary>
    private sealed class FrameSlot : IDisposable {
        private GCHandle _handle;

        public FrameSlot(int bufferSize, int alignment) {
            Pixels = new byte[checked(bufferSize + alignment - 1)];
            _handle = GCHandle.Alloc(Pixels, GCHandleType.Pinned);
            IntPtr rawPointer = _handle.AddrOfPinnedObject();
            Pointer = Align(rawPointer, alignment);
            // Offset ranges from 0 to alignment - 1: the distance from the array's first byte to
            // the aligned Pointer.
            Offset = checked((int)(Pointer.ToInt64() - rawPointer.ToInt64()));
        }

        public byte[] Pixels { get; }
        public IntPtr Pointer { get; private set; }
        public int Offset { get; }
        public long Sequence { get; set; }
        public bool Busy { get; set; }
        public bool Ready { get; set; }

        /// <summary>
        /// Pointer is zeroed so DisplayVideo can no longer match a picture to this slot; the handle
        /// is freed only if still allocated, so a second Dispose does nothing.
        /// </summary>
        public void Dispose() {
            Pointer = IntPtr.Zero;
            if (_handle.IsAllocated) {
                _handle.Free();
            }
        }
    }
}

internal sealed class VideoFramePresentedEventArgs : EventArgs {
    public VideoFramePresentedEventArgs(int width, int height) {
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }
}

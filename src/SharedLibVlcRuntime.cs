/*
 * Shares one LibVLC instance by reference count. The first Acquire creates it with its options,
 * later calls reuse it and their options go unused, and releasing the last lease disposes it.
 */
using LibVLCSharp.Shared;

namespace GlassVideoPlayer;

internal static class SharedLibVlcRuntime
{
    private static readonly object Gate = new();
    private static LibVLC? _instance;
    private static int _references;

    public static SharedLibVlcLease Acquire(string[] options)
    {
        lock (Gate)
        {
            _instance ??= new LibVLC(options);
            _references++;
            return new SharedLibVlcLease(_instance, Release);
        }
    }

    private static void Release()
    {
        LibVLC? instanceToDispose = null;
        lock (Gate)
        {
            if (_references <= 0)
                return;
            _references--;
            if (_references == 0)
            {
                instanceToDispose = _instance;
                _instance = null;
            }
        }

        // Disposed outside the lock, so other Acquire or Release calls aren't held up while it is
        // torn down.
        instanceToDispose?.Dispose();
    }
}

internal sealed class SharedLibVlcLease : IDisposable
{
    private Action? _release;

    public SharedLibVlcLease(LibVLC instance, Action release)
    {
        Instance = instance;
        _release = release;
    }

    public LibVLC Instance { get; }

    /// <summary>
    /// The exchange lets each lease release its reference only once, even if it is disposed twice
    /// or from two threads.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}

/*
 * Immutable record of one process measurement: a timestamp, accumulated processor time, memory
 * sizes, total allocated bytes and per-generation collection counts, which PlaybackTelemetry
 * compares between consecutive samples.
 */
using System;
using Microsoft.Win32;
using LibVLCSharp.Shared;
using System.Buffers;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace GlassVideoPlayer;

internal readonly record struct PlaybackRuntimeSample(
    TimeSpan Timestamp,
    TimeSpan TotalProcessorTime,
    long WorkingSetBytes,
    long ManagedHeapBytes,
    long TotalAllocatedBytes,
    int Gen0Collections,
    int Gen1Collections,
    int Gen2Collections);

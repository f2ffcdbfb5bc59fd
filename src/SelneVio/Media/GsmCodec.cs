/*
 * Encodes and decodes GSM 06.10 audio through a native library that is loaded lazily, once, and
 * only on Windows x64; IsAvailable reports whether that load worked. Each instance owns separate
 * encoder and decoder states held in GsmHandle, whose release calls the library's destroy
 * function. Encode turns one 160-sample frame into 33 bytes, and Decode accepts one to six packed
 * 33-byte frames. Both take _gate, check for disposal and pin the handle with DangerousAddRef
 * around the native call, so Dispose cannot free a state in the middle of a call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace SelneVio.Media;

/// <summary>RFC 3551 GSM 06.10 coder backed by the libgsm reference implementation.</summary>
internal sealed class GsmCodec : IDisposable
{
    private const int SamplesPerFrame = 160;
    private const int BytesPerFrame = 33;
    /// <summary>
    /// Six frames is 120 ms at 20 ms per frame, the upper bound Decode accepts.
    /// </summary>
    private const int MaximumFrames = 6;

    private readonly object _gate = new();
    private readonly NativeApi _api;
    private readonly GsmHandle _encoder;
    private readonly GsmHandle _decoder;
    private bool _disposed;

    internal static bool IsAvailable => Native.Value is not null;

    internal GsmCodec()
    {
        _api = Native.Value ?? throw new PlatformNotSupportedException("GSM requires the bundled Windows x64 codec library.");
        _encoder = new GsmHandle(_api);
        // If the second state cannot be created, the first is released before the exception leaves
        // the constructor, since no Dispose call will follow.
        try { _decoder = new GsmHandle(_api); }
        catch { _encoder.Dispose(); throw; }
    }

    internal byte[] Encode(short[] pcm)
    {
        ArgumentNullException.ThrowIfNull(pcm);
        if (pcm.Length != SamplesPerFrame)
            throw new ArgumentException("GSM encoding requires exactly 160 mono PCM samples at 8000 Hz.", nameof(pcm));
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var frame = new byte[BytesPerFrame];
            var locked = false;
            try
            {
                // The reference count taken here keeps the native state alive until
                // DangerousRelease, even if the handle is disposed elsewhere.
                _encoder.DangerousAddRef(ref locked);
                _api.Encode(_encoder.DangerousGetHandle(), pcm, frame);
            }
            finally { if (locked) _encoder.DangerousRelease(); }
            // A GSM frame's first four bits are the 0xD signature, so any other value marks a bad
            // frame.
            if (frame[0] >> 4 != 0xD) throw new InvalidDataException("The GSM encoder returned an invalid frame.");
            return frame;
        }
    }

    internal short[] Decode(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Accepts 33, 66 and so on up to 198 bytes; 50 fails the remainder test and 231 exceeds
        // six frames.
        if (payload.Length is < BytesPerFrame or > BytesPerFrame * MaximumFrames || payload.Length % BytesPerFrame != 0)
            throw new ArgumentException("GSM payloads must contain one to six complete 33-byte RTP frames.", nameof(payload));
        // Markers are checked before locking, so a malformed payload fails without touching the
        // decoder state.
        for (var offset = 0; offset < payload.Length; offset += BytesPerFrame)
            if (payload[offset] >> 4 != 0xD) throw new InvalidDataException("The GSM RTP frame marker is invalid.");
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var samples = new short[payload.Length / BytesPerFrame * SamplesPerFrame];
            var frame = new byte[BytesPerFrame];
            var decoded = new short[SamplesPerFrame];
            var locked = false;
            try
            {
                _decoder.DangerousAddRef(ref locked);
                for (var offset = 0; offset < payload.Length; offset += BytesPerFrame)
                {
                    Buffer.BlockCopy(payload, offset, frame, 0, BytesPerFrame);
                    if (_api.Decode(_decoder.DangerousGetHandle(), frame, decoded) != 0)
                        throw new InvalidDataException("The GSM RTP frame could not be decoded.");
                    // Frame n lands at sample n × 160, so a 99-byte payload yields 480 samples in
                    // order.
                    Array.Copy(decoded, 0, samples, offset / BytesPerFrame * SamplesPerFrame, SamplesPerFrame);
                }
            }
            finally { if (locked) _decoder.DangerousRelease(); }
            return samples;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _encoder.Dispose();
            _decoder.Dispose();
        }
    }

    /// <summary>
    /// ExecutionAndPublication runs LoadNative at most once, even under concurrent first use. A
    /// null result is cached too, so a failed load is not retried.
    /// </summary>
    private static readonly Lazy<NativeApi?> Native = new(
        LoadNative,
        LazyThreadSafetyMode.ExecutionAndPublication);

    private static NativeApi? LoadNative()
    {
        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64) return null;
        // The runtimes subfolder is tried before the application folder. The first path that loads
        // and exposes every export wins.
        ReadOnlySpan<string> names = [
            Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native", "selnevio_gsm.dll"),
            Path.Combine(AppContext.BaseDirectory, "selnevio_gsm.dll")
        ];
        foreach (var name in names)
        {
            IntPtr library = 0;
            try
            {
                if (NativeLibrary.TryLoad(name, out library)) return new NativeApi(library);
            }
            catch (Exception exception) when (exception is DllNotFoundException or
                BadImageFormatException or EntryPointNotFoundException)
            {
                // A missing export thrown by NativeApi's constructor leaves the library loaded, so
                // it is freed before the next path is tried.
                if (library != 0) NativeLibrary.Free(library);
            }
        }
        return null;
    }

    private sealed class GsmHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private readonly NativeApi _api;

        internal GsmHandle(NativeApi api) : base(true)
        {
            _api = api;
            SetHandle(api.Create());
            // A zero or minus-one result from Create counts as invalid here and is reported as out
            // of memory.
            if (IsInvalid) throw new OutOfMemoryException("The GSM codec state could not be allocated.");
        }

        protected override bool ReleaseHandle()
        {
            _api.Destroy(handle);
            return true;
        }
    }

    private sealed class NativeApi
    {
        private readonly IntPtr _library;
        internal readonly CreateDelegate Create;
        internal readonly DestroyDelegate Destroy;
        internal readonly EncodeDelegate Encode;
        internal readonly DecodeDelegate Decode;

        internal NativeApi(IntPtr library)
        {
            _library = library;
            Create = Export<CreateDelegate>("gsm_create");
            Destroy = Export<DestroyDelegate>("gsm_destroy");
            Encode = Export<EncodeDelegate>("gsm_encode");
            Decode = Export<DecodeDelegate>("gsm_decode");
        }

        /// <summary>
        /// GetExport throws EntryPointNotFoundException when the name is absent, which LoadNative
        /// catches.
        /// </summary>
        private T Export<T>(string name) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr CreateDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DestroyDelegate(IntPtr state);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void EncodeDelegate(IntPtr state, [In] short[] samples, [Out] byte[] frame);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DecodeDelegate(IntPtr state, [In] byte[] frame, [Out] short[] samples);
}

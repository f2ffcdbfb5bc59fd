/*
 * Opens one Windows capture endpoint and one render endpoint through NAudio's WASAPI wrappers and
 * drives both from a single long-running thread, using 48 kHz 16-bit mono in shared mode.
 * Microphone packets are cut into 960-sample frames and pushed into a bounded drop-oldest channel
 * that one async reader drains. Samples passed to PlayAsync go into a bounded buffer, and the loop
 * copies from it into the render buffer about every 5 ms. StartAsync must follow construction: it
 * registers endpoint notifications, starts the loop and waits until both clients run. Losing
 * either selected endpoint, or a stream error, fails the session, completes the capture channel,
 * raises DeviceLost and disposes.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using SelneVio;

namespace SelneVio.Audio.Windows;

public sealed class WindowsAudioSession : IAudioSession, IAsyncDisposable
{
    /// <summary>
    /// At 48000 samples per second, 960 samples make one 20 ms frame.
    /// </summary>
    private const int FrameSamples = 960;

    private readonly MMDeviceEnumerator _enumerator;
    private readonly MMDevice _captureDevice;
    private readonly MMDevice _playbackDevice;
    private readonly string _captureDeviceId;
    private readonly string _playbackDeviceId;
    private readonly EndpointNotifications _notifications;
    private readonly WindowsAudioOptions _options;
    private readonly Channel<ReadOnlyMemory<short>> _captureFrames;
    private readonly BoundedPcmWaveProvider _playbackBuffer;
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _lifecycle = new();
    private Task _disposeTask;
    private Task _streamTask = Task.CompletedTask;
    private long _captureDrops;
    /// <summary>
    /// These int flags are read and written through Interlocked and Volatile. _failed is set once
    /// by SignalLost, and _stopping is set once by DisposeAsync.
    /// </summary>
    private int _readerActive;
    private int _stopping;
    private int _failed;
    private bool _notificationsRegistered;

    public event EventHandler<AudioDeviceLostEventArgs> DeviceLost;

    internal WindowsAudioSession(AudioSessionOptions sessionOptions, WindowsAudioOptions options)
    {
        _options = options;
        _playbackBuffer = new BoundedPcmWaveProvider(options.PlaybackBufferFrames);
        // When the reader falls behind and the queue already holds CaptureQueueFrames frames, the
        // oldest frame is discarded and counted in _captureDrops, so the stream thread never
        // blocks on capture.
        _captureFrames = Channel.CreateBounded<ReadOnlyMemory<short>>(new BoundedChannelOptions(options.CaptureQueueFrames)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.DropOldest,
            AllowSynchronousContinuations = false
        }, _ => Interlocked.Increment(ref _captureDrops));
        _enumerator = new MMDeviceEnumerator();
        MMDevice capture = null, playback = null;
        try
        {
            capture = ResolveDevice(sessionOptions.CaptureDeviceId, DataFlow.Capture);
            playback = ResolveDevice(sessionOptions.PlaybackDeviceId, DataFlow.Render);
            _captureDevice = capture;
            _playbackDevice = playback;
            _captureDeviceId = capture.ID;
            _playbackDeviceId = playback.ID;
            _notifications = new EndpointNotifications(this);
        }
        catch
        {
            // Releases whatever was acquired before the failure, so a constructor that throws
            // leaves no open COM objects behind.
            capture?.Dispose();
            playback?.Dispose();
            _enumerator.Dispose();
            _stop.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Sums the frames dropped from the capture queue, the capture discontinuities and the playback
    /// buffer's own drop count.
    /// </summary>
    public long DroppedFrames => Interlocked.Read(ref _captureDrops) + _playbackBuffer.DroppedFrames;
    public long PlaybackUnderflowSamples => _playbackBuffer.UnderflowSamples;

    internal async Task StartAsync(CancellationToken cancellationToken)
    {
        lock (_lifecycle)
        {
            // Runs under the lifecycle lock, so a start cannot interleave with DisposeAsync
            // creating its dispose task.
            ObjectDisposedException.ThrowIf(_disposeTask is not null, this);
            _enumerator.RegisterEndpointNotificationCallback(_notifications);
            _notificationsRegistered = true;
            // LongRunning gives the loop a dedicated thread, because it blocks in WaitOne between
            // polls.
            _streamTask = Task.Factory.StartNew(StreamLoop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        // _ready completes once both clients have started, or faults with the loop's wrapped
        // exception. Cancelling only abandons this wait; the loop keeps running.
        await _ready.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        // A loss or dispose can happen during startup, so the flags are checked again after the
        // wait succeeds.
        if (Volatile.Read(ref _failed) != 0 || Volatile.Read(ref _stopping) != 0)
            throw new VoipDeviceException("A selected Windows audio device became unavailable while the session was opening.");
    }

    private MMDevice ResolveDevice(string id, DataFlow flow)
    {
        // A null id selects the default communications endpoint for the requested direction.
        MMDevice device = id is null
            ? _enumerator.GetDefaultAudioEndpoint(flow, Role.Communications)
            : _enumerator.GetDevice(id);
        // Rejects endpoints that are disabled or unplugged, and ids that belong to the opposite
        // direction.
        if (device.State != DeviceState.Active || device.DataFlow != flow)
        {
            device.Dispose();
            throw new VoipDeviceException($"The selected {flow.ToString().ToLowerInvariant()} audio endpoint is unavailable or has the wrong direction.");
        }
        return device;
    }

    public async IAsyncEnumerable<ReadOnlyMemory<short>> CaptureFramesAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Lets only one enumeration run at a time. The finally block resets the gate, so a new
        // reader may start after the previous one ends.
        if (Interlocked.CompareExchange(ref _readerActive, 1, 0) != 0)
            throw new VoipInvalidStateException("An audio session supports one capture reader at a time.");
        try
        {
            // The enumeration ends when the writer completes. If SignalLost completed it with an
            // error, that exception surfaces here to the reader.
            await foreach (ReadOnlyMemory<short> frame in _captureFrames.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return frame;
        }
        finally { Volatile.Write(ref _readerActive, 0); }
    }

    public ValueTask PlayAsync(ReadOnlyMemory<short> samples, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Checked before _stopping because a loss also triggers disposal. After a loss, callers
        // get a device exception rather than ObjectDisposedException.
        if (Volatile.Read(ref _failed) != 0)
            throw new VoipDeviceException("An audio endpoint was lost. Open a new audio session with an available device.");
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _stopping) != 0, this);
        // The samples are copied into the bounded buffer synchronously, so this call never waits.
        _playbackBuffer.AddFrame(samples.Span);
        return ValueTask.CompletedTask;
    }

    private void StreamLoop()
    {
        AudioClient capture = null, render = null;
        // Tracks which endpoint the current step touches, so a failure is reported against the
        // right device id.
        string activeDeviceId = _captureDeviceId;
        try
        {
            var format = new WaveFormat(48000, 16, 1);
            const AudioClientStreamFlags flags = AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality;
            // TicksPerMillisecond is 10000, so 20 ms becomes 200000 units of 100 ns.
            long bufferDuration = _options.DeviceBufferMilliseconds * TimeSpan.TicksPerMillisecond; // MMDevice API uses 100 ns units.
            capture = _captureDevice.AudioClient;
            capture.Initialize(AudioClientShareMode.Shared, flags, bufferDuration, 0, format, Guid.Empty);
            activeDeviceId = _playbackDeviceId;
            render = _playbackDevice.AudioClient;
            render.Initialize(AudioClientShareMode.Shared, flags, bufferDuration, 0, format, Guid.Empty);
            AudioCaptureClient capturer = capture.AudioCaptureClient;
            AudioRenderClient renderer = render.AudioRenderClient;
            // BufferSize is in sample frames and BlockAlign is 2 bytes here, so 960 frames need
            // 1920 bytes. checked makes an overflow throw instead of wrapping.
            var renderBytes = new byte[checked(render.BufferSize * format.BlockAlign)];
            // Reads the requested bytes from the playback buffer into scratch space, then copies
            // them into WASAPI's buffer. ReleaseBuffer sits in finally, so the buffer is handed
            // back even if the copy throws.
            void FillRender(int samples)
            {
                if (samples <= 0) return;
                int byteCount = checked(samples * format.BlockAlign);
                _playbackBuffer.Read(renderBytes, 0, byteCount);
                IntPtr destination = renderer.GetBuffer(samples);
                try { Marshal.Copy(renderBytes, 0, destination, byteCount); }
                finally { renderer.ReleaseBuffer(samples, AudioClientBufferFlags.None); }
            }

            var captureBytes = new byte[checked(capture.BufferSize * format.BlockAlign)];
            // Each 20 ms frame gets its own buffer, because the reader keeps the frames it receives.
            var currentCaptureFrame = new short[FrameSamples];
            // Carries a partial frame across packets and loop iterations.
            int capturedSamples = 0;
            FillRender(render.BufferSize); // prime before Start so playback begins from buffered audio
            render.Start();
            activeDeviceId = _captureDeviceId;
            capture.Start();
            // The session is reported ready only after both clients have started.
            _ready.TrySetResult();

            // Polls every 5 ms and exits as soon as _stop is cancelled.
            while (!_stop.Token.WaitHandle.WaitOne(5))
            {
                activeDeviceId = _captureDeviceId;
                // Drains every pending capture packet before topping up playback.
                while (!_stop.IsCancellationRequested && capturer.GetNextPacketSize() > 0)
                {
                    IntPtr source = capturer.GetBuffer(out int frames, out AudioClientBufferFlags bufferFlags);
                    try
                    {
                        int bytes = checked(frames * format.BlockAlign);
                        // Grows the scratch array if a packet is larger than the capture buffer.
                        if (bytes > captureBytes.Length) captureBytes = new byte[bytes];
                        // Data in a buffer flagged silent is not meaningful, so zeros are used
                        // instead of copying it.
                        if ((bufferFlags & AudioClientBufferFlags.Silent) != 0) captureBytes.AsSpan(0, bytes).Clear();
                        else Marshal.Copy(source, captureBytes, 0, bytes);
                        if ((bufferFlags & AudioClientBufferFlags.DataDiscontinuity) != 0) Interlocked.Increment(ref _captureDrops);
                        // Every 2 bytes form one little-endian sample. For example, a 480-frame
                        // packet fills half a frame, and the next 480-frame packet completes it
                        // and sends it.
                        for (int offset = 0; offset < bytes; offset += 2)
                        {
                            currentCaptureFrame[capturedSamples++] = BinaryPrimitives.ReadInt16LittleEndian(captureBytes.AsSpan(offset, 2));
                            if (capturedSamples == FrameSamples)
                            {
                                // Once the channel is completed, TryWrite returns false and the
                                // frame is discarded.
                                _captureFrames.Writer.TryWrite(currentCaptureFrame);
                                // A fresh array is needed because the one just written now belongs
                                // to the reader.
                                currentCaptureFrame = new short[FrameSamples];
                                capturedSamples = 0;
                            }
                        }
                    }
                    finally { capturer.ReleaseBuffer(frames); }
                }
                activeDeviceId = _playbackDeviceId;
                // CurrentPadding is the number of frames still queued for the device, so only free
                // space is filled. For example, 960 minus 700 means 260 frames.
                FillRender(render.BufferSize - render.CurrentPadding);
            }
        }
        catch (Exception exception)
        {
            var wrapped = new VoipDeviceException("Windows audio streaming failed. Reopen the session after checking the selected devices and microphone permissions.", exception);
            _ready.TrySetException(wrapped);
            // Errors raised while disposing are not reported as device loss.
            if (Volatile.Read(ref _stopping) == 0) SignalLost(activeDeviceId, wrapped.Message, wrapped);
        }
        finally
        {
            // Stops both clients and completes the channel on every exit. TryComplete does nothing
            // if SignalLost already completed it with an error.
            StopClient(capture);
            StopClient(render);
            _captureFrames.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Stop and Dispose each swallow their own errors, so a failing Stop still lets Dispose run.
    /// </summary>
    internal static void StopClient(AudioClient client)
    {
        if (client is null) return;
        try { client.Stop(); } catch { }
        try { client.Dispose(); } catch { }
    }

    private void SignalLost(string id, string reason, Exception error = null)
    {
        // Only the first loss proceeds, and losses are ignored once disposal has begun.
        if (Volatile.Read(ref _stopping) != 0 || Interlocked.Exchange(ref _failed, 1) != 0) return;
        _captureFrames.Writer.TryComplete(error ?? new VoipDeviceException(reason));
        // Cancelling ends the stream loop. An ObjectDisposedException means disposal has already
        // finished.
        try { _stop.Cancel(); } catch (ObjectDisposedException) { return; }
        // Called from the stream thread or a COM notification thread: event delivery and disposal happen off that thread.
        _ = Task.Run(async () =>
        {
            var args = new AudioDeviceLostEventArgs(id, reason);
            EventHandler<AudioDeviceLostEventArgs> handlers = DeviceLost;
            if (handlers is not null)
            {
                // Each handler runs separately and its exceptions are swallowed, so one faulty
                // subscriber cannot block the others or disposal.
                foreach (EventHandler<AudioDeviceLostEventArgs> handler in handlers.GetInvocationList())
                {
                    try { handler(this, args); } catch (Exception) { }
                }
            }
            await DisposeAsync().ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Safe to call more than once: every caller receives the same dispose task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_lifecycle)
        {
            if (_disposeTask is null)
            {
                // _stopping is set before cancelling, so the loop's catch and SignalLost treat the
                // shutdown as intentional and do not report a loss.
                Volatile.Write(ref _stopping, 1);
                _stop.Cancel();
                _captureFrames.Writer.TryComplete();
                _disposeTask = DisposeCoreAsync();
            }
            return new ValueTask(_disposeTask);
        }
    }

    private async Task DisposeCoreAsync()
    {
        // Waits for the loop to exit so the devices are not released while their clients are still
        // in use.
        await _streamTask.ConfigureAwait(false);
        await Task.Run(() =>
        {
            // The callback is unregistered only if StartAsync registered it.
            if (_notificationsRegistered)
                try { _enumerator.UnregisterEndpointNotificationCallback(_notifications); } catch (Exception) { }
            try { _captureDevice.Dispose(); } catch (Exception) { }
            try { _playbackDevice.Dispose(); } catch (Exception) { }
            try { _enumerator.Dispose(); } catch (Exception) { }
            _playbackBuffer.Clear();
            // Disposed last, and SignalLost catches the resulting ObjectDisposedException if a
            // late notification arrives.
            _stop.Dispose();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Receives endpoint events from the device enumerator. Any transition of a selected endpoint
    /// away from Active is handled as a removal.
    /// </summary>
    private sealed class EndpointNotifications(WindowsAudioSession owner) : IMMNotificationClient
    {
        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            if (newState != DeviceState.Active) OnDeviceRemoved(deviceId);
        }
        public void OnDeviceRemoved(string deviceId)
        {
            // Compares against the ids fixed at construction. Other devices and changes of the
            // default device do not affect the session.
            if (deviceId == owner._captureDeviceId || deviceId == owner._playbackDeviceId)
                owner.SignalLost(deviceId, "The selected Windows audio endpoint was removed or disabled. Select an available device and reopen the session.");
        }
        public void OnDeviceAdded(string deviceId) { }
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) { }
        public void OnPropertyValueChanged(string deviceId, PropertyKey key) { }
    }
}

/*
 * Encodes BGRA frames from a FrameQueue into an H.264 MP4 file through the WinRT MediaStreamSource
 * and MediaTranscoder APIs. Calls go in order: the constructor, then PrepareAsync, then Begin with
 * the queue, then FinishAsync or Abort, each of which ends in Dispose. The transcoder raises
 * SampleRequested, the handler parks one request and its deferral under _lock and signals _signal,
 * and the Pump thread fills it with the next frame, timestamped from the first frame. The first
 * failure is kept in Error, and Faulted lets the caller switch formats while recording is still
 * running.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage.Streams;

namespace OldSnap.Record;

/// <summary>
/// 用 Windows 自带的编码器（WinRT 媒体转码）把 BGRA 帧压成 H.264 MP4 ——
/// 零第三方依赖，ffmpeg 字节流没法编成 MP4（它得 seek 回头写容器头）。
///
/// 结构：独立线程从队列取帧喂 MediaStreamSource，转码由库自己的后台线程做。
/// 收尾时队列结束后给编码器送空样本让它 drain，再等转码任务完成、关文件 ——
/// 出错时由调用方换格式重录。
/// </summary>
internal sealed class Mp4Writer : IDisposable
{
    // 告诉 MF 每行占多少字节（行宽 × 4）。
    private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    // 是否在送进编码器前把行上下翻转。按当前的 stride 设置编出来画面是正的，
    // 再翻一次就倒置了；保留这个开关，万一某台机器画面倒置，把这里改回 true 就行。
    private static readonly bool FlipRows = false;

    private readonly string _path;
    private readonly int _w, _h, _fps;
    private readonly object _lock = new();
    /// <summary>
    /// Auto-reset wake-up for the pump, set by the sample handler, by Begin and by Dispose.
    /// </summary>
    private readonly AutoResetEvent _signal = new(false);
    private FrameQueue? _queue;
    private MediaStreamSource? _mss;
    private MediaTranscoder? _transcoder;
    private PrepareTranscodeResult? _prep;
    private IRandomAccessStream? _stream;
    private Windows.Foundation.IAsyncActionWithProgress<double>? _transcode;
    private Task? _transcodeTask;
    /// <summary>
    /// Single slot for the one pending sample request and its deferral, written by the handler and
    /// emptied by the pump, always under _lock.
    /// </summary>
    private MediaStreamSourceSampleRequest? _req;
    private MediaStreamSourceSampleRequestDeferral? _def;
    private Thread? _pump;
    /// <summary>
    /// _ended means the end-of-stream empty sample has been chosen, and _exit means Dispose has
    /// started.
    /// </summary>
    private volatile bool _ended, _exit;
    private byte[]? _row;
    private volatile bool _pumpDone;   // pump 线程已退出
    private long _t0 = -1;             // 首帧时间戳做基准，让样本时间从 0 开始

    /// <summary>pump/转码失败时记下首个错误，FinishAsync 会把它抛出来（调用方据此清理文件、
    /// 回退写 GIF）—— 不记的话失败会被静默吞掉。</summary>
    public Exception? Error { get; private set; }

    /// <summary>已写进编码器的帧数。区分"一帧没录到"（0 → 空文件，该给清楚的提示）和
    /// 真失败；也据此决定要不要回退重写 GIF。</summary>
    public int Frames { get; private set; }

    public Mp4Writer(string path, int width, int height, int fps)
    {
        _path = path;
        _w = width;
        _h = height;
        // Clamped to at least 1 because the sample duration divides by _fps.
        _fps = Math.Max(1, fps);
    }

    /// <summary>
    /// 录制过程中是否已经出问题（pump 崩了 / 转码任务提前结束）。Recorder 在录制中途
    /// 据此直接换 GIF 编码继续录 —— 不用等到 Stop 才回退、整段重来。
    /// </summary>
    public bool Faulted
    {
        get
        {
            var t = _transcodeTask;
            // A transcode task that has completed before the pump reached the end of the queue
            // also counts as a fault.
            return Error != null || (t != null && t.IsCompleted && !_ended);
        }
    }

    /// <summary>
    /// 码率随分辨率/帧率调，而不是写死：按"每像素每帧 0.1bit"算（帧率最多按 60 计），
    /// 1080p60 约 12Mbps；上限 24Mbps，下限 1.5Mbps。
    /// </summary>
    static uint Bitrate(int w, int h, int fps)
    {
        // For example, 1920×1080×60×0.1 = 12,441,600 bps, while 640×480×30 gives 921,600, which is
        // raised to 1,500,000, and 3840×2160 at 60 fps gives 49.8M, which is capped at 24,000,000.
        double raw = w * (double)h * Math.Min(fps, 60) * 0.1;
        return (uint)Math.Max(1_500_000, Math.Min(24_000_000, raw));
    }

    public async Task PrepareAsync()
    {
        // 建好输入源和编码配置、打开输出流，并验编码器在这台机器上能不能用；
        // 不能用时抛异常，调用方据此回退 GIF。
        var props = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8,
            (uint)_w, (uint)_h);
        props.FrameRate.Numerator = (uint)_fps;
        props.FrameRate.Denominator = 1;
        props.PixelAspectRatio.Numerator = 1;
        props.PixelAspectRatio.Denominator = 1;
        // For a width of 1920 the stride is 7680 bytes, and if the property cannot be set the
        // encoder's default is kept.
        try { props.Properties[MF_MT_DEFAULT_STRIDE] = (uint)(_w * 4); } catch { }

        _mss = new MediaStreamSource(new VideoStreamDescriptor(props));
        _mss.BufferTime = TimeSpan.Zero;        // 边录边编，不攒缓冲
        _mss.SampleRequested += OnSampleRequested;

        // The HD1080p preset is only a starting point: size, frame rate, aspect ratio and bitrate
        // are overwritten below, and audio is removed.
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        profile.Audio = null;
        profile.Video.Width = (uint)_w;
        profile.Video.Height = (uint)_h;
        profile.Video.FrameRate.Numerator = (uint)_fps;
        profile.Video.FrameRate.Denominator = 1;
        profile.Video.PixelAspectRatio.Numerator = 1;
        profile.Video.PixelAspectRatio.Denominator = 1;
        profile.Video.Bitrate = Bitrate(_w, _h, _fps);

        // 先用 File.Create 建出目标文件，StorageFile.GetFileFromPathAsync 才能拿到它；
        // 打开的流存进 _stream 字段，保证 Dispose 时总能关掉。
        using (File.Create(_path)) { }
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(_path);
        _stream = await file.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
        _transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
        // Hardware acceleration is requested, and CanTranscode below reports whether this machine
        // can actually produce the MP4.
        _prep = await _transcoder.PrepareMediaStreamSourceTranscodeAsync(_mss, _stream, profile);
        if (!_prep.CanTranscode)
            throw new InvalidOperationException("系统无法编码 MP4（" + _prep.FailureReason + "）");

        // 启动 pump 线程：一旦 sample 请求到达就喂帧
        _pump = new Thread(Pump) { IsBackground = true, Name = "OldSnap.Mp4Pump" };
        // The pump starts before Begin, so any request that arrives earlier is held until a queue
        // is attached.
        _pump.Start();
    }

    /// <summary>PrepareAsync 已经做了所有准备 —— 这里接上帧队列并启动转码任务。</summary>
    public void Begin(FrameQueue queue)
    {
        // PrepareAsync 没成功时 _prep 为 null —— 抛出让调用方回退，而不是 NRE。
        if (_prep is null)
            throw new InvalidOperationException("MP4 编码器还没准备好");
        _queue = queue;
        // Transcoding starts here, and from now on the transcoder pulls samples through
        // SampleRequested.
        _transcode = _prep.TranscodeAsync();
        _transcodeTask = _transcode.AsTask();
        // Wakes the pump in case a request was parked before the queue existed.
        _signal.Set();
    }

    private void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs e)
    {
        try
        {
            var req = e.Request;
            // 录制已结束 / 正在释放 / pump 线程已经退出：直接回空样本，
            // 避免 deferral 永久悬空拖死编码器。
            if (_ended || _exit || _pumpDone)
            {
                // A null sample tells the source that the stream has ended.
                req.Sample = null;
                return;
            }
            // The deferral lets this handler return at once while the pump fills in the sample
            // later.
            var def = req.GetDeferral();
            // 缓存 request/deferral，让 pump 线程稍后填上。
            lock (_lock)
            {
                _req = req;
                _def = def;
            }
            _signal.Set();
            // 缓存后再判一次：pump 若已抢在这之前退出，必须自己 complete，否则 deferral 永远悬空。
            if (_pumpDone || _exit) CompletePending();
        }
        catch (Exception ex)
        {
            // Only the first error is kept, and the pending request is completed so the transcoder
            // is not left waiting.
            if (Error is null) Error = ex;
            Recorder.Trace("mp4 sample requested", ex);
            CompletePending();
        }
    }

    void Pump()
    {
        try
        {
            while (!_exit)
            {
                // The 200 ms timeout makes the loop recheck _exit even when no signal arrives.
                _signal.WaitOne(200);
                MediaStreamSourceSampleRequest? req;
                MediaStreamSourceSampleRequestDeferral? def;
                lock (_lock)
                {
                    // Takes the request out of the slot and clears it, so each request is
                    // completed exactly once.
                    req = _req; def = _def;
                    _req = null; _def = null; 
                }
                if (req is null) continue;
                if (_queue is null)                  // 还没 Begin —— 先扣住，让请求继续等
                {
                    lock (_lock)
                    {
                        // While exiting, the held request is answered with a null sample instead
                        // of being put back into the slot.
                        if (_exit)                   // 正在释放：不再缓存新 deferral
                        {
                            try { req.Sample = null; } catch { }
                            try { def!.Complete(); } catch { }
                        }
                        else { _req = req; _def = def; }
                    }
                    if (_exit) return;
                    // The signal has already been consumed, so a short sleep keeps this retry loop
                    // from spinning.
                    Thread.Sleep(5);
                    continue;
                }

                RecFrame? f = null;
                bool accepted = false; // true 时由样本的 Processed 回收帧字节
                try
                {
                    // Once _ended is set, the queue is no longer read and every later request gets
                    // a null sample.
                    f = _ended ? null : _queue.Take();   // null = 录制结束，送空样本给编码器收尾
                    if (f is null)
                    {
                        _ended = true;
                        req.Sample = null;
                    }
                    else
                    {
                        // With a first frame at 5,000,000 ticks, that frame is stamped 0 and a
                        // frame at 5,333,333 is stamped 333,333 ticks, which is 33.3 ms.
                        if (_t0 < 0) _t0 = f.Ticks;
                        if (FlipRows) FlipInPlace(f.Pixels);
                        var sample = MediaStreamSample.CreateFromBuffer(f.Pixels.AsBuffer(), TimeSpan.FromTicks(f.Ticks - _t0));
                        // At 30 fps this is 10,000,000 / 30 = 333,333 ticks, because of integer
                        // division.
                        sample.Duration = TimeSpan.FromTicks(10_000_000 / _fps);
                        // 编码器读完这个样本后把字节缓冲还给队列复用。
                        var q = _queue; var back = f.Pixels;
                        // q and back are local copies, so Dispose later setting _queue to null
                        // does not affect returning this buffer.
                        sample.Processed += (s, o) => { try { q.Return(back); } catch { } };
                        // From this point the buffer belongs to the sample, so the catch block
                        // must not return it to the queue.
                        accepted = true;
                        req.Sample = sample;
                        Frames++;
                    }
                }
                catch (Exception ex)
                {
                    if (Error is null) Error = ex;
                    Recorder.Trace("mp4 pump frame", ex);
                    _ended = true;
                    // 样本没接管字节时，把缓冲还给队列。
                    if (f != null && !accepted) { try { _queue.Return(f.Pixels); } catch { } }
                    try { req.Sample = null; } catch { }
                }
                finally
                {
                    // Runs on every path after a request is taken, whether a frame was sent, the
                    // stream ended, or an error occurred.
                    try { def!.Complete(); } catch { }
                }
            }
        }
        catch (Exception ex)
        {
            if (Error is null) Error = ex;
            Recorder.Trace("mp4 pump", ex);
        }
        finally
        {
            // pump 线程是缓存请求的唯一消费者：它一退出，就把还挂着的 deferral 补上，
            // 否则编码器的最后一个请求会永远挂着。
            _pumpDone = true;
            // _pumpDone is set first so that a handler racing with this exit completes its own
            // deferral.
            CompletePending();
        }
    }

    /// <summary>把还挂着的样本请求 deferral 补上（回空样本）。</summary>
    private void CompletePending()
    {
        lock (_lock)
        {
            // Both fields are written together, so a non-null deferral means there is a request to
            // go with it.
            if (_def is not null)
            {
                try { _req!.Sample = null; } catch { }
                try { _def.Complete(); } catch { }
            }
            _req = null;
            _def = null;
        }
    }

    private void FlipInPlace(byte[] px)
    {
        int rowBytes = _w * 4;
        if (_row is null || _row.Length != rowBytes) _row = new byte[rowBytes];
        // Swaps rows from the outside in, so the middle row of an odd height stays put; with a
        // height of 3, only rows 0 and 2 are swapped.
        for (int top = 0, bot = _h - 1; top < bot; top++, bot--)
        {
            System.Buffer.BlockCopy(px, top * rowBytes, _row, 0, rowBytes);
            System.Buffer.BlockCopy(px, bot * rowBytes, px, top * rowBytes, rowBytes);
            System.Buffer.BlockCopy(_row, 0, px, bot * rowBytes, rowBytes);
        }
    }

    /// <summary>
    /// 收尾：等转码完成，返回前统一把所有资源（IRandomAccessStream / 转码任务 / MSS / 队列）
    /// 都释放掉。出过错时把首个错误抛出来。
    /// </summary>
    public async Task FinishAsync(int timeoutMs = 30000)
    {
        try
        {
            // 等转码任务自己结束；超过 timeoutMs 还没转完就取消并放弃这个 MP4。
            var t = _transcodeTask;
            if (t is not null)
            {
                // Waits for whichever finishes first, the transcode or the timeout.
                var done = await Task.WhenAny(t, Task.Delay(timeoutMs)).ConfigureAwait(false);
                if (done != t) { try { _transcode?.Cancel(); } catch { } throw new TimeoutException("MP4 收尾超时"); }
                // Awaiting the task that has already completed rethrows its own exception, which
                // the catch then records.
                await t.ConfigureAwait(false);   // 取出转码任务自己的异常
            }
        }
        catch (Exception ex)
        {
            if (Error is null) Error = ex;
        }
        finally
        {
            // Resources are released before any error is thrown, so the caller can delete or
            // overwrite the file.
            Dispose();
        }
        if (Error is not null) throw Error;
    }

    /// <summary>中止（Esc 取消）时丢弃 MP4：别再编码了。</summary>
    public void Abort()
    {
        // Stops the pump from taking more frames before the transcode is cancelled.
        _ended = true;                     // 让 pump 停止从队列取帧
        try { _transcode?.Cancel(); } catch { }
        Dispose();
    }

    public void Dispose()
    {
        // Setting _exit and signalling first wakes the pump so it leaves its loop.
        _exit = true;
        try { _signal.Set(); } catch { }

        // 把还挂着的 deferral 补上，否则编码器的最后一个请求会悬空。
        CompletePending();

        // Completes the queue so that a pump waiting in Take can return.
        try { _queue?.Complete(); } catch { }

        // 关流之前先等 pump 线程退出，别让它还在往 MSS 里填样本时底层流就被关了。
        try
        {
            // Waits up to one second and never joins the pump thread from itself.
            if (_pump is not null && !ReferenceEquals(_pump, Thread.CurrentThread))
                _pump.Join(1000);
        }
        catch { }

        // 解除 MSS 上的事件订阅，旧的 MediaStreamSource 不再持有本对象。
        try { if (_mss is not null) _mss.SampleRequested -= OnSampleRequested; } catch { }
        // 转码不会关输出流，这里关掉它，否则文件句柄一直被占着。
        try { _stream?.Dispose(); } catch { }
        _stream = null;
        _transcode = null;
        _prep = null;
        _transcoder = null;
        _mss = null;
        _transcodeTask = null;

        // pump 线程还活着时别动队列和 _row；它已退出才清掉。
        if (_pump is null || !_pump.IsAlive)
        {
            // The queue and row buffer are cleared only once no pump thread can still be using
            // them.
            try { _queue?.Clear(); } catch { }
            _queue = null;
            _row = null;
        }
    }
}

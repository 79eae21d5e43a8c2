namespace OldSnap.Core;

/// 一次后台下载：下载 → 校验 → 就绪（或失败 / 取消）。
/// Changed 在创建它的线程（UI 线程）上触发，每换一个阶段、每收到一次进度都会触发。
public sealed class UpdateJob
{
    public enum Stages { Downloading, Verifying, Ready, Failed, Cancelled }

    private readonly CancellationTokenSource _cts = new();
    // Null off the UI thread (tests): Changed is then raised on whichever thread the step ran.
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private bool _started;

    public UpdateJob(UpdateInfo info) => Info = info;

    public UpdateInfo Info { get; }
    public Stages Stage { get; private set; } = Stages.Downloading;
    public bool Running => Stage is Stages.Downloading or Stages.Verifying;
    public UpdateProgress Progress { get; private set; } = new();
    /// 让它失败的异常，多半是 UpdateFailure。
    public Exception? Error { get; private set; }
    /// 校验过的安装包，Ready 之后才有。
    public string File { get; private set; } = "";

    public event Action? Changed;

    public void Run()
    {
        if (_started) return;
        _started = true;
        _ = RunAsync();
    }

    public void Cancel()
    {
        if (!Running || _cts.IsCancellationRequested) return;
        _cts.Cancel();
        // Raised later, never inside Cancel: a handler that starts a new download (the forced update window
        // does) would otherwise run in the middle of Updater.StartDownload cancelling the old job.
        Post(() => Finish(Stages.Cancelled, null), later: true);
    }

    private async Task RunAsync()
    {
        var progress = new Reporter(p => Post(() =>
        {
            // A report queued before the verify step must not pull the stage back.
            if (Stage != Stages.Downloading) return;
            Progress = p;
            Raise();
        }));
        try
        {
            var file = await Task.Run(() => Updater.InstallAsync(Info, progress, _cts.Token,
                () => Post(() => { if (Stage == Stages.Downloading) { Stage = Stages.Verifying; Raise(); } })));
            Post(() =>
            {
                // A cancel that came in while the result was on its way wins.
                if (!Running || _cts.IsCancellationRequested) return;
                File = file;
                Finish(Stages.Ready, null);
            });
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            Post(() => Finish(Stages.Cancelled, null));
        }
        catch (Exception ex)
        {
            Post(() => Finish(Stages.Failed, ex));
        }
    }

    /// 只从进行中的阶段落到终点一次；先到的取消不会被后来的结果盖掉。
    private void Finish(Stages stage, Exception? error)
    {
        if (!Running) return;
        Error = error;
        Stage = stage;
        Raise();
    }

    private void Raise()
    {
        Changed?.Invoke();
        // Settings → Updates follows the job through the updater's own event.
        Updater.RaiseChanged();
    }

    private void Post(Action a, bool later = false)
    {
        if (_ui == null || (!later && SynchronizationContext.Current == _ui)) a();
        else _ui.Post(_ => a(), null);
    }

    /// 不像 Progress&lt;T&gt; 那样自己挑线程，交给 Post 统一回到 UI 线程，顺序不乱。
    private sealed class Reporter(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => report(value);
    }
}

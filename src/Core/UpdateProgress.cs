namespace OldSnap.Core;

/// 下载进度，一份快照；Updater.DownloadAsync 大约每 100 ms 报一次。
public sealed class UpdateProgress
{
    public long Received { get; init; }
    /// 0 表示不知道总大小。
    public long Total { get; init; }
    public double BytesPerSecond { get; init; }

    /// 0..1；不知道总大小时小于 0。
    public double Fraction => Total > 0 ? Math.Min(1, (double)Received / Total) : -1;

    /// 界面上那行 "12.3 / 45.6 MB · 2.1 MB/s"。
    public string Stats()
    {
        const double Mb = 1048576.0;
        var s = Total > 0 ? $"{Received / Mb:0.0} / {Total / Mb:0.0} MB" : $"{Received / Mb:0.0} MB";
        // Below 1 MB/s the speed is shown in KB/s, so a slow link does not read "0.0 MB/s".
        if (BytesPerSecond > 0)
            s += BytesPerSecond >= Mb ? $" · {BytesPerSecond / Mb:0.0} MB/s" : $" · {BytesPerSecond / 1024:0} KB/s";
        return s;
    }
}

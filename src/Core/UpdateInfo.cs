namespace OldSnap.Core;

/// 远端更新清单里的一项，由 Updater.FetchAsync 填好。
public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// base64 的 ECDSA 签名，签的是 version / sha256 / url / channel。
    public string Signature { get; set; } = "";
    public string NotesZh { get; set; } = "";
    public string NotesEn { get; set; } = "";
    public string Channel { get; set; } = "";
    public bool Mandatory { get; set; }
    /// 当前版本低于服务端要求的最低版本（只有 Mandatory 时才去问）。
    public bool BelowMinVersion { get; set; }
    /// 0 表示不知道大小。
    public long Size { get; set; }

    /// 清单过了 Updater.Verify：签名、版本号和下载地址都对得上。每次现算，清单改了也跟着变。
    public bool Trusted => Updater.Verify(this);

    /// 界面语言的更新说明；这一种没写就用另一种。
    public string Notes
    {
        get
        {
            var mine = Lang.T(NotesZh, NotesEn);
            return string.IsNullOrWhiteSpace(mine) ? Lang.T(NotesEn, NotesZh) : mine;
        }
    }
}

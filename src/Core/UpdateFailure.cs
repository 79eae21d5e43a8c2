namespace OldSnap.Core;

/// 更新失败，Message 是给用户看的那句话。
public sealed class UpdateFailure : Exception
{
    public UpdateFailure(string message, string? detail = null, bool retry = false) : base(message)
    {
        Detail = detail;
        Retry = retry;
    }

    /// 技术细节（HTTP 状态、实际哈希等），错误页上小字显示。
    public string? Detail { get; }
    /// 再试一次有没有意义（网络断了有，签名不对没有）。
    public bool Retry { get; }
}

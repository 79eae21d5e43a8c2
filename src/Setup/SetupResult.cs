namespace OldSnap.Setup;

/// <summary>安装向导的结局。</summary>
public enum SetupResult
{
    Cancelled,
    Installed,
    Portable
}

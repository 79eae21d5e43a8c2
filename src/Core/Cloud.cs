/*
 * Talks to the app's own web API: e-mail code or browser sign-in, account and device management,
 * billing links, remote config, update checks, and AI requests that are either streamed as
 * server-sent events or returned whole. Every call builds its message in Request, which adds
 * version, language and bearer-token headers, and reads the reply in ReadAsync, which turns a
 * non-success status into a CloudException through Fail. Fail also reacts to two codes: an
 * upgrade-required code raises UpgradeRequired, and an unauthorized one drops the local session.
 * The token and the last e-mail are kept in a file beside the settings, with the token encrypted
 * through Secret. The static constructor reads that file on first use, and Store rewrites it when
 * the session changes; Changed fires when the sign-in state, account or quota changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OldSnap.Core;

/// <summary>
/// OldSnap 自己后端的客户端：邮箱验证码 / Google 登录、账户和设备、会员付款、AI、更新检查。
/// 地址默认是产品的 API，AppContext 开关 OldSnap.CloudUrl 可以换（比如指向 stubs/CloudServer）。
/// 不碰 WPF：事件在调用方的线程上触发，流式回调也回到调用方的线程。
/// </summary>
public static class Cloud
{
    const string DefaultUrl = "https://api.oldsnap.example";
    /// <summary>
    /// The AppContext value replaces the default base; trailing slashes are trimmed so paths that
    /// begin with '/' join without doubling.
    /// </summary>
    static string BaseUrl => (AppContext.GetData("OldSnap.CloudUrl") as string ?? DefaultUrl).TrimEnd('/');

    /// <summary>
    /// One client serves every call; a request that runs past two minutes fails with a
    /// TaskCanceledException wrapping a TimeoutException, which Explain reports separately from a
    /// plain cancellation.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    // Account/Quota hold public fields, the server speaks snake_case.
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, IncludeFields = true };

    /// <summary>
    /// Null means signed out; it can be set from disk before Me has been read.
    /// </summary>
    static string? _token;
    /// <summary>
    /// Set only after a config fetch succeeds, so a failed fetch is tried again on the next
    /// EnsureConfigAsync.
    /// </summary>
    static bool _configLoaded;

    public static string Version { get; } = ReadVersion();
    public static bool SignedIn => _token != null;
    public static bool VisionEnabled { get; private set; }
    /// <summary>
    /// Kept until the config supplies a positive value.
    /// </summary>
    public static int VisionMaxSide { get; private set; } = 1568;
    /// <summary>Null until the account has been read (signed out, or a token restored from disk not yet refreshed).</summary>
    public static Account? Me { get; private set; }
    /// <summary>上次登录用的邮箱，登录框里预先填上；退出登录也留着。</summary>
    public static string SavedEmail { get; private set; } = "";
    /// <summary>登录、退出、账户信息或额度变了。</summary>
    public static event Action? Changed;
    /// <summary>服务器说这个版本太旧了。</summary>
    public static event Action? UpgradeRequired;

    /// <summary>
    /// Reading the stored file on first use lets SignedIn be true before any request has been made.
    /// </summary>
    static Cloud() => Load();

    public sealed class Plan
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Currency { get; set; } = "";
        public string Interval { get; set; } = "";      // month | year | once
        public double Price { get; set; }
        public int ApproxCalls { get; set; }
        public int MaxDevices { get; set; }
        public bool ProModel { get; set; }
        public bool Highlight { get; set; }
    }

    /// <summary>
    /// Only a deserialisation shape: SetMe turns each device into a tuple on Account.
    /// </summary>
    sealed record Device(long Id, string Name, bool Current, string LastSeen);

    // ---------- 登录 ----------

    public static Task SendCodeAsync(string email) =>
        CallAsync(HttpMethod.Post, "/v1/auth/email/send", new { email, lang = Lang.Code });

    /// <summary>Signs in with the e-mail code; a refusal comes back as CloudException (BAD_CODE, CODE_EXPIRED, DEVICE_LIMIT…).</summary>
    public static async Task VerifyAsync(string email, string code) =>
        SignIn(await CallAsync(HttpMethod.Post, "/v1/auth/email/verify", new { email, code, device = Environment.MachineName }));

    /// <summary>在浏览器里走 Google 登录，轮询到服务器发令牌为止；ct 取消就不等了。</summary>
    public static async Task GoogleAsync(CancellationToken ct)
    {
        // The start reply supplies the page to open and the id to poll with.
        var start = await CallAsync(HttpMethod.Post, "/v1/auth/google/start", new { device = Environment.MachineName }, ct);
        OpenUrl(Str(start, "url"));
        var poll = "/v1/auth/google/poll/" + Uri.EscapeDataString(Str(start, "id"));
        while (true)
        {
            // Polls every 1.5 s until a token appears; cancelling ct throws out of the delay or
            // the call, and an error reply throws through CallAsync.
            await Task.Delay(1500, ct);
            var j = await CallAsync(HttpMethod.Get, poll, null, ct);
            // A reply with no token string yet means the browser step has not finished, so polling
            // continues.
            if (Str(j, "token").Length > 0) { SignIn(j); return; }
        }
    }

    static void SignIn(JsonElement j)
    {
        // The token is set before SetMe so handlers of Changed already see SignedIn, and Store
        // runs last so it saves the e-mail that SetMe recorded.
        _token = Str(j, "token");
        // A reply without an account property throws here, after the token has already been set.
        SetMe(j.GetProperty("account"));
        Store();
    }

    /// <summary>退出登录：告诉服务器放掉这台电脑的位置；服务器不通也照样在本机退出。</summary>
    public static async Task LogoutAsync()
    {
        // Already signed out: there is nothing to tell the server or to clear.
        if (_token == null) return;
        try
        {
            // The server is given at most 5 s, and any failure is ignored so the local sign-out
            // still happens.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await CallAsync(HttpMethod.Post, "/v1/auth/logout", null, cts.Token);
        }
        catch { }
        DropSession();
    }

    static void DropSession()
    {
        // This guard makes repeated unauthorized replies clear the session and raise Changed only
        // once.
        if (_token == null) return;
        _token = null;
        Me = null;
        // Rewrites the file with an empty token while keeping SavedEmail for the next sign-in.
        Store();
        Changed?.Invoke();
    }

    // ---------- 账户 ----------

    public static async Task RefreshMeAsync() => SetMe(await CallAsync(HttpMethod.Get, "/v1/me"));

    /// <summary>
    /// The server answers with the updated account, which replaces Me.
    /// </summary>
    public static async Task RemoveDeviceAsync(long deviceId) =>
        SetMe(await CallAsync(HttpMethod.Delete, "/v1/devices/" + deviceId));

    /// <summary>
    /// A null body gives an empty list instead of null.
    /// </summary>
    public static async Task<List<Plan>> PlansAsync() =>
        (await CallAsync(HttpMethod.Get, "/v1/plans")).Deserialize<List<Plan>>(Json) ?? new();

    public static async Task<string> CheckoutUrlAsync(string planId) =>
        Str(await CallAsync(HttpMethod.Post, "/v1/billing/checkout", new { plan = planId }), "url");

    public static async Task<string> PortalUrlAsync() =>
        Str(await CallAsync(HttpMethod.Post, "/v1/billing/portal", new { }), "url");

    static void SetMe(JsonElement a)
    {
        var me = a.Deserialize<Account>(Json)!;
        // A reply without a devices property throws here, before Me is replaced.
        me.Devices = (a.GetProperty("devices").Deserialize<List<Device>>(Json) ?? new())
            .ConvertAll(d => (d.Id, d.Name, d.Current, d.LastSeen));
        Me = me;
        // An empty e-mail leaves the saved one untouched.
        if (me.Email.Length > 0) SavedEmail = me.Email;
        Changed?.Invoke();
    }

    // ---------- 配置与更新 ----------

    public static async Task<JsonElement> ConfigAsync(CancellationToken ct)
    {
        var j = await CallAsync(HttpMethod.Get, "/v1/config", null, ct);
        // Only a JSON true enables vision; a missing or different value switches it off.
        VisionEnabled = j.TryGetProperty("vision_enabled", out var v) && v.ValueKind == JsonValueKind.True;
        // Any missing, non-integer or non-positive value keeps the previous limit.
        if (j.TryGetProperty("vision_max_side", out var m) && m.TryGetInt32(out var side) && side > 0) VisionMaxSide = side;
        _configLoaded = true;
        return j;
    }

    /// <summary>配置每次运行拿一次就够了。</summary>
    /// <remarks>Offline the task fails and a caller that awaits it sees why; one that only hangs a
    /// continuation on it (the overlay's AI panel) leaves no unobserved exception behind.</remarks>
    public static Task EnsureConfigAsync()
    {
        if (_configLoaded) return Task.CompletedTask;
        // The 10 s limit covers the whole config request.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var t = ConfigAsync(cts.Token);
        // The continuation disposes the token source once the task ends, and reading Exception
        // marks a fault as observed.
        t.ContinueWith(f => { cts.Dispose(); _ = f.Exception; }, TaskScheduler.Default);
        return t;
    }

    /// <summary>
    /// Channel and version are escaped because they go into the query string.
    /// </summary>
    public static Task<JsonElement> CheckUpdateAsync(string channel, CancellationToken ct) =>
        CallAsync(HttpMethod.Get, "/v1/update?channel=" + Uri.EscapeDataString(channel) + "&version=" + Uri.EscapeDataString(Version), null, ct);

    // ---------- AI ----------

    /// <summary>
    /// 流式 AI：fix / see / summary / explain / ask。每收到一段就交给 onPiece（在调用方的线程上），
    /// 取消时抛 OperationCanceledException，之后不再交出任何一段。history 是 (role, text)。
    /// </summary>
    public static async Task RunAsync(string task, string text, Action<string> onPiece, CancellationToken ct, string? question = null, List<(string, string)>? history = null, string? targetLang = null, string? image = null)
    {
        using var req = Request(HttpMethod.Post, "/v1/ai/run", AiBody(task, text, question, history, targetLang, image));
        // Asks for server-sent events so answer pieces arrive as they are produced.
        req.Headers.Accept.ParseAdd("text/event-stream");
        // Returning once the headers arrive lets the body be read line by line while it is still
        // streaming.
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // ReadAsync always throws a CloudException for a non-success status, so this branch ends
        // in that exception.
        if (!res.IsSuccessStatusCode) { await ReadAsync(res, ct); return; }
        using var reader = new StreamReader(await res.Content.ReadAsStreamAsync(ct), Encoding.UTF8);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(ct)
                // 没等到 [DONE] 连接就断了：答案不完整，不能当成结果
                ?? throw new HttpRequestException(Lang.T("回答没传完连接就断了", "The connection closed before the answer was complete"));
            // Only data lines carry content; other event fields are skipped too.
            if (!line.StartsWith("data:")) continue;          // SSE 的空行和注释
            // Drops the five-character prefix and the surrounding spaces.
            var data = line[5..].Trim();
            if (data == "[DONE]") return;
            // Each data line holds one JSON object, which may carry an error, a text piece, a
            // quota, or both of the last two.
            var j = JsonDocument.Parse(data).RootElement;
            // An error inside a successful stream is reported with status 200, so without a code
            // in it the exception gets HTTP_200.
            if (j.TryGetProperty("error", out _)) throw Fail(200, j);
            // Checking again right before the callback ensures no piece is handed over once
            // cancellation has been requested.
            if (j.TryGetProperty("text", out var piece)) { ct.ThrowIfCancellationRequested(); onPiece(piece.GetString() ?? ""); }
            if (j.TryGetProperty("quota", out var q)) SetQuota(q);
        }
    }

    /// <summary>一次拿回整个答案：translate（targetLang）、see（img 是 base64 图）。</summary>
    public static async Task<string> AskAsync(string task, string text, CancellationToken ct, string? targetLang = null, string? img = null)
    {
        var j = await CallAsync(HttpMethod.Post, "/v1/ai/ask", AiBody(task, text, null, null, targetLang, img), ct);
        // The quota in the reply updates Me before the text is returned.
        if (j.TryGetProperty("quota", out var q)) SetQuota(q);
        return Str(j, "text");
    }

    /// <summary>
    /// These names go out exactly as written, hence target_lang spelled by hand; null question,
    /// history or image are sent as JSON nulls.
    /// </summary>
    static object AiBody(string task, string text, string? question, List<(string, string)>? history, string? targetLang, string? image) => new
    {
        task, text, question, target_lang = targetLang, image, tier = Tier(), lang = Lang.Code,
        history = history?.ConvertAll(h => new { role = h.Item1, text = h.Item2 })
    };

    static void SetQuota(JsonElement q)
    {
        // Without an account read yet there is nowhere to store the quota, so it is dropped.
        if (Me == null) return;
        Me.Quota = q.Deserialize<Quota>(Json)!;
        Changed?.Invoke();
    }

    /// <summary>账户没有 Pro 模型就一律 flash；有才去读设置（设置属于界面那一侧）。</summary>
    static string Tier() => Me?.ProModel == true ? SettingsTier() : "flash";

    /// <summary>
    /// NoInlining keeps the App reference inside this method, so it is touched only for accounts
    /// that have the Pro model.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static string SettingsTier() => App.Settings?.AiTier == "pro" ? "pro" : "flash";

    // ---------- 出错 ----------

    /// <summary>任何失败给用户看的一句话。</summary>
    public static string Explain(Exception ex) => ex switch
    {
        CloudException c => c.Code switch
        {
            "BAD_CODE" => Lang.T("验证码不对，再看一眼邮件", "That code isn't right. Check the e-mail again."),
            "CODE_EXPIRED" => Lang.T("验证码过期了，重新发一个", "That code has expired. Send a new one."),
            "DEVICE_LIMIT" => Lang.T("这个账号登录的电脑已经满了，先在账户页移除一台", "This account is signed in on too many computers. Remove one on the account page first."),
            "UNAUTHORIZED" => Lang.T("登录已失效，请重新登录", "You've been signed out. Please sign in again."),
            "QUOTA_EXCEEDED" => Lang.T("本月 AI 额度用完了，升级会员或买个加油包就能接着用", "This month's AI quota is used up. Upgrade or buy a top-up to keep going."),
            "UPGRADE_REQUIRED" => Lang.T("这个版本太旧了，更新 OldSnap 后再用", "This version is too old. Update OldSnap to keep using it."),
            "GOOGLE_UNAVAILABLE" => Lang.T("现在不能用 Google 登录，请用邮箱验证码", "Google sign-in isn't available right now. Use an e-mail code."),
            _ => c.Message.Length > 0 ? c.Message : Lang.T("服务器出错了，稍后再试", "The server had a problem. Try again later.")
        },
        TaskCanceledException { InnerException: TimeoutException } => Lang.T("服务器太久没回应，稍后再试", "The server took too long to answer. Try again later."),
        OperationCanceledException => Lang.T("请求已取消或超时", "The request was cancelled or took too long."),
        HttpRequestException => Lang.T("连不上 OldSnap 服务器，检查一下网络", "Can't reach the OldSnap server. Check your connection."),
        _ => Lang.T("出错了：", "Something went wrong: ") + ex.Message
    };

    /// <summary>
    /// Opens the address with the shell's default handler; a failure to start it is ignored.
    /// </summary>
    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    // ---------- 请求 ----------

    static HttpRequestMessage Request(HttpMethod method, string path, object? body)
    {
        var req = new HttpRequestMessage(method, BaseUrl + path);
        // Every request carries the version, which the server can answer with an upgrade-required
        // status.
        req.Headers.TryAddWithoutValidation("X-OldSnap-Version", Version);
        req.Headers.AcceptLanguage.ParseAdd(Lang.Code);
        // The bearer header is sent only while a token is held.
        if (_token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return req;
    }

    static async Task<JsonElement> CallAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
    {
        // Request and response are disposed once the body has been read.
        using var req = Request(method, path, body);
        using var res = await Http.SendAsync(req, ct);
        return await ReadAsync(res, ct);
    }

    /// <summary>成功时返回 JSON；失败时把服务器的 {"error":{"code","message","data"}} 变成 CloudException 抛出。</summary>
    static async Task<JsonElement> ReadAsync(HttpResponseMessage res, CancellationToken ct)
    {
        // An empty or non-JSON body leaves j as the default element, for which Str returns "".
        var text = await res.Content.ReadAsStringAsync(ct);
        JsonElement j = default;
        try { if (text.Length > 0) j = JsonDocument.Parse(text).RootElement; }
        catch (JsonException) { }
        if (res.IsSuccessStatusCode) return j;
        throw Fail((int)res.StatusCode, j);
    }

    static CloudException Fail(int status, JsonElement j)
    {
        var err = j.ValueKind == JsonValueKind.Object && j.TryGetProperty("error", out var e) ? e : default;
        string code = Str(err, "code");
        // Without a server code the status decides: 401 gives UNAUTHORIZED, 426 UPGRADE_REQUIRED,
        // and any other, such as 500, gives HTTP_500.
        if (code.Length == 0) code = status switch { 401 => "UNAUTHORIZED", 426 => "UPGRADE_REQUIRED", _ => "HTTP_" + status };
        var data = err.ValueKind == JsonValueKind.Object && err.TryGetProperty("data", out var d) ? d : default;
        // These side effects run when the exception is built, before the caller throws it.
        if (code == "UPGRADE_REQUIRED") UpgradeRequired?.Invoke();
        // 令牌失效（比如在别的电脑上把这台移除了）：本机也退出
        if (code == "UNAUTHORIZED") DropSession();
        return new CloudException(code, Str(err, "message"), data);
    }

    /// <summary>
    /// Returns "" for a non-object, a missing property or a non-string value, so callers never see
    /// null.
    /// </summary>
    static string Str(JsonElement j, string name) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    // ---------- 令牌保存 ----------

    static string StoreFile => Path.Combine(AppSettings.Dir, "account.dat");

    static void Load()
    {
        try
        {
            // A missing or unreadable file throws into the catch below and leaves the app signed
            // out.
            var j = JsonDocument.Parse(File.ReadAllText(StoreFile)).RootElement;
            SavedEmail = Str(j, "email");
            var token = Secret.Unprotect(Str(j, "token"));
            // A token is accepted only when decryption gives back a non-empty string.
            if (token.Length > 0) _token = token;
        }
        catch { }   // 没有文件、读不了：就是没登录
    }

    /// <summary>令牌用 DPAPI 加密后和邮箱一起存盘。DPAPI 用不了（Secret 抛异常）就什么都不写，登录只在这次运行里有效。</summary>
    static void Store()
    {
        try
        {
            // Encrypting first means a DPAPI failure skips the write and leaves the file as it
            // was.
            string token = _token != null ? Secret.Protect(_token) : "";
            // Signing out with no file yet writes nothing; otherwise the e-mail is saved with an
            // empty token.
            if (_token == null && !File.Exists(StoreFile)) return;
            File.WriteAllText(StoreFile, JsonSerializer.Serialize(new { email = SavedEmail, token }));
        }
        catch { }
    }

    static string ReadVersion()
    {
        var asm = typeof(Cloud).Assembly;
        // Informational version first, then file version, then "0.0.0" when neither attribute is
        // present.
        var v = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
             ?? asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "0.0.0";
        int plus = v.IndexOf('+');   // 去掉构建附加的 +commit
        // Keeps only the part before the first '+', or the whole string when there is none.
        return plus >= 0 ? v[..plus] : v;
    }
}

// OldSnap 后端的本地替身（stand-in）。
// A small ASP.NET Core server on 127.0.0.1 that answers every request the Cloud client (src/Core/Cloud.cs)
// makes, so sign-in, the account page, the AI features and the update check can run without the real
// backend. Everything lives in memory and is gone when it stops:
// - e-mail codes: six digits, printed on this console instead of mailed, valid 10 minutes, a wrong one refused;
// - accounts: always the free plan with its monthly quota, at most 2 signed-in computers (DEVICE_LIMIT);
// - checkout and portal: a local page; nothing is charged and the account never becomes paid;
// - AI tasks: answered from the text they are sent (no model), streamed piece by piece for /v1/ai/run;
// - Google sign-in: refused with an error (it needs Google's own sign-in service).
// Start: dotnet run --project stubs/CloudServer --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

// Starts the server that CloudStub.Create builds and blocks until it stops. In Create, each
// endpoint reads its JSON body through Body and Str, which turn a malformed body or a missing
// value into an empty string. Signed-in routes go through Authed, which finds the bearer token's
// user and device under the one Gate lock; Send then writes either the answer or a Failure with
// its status code.
CloudStub.Create(args, Console.Out).Run();

public static class CloudStub
{
    const int MaxDevices = 2;
    const long LimitMicro = 5_000_000, CallMicro = 100_000;   // 免费额度：约 50 次
    const string MinVersion = "0.1.0";

    sealed class Device { public long Id; public string Name = "", Token = ""; public DateTime LastSeen; }
    sealed class User { public string Email = ""; public long UsedMicro; public List<Device> Devices = new(); }

    static readonly object Gate = new();
    static readonly Dictionary<string, (string Code, DateTime Until)> Codes = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, User> Users = new(StringComparer.OrdinalIgnoreCase);
    static long _nextDevice = 1;

    /// <summary>Builds the server; <paramref name="console"/> gets the e-mail codes (the tests read them there).</summary>
    public static WebApplication Create(string[] args, TextWriter console)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Lifetime.ApplicationStarted.Register(() => console.WriteLine("OldSnap cloud stand-in listening on " + string.Join(", ", app.Urls)));

        // 客户端每个请求都带版本号；低于最低版本就要求升级
        app.Use(async (ctx, next) =>
        {
            var v = ctx.Request.Headers["X-OldSnap-Version"].ToString();
            if (v.Length > 0 && Version.TryParse(v, out var have) && have < Version.Parse(MinVersion))
                await Error(ctx, 426, "UPGRADE_REQUIRED", "This version is too old; update OldSnap.");
            else await next(ctx);
        });

        app.MapPost("/v1/auth/email/send", async ctx =>
        {
            var email = Str(await Body(ctx), "email").Trim();
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) { await Error(ctx, 400, "BAD_EMAIL", "That e-mail address doesn't look right."); return; }
            var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            lock (Gate) Codes[email] = (code, DateTime.UtcNow.AddMinutes(10));
            console.WriteLine($"code for {email}: {code} (valid 10 minutes)");
            await ctx.Response.WriteAsJsonAsync(new { ok = true, expires_in = 600 });
        });

        app.MapPost("/v1/auth/email/verify", async ctx =>
        {
            var j = await Body(ctx);
            string email = Str(j, "email").Trim(), code = Str(j, "code").Trim();
            object answer;
            lock (Gate)
            {
                if (!Codes.TryGetValue(email, out var sent) || sent.Until < DateTime.UtcNow)
                { Codes.Remove(email); answer = Fail(400, "CODE_EXPIRED", "That code has expired; send a new one."); }
                else if (sent.Code != code) answer = Fail(400, "BAD_CODE", "That code isn't right.");
                else
                {
                    if (!Users.TryGetValue(email, out var u)) Users[email] = u = new User { Email = email };
                    if (u.Devices.Count >= MaxDevices) answer = Fail(403, "DEVICE_LIMIT", $"This account is signed in on {MaxDevices} computers already.");
                    else
                    {
                        Codes.Remove(email);
                        var d = new Device { Id = _nextDevice++, Name = Str(j, "device") is { Length: > 0 } n ? n : "PC", Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), LastSeen = DateTime.Now };
                        u.Devices.Add(d);
                        answer = new { token = d.Token, account = AccountJson(u, d) };
                    }
                }
            }
            await Send(ctx, answer);
        });

        // Google 登录要 Google 自己的登录服务，替身这里一律拒绝
        app.MapPost("/v1/auth/google/start", ctx => Error(ctx, 501, "GOOGLE_UNAVAILABLE", "Google sign-in isn't available on this server; sign in with an e-mail code."));
        app.MapGet("/v1/auth/google/poll/{id}", ctx => Error(ctx, 501, "GOOGLE_UNAVAILABLE", "Google sign-in isn't available on this server; sign in with an e-mail code."));

        app.MapPost("/v1/auth/logout", ctx => Authed(ctx, (u, d) => { u.Devices.Remove(d); return new { ok = true }; }));
        app.MapGet("/v1/me", ctx => Authed(ctx, (u, d) => AccountJson(u, d)));
        app.MapDelete("/v1/devices/{id:long}", ctx => Authed(ctx, (u, d) =>
        {
            var id = long.Parse((string)ctx.Request.RouteValues["id"]!);
            if (u.Devices.RemoveAll(x => x.Id == id) == 0) return Fail(404, "NOT_FOUND", "No such computer on this account.");
            return AccountJson(u, d);
        }));

        app.MapGet("/v1/plans", ctx => ctx.Response.WriteAsJsonAsync(Plans));
        app.MapPost("/v1/billing/checkout", async ctx =>
        {
            var plan = Str(await Body(ctx), "plan");
            await Authed(ctx, (u, d) => PlanRows.Any(p => p.id == plan)
                ? new { url = Origin(ctx) + "/pay/checkout?plan=" + Uri.EscapeDataString(plan) }
                : Fail(404, "NOT_FOUND", "No such plan."));
        });
        app.MapPost("/v1/billing/portal", ctx => Authed(ctx, (u, d) => new { url = Origin(ctx) + "/pay/portal" }));
        app.MapGet("/pay/{page}", ctx => ctx.Response.WriteAsync(
            "<!doctype html><meta charset=utf-8><title>OldSnap stand-in</title><h1>OldSnap cloud stand-in</h1>" +
            "<p>This is where the payment page would be. Nothing is charged here and the account stays on the free plan.</p>"));

        app.MapGet("/v1/config", ctx => ctx.Response.WriteAsJsonAsync(new { min_version = MinVersion, vision_enabled = true, vision_max_side = 1568 }));
        app.MapGet("/v1/update", ctx => ctx.Response.WriteAsJsonAsync(new { available = false, channel = ctx.Request.Query["channel"].ToString() }));

        app.MapPost("/v1/ai/ask", async ctx =>
        {
            var j = await Body(ctx);
            await Authed(ctx, (u, d) => Charge(u) ?? new { text = Answer(j), quota = QuotaJson(u) });
        });

        // 流式：text/event-stream，每段一行 data: {"text":…}，最后是额度和 [DONE]
        app.MapPost("/v1/ai/run", async ctx =>
        {
            var j = await Body(ctx);
            User? user = null;
            object? refused = Fail(401, "UNAUTHORIZED", "Please sign in again.");
            lock (Gate) if (Who(ctx) is ({ } u, _)) { user = u; refused = Charge(u); }
            if (refused != null) { await Send(ctx, refused); return; }
            ctx.Response.ContentType = "text/event-stream";
            var ct = ctx.RequestAborted;
            foreach (Match m in Regex.Matches(Answer(j), @"\s*\S+\s*"))
            {
                await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(new { text = m.Value }) + "\n\n", ct);
                await ctx.Response.Body.FlushAsync(ct);
                await Task.Delay(15, ct);
            }
            object quota; lock (Gate) quota = QuotaJson(user!);
            await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(new { quota }) + "\n\ndata: [DONE]\n\n", ct);
        });
        return app;
    }

    static readonly (string id, string name, string currency, string interval, double price, int approx_calls, int max_devices, bool pro_model, bool highlight)[] PlanRows =
    [
        ("pro_month", "Pro", "USD", "month", 4.9, 1500, 3, true, true),
        ("max_month", "Max", "USD", "month", 12.9, 5000, 5, true, false),
        ("pro_year", "Pro", "USD", "year", 43, 1500, 3, true, true),
        ("max_year", "Max", "USD", "year", 115, 5000, 5, true, false),
        ("topup_500", "Top-up", "USD", "once", 2.9, 500, 0, false, false),
    ];
    static readonly List<object> Plans = PlanRows.Select(p => (object)new { p.id, p.name, p.currency, p.interval, p.price, p.approx_calls, p.max_devices, p.pro_model, p.highlight }).ToList();

    /// <summary>The stand-in's AI: a plain answer made from what was sent.</summary>
    static string Answer(JsonElement j)
    {
        string task = Str(j, "task"), text = Str(j, "text").Trim(), question = Str(j, "question");
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        string first = lines.FirstOrDefault() ?? "";
        return task switch
        {
            "fix" => Str(j, "text"),
            "translate" => string.Join("\n", lines.Select(l => $"[{Str(j, "target_lang")}] {l}")),
            "summary" => $"Summary (stand-in): {lines.Count} lines. It starts with: {first}",
            "explain" => $"Explanation (stand-in) of {lines.Count} lines, {text.Length} characters. First line: {first}",
            "see" => $"Image (stand-in): about {Str(j, "image").Length * 3 / 4 / 1024} KB received" + (first.Length > 0 ? $", with the text: {first}" : "."),
            "ask" => $"Answer (stand-in) to \"{question}\" about {lines.Count} lines of text, after {(j.TryGetProperty("history", out var h) && h.ValueKind == JsonValueKind.Array ? h.GetArrayLength() : 0)} earlier turns.",
            _ => $"Unknown task {task}."
        };
    }

    static object? Charge(User u)
    {
        if (u.UsedMicro + CallMicro > LimitMicro) return Fail(402, "QUOTA_EXCEEDED", "This month's AI quota is used up.");
        u.UsedMicro += CallMicro;
        return null;
    }

    static object AccountJson(User u, Device self) => new
    {
        email = u.Email, plan = "free", plan_name = "Free", status = "active", plan_expires = (DateTime?)null,
        max_devices = MaxDevices, quota = QuotaJson(u), pro_model = false, announcement = (string?)null,
        devices = u.Devices.Select(d => new { id = d.Id, name = d.Name, current = d == self, last_seen = d.LastSeen.ToString("yyyy-MM-dd HH:mm") })
    };

    static object QuotaJson(User u)
    {
        var now = DateTime.UtcNow;
        return new
        {
            limit_micro = LimitMicro, used_micro = u.UsedMicro, credits_micro = 0,
            approx_left = (int)((LimitMicro - u.UsedMicro) / CallMicro), percent = u.UsedMicro * 100.0 / LimitMicro,
            period_end = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1)
        };
    }

    // ---- plumbing ----

    sealed record Failure(int Status, object Body);
    static Failure Fail(int status, string code, string message) => new(status, new { error = new { code, message } });

    static (User, Device)? Who(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ")) return null;
        var token = auth[7..];
        foreach (var u in Users.Values)
            foreach (var d in u.Devices)
                if (d.Token == token) { d.LastSeen = DateTime.Now; return (u, d); }
        return null;
    }

    static Task Authed(HttpContext ctx, Func<User, Device, object> work)
    {
        object answer;
        lock (Gate) answer = Who(ctx) is ({ } u, { } d) ? work(u, d) : Fail(401, "UNAUTHORIZED", "Please sign in again.");
        return Send(ctx, answer);
    }

    static Task Send(HttpContext ctx, object answer)
    {
        if (answer is not Failure f) return ctx.Response.WriteAsJsonAsync(answer);
        ctx.Response.StatusCode = f.Status;
        return ctx.Response.WriteAsJsonAsync(f.Body);
    }

    static Task Error(HttpContext ctx, int status, string code, string message) => Send(ctx, Fail(status, code, message));

    static async Task<JsonElement> Body(HttpContext ctx)
    {
        try { return (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement; }
        catch (JsonException) { return default; }
    }

    static string Str(JsonElement j, string name) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    static string Origin(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host;
}

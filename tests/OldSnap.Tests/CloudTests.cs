using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using OldSnap.Core;
using Xunit;

namespace OldSnap.Tests;

/// <summary>The account and AI client (Cloud) against stubs/CloudServer on a loopback port: e-mail sign-in,
/// the account, sign-out, refusals as CloudException codes, the streamed AI answer; and the paragraph
/// grouping of in-place translation.</summary>
public class CloudTests : IClassFixture<CloudTests.Server>
{
    public sealed class Server : IAsyncLifetime
    {
        readonly StringWriter _console = new();   // the stand-in prints its e-mail codes here
        WebApplication? _app;

        public async Task InitializeAsync()
        {
            _app = CloudStub.Create(["--urls", "http://127.0.0.1:0"], _console);
            await _app.StartAsync();
            AppContext.SetData("OldSnap.CloudUrl", _app.Urls.First());
            Lang.Setting = "en";
        }

        public async Task DisposeAsync() { if (_app != null) await _app.DisposeAsync(); }

        /// <summary>Asks for a code the way the sign-in window does and reads the one the server printed.</summary>
        public async Task<string> CodeFor(string email)
        {
            await Cloud.SendCodeAsync(email);
            return Regex.Matches(_console.ToString(), $@"code for {Regex.Escape(email)}: (\d{{6}})").Last().Groups[1].Value;
        }
    }

    readonly Server _server;
    public CloudTests(Server server) => _server = server;

    [Fact]
    public async Task SignInReadTheAccountAndSignOut()
    {
        int changed = 0;
        void OnChanged() => changed++;
        Cloud.Changed += OnChanged;
        try
        {
            await Cloud.VerifyAsync("ann@example.com", await _server.CodeFor("ann@example.com"));
            Assert.True(Cloud.SignedIn);
            Assert.Equal(1, changed);

            await Cloud.RefreshMeAsync();
            var me = Cloud.Me!;
            Assert.Equal("ann@example.com", me.Email);
            Assert.False(me.IsPaid);
            Assert.Equal(50, me.Quota.ApproxLeft);
            var dev = Assert.Single(me.Devices);
            Assert.True(dev.Current);
            Assert.Equal(Environment.MachineName, dev.Name);

            await Cloud.LogoutAsync();
            Assert.False(Cloud.SignedIn);
            Assert.Null(Cloud.Me);
            Assert.Equal("ann@example.com", Cloud.SavedEmail);   // kept to fill in the next sign-in
            Assert.Equal(3, changed);

            // Signing out gave the computer's place back on the server.
            await Cloud.VerifyAsync("ann@example.com", await _server.CodeFor("ann@example.com"));
            Assert.Single(Cloud.Me!.Devices);
            await Cloud.LogoutAsync();
        }
        finally { Cloud.Changed -= OnChanged; }
    }

    [Fact]
    public async Task RefusalsComeBackAsCodesThatExplainSays()
    {
        const string email = "bob@example.com";
        var code = await _server.CodeFor(email);
        var ex = await Assert.ThrowsAsync<CloudException>(() => Cloud.VerifyAsync(email, code == "000000" ? "111111" : "000000"));
        Assert.Equal("BAD_CODE", ex.Code);
        Assert.Equal("That code isn't right. Check the e-mail again.", Cloud.Explain(ex));
        Assert.False(Cloud.SignedIn);

        // A free account holds two computers; the third sign-in is refused.
        await Cloud.VerifyAsync(email, code);
        await Cloud.VerifyAsync(email, await _server.CodeFor(email));
        ex = await Assert.ThrowsAsync<CloudException>(async () => await Cloud.VerifyAsync(email, await _server.CodeFor(email)));
        Assert.Equal("DEVICE_LIMIT", ex.Code);
        Assert.Equal("This account is signed in on too many computers. Remove one on the account page first.", Cloud.Explain(ex));
        await Cloud.LogoutAsync();

        // No server at all.
        var url = AppContext.GetData("OldSnap.CloudUrl");
        AppContext.SetData("OldSnap.CloudUrl", "http://127.0.0.1:1");
        try
        {
            var down = await Assert.ThrowsAsync<HttpRequestException>(() => Cloud.SendCodeAsync(email));
            Assert.Equal("Can't reach the OldSnap server. Check your connection.", Cloud.Explain(down));
        }
        finally { AppContext.SetData("OldSnap.CloudUrl", url); }
    }

    [Fact]
    public async Task RunAsyncHandsOverTheStreamInOrderAndStopsOnCancel()
    {
        await Cloud.VerifyAsync("cy@example.com", await _server.CodeFor("cy@example.com"));
        try
        {
            var pieces = new List<string>();
            await Cloud.RunAsync("fix", "teh quick brown fox", pieces.Add, CancellationToken.None);
            Assert.True(pieces.Count > 1);
            Assert.Equal("teh quick brown fox", string.Concat(pieces));   // the stand-in hands the text back
            Assert.Equal(49, Cloud.Me!.Quota.ApproxLeft);                 // the quota that ends the stream

            var got = new List<string>();
            using var cts = new CancellationTokenSource();
            var text = string.Join(" ", Enumerable.Range(1, 40).Select(i => "w" + i));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                Cloud.RunAsync("fix", text, p => { lock (got) got.Add(p); cts.CancelAfter(5); }, cts.Token));
            int n;
            lock (got) n = got.Count;
            Assert.InRange(n, 1, 39);
            await Task.Delay(100);
            lock (got) Assert.Equal(n, got.Count);                       // nothing after the cancel
        }
        finally { await Cloud.LogoutAsync(); }
    }

    [Fact]
    public void GroupJoinsParagraphLinesAndKeepsTheRestApart()
    {
        static TLine L(string t, double x, double y, double w = 200, double h = 20) => new() { Text = t, X = x, Y = y, W = w, H = h };
        var blocks = InPlaceTranslate.Group(
        [
            L("Left column starts", 0, 100), L("Right column", 400, 104),   // two columns, rows interleaved
            L("and goes on.", 0, 126, 120), L("next to it.", 400, 130),
            L("Title", 0, 0, 300, 40),                                       // taller: a block of its own
            L("   ", 0, 60),                                                 // blank: dropped
            L("A new para-", 0, 200), L("graph here", 0, 226),               // after a gap; hyphen rejoined
            L("• one", 0, 260), L("• two", 0, 286),                          // list items: one block each
            L("中文第一行", 0, 330), L("第二行", 0, 356),                      // CJK: joined without a space
        ]);
        Assert.Equal(["Title", "Left column starts and goes on.", "Right column next to it.", "A new paragraph here", "• one", "• two", "中文第一行第二行"],
                     blocks.Select(b => b.Text()));
    }
}

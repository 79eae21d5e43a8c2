using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using OldSnap.Core;
using Xunit;

namespace OldSnap.Tests;

/// <summary>The auto-update job (J24): which manifests Updater trusts, the download progress line, and a job
/// for a manifest that is not trusted. No real signing key exists here, so every manifest is untrusted; each
/// case breaks one more rule on top of a signature from a throwaway key.</summary>
public class UpdateTests
{
    static UpdateInfo Manifest(string version, string url)
    {
        var info = new UpdateInfo { Version = version, Url = url, Sha256 = new string('a', 64), Channel = "stable" };
        // A well-formed DER signature over the exact payload, made with a key that is not the update key.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = Encoding.UTF8.GetBytes(info.Version + "\n" + info.Sha256 + "\n" + info.Url + "\n" + info.Channel);
        info.Signature = Convert.ToBase64String(other.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        return info;
    }

    [Theory]
    [InlineData("2.0.0", "https://updates.example/OldSnap-2.0.0.exe")]   // signature does not match
    [InlineData("2.0.0", "https://evil.example/updates.example/x.exe")]  // outside the update host
    [InlineData("2.0/../x", "https://updates.example/OldSnap.exe")]      // malformed version
    public void ManifestIsNotTrusted(string version, string url)
    {
        Assert.False(Manifest(version, url).Trusted);
    }

    [Fact]
    public void ProgressFractionAndStats()
    {
        var old = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            const long Mb = 1048576;
            var known = new UpdateProgress { Received = 3 * Mb / 2, Total = 4 * Mb, BytesPerSecond = 2.1 * Mb };
            Assert.Equal(0.375, known.Fraction, 6);
            Assert.Equal("1.5 / 4.0 MB · 2.1 MB/s", known.Stats());

            var unknown = new UpdateProgress { Received = 3 * Mb / 2, BytesPerSecond = 300 * 1024 };
            Assert.True(unknown.Fraction < 0);
            Assert.Equal("1.5 MB · 300 KB/s", unknown.Stats());
        }
        finally { CultureInfo.CurrentCulture = old; }
    }

    [Fact]
    public async Task UntrustedJobFailsOnTheSignatureWithoutARequest()
    {
        // A loopback listener stands where the package would be, to see whether anything connects.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var job = new UpdateJob(Manifest("2.0.0", $"http://127.0.0.1:{port}/OldSnap-2.0.0.exe"));
            var ended = new TaskCompletionSource();
            job.Changed += () => { if (!job.Running) ended.TrySetResult(); };
            job.Run();
            await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal(UpdateJob.Stages.Failed, job.Stage);
            var failure = Assert.IsType<UpdateFailure>(job.Error);
            Assert.Equal(Updater.SignatureMessage(), failure.Message);
            Assert.Equal("", job.File);
            Assert.False(listener.Pending());
        }
        finally { listener.Stop(); }
    }
}

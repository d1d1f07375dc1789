/*
 * Tests the core pieces without a window, feeding DodoClient canned replies through a handler that
 * answers every request alike and giving each store a fresh temporary folder. LicenceServerUrl
 * starts the refusing licence server once, on a free loopback port, and AppTests point their
 * windows at the same URL.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using ZenviTro.Core;

namespace ZenviTro.Tests;

public class CoreTests
{
    /// <summary>The licence stand-in of stubs/, started once on a free port of this machine.</summary>
    internal static readonly Lazy<string> LicenceServerUrl = new(() =>
    {
        // Port 0 lets the system pick a free port, which the probe releases so the server can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        new Thread(() => LicenceServer.Main([$"http://127.0.0.1:{port}/"])) { IsBackground = true }.Start();
        // Waits up to 10 seconds until the port shows as listening, so the first request does not
        // race the server's start.
        Assert.True(SpinWait.SpinUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(listener => listener.Port == port), 10000));
        return $"http://127.0.0.1:{port}/";
    });

    static readonly ReleaseSettings Configured = new("sellezo_prod_zenvitro", "https://checkout.dodopayments.com/buy/sellezo_prod_zenvitro");

    /// <summary>
    /// Every request gets the same status and body, whatever its URI or method.
    /// </summary>
    static DodoClient Dodo(string body, HttpStatusCode status = HttpStatusCode.OK)
        => new(new HttpClient(new Reply(status, body)), new Uri("http://licence.test/"));

    static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public async Task DodoClientReadsOnlyWholeSuccessfulReplies()
    {
        var reply = await Dodo("{\"id\":\"lki_1\",\"product\":{\"id\":\"sellezo_prod_zenvitro\"}}").Activate("k", "d", default);
        Assert.Equal(new ActivationReply("lki_1", "sellezo_prod_zenvitro"), reply);
        // A blank id is refused as bad data, while a reply without a product surfaces as
        // KeyNotFoundException.
        await Assert.ThrowsAsync<InvalidDataException>(() => Dodo("{\"id\":\" \",\"product\":{\"id\":\"p\"}}").Activate("k", "d", default));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Dodo("{\"id\":\"i\"}").Activate("k", "d", default));
        // A refusal keeps the HTTP status of the reply.
        var refused = await Assert.ThrowsAsync<LicenseRequestException>(() => Dodo("{}", HttpStatusCode.Forbidden).Validate("k", "i", default));
        Assert.Equal(HttpStatusCode.Forbidden, refused.Status);
        // Valid JSON over 256 KiB is still refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Dodo("{\"valid\":true,\"pad\":\"" + new string('x', 256 * 1024) + "\"}").Validate("k", "i", default));
    }

    [Fact]
    public async Task DodoClientCountsOnlyAJsonTrueAsValid()
    {
        Assert.True(await Dodo("{\"valid\":true}").Validate("k", "i", default));
        // Only the JSON literal true counts: the string "true" and an empty body both give false.
        Assert.False(await Dodo("{\"valid\":\"true\"}").Validate("k", "i", default));
        Assert.False(await Dodo("").Validate("k", "i", default));
        // Deactivate accepts an empty body without throwing.
        await Dodo("").Deactivate("k", "i", default);
    }

    [Fact]
    public void CleanDropsControlsAndTrimsACutName()
    {
        // The bell character is removed and the spaces trimmed; "fr" is not kept, and "hi" comes
        // back instead.
        Assert.Equal(new LearnerProfile("Asha", "hi"), LearnerProfile.Clean(" As\u0007ha ", "fr"));
        // 39 letters, a space and "bbb" are cut at or before the space, and trimming drops it,
        // leaving the 39 letters.
        Assert.Equal(new LearnerProfile(new string('a', 39), "en"), LearnerProfile.Clean(new string('a', 39) + " bbb", "en"));
        // A null name cleans to an empty one.
        Assert.Equal("", LearnerProfile.Clean(null, "hi").Name);
    }

    [Fact]
    public void ReleaseSettingsNeedAProductNameAndChooseTheirService()
    {
        Assert.True(Configured.IsConfigured);
        // A product id with nothing after "sellezo_prod_", a checkout URL over plain http and the
        // environment "Live" each make the settings unconfigured.
        Assert.False((Configured with { ProductId = "sellezo_prod_" }).IsConfigured);
        Assert.False((Configured with { CheckoutUrl = "http://checkout.dodopayments.com/" }).IsConfigured);
        Assert.False((Configured with { Environment = "Live" }).IsConfigured);
        // The variable is process-wide and AppTests set it too, so its value is restored
        // afterwards.
        var setting = Environment.GetEnvironmentVariable("ZENVITRO_API_BASE");
        try
        {
            Environment.SetEnvironmentVariable("ZENVITRO_API_BASE", null);
            Assert.Equal(new Uri("https://live.dodopayments.com"), Configured.ApiBase);
            // With no override, "sandbox" picks the sandbox host, and the default settings pick
            // the live one.
            Assert.Equal(new Uri("https://sandbox-api.dodopayments.com"), (Configured with { Environment = "sandbox" }).ApiBase);
            Environment.SetEnvironmentVariable("ZENVITRO_API_BASE", "http://localhost:5080/");
            Assert.Equal(new Uri("http://localhost:5080/"), Configured.ApiBase);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENVITRO_API_BASE", setting);
        }
    }

    [Fact]
    public async Task LicenseServiceRefusesAnUnconfiguredBuild()
    {
        var data = NewFolder();
        // A real DPAPI store and a real client aimed at the local refusing server, so any request
        // or save would show.
        var service = new LicenseService(Configured with { ProductId = "sellezo_prod_" }, new ProtectedStore(Path.Combine(data, "license.dat"), new WindowsStateProtector()),
            new DodoClient(new HttpClient(), new Uri(LicenceServerUrl.Value)), LicenseService.MachineIdentity());
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => service.Activate("ZT-KEY"));
        Assert.Equal("Licensing is not configured in this build.", refused.Message);
        // The refusal comes before any request or save, so the data folder stays empty.
        Assert.Empty(Directory.GetFiles(data));
    }

    [Fact]
    public void ProtectedStoreKeepsOneRecordAndForgetsAnUnreadableFile()
    {
        var path = Path.Combine(NewFolder(), "license.dat");
        var store = new ProtectedStore(path, new WindowsStateProtector());
        // A missing file loads as no record.
        Assert.Null(store.Load());
        var record = new ActivationRecord(1, "sellezo_prod_zenvitro", "live", "machine", "lki_1", "ZT-KEY");
        store.Save(record);
        // The key must not appear in the saved file, as the protector encrypts the JSON.
        Assert.DoesNotContain("ZT-KEY", File.ReadAllText(path));
        Assert.Equal(record, store.Load());
        // A record of any version but 1 loads as none.
        store.Save(record with { Version = 2 });
        Assert.Null(store.Load());
        // A file the protector can't read loads as none.
        File.WriteAllText(path, "not protected");
        Assert.Null(store.Load());
    }

    [Fact]
    public void ProgressBackupIsOneJsonObject()
    {
        // A valid backup comes back unchanged; a JSON array and broken JSON are both refused.
        Assert.Equal("{\"lesson\":3}", ProgressBackup.Validate("{\"lesson\":3}"));
        Assert.Throws<InvalidDataException>(() => ProgressBackup.Validate("[1]"));
        Assert.Throws<InvalidDataException>(() => ProgressBackup.Validate("{"));
    }

    sealed class Reply(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
            => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8) });
    }
}

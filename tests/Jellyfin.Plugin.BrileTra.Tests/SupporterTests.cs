using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Jellyfin.Plugin.BrileTra.Tests;

/// <summary>Supporter linking and previews, behind the paid link of the catalog stand-in.</summary>
[Collection("host")]
public sealed class SupporterTests(PluginHost host)
{
    private readonly HttpClient _admin = host.Client(PluginHost.AdminToken);

    [Fact]
    public async Task StatusReportsNotConnected()
    {
        var body = await _admin.GetFromJsonAsync<JsonElement>("/TorteVan/Games/Admin/Supporter");
        Assert.False(body.GetProperty("connected").GetBoolean());
    }

    [Fact]
    public async Task StartAnswersTheCatalogsCode()
    {
        var body = await Start();
        Assert.NotEmpty(body.GetProperty("userCode").GetString()!);
        Assert.StartsWith(Plugin.Instance!.Configuration.CatalogUrl, body.GetProperty("verificationUrl").GetString());
    }

    [Fact]
    public async Task PollRefusesABlankSecretAndKeepsAPendingLinkPending()
    {
        // A whitespace-only secret is refused with 400; a real but unapproved secret answers
        // pending and stores no token.
        Assert.Equal(HttpStatusCode.BadRequest, (await Poll(" ")).StatusCode);
        var pending = await (await Poll((await Start()).GetProperty("deviceSecret").GetString()!)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("pending", pending.GetProperty("status").GetString());
        Assert.Empty(Plugin.Instance!.Configuration.SupporterAccessToken);
    }

    [Fact]
    public async Task DisconnectAnswersNoContent()
    {
        Assert.Equal(HttpStatusCode.NoContent, (await _admin.DeleteAsync("/TorteVan/Games/Admin/Supporter")).StatusCode);
    }

    [Fact]
    public async Task PreviewIsForbiddenWithoutALink()
    {
        var gameId = await PreviewGame();
        Assert.Equal(HttpStatusCode.Forbidden, (await _admin.GetAsync($"/TorteVan/Games/Games/{gameId}/Preview/gameplay")).StatusCode);
    }

    [Fact]
    public async Task AnApprovedLinkStreamsPreviewsUntilDisconnected()
    {
        var gameId = await PreviewGame();
        var secret = (await Start()).GetProperty("deviceSecret").GetString()!;
        var token = host.SupporterLinks.Approve(secret);

        var poll = await (await Poll(secret)).Content.ReadFromJsonAsync<JsonElement>();
        // The approved poll answers with a null accessToken: the token is kept in the
        // configuration, checked next, and is not sent back to the client.
        Assert.Equal(("approved", JsonValueKind.Null), (poll.GetProperty("status").GetString(), poll.GetProperty("accessToken").ValueKind));
        Assert.Equal((token, true), (Plugin.Instance!.Configuration.SupporterAccessToken, Plugin.Instance.Configuration.EnableGameplayPreviews));
        Assert.True((await _admin.GetFromJsonAsync<JsonElement>("/TorteVan/Games/Admin/Supporter")).GetProperty("connected").GetBoolean());
        Assert.True((await _admin.GetFromJsonAsync<JsonElement>("/TorteVan/Games/Capabilities")).GetProperty("gameplayPreviews").GetBoolean());

        var url = $"/TorteVan/Games/Games/{gameId}/Preview/gameplay";
        var whole = await _admin.GetByteArrayAsync(url);
        Assert.Equal(65536, whole.Length);
        // The range 100-109 is inclusive, so ten bytes come back, the same as whole[100..110]
        // whose end is exclusive; Content-Range names the 65536-byte total.
        using var range = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Range = new RangeHeaderValue(100, 109) } };
        var partial = await _admin.SendAsync(range);
        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        Assert.Equal("bytes 100-109/65536", partial.Content.Headers.ContentRange!.ToString());
        Assert.Equal(whole[100..110], await partial.Content.ReadAsByteArrayAsync());

        // Disconnect empties the token, and the same preview URL then answers 403.
        await _admin.DeleteAsync("/TorteVan/Games/Admin/Supporter");
        Assert.Empty(Plugin.Instance.Configuration.SupporterAccessToken);
        Assert.Equal(HttpStatusCode.Forbidden, (await _admin.GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task ATokenTheCatalogRefusesGivesForbidden()
    {
        var gameId = await PreviewGame();
        var configuration = Plugin.Instance!.Configuration;
        (configuration.SupporterAccessToken, configuration.EnableGameplayPreviews) = ("revoked", true);
        try
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await _admin.GetAsync($"/TorteVan/Games/Games/{gameId}/Preview/gameplay")).StatusCode);
        }
        finally
        {
            configuration.SupporterAccessToken = string.Empty;
        }
    }

    private async Task<JsonElement> Start()
        => await (await _admin.PostAsync("/TorteVan/Games/Admin/Supporter/Start", null)).Content.ReadFromJsonAsync<JsonElement>();

    private Task<HttpResponseMessage> Poll(string secret)
        => _admin.PostAsJsonAsync("/TorteVan/Games/Admin/Supporter/Poll", new { deviceSecret = secret });

    /// <summary>
    /// Scans a 2048-byte Genesis file and returns its id for the preview routes.
    /// </summary>
    private async Task<string> PreviewGame() => (await host.ScannedGame("genesis", "Sonic the Hedgehog (USA).md", Roms.Body(2048))).GameId;
}

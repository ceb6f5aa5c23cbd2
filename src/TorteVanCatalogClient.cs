using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Jellyfin.Plugin.BrileTra;

/// <summary>
/// Speaks HTTP to the TorteVan catalog at the configured address: consoles, matching, artwork,
/// and the supporter link that previews need.
/// </summary>
public sealed class TorteVanCatalogClient : IGameMetadataProvider
{
    private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>Initializes the client.</summary>
    /// <param name="httpClientFactory">Jellyfin's HTTP client factory.</param>
    public TorteVanCatalogClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <inheritdoc />
    public string Name => "TorteVan";

    /// <inheritdoc />
    public async Task<IReadOnlyList<GameSystem>> GetSystemsAsync(CancellationToken cancellationToken)
        => await CreateClient().GetFromJsonAsync<List<GameSystem>>(CatalogUri("systems"), cancellationToken).ConfigureAwait(false) ?? [];

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, GameMetadata>> MatchAsync(string systemId, IReadOnlyList<CatalogMatchFile> files, IReadOnlyCollection<string> artworkTypes, CancellationToken cancellationToken)
        => await PostAsync<Dictionary<string, GameMetadata>>("match", new { systemId, artworkTypes, files }, cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public async Task DownloadArtworkAsync(string url, string destination, long maximumBytes, CancellationToken cancellationToken)
    {
        // A body past the limit fails with HttpRequestException, and the image is written to a
        // ".part" file first, so no partial file is ever left under the real name.
        var client = CreateClient();
        client.MaxResponseContentBufferSize = Math.Clamp(maximumBytes, 1, int.MaxValue);
        var temporary = destination + ".part";
        try
        {
            await File.WriteAllBytesAsync(temporary, await client.GetByteArrayAsync(url, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>Asks the catalog about the linked supporter account.</summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The entitlement.</returns>
    public Task<SupporterEntitlement?> GetSupporterEntitlementAsync(CancellationToken cancellationToken)
        => CreateClient(authorized: true).GetFromJsonAsync<SupporterEntitlement>(CatalogUri("supporter/entitlement"), cancellationToken);

    /// <summary>Begins linking this server to a supporter account.</summary>
    /// <param name="deviceName">Name the supporter sees.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The code to enter and the secret to poll with.</returns>
    public Task<SupporterDeviceLinkStart> StartSupporterLinkAsync(string deviceName, CancellationToken cancellationToken)
        => PostAsync<SupporterDeviceLinkStart>("supporter/link/start", new { deviceName }, cancellationToken);

    /// <summary>Asks whether the supporter approved the link.</summary>
    /// <param name="deviceSecret">Secret from the start of linking.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The link's status, with the token once approved.</returns>
    public Task<SupporterDevicePollResponse> PollSupporterLinkAsync(string deviceSecret, CancellationToken cancellationToken)
        => PostAsync<SupporterDevicePollResponse>("supporter/link/poll", new { deviceSecret }, cancellationToken);

    /// <summary>Opens a preview video of the catalog with the supporter token.</summary>
    /// <param name="url">Video address from the game's metadata.</param>
    /// <param name="range">The client's Range header, or empty.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The catalog's response, its body not yet read.</returns>
    public Task<HttpResponseMessage> OpenPreviewAsync(string url, string range, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(range))
        {
            request.Headers.TryAddWithoutValidation("Range", range);
        }

        return CreateClient(authorized: true).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    private static Uri CatalogUri(string path)
    {
        var address = Plugin.Instance?.Configuration.CatalogUrl;
        if (string.IsNullOrWhiteSpace(address))
        {
            throw new InvalidOperationException("The TorteVan catalog address is not configured.");
        }

        return new Uri(new Uri(address.TrimEnd('/') + "/"), path);
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken cancellationToken)
    {
        using var response = await CreateClient().PostAsJsonAsync(CatalogUri(path), body, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("The TorteVan catalog sent an empty answer.");
    }

    private HttpClient CreateClient(bool authorized = false)
    {
        var client = _httpClientFactory.CreateClient();
        var token = Plugin.Instance?.Configuration.SupporterAccessToken;
        if (authorized && !string.IsNullOrWhiteSpace(token))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return client;
    }
}

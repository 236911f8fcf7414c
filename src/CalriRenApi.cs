/*
 * Wraps the store server's JSON routes for accounts, phone sign-in, the catalogue, and each
 * build's package, content key and launch licence. Every call goes through the private SendAsync.
 * It attaches the saved bearer token and turns failed connections and non-success answers into
 * CalriRenApiException. On a 401 to a request that carried a token, it also clears the session and
 * raises SignedOut. The typed SendAsync<T> adds JSON decoding on top of it. The session lives in
 * the shared LauncherSettings: StoreSession writes the token and username there and saves at once,
 * so register, sign-in, an approved poll and sign-out all outlast the process.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CalriRen.Core;

/// <summary>
/// The store server's HTTP API. Every failure, the server's own refusals and a server that
/// can't be reached alike, is thrown as a <see cref="CalriRenApiException"/> the player can read.
/// </summary>
public sealed class CalriRenApi : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _hardwareId;

    public LauncherSettings Settings { get; }

    public CalriRenApi(LauncherSettings settings, HttpMessageHandler? handler = null, string? hardwareId = null)
    {
        Settings = settings;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = new Uri(settings.ServerUrl + "/");
        _hardwareId = hardwareId ?? HardwareId.Compute();
    }

    /// <summary>
    /// This only checks that a token is saved locally; the server is not asked whether the token is
    /// still valid.
    /// </summary>
    public bool IsSignedIn => !string.IsNullOrEmpty(Settings.Token);

    /// <summary>The server ended the stored session; the argument is its reason.</summary>
    public event Action<string>? SignedOut;

    // ---- account --------------------------------------------------------

    public async Task SignInAsync(string login, string password, CancellationToken ct = default)
        => StoreSession(await SendAsync<SessionDto>(HttpMethod.Post, "api/auth/login",
            new { login, password, device_name = Settings.DeviceName, hardware_id = _hardwareId }, ct));

    public async Task RegisterAsync(string username, string email, string password, CancellationToken ct = default)
        => StoreSession(await SendAsync<SessionDto>(HttpMethod.Post, "api/auth/register",
            new { username, email, password, device_name = Settings.DeviceName, hardware_id = _hardwareId }, ct));

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // The finally clears the local session even when the logout request throws, for example
        // when the server can't be reached, and the exception still propagates.
        try { (await SendAsync(HttpMethod.Post, "api/auth/logout", null, ct)).Dispose(); }
        finally { StoreSession(null); }
    }

    public Task<DeviceCodeStart> StartDeviceCodeAsync(CancellationToken ct = default)
        => SendAsync<DeviceCodeStart>(HttpMethod.Post, "api/auth/device",
            new { device_name = Settings.DeviceName, hardware_id = _hardwareId }, ct);

    public async Task<DeviceCodePoll> PollDeviceCodeAsync(string deviceCode, CancellationToken ct = default)
    {
        var poll = await SendAsync<DeviceCodePoll>(HttpMethod.Post, "api/auth/device/poll", new { device_code = deviceCode }, ct);
        // The session is stored only on "approved"; a missing token becomes "", which leaves
        // IsSignedIn false.
        if (poll.Status == "approved") StoreSession(new SessionDto(poll.Token ?? "", poll.Username ?? ""));
        return poll;
    }

    public Task<AccountInfo> GetAccountAsync(CancellationToken ct = default)
        => SendAsync<AccountInfo>(HttpMethod.Get, "api/account", null, ct);

    // ---- games ----------------------------------------------------------

    public Task<List<GameDto>> GetGamesAsync(CancellationToken ct = default)
        => SendAsync<List<GameDto>>(HttpMethod.Get, "api/games", null, ct);

    /// <summary>
    /// Escaping keeps a slug as one path segment, so "a b" is sent as "a%20b".
    /// </summary>
    public async Task AcquireAsync(string slug, CancellationToken ct = default)
        => (await SendAsync(HttpMethod.Post, $"api/games/{Uri.EscapeDataString(slug)}/acquire", null, ct)).Dispose();

    /// <summary>Writes the sealed package to <paramref name="path"/>, reporting "Downloading" by bytes.</summary>
    public async Task DownloadPackageAsync(string slug, string version, string path,
        IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        // ResponseHeadersRead streams the body into the file instead of buffering it first. With
        // no Content-Length the total passed on is 0, and CopyAsync then reports the bytes done as
        // the total.
        using var response = await SendAsync(HttpMethod.Get, BuildRoute(slug, version, "package"), null, ct,
            HttpCompletionOption.ResponseHeadersRead);
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await using var output = File.Create(path);
        await Package.CopyAsync(input, output, response.Content.Headers.ContentLength ?? 0, "Downloading", progress, ct);
    }

    /// <summary>
    /// A key that isn't valid base64 throws FormatException, which is not wrapped, because
    /// SendAsync&lt;T&gt; only catches JsonException.
    /// </summary>
    public async Task<byte[]> GetContentKeyAsync(string slug, string version, CancellationToken ct = default)
        => Convert.FromBase64String((await SendAsync<KeyDto>(HttpMethod.Get, BuildRoute(slug, version, "key"), null, ct)).Key);

    /// <summary>
    /// The request for the licence sends this machine's hardware id.
    /// </summary>
    public async Task<string> GetLaunchLicenseAsync(string slug, string version, CancellationToken ct = default)
        => (await SendAsync<LicenseDto>(HttpMethod.Post, BuildRoute(slug, version, "license"),
            new { hardware_id = _hardwareId }, ct)).License;

    // ---- plumbing -------------------------------------------------------

    private sealed record SessionDto(string Token, string Username);
    private sealed record KeyDto(string Key);
    private sealed record LicenseDto(string License);
    private sealed record ErrorDto(string? Error);

    /// <summary>
    /// Each part is escaped on its own, so a version such as "1.0/x" becomes "1.0%2Fx" and cannot
    /// add a path segment.
    /// </summary>
    private static string BuildRoute(string slug, string version, string what)
        => $"api/games/{Uri.EscapeDataString(slug)}/builds/{Uri.EscapeDataString(version)}/{what}";

    /// <summary>
    /// Passing null clears both the token and the username, and Save writes the settings at once.
    /// </summary>
    private void StoreSession(SessionDto? session)
    {
        Settings.Token = session?.Token;
        Settings.Username = session?.Username;
        Settings.Save();
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken ct)
    {
        using var response = await SendAsync(method, route, body, ct);
        try
        {
            // A body of JSON null decodes to null and is refused here; the response is disposed
            // after it has been read.
            return await response.Content.ReadFromJsonAsync<T>(Json.Options, ct)
                ?? throw new CalriRenApiException("The store server sent an empty answer.");
        }
        catch (JsonException)
        {
            throw new CalriRenApiException("The store server sent an answer this launcher can't read.");
        }
    }

    /// <summary>Sends one request and returns its successful answer; anything else is thrown.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, object? body,
        CancellationToken ct, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        using var request = new HttpRequestMessage(method, route);
        // The token is read once, so the 401 check below looks at the token that was actually
        // sent, not at one saved since.
        var token = Settings.Token;
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json.Options);

        HttpResponseMessage response;
        // Only HttpRequestException is reworded; cancellations and timeouts propagate as they are.
        try { response = await _http.SendAsync(request, completion, ct); }
        catch (HttpRequestException)
        {
            throw new CalriRenApiException($"Can't reach the store at {Settings.ServerUrl}. Check your connection.");
        }
        // A successful response is returned undisposed, so the caller owns it and must dispose it,
        // as the `using` and Dispose calls above do.
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            string? error = null;
            // The error body is optional, and one that isn't JSON is ignored. With no error text
            // the message becomes, for example, "The store server answered 404 (Not Found)."
            try { error = (await response.Content.ReadFromJsonAsync<ErrorDto>(Json.Options, ct))?.Error; }
            catch (JsonException) { }
            var message = string.IsNullOrWhiteSpace(error)
                ? $"The store server answered {(int)response.StatusCode} ({response.ReasonPhrase})."
                : error;
            // A 401 to a request without a token only throws. With a token, the session is cleared
            // before SignedOut is raised, so handlers already see the player signed out.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(token))
            {
                StoreSession(null);
                SignedOut?.Invoke(message);
            }
            throw new CalriRenApiException(message);
        }
    }

    public void Dispose() => _http.Dispose();
}

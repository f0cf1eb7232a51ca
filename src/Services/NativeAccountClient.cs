/*
 * Wraps the account service's HTTP API for a desktop client: registration with e-mail
 * verification, password sign-in with an optional TOTP step, session restore and sign-out, session
 * listing and revocation, and two-factor management. Successful sign-in and e-mail verification
 * both pass through AcceptSessionAsync. It validates the returned bearer token and confirms it
 * with a GET to "session". Only then does ReadSessionAsync store it in _sessionToken and
 * DisplayName. Authorized calls read that token through RequireToken, so they throw until a
 * sign-in or restore succeeds. Failures surface as NativeAccountException with a user-facing
 * message and an optional field name.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;

namespace SyroTro.Native.Services;

// A small account API client kept separate from UI state so request and response
// handling can be tested without starting an application window.
internal sealed class NativeAccountClient
{
    private readonly HttpClient _client;
    /// <summary>
    /// Persists the bearer token between runs; in-memory state is kept separately in _sessionToken.
    /// </summary>
    private readonly NativeAccountSessionStore _sessionStore;
    /// <summary>
    /// Shared by every instance built with the parameterless constructor, so those instances reuse
    /// one connection pool.
    /// </summary>
    private static readonly HttpClient DefaultClient = CreateDefaultClient();
    /// <summary>
    /// Set only by ReadSessionAsync after the server accepts the token, and cleared by SignOutAsync
    /// or a signed-out ManageSessionsAsync result.
    /// </summary>
    private string? _sessionToken;

    public NativeAccountClient(HttpClient client, NativeAccountSessionStore sessionStore)
    {
        _client = client;
        _sessionStore = sessionStore;
        // Starts true so a caller sees no save failure before any sign-in; AcceptSessionAsync
        // overwrites it with the real result of Save.
        SessionSaved = true;
    }

    public NativeAccountClient()
        : this(DefaultClient, new NativeAccountSessionStore())
    {
    }

    public string? DisplayName { get; private set; }
    public bool SessionSaved { get; private set; }

    /// <summary>
    /// Returns true only when a stored token is accepted by the server; a 401 also deletes that
    /// stored token, while any other non-success status throws from ReadSessionAsync.
    /// </summary>
    public async Task<bool> RestoreSessionAsync(CancellationToken cancellationToken)
    {
        string? token = _sessionStore.Load();
        if (token is null)
        {
            return false;
        }

        using HttpRequestMessage request = AuthorizedRequest(HttpMethod.Get, "session", token);
        using HttpResponseMessage response = await _client.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _sessionStore.Forget(token);
            return false;
        }
        // On success this fills _sessionToken and DisplayName, so authorized calls work afterwards
        // without a new sign-in.
        await ReadSessionAsync(response, token, cancellationToken);
        return true;
    }

    /// <summary>
    /// Errors are mapped by RegistrationErrorAsync, so a 400 or 409 with a JSON error body shows
    /// the server's own message.
    /// </summary>
    public async Task SetDisplayNameAsync(string displayName, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = AuthorizedRequest(HttpMethod.Post, "profile", RequireToken());
        request.Content = JsonContent.Create(new { displayName });
        using HttpResponseMessage response = await _client.SendAsync(request, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw await RegistrationErrorAsync(response, cancellationToken);
        }

        SessionResponse? result = await response.Content
            .ReadFromJsonAsync<SessionResponse>(cancellationToken);
        // The local DisplayName changes only to the name echoed back by the server; a missing name
        // throws and keeps the old value.
        if (result?.DisplayName is not { } updatedName)
        {
            throw UnexpectedResponse();
        }
        DisplayName = updatedName;
    }

    // Returns the opaque challenge that VerifyEmailAsync expects.
    public async Task<string> RegisterAsync(
        string login, string password, string email, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _client.PostAsJsonAsync(
            "register", new { login, password, email }, cancellationToken);
        // Registration succeeds only with 202 Accepted; a 200 or 201 still goes through the error
        // mapping.
        if (response.StatusCode != HttpStatusCode.Accepted)
        {
            throw await RegistrationErrorAsync(response, cancellationToken);
        }

        SignInResponse? result = await response.Content.ReadFromJsonAsync<SignInResponse>(cancellationToken);
        // The challenge must be exactly 32 characters long; a null, empty or otherwise sized value
        // is treated as an unexpected response.
        if (result?.Challenge is not { Length: 32 } challenge)
        {
            throw UnexpectedResponse();
        }
        return challenge;
    }

    public async Task VerifyEmailAsync(
        string challenge, string code, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _client.PostAsJsonAsync(
            "verify-email", new { challenge, code }, cancellationToken);
        // Only 201 Created means the code was accepted; AcceptSessionAsync then signs the user in
        // from the same response body.
        if (response.StatusCode != HttpStatusCode.Created)
        {
            throw await RegistrationErrorAsync(response, cancellationToken);
        }
        await AcceptSessionAsync(response, cancellationToken);
    }

    // Translates the API's field errors into user-visible text.
    private static async Task<NativeAccountException> RegistrationErrorAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // 429 maps to a fixed message; 400 and 409 prefer the server's text; every other status
        // becomes the generic unavailable message.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return new NativeAccountException(
                "Слишком много попыток. Подожди немного и попробуй снова.", null);
        }
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict)
        {
            // The media type is compared exactly, so a body with any other type falls through to
            // the generic message below.
            if (response.Content.Headers.ContentType?.MediaType == "application/json")
            {
                RegistrationError? error = await response.Content
                    .ReadFromJsonAsync<RegistrationError>(cancellationToken);
                if (!string.IsNullOrWhiteSpace(error?.Error))
                {
                    return new NativeAccountException(error.Error, error.Field);
                }
            }
            return new NativeAccountException("Проверь данные и попробуй снова.", null);
        }
        return UnexpectedResponse();
    }

    /// <summary>
    /// Returns a TOTP challenge when a second step is needed, or null once the user is fully signed
    /// in; every failure throws.
    /// </summary>
    public async Task<string?> SignInAsync(string login, string password, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "login")
        {
            Content = JsonContent.Create(new { login, password })
        };
        using HttpResponseMessage response = await _client.SendAsync(request, cancellationToken);

        // 202 means a second factor is required and must carry TotpRequired plus a non-empty
        // challenge for VerifyTwoFactorAsync.
        if (response.StatusCode == HttpStatusCode.Accepted)
        {
            SignInResponse? result = await response.Content
                .ReadFromJsonAsync<SignInResponse>(cancellationToken);
            if (result?.TotpRequired is true && !string.IsNullOrEmpty(result.Challenge))
            {
                return result.Challenge;
            }
            throw UnexpectedResponse();
        }

        // Any other status is handled here: 200 signs in, and the rest throw, so reaching the
        // return below means a session was accepted.
        await CompleteSignInAsync(
            response,
            "Проверь логин, почту и пароль.",
            cancellationToken);
        return null;
    }

    /// <summary>
    /// Takes the challenge returned by SignInAsync; a 400 or 401 here yields the message that tells
    /// the user to re-enter the password.
    /// </summary>
    public async Task VerifyTwoFactorAsync(string challenge, string code, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "verify-totp")
        {
            Content = JsonContent.Create(new { challenge, code })
        };
        using HttpResponseMessage response = await _client.SendAsync(request, cancellationToken);
        await CompleteSignInAsync(
            response,
            "Проверь код. Если он истёк, вернись к вводу пароля.",
            cancellationToken);
    }

    /// <summary>
    /// Returns null for a null URI, any scheme other than https, a non-default port, or a host
    /// outside the three listed names.
    /// </summary>
    public string? GetSignalingToken(Uri serverOrigin)
    {
        // Only the service that issued this bearer token may receive it.
        if (serverOrigin is not { Scheme: "https", IsDefaultPort: true } or
            { IdnHost: not ("voice.example" or "web.voice.example" or
                              "alt.voice.example") })
        {
            return null;
        }
        return _sessionToken;
    }

    /// <summary>
    /// Does nothing when no session is active; any status other than 204 or 401 throws and leaves
    /// the local session intact.
    /// </summary>
    public async Task SignOutAsync()
    {
        string? token = _sessionToken;
        if (token is null)
        {
            return;
        }

        using HttpRequestMessage request = AuthorizedRequest(HttpMethod.Post, "logout", token);
        using HttpResponseMessage response = await _client.SendAsync(request);

        // The service may have expired this bearer while the user was signed
        // in. Clear local state on both responses instead of trapping them in
        // an account they can no longer sign out of locally.
        if (response.StatusCode is not HttpStatusCode.NoContent
            and not HttpStatusCode.Unauthorized)
        {
            throw UnexpectedResponse();
        }
        // Forget deletes the stored file only if it still holds this token, so a newer session
        // saved by another window survives.
        _sessionStore.Forget(token);
        _sessionToken = null;
        DisplayName = null;
    }

    /// <summary>
    /// With no id this lists sessions; with an id it revokes that session and normally returns the
    /// updated list from the same response.
    /// </summary>
    public async Task<AccountSessionsResult> ManageSessionsAsync(string? id = null)
    {
        string token = RequireToken();
        using HttpRequestMessage request = AuthorizedRequest(
            id is null ? HttpMethod.Get : HttpMethod.Post,
            id is null ? "sessions" : "sessions/revoke",
            token);
        if (id is not null)
        {
            request.Content = JsonContent.Create(new { id });
        }

        using HttpResponseMessage response = await _client.SendAsync(request);

        // A current session disappears from the server's list after revoking
        // itself; switch back to the list view instead of showing a dead end.
        if (id is not null && response.StatusCode == HttpStatusCode.NotFound)
        {
            // Retries as a plain list request; if the current session was the one revoked, that
            // retry receives 401 and returns SignedOut.
            return await ManageSessionsAsync();
        }

        // A 401 is turned into a signed-out result with an empty list instead of an error, so the
        // caller can fall back to the sign-in view.
        AccountSessionsResult result = response.StatusCode == HttpStatusCode.Unauthorized
            ? new AccountSessionsResult(true, [])
            : response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<AccountSessionsResult>()
                    ?? throw UnexpectedResponse()
                : throw UnexpectedResponse();
        // The server can also report SignedOut on a successful response; either way local and
        // stored state are cleared together.
        if (result.SignedOut)
        {
            _sessionStore.Forget(token);
            _sessionToken = null;
            DisplayName = null;
        }
        return result;
    }

    /// <summary>
    /// Uses the same "session" endpoint as restore, so this request also carries the device-name
    /// header.
    /// </summary>
    public async Task<bool> IsTwoFactorEnabledAsync(CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = AuthorizedRequest(
            HttpMethod.Get, "session", RequireToken());
        using HttpResponseMessage response = await _client.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new NativeAccountException("Сеанс истёк. Войди в аккаунт снова.", null);
        }
        if (!response.IsSuccessStatusCode)
        {
            throw UnexpectedResponse();
        }
        SessionResponse? result = await response.Content
            .ReadFromJsonAsync<SessionResponse>(cancellationToken);
        // TotpEnabled is nullable so that a response without the field throws instead of reading
        // as false.
        return result?.TotpEnabled
            ?? throw UnexpectedResponse();
    }

    /// <summary>
    /// The password is re-checked by the server before a secret is issued; Qr is returned exactly
    /// as received.
    /// </summary>
    public async Task<(string Secret, string Qr)> StartTwoFactorSetupAsync(
        string password, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendTwoFactorRequestAsync(
            "totp/setup",
            new { password },
            "Проверь пароль и состояние двухфакторной защиты.",
            cancellationToken);
        SetupResponse? result = await response.Content
            .ReadFromJsonAsync<SetupResponse>(cancellationToken);
        if (string.IsNullOrEmpty(result?.Secret))
        {
            throw UnexpectedResponse();
        }
        return (result.Secret, result.Qr);
    }

    public async Task<IReadOnlyList<string>> EnableTwoFactorAsync(
        string code, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendTwoFactorRequestAsync(
            "totp/enable",
            new { code },
            "Код неверный или истёк. Если срок настройки вышел, начни её снова.",
            cancellationToken);
        EnableResponse? result = await response.Content
            .ReadFromJsonAsync<EnableResponse>(cancellationToken);
        // An absent or empty recovery-code array is treated as a failed enable.
        if (result?.RecoveryCodes is not { Length: > 0 } codes)
        {
            throw UnexpectedResponse();
        }
        return codes;
    }

    public async Task DisableTwoFactorAsync(
        string password, string code, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendTwoFactorRequestAsync(
            "totp/disable",
            new { password, code },
            "Проверь пароль и код подтверждения.",
            cancellationToken);
        // Only 204 counts as disabled; another success status such as 200 still throws.
        if (response.StatusCode != HttpStatusCode.NoContent)
        {
            throw UnexpectedResponse();
        }
    }

    /// <summary>
    /// On success the caller receives the response and must dispose it; on failure it is disposed
    /// here before the exception is thrown.
    /// </summary>
    private async Task<HttpResponseMessage> SendTwoFactorRequestAsync(
        string path, object payload, string rejected, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = AuthorizedRequest(
            HttpMethod.Post, path, RequireToken());
        request.Content = JsonContent.Create(payload);
        HttpResponseMessage response = await _client.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }
        // 400, 401 and 409 all show the caller's rejected text, because each of these means the
        // entered password or code was refused.
        NativeAccountException failure = response.StatusCode switch
        {
            HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                or HttpStatusCode.Conflict => new NativeAccountException(rejected, null),
            HttpStatusCode.TooManyRequests => new NativeAccountException(
                "Слишком много попыток. Подожди и попробуй снова.", null),
            _ => UnexpectedResponse()
        };
        response.Dispose();
        throw failure;
    }

    /// <summary>
    /// Throws the expired-session message when no token is held, before any request is sent.
    /// </summary>
    private string RequireToken() => _sessionToken
        ?? throw new NativeAccountException("Сеанс истёк. Войди в аккаунт снова.", null);

    /// <summary>
    /// Shared ending for both sign-in steps: 200 accepts the session, 400 or 401 shows the caller's
    /// message, 429 a fixed one, anything else the generic one.
    /// </summary>
    private async Task CompleteSignInAsync(
        HttpResponseMessage response,
        string rejected,
        CancellationToken cancellationToken)
    {
        switch (response.StatusCode)
        {
            case HttpStatusCode.OK:
                await AcceptSessionAsync(response, cancellationToken);
                break;
            case HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized:
                throw new NativeAccountException(rejected, null);
            case HttpStatusCode.TooManyRequests:
                throw new NativeAccountException("Слишком много попыток. Подожди и попробуй снова.", null);
            default:
                throw UnexpectedResponse();
        }
    }

    /// <summary>
    /// Reads a body holding Ok and Token, then proves the token with a GET to "session" before it
    /// is saved or used.
    /// </summary>
    private async Task AcceptSessionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        SignInResponse? result = await response.Content.ReadFromJsonAsync<SignInResponse>(cancellationToken);
        // The token must match NativeAccountSessionStore.IsToken: exactly 43 characters from
        // letters, digits, '-' and '_'.
        if (result?.Ok != true || result.Token is not { } token
            || !NativeAccountSessionStore.IsToken(token))
        {
            throw UnexpectedResponse();
        }

        using HttpRequestMessage sessionRequest = AuthorizedRequest(HttpMethod.Get, "session", token);
        using HttpResponseMessage sessionResponse = await _client.SendAsync(sessionRequest, cancellationToken);
        await ReadSessionAsync(sessionResponse, token, cancellationToken);
        // Read before saving so a failed save can still remove an older token left by an earlier
        // session.
        string? previousToken = _sessionStore.Load();
        // Successful sign-in remains usable even when the local session
        // cache cannot be written.
        SessionSaved = _sessionStore.Save(token);
        // If saving fails, do not leave an older, different token behind.
        if (!SessionSaved && previousToken is not null && previousToken != token)
        {
            _sessionStore.Forget(previousToken);
        }
    }

    /// <summary>
    /// Fails on any non-success status or a blank session id; only after both checks pass does it
    /// store the token and name.
    /// </summary>
    private async Task ReadSessionAsync(
        HttpResponseMessage response,
        string token,
        CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw UnexpectedResponse();
        }
        SessionResponse? result = await response.Content
            .ReadFromJsonAsync<SessionResponse>(cancellationToken);
        if (string.IsNullOrWhiteSpace(result?.Id))
        {
            throw UnexpectedResponse();
        }
        // The sign-out path may expire and clear the session while this HTTP
        // request is still in flight; never resurrect it afterwards.
        cancellationToken.ThrowIfCancellationRequested();
        _sessionToken = token;
        DisplayName = result.DisplayName;
    }

    /// <summary>
    /// Every authorized call goes through here; the path is relative and resolves against the
    /// client's base address.
    /// </summary>
    private static HttpRequestMessage AuthorizedRequest(HttpMethod method, string path, string token)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (path == "session")
        {
            // The computer name is sent base64url-encoded.
            string deviceName = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(Environment.MachineName))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Example: a machine named "PC" gives UTF-8 bytes 0x50 0x43, Base64 "UEM=", and after
            // trimming the padding the header value "UEM".
            request.Headers.Add("X-HS-Device-Name", deviceName);
        }
        return request;
    }

    private static NativeAccountException UnexpectedResponse()
        => new("Сервис аккаунтов временно недоступен. Попробуй снова.", null);

    /// <summary>
    /// One response shape used by registration (Challenge), password sign-in (TotpRequired,
    /// Challenge) and session acceptance (Ok, Token).
    /// </summary>
    private sealed record SignInResponse
    {
        public bool Ok { get; init; }
        public string? Token { get; init; }
        public string? Challenge { get; init; }
        public bool TotpRequired { get; init; }
    }

    /// <summary>
    /// Field names the input the error refers to and is passed on to the exception; it may be null.
    /// </summary>
    private sealed record RegistrationError(string Error, string? Field);

    /// <summary>
    /// Id only has to be non-blank to count as a valid session; DisplayName may be null and is
    /// stored as is.
    /// </summary>
    private sealed record SessionResponse
    {
        public string? Id { get; init; }
        public string? DisplayName { get; init; }
        public bool? TotpEnabled { get; init; }
    }

    private sealed record SetupResponse
    {
        public string? Secret { get; init; }
        public string? Qr { get; init; }
    }

    private sealed record EnableResponse
    {
        public string[]? RecoveryCodes { get; init; }
    }

    /// <summary>
    /// Redirects and cookies are turned off, so each request is authenticated only by the explicit
    /// Authorization header.
    /// </summary>
    private static HttpClient CreateDefaultClient()
    {
        return new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        })
        {
            // The trailing slash makes relative paths such as "session" append to this base
            // instead of replacing its last segment; responses over 64 KiB fail instead of being
            // buffered.
            BaseAddress = new Uri("https://web.voice.example/api/accounts/native/"),
            Timeout = TimeSpan.FromSeconds(15),
            MaxResponseContentBufferSize = 65_536
        };
    }
}

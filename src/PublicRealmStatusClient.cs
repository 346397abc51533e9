/*
 * Fetches a small JSON readiness report for one fixed host and login port, and turns it into a
 * snapshot with a state and a user-facing message. GetAsync filters the target, sends one
 * time-bounded GET, streams the body under a size cap, and passes the bytes and the current clock
 * time to Parse. Parse checks duplicates, schema, endpoint, timestamps and per-service values
 * through helpers that throw on any mismatch. It then recomputes the overall state and requires it
 * to match the reported one. Rejections, timeouts and the caught transport or parse failures all
 * become Unknown snapshots rather than exceptions.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
namespace QuaviNo.Launcher;

public sealed class PublicRealmStatusClient : IDisposable
{
    public static readonly Uri StatusUri = new("https://status.realm-service.example/realm-status.json");
    public const string OfficialHost = "game.realm-service.example";
    public const int OfficialLoginPort = 2106;
    /// <summary>
    /// The 16 KiB cap applies both to a declared Content-Length and to the bytes actually streamed.
    /// </summary>
    private const int MaximumBytes = 16 * 1024;
    private readonly HttpClient http;
    private readonly Func<DateTimeOffset> clock;
    private readonly TimeSpan requestTimeout;

    public PublicRealmStatusClient() : this(new HttpClientHandler
    {
        // Never forward a custom target outside the exact official Host allowlist.
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        UseCookies = false
    }, () => DateTimeOffset.UtcNow, TimeSpan.FromSeconds(5)) {}
    /// <summary>
    /// The client's own Timeout is disabled because GetAsync enforces requestTimeout with its own
    /// token, which also covers reading the body after the headers arrive. The client disposes the
    /// handler it is given.
    /// </summary>
    internal PublicRealmStatusClient(HttpMessageHandler handler, Func<DateTimeOffset> clock, TimeSpan? timeout = null)
    { this.http = new(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan }; this.clock = clock; this.requestTimeout = timeout ?? TimeSpan.FromSeconds(5); }

    public async Task<PublicRealmSnapshot> GetAsync(string host, int port, CancellationToken ct = default)
    {
        // This unauthenticated service always owns the official target. Private
        // or upstream-owned servers stay neutral; the launcher never switches
        // from observing one Aion Forever target to claiming another.
        if (!string.Equals(host, OfficialHost, StringComparison.OrdinalIgnoreCase) || port != OfficialLoginPort)
            return new(PublicRealmState.NotApplicable, "Public realm status does not apply to this custom server.");
        // Linked to the caller's token so that either it or the timeout stops the request; the
        // catch checks ct to report cancelled versus timed out.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // A hostile response can hold headers/body open. One bounded request
            // must not stall every ordinary Play click afterward.
            cancel.CancelAfter(requestTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Get, StatusUri);
            request.Headers.Accept.Add(new("application/json"));
            // Asks caches along the way for a fresh copy, since a stale report would defeat the
            // freshness checks in Parse.
            request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
            // ResponseHeadersRead keeps HttpClient from buffering the body, so the capped loop
            // below is what bounds memory.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
                return PublicRealmSnapshot.Unknown("Public realm status is unavailable.");
            // A missing Content-Length compares as false and falls through to the streaming cap;
            // any Content-Encoding is refused because decompression is disabled.
            if (response.Content.Headers.ContentLength > MaximumBytes || response.Content.Headers.ContentEncoding.Count > 0)
                return PublicRealmSnapshot.Unknown("Public realm status report was rejected.");
            await using var stream = await response.Content.ReadAsStreamAsync(cancel.Token).ConfigureAwait(false);
            using var body = new MemoryStream(); var buffer = new byte[2048];
            // Each read asks for at most MaximumBytes + 1 minus what is held, so the body never
            // grows more than one byte past the cap. For example, after 16384 bytes the slice is 1
            // byte, and any byte read makes 16385, which is rejected.
            while (true) { var read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, MaximumBytes + 1 - (int)body.Length)), cancel.Token).ConfigureAwait(false); if (read == 0) break; body.Write(buffer, 0, read); if (body.Length > MaximumBytes) return PublicRealmSnapshot.Unknown("Public realm status report was rejected."); }
            // Catches a timeout that fires just as the stream ends, so it is reported as timed out
            // instead of being parsed.
            cancel.Token.ThrowIfCancellationRequested();
            // The clock is read after the download, so freshness is judged at the moment of
            // parsing.
            return Parse(body.ToArray(), clock());
        }
        catch (OperationCanceledException) { return PublicRealmSnapshot.Unknown(ct.IsCancellationRequested ? "Public realm status check was cancelled." : "Public realm status check timed out."); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or InvalidDataException) { return PublicRealmSnapshot.Unknown("Public realm status is unavailable or invalid."); }
    }

    private static PublicRealmSnapshot Parse(byte[] body, DateTimeOffset now)
    {
        // Nesting deeper than 8 makes JsonDocument throw a JsonException, which GetAsync maps to
        // an invalid result.
        using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement; RejectDuplicateProperties(root); Require(root.ValueKind == JsonValueKind.Object);
        Require(root.TryGetProperty("schemaVersion", out var version) && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var schema) && schema == 1);
        Require(Text(root, "realm") == "Aion Forever" && Text(root, "basis") == "service-readiness");
        var endpoint = Object(root, "endpoint");
        Require(Text(endpoint, "host") == OfficialHost);
        Require(endpoint.TryGetProperty("loginPort", out var port) && port.ValueKind == JsonValueKind.Number && port.TryGetInt32(out var loginPort) && loginPort == OfficialLoginPort);
        var observedAt = Timestamp(root, "observedAt"); var expiresAt = Timestamp(root, "expiresAt");
        // A small forward allowance covers ordinary clock skew but rejects reports
        // with excessively long freshness. Always expire locally as well.
        Require(observedAt <= now.AddSeconds(5) && expiresAt > observedAt && expiresAt - observedAt <= TimeSpan.FromSeconds(90));
        if (expiresAt <= now) return PublicRealmSnapshot.Unknown("Public realm status expired; waiting for a fresh report.");
        var services = Object(root, "services");
        var login = Service(services, "login"); var game = Service(services, "game"); var chat = Service(services, "chat"); var database = Service(services, "database");
        // Login, game and database are required, and chat only separates online from degraded. For
        // example, all four online gives online, chat offline gives degraded, and chat unknown
        // gives unknown. Any required service offline gives offline even when chat is online.
        var computedState = login == "offline" || game == "offline" || database == "offline" ? "offline" : login == "online" && game == "online" && database == "online" ? chat == "online" ? "online" : chat == "offline" ? "degraded" : "unknown" : "unknown";
        // The reported state must equal the recomputed one, so a report whose summary contradicts
        // its own services is rejected.
        var state = Text(root, "state"); Require(state == computedState);
        var (realmState, friendly) = state switch
        {
            "online" => (PublicRealmState.Online, "Login, game, chat and database services are ready."),
            "offline" => (PublicRealmState.Offline, "A required realm service is offline."),
            "degraded" => (PublicRealmState.Degraded, "Login, game and database are ready; chat is offline."),
            "unknown" => (PublicRealmState.Unknown, "Public realm readiness could not be confirmed."),
            _ => throw new InvalidDataException()
        };
        return new(realmState, friendly, observedAt, expiresAt);
    }
    /// <summary>
    /// A missing or non-string property throws through Require, so the returned string is never
    /// null.
    /// </summary>
    private static string Text(JsonElement parent, string name) { Require(parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String); return value.GetString()!; }
    private static JsonElement Object(JsonElement parent, string name) { Require(parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object); return value; }
    /// <summary>
    /// Accepts only UTC text ending in Z or +00:00, with or without up to seven fraction digits,
    /// and also requires a zero parsed offset.
    /// </summary>
    private static DateTimeOffset Timestamp(JsonElement parent, string name) { var value = Text(parent, name); DateTimeOffset parsed = default; Require((value.EndsWith('Z') || value.EndsWith("+00:00", StringComparison.Ordinal)) && DateTimeOffset.TryParseExact(value, ["yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd'T'HH:mm:ssK"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed) && parsed.Offset == TimeSpan.Zero); return parsed; }
    /// <summary>
    /// Services may only report these three lowercase values; anything else rejects the whole
    /// report.
    /// </summary>
    private static string Service(JsonElement parent, string name) { var value = Text(parent, name); Require(value is "online" or "offline" or "unknown"); return value; }
    // Duplicate names are an ambiguity attack on a schema check, so refuse them
    // before using the first copy. Preserve this rule when serializers change.
    private static void RejectDuplicateProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // Ordinal comparison treats names that differ only in case as distinct.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject()) { Require(names.Add(property.Name)); RejectDuplicateProperties(property.Value); }
        }
        else if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) RejectDuplicateProperties(item);
    }
    /// <summary>
    /// The InvalidDataException is caught in GetAsync and becomes an Unknown snapshot.
    /// </summary>
    private static void Require(bool condition) { if (!condition) throw new InvalidDataException("Invalid public realm status report."); }
    /// <summary>
    /// Disposing the client also disposes the handler it owns.
    /// </summary>
    public void Dispose() => http.Dispose();
}

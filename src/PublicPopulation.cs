/*
 * Fetches the population report for the official realm only and turns it into an immutable
 * snapshot whose displayed state is recomputed against a caller-supplied time. GetAsync gates on
 * host and port, downloads at most 2048 bytes under its own timeout, reads the injected clock once
 * and hands the bytes to Parse. Parse validates the JSON strictly through Require, which throws
 * InvalidDataException. GetAsync maps that, along with transport failures, cancellation and
 * timeouts, to Unknown snapshots. GetView later turns a Fresh snapshot Stale at expiry, or Unknown
 * if the clock moves back before the sample.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace QuaviNo.Launcher;

public enum PublicPopulationState { Fresh, Stale, Unknown, NotApplicable }

/// <summary>
/// Parse attaches a count only to Fresh views; every other state carries null.
/// </summary>
public sealed record PublicPopulationView(PublicPopulationState State, int? OnlinePlayers, string Detail, DateTimeOffset? ObservedAt);

public sealed class PublicPopulationSnapshot
{
    /// <summary>
    /// The view is built once, and expiresAt stays null for Unknown and NotApplicable snapshots, so
    /// those never age.
    /// </summary>
    private readonly PublicPopulationView view;
    private readonly DateTimeOffset? expiresAt;

    internal PublicPopulationSnapshot(PublicPopulationState state, int? count, string detail, DateTimeOffset? observedAt = null, DateTimeOffset? expiresAt = null)
    {
        view = new PublicPopulationView(state, count, detail, observedAt);
        this.expiresAt = expiresAt;
    }

    public static PublicPopulationSnapshot Unknown(string detail = "A current player count is unavailable.") => new(PublicPopulationState.Unknown, null, detail);

    /// <summary>
    /// Computes the current UI state without changing the immutable remote sample.
    /// The launcher may stay open while the game runs, so a cached fresh response must become
    /// Stale once its expiry has passed, and Unknown if the clock moved back before the sample.
    /// </summary>
    public PublicPopulationView GetView(DateTimeOffset now)
    {
        // The clock-back check runs before the expiry check and allows five seconds of skew. For
        // example, a sample observed at time T becomes Unknown for any now earlier than T minus 5
        // seconds.
        if (view.ObservedAt is { } observed && now < observed.AddSeconds(-5)) return new PublicPopulationView(PublicPopulationState.Unknown, null, "Player count could not be verified after a clock change.", observed);
        // Expiry is exclusive: at exactly expiresAt the view is already Stale, and the count is
        // dropped.
        if (expiresAt is { } expiry && now >= expiry) return new PublicPopulationView(PublicPopulationState.Stale, null, "Player count is stale; waiting for a fresh report.", view.ObservedAt);
        return view;
    }
}

public sealed class PublicPopulationClient : IDisposable
{
    public static readonly Uri PopulationUri = new("https://status.playprinoza.com/population.json");
    /// <summary>
    /// This caps the body size; the read loop requests at most one byte past this cap, so an
    /// oversize body is detected without reading all of it.
    /// </summary>
    private const int MaximumBytes = 2048;
    private readonly HttpClient http;
    private readonly Func<DateTimeOffset> clock;
    private readonly TimeSpan timeout;

    internal PublicPopulationClient(HttpMessageHandler handler, Func<DateTimeOffset> clock, TimeSpan? timeout = null)
    {
        // The HttpClient timeout is disabled so that only the linked token in GetAsync can time
        // out, which lets the catch block tell a timeout from a caller cancellation.
        http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        this.clock = clock;
        // The timeout is five seconds unless one is passed in, as the test does.
        this.timeout = timeout ?? TimeSpan.FromSeconds(5);
    }

    public async Task<PublicPopulationSnapshot> GetAsync(string host, int port, CancellationToken ct = default)
    {
        // The host must match in any letter case and the port exactly; anything else returns
        // NotApplicable with no request and no clock read.
        if (!string.Equals(host, "game.playprinoza.com", StringComparison.OrdinalIgnoreCase) || port != 2106)
            return new PublicPopulationSnapshot(PublicPopulationState.NotApplicable, null, "Public player counts do not apply to this custom server.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(timeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, PopulationUri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Asks caches along the way neither to serve nor to keep a copy of the report.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            // ResponseHeadersRead returns before the body is buffered, so the counted read below
            // bounds the memory the body takes.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK) return PublicPopulationSnapshot.Unknown();
            var declaredLength = response.Content.Headers.ContentLength;
            // A missing Content-Length compares false and falls through to the counted read, while
            // any declared content encoding is refused.
            if (declaredLength > MaximumBytes || response.Content.Headers.ContentEncoding.Count != 0)
                return PublicPopulationSnapshot.Unknown("Player count report was rejected.");
            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            using var body = new MemoryStream();
            var buffer = new byte[512];
            while (true)
            {
                // Each read asks only for the bytes left until one past the cap. For example, with
                // 2000 bytes stored only 49 are requested, so the body never grows past 2049
                // bytes.
                var read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, MaximumBytes + 1 - (int)body.Length)), linked.Token).ConfigureAwait(false);
                if (read == 0) break;
                body.Write(buffer, 0, read);
                if (body.Length > MaximumBytes) return PublicPopulationSnapshot.Unknown("Player count report was rejected.");
            }
            // A timeout that fires after the final read still produces the timed-out result
            // instead of a parse.
            linked.Token.ThrowIfCancellationRequested();
            // The clock is read here, once, and only after a complete body has arrived; all of
            // Parse's time checks use that instant.
            return Parse(body.ToArray(), clock());
        }
        catch (OperationCanceledException)
        {
            // Only the caller's own token marks a cancellation; otherwise the linked timeout
            // fired.
            return PublicPopulationSnapshot.Unknown(ct.IsCancellationRequested ? "Player count check was cancelled." : "Player count check timed out.");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException or InvalidDataException)
        {
            return PublicPopulationSnapshot.Unknown("Player count is unavailable or invalid.");
        }
    }

    internal static PublicPopulationSnapshot Parse(byte[] body, DateTimeOffset now)
    {
        // MaxDepth 4 limits nesting, and NoDuplicates then rejects repeated keys before any
        // lookup, so TryGetProperty never has to pick between two values.
        using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 4 });
        var root = document.RootElement; NoDuplicates(root);
        Require(root.ValueKind == JsonValueKind.Object && root.TryGetProperty("schemaVersion", out var version) && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var schema) && schema == 1);
        Require(Text(root, "realm") == "PrinoZa" && Text(root, "basis") == "active-human-connections");
        var state = Text(root, "state"); Require(state is "fresh" or "stale" or "unknown");
        // An unknown report needs no timestamps or count and gets the default Unknown text.
        if (state == "unknown") return PublicPopulationSnapshot.Unknown();
        var observedAt = Timestamp(root, "observedAt"); var expiresAt = Timestamp(root, "expiresAt");
        // The observation may be at most five seconds ahead of now, and the validity window must
        // be positive and no longer than 45 seconds.
        Require(observedAt <= now.AddSeconds(5) && expiresAt > observedAt && expiresAt - observedAt <= TimeSpan.FromSeconds(45));
        // A count, when present, must be an integer from 0 to 100000 inclusive, whatever the
        // report's age.
        var hasCount = root.TryGetProperty("onlinePlayers", out var count);
        Require(!hasCount || count.ValueKind == JsonValueKind.Number && count.TryGetInt32(out var players) && players is >= 0 and <= 100000);
        // A report marked stale, or already expired at now, keeps its timestamps but needs no
        // count.
        if (state == "stale" || expiresAt <= now) return new PublicPopulationSnapshot(PublicPopulationState.Stale, null, "Player count is stale; waiting for a fresh report.", observedAt, expiresAt);
        // A Fresh report must carry the count.
        Require(hasCount);
        return new PublicPopulationSnapshot(PublicPopulationState.Fresh, count.GetInt32(), "Players in the world; bots excluded.", observedAt, expiresAt);
    }

    /// <summary>
    /// Requires the property to exist and to be a JSON string; anything else throws through
    /// Require.
    /// </summary>
    private static string Text(JsonElement root, string name) { Require(root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String); return value.GetString()!; }

    private static DateTimeOffset Timestamp(JsonElement root, string name)
    {
        var value = Text(root, name);
        // Only UTC written with a literal Z and up to nine fraction digits passes, so an offset
        // such as +01:00 fails here.
        Require(Regex.IsMatch(value, @"\A\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,9})?Z\z", RegexOptions.CultureInvariant));
        var fraction = value.IndexOf('.');
        // The FFFFFFF pattern parses at most seven fraction digits, so a longer fraction keeps the
        // dot plus seven digits, and Z is appended again.
        if (fraction >= 0 && value.Length - fraction - 2 > 7) value = value[..(fraction + 8)] + "Z";
        Require(DateTimeOffset.TryParseExact(value, ["yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd'T'HH:mm:ssK"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) && parsed.Offset == TimeSpan.Zero);
        // Truncate to millisecond precision.
        return DateTimeOffset.FromUnixTimeMilliseconds(parsed.ToUnixTimeMilliseconds());
    }
    /// <summary>
    /// Recurses through every object and array, checking names within each object by ordinal
    /// comparison.
    /// </summary>
    private static void NoDuplicates(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject()) { Require(names.Add(property.Name)); NoDuplicates(property.Value); }
        }
        else if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) NoDuplicates(item);
    }
    /// <summary>
    /// Every validation failure becomes this one exception type, which GetAsync maps to an Unknown
    /// snapshot.
    /// </summary>
    private static void Require(bool value) { if (!value) throw new InvalidDataException("Invalid public player-count report."); }
    public void Dispose() => http.Dispose();
}

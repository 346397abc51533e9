/*
 * Pins down the player-count contract from raw report bytes to displayed state. Parse is fed UTF-8
 * bodies together with a fixed or current instant, and the snapshots it returns are then queried
 * through GetView at chosen times. The client test swaps the HTTP pipeline for stub handlers: one
 * checks the request and returns a canned body, and the other throws on any send. This lets the
 * host and port gate and the single clock read be observed without a network.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using QuaviNo.Launcher;

namespace QuaviNo.Unit.Tests;

[TestClass]
public sealed class PopulationContractTests
{
    [TestMethod]
    public void ValidReportIsFreshAndExpiresExactly()
    {
        // This instant is both the parse-time clock and the base for the expiry probes.
        var now = DateTimeOffset.Parse("2026-08-01T12:00:00Z");
        var snapshot = PublicPopulationClient.Parse(Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"realm\":\"PrinoZa\",\"state\":\"fresh\",\"onlinePlayers\":42,\"observedAt\":\"2026-08-01T12:00:00.123456Z\",\"expiresAt\":\"2026-08-01T12:00:35Z\",\"basis\":\"active-human-connections\"}"), now);
        // The report expires 35 seconds after it was observed, so a probe one millisecond earlier
        // stays Fresh, and a probe exactly at expiry turns Stale because GetView compares with >=.
        Assert.IsTrue(snapshot.GetView(now.AddSeconds(34.999)).State == PublicPopulationState.Fresh);
        Assert.IsTrue(snapshot.GetView(now.AddSeconds(35)).State == PublicPopulationState.Stale);
    }

    [TestMethod]
    public void UnknownReportHasNoCount()
    {
        // An unknown report carries no timestamps or count, and Parse accepts it without them.
        var snapshot = PublicPopulationClient.Parse(Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"realm\":\"PrinoZa\",\"state\":\"unknown\",\"basis\":\"active-human-connections\"}"), DateTimeOffset.UtcNow);
        var view = snapshot.GetView(DateTimeOffset.UtcNow);
        Assert.IsTrue(view.State == PublicPopulationState.Unknown && view.OnlinePlayers is null);
    }

    /// <summary>
    /// Each row breaks one rule: schema version 2, a fractional count literal, a count above
    /// 100000, a repeated onlinePlayers key, or an observation time with a non-UTC offset. Each
    /// must surface from Parse as InvalidDataException, never as a snapshot.
    /// </summary>
    [TestMethod]
    [DataRow("{\"schemaVersion\":2,\"realm\":\"PrinoZa\",\"state\":\"fresh\",\"onlinePlayers\":1,\"observedAt\":\"2026-08-01T12:00:00Z\",\"expiresAt\":\"2026-08-01T12:00:35Z\",\"basis\":\"active-human-connections\"}")]
    [DataRow("{\"schemaVersion\":1,\"realm\":\"PrinoZa\",\"state\":\"fresh\",\"onlinePlayers\":1.0,\"observedAt\":\"2026-08-01T12:00:00Z\",\"expiresAt\":\"2026-08-01T12:00:35Z\",\"basis\":\"active-human-connections\"}")]
    [DataRow("{\"schemaVersion\":1,\"realm\":\"PrinoZa\",\"state\":\"fresh\",\"onlinePlayers\":100001,\"observedAt\":\"2026-08-01T12:00:00Z\",\"expiresAt\":\"2026-08-01T12:00:35Z\",\"basis\":\"active-human-connections\"}")]
    [DataRow("{\"schemaVersion\":1,\"realm\":\"PrinoZa\",\"state\":\"fresh\",\"onlinePlayers\":1,\"onlinePlayers\":2,\"observedAt\":\"2026-08-01T12:00:00Z\",\"expiresAt\":\"2026-08-01T12:00:35Z\",\"basis\":\"active-human-connections\"}")]
    [DataRow("{\"schemaVersion\":1,\"realm\":\"PrinoZa\",\"state\":\"fresh\",\"onlinePlayers\":1,\"observedAt\":\"2026-08-01T12:00:00+01:00\",\"expiresAt\":\"2026-08-01T12:00:35Z\",\"basis\":\"active-human-connections\"}")]
    public void InvalidReportsAreRejected(string json) => Assert.ThrowsExactly<InvalidDataException>(() => PublicPopulationClient.Parse(Encoding.UTF8.GetBytes(json), DateTimeOffset.UtcNow));

    [TestMethod]
    public async Task CustomServerIsNotNetworkedAndClientOwnsItsClock()
    {
        // Counting clock reads lets the test prove that the client reads the clock once, at parse
        // time, and not at all for custom servers.
        var clockCalls = 0;
        var clock = new Func<DateTimeOffset>(() => { clockCalls++; return DateTimeOffset.Parse("2026-08-01T12:00:00Z"); });
        using var secure = new PublicPopulationClient(new ReplacingHandler(Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"realm\":\"PrinoZa\",\"state\":\"fresh\",\"onlinePlayers\":42,\"observedAt\":\"2026-08-01T12:00:00Z\",\"expiresAt\":\"2026-08-01T12:00:35Z\",\"basis\":\"active-human-connections\"}")), clock, TimeSpan.FromSeconds(1));
        // The host comparison ignores case, so the upper-case official host still triggers the
        // request.
        var fresh = await secure.GetAsync("GAME.PLAYPRINOZA.COM", 2106);
        // The probe time depends on clockCalls: if the clock was not read exactly once, MaxValue
        // is used, the view turns Stale and the assertion fails.
        Assert.AreEqual(PublicPopulationState.Fresh, fresh.GetView(clockCalls == 1 ? DateTimeOffset.Parse("2026-08-01T12:00:34Z") : DateTimeOffset.MaxValue).State);
        Assert.AreEqual(1, clockCalls);
        // ThrowingHandler fails any request, so NotApplicable results here can come only from the
        // host and port gate.
        using var custom = new PublicPopulationClient(new ThrowingHandler(), clock);
        // A different subdomain, and next the official host with another port, both count as
        // custom servers.
        var otherHost = await custom.GetAsync("Play.PlayPrinoZa.com", 2106);
        var otherPort = await custom.GetAsync("game.playprinoza.com", 3622);
        // NotApplicable snapshots have no expiry or observation time, so any probe time, even
        // default, yields the same state.
        Assert.AreEqual(PublicPopulationState.NotApplicable, otherHost.GetView(default).State);
        Assert.AreEqual(PublicPopulationState.NotApplicable, otherPort.GetView(default).State);
        Assert.AreEqual(1, clockCalls);
    }

    private sealed class ReplacingHandler(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Assert.AreEqual(HttpMethod.Get, request.Method);
            // AreSame checks reference identity, so the client must pass the shared static
            // PopulationUri instance itself.
            Assert.AreSame(PublicPopulationClient.PopulationUri, request.RequestUri);
            return Task.FromResult(PublicAvailabilityClientTests.Response(body, "application/json"));
        }
    }

    private sealed class ThrowingHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => throw new InvalidOperationException("No network request is expected.");
    }
}

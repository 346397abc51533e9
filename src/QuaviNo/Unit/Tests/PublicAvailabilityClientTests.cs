/*
 * Feeds realm-status reports to PublicRealmStatusClient through a stub handler, so the state it
 * recomputes from the services, and its refusal of a report that contradicts them, are observed
 * without a network. Response is shared with the population tests.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using QuaviNo.Launcher;

namespace QuaviNo.Unit.Tests;

[TestClass]
public sealed class PublicAvailabilityClientTests
{
    /// <summary>
    /// The fixed clock is ten seconds after observedAt and fifty seconds before expiresAt in
    /// Report, so every report counts as current when GetView(Now) is evaluated.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.Parse("2026-08-01T12:00:10Z");

    /// <summary>
    /// Builds a 200 OK response whose body and Content-Type header are both set by the caller.
    /// </summary>
    internal static HttpResponseMessage Response(byte[] body, string mediaType)
    {
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
    }

    /// <summary>
    /// Only the summary state and the chat and login services vary; game and database are always
    /// online, and the endpoint is always the official host with login port 2106.
    /// </summary>
    private static string Report(string state, string chat, string login = "online") =>
        "{\"schemaVersion\":1,\"realm\":\"Aion Forever\",\"basis\":\"service-readiness\",\"endpoint\":{\"host\":\"" + PublicRealmStatusClient.OfficialHost + "\",\"loginPort\":2106}," +
        "\"observedAt\":\"2026-08-01T12:00:00Z\",\"expiresAt\":\"2026-08-01T12:01:00Z\",\"state\":\"" + state + "\"," +
        "\"services\":{\"login\":\"" + login + "\",\"game\":\"online\",\"chat\":\"" + chat + "\",\"database\":\"online\"}}";

    private static async Task<PublicRealmStatusView> Fetch(string report)
    {
        // The handler replaces the network and the delegate replaces the clock, so the report's
        // freshness is judged against Now rather than the real time.
        using var client = new PublicRealmStatusClient(new Handler(Encoding.UTF8.GetBytes(report)), () => Now);
        return (await client.GetAsync(PublicRealmStatusClient.OfficialHost, PublicRealmStatusClient.OfficialLoginPort)).GetView(Now);
    }

    [TestMethod]
    public async Task ServicesDecideTheRealmState()
    {
        // All services online gives Online. Chat offline with a degraded summary gives Degraded.
        // Login offline with an offline summary gives Offline even though chat is online.
        Assert.AreEqual(PublicRealmState.Online, (await Fetch(Report("online", "online"))).State);
        Assert.AreEqual(PublicRealmState.Degraded, (await Fetch(Report("degraded", "offline"))).State);
        Assert.AreEqual(PublicRealmState.Offline, (await Fetch(Report("offline", "online", login: "offline"))).State);
    }

    [TestMethod]
    public async Task ContradictingOrCustomReportsAreNotTrusted()
    {
        // The summary says online while chat is offline, so the recomputed state differs.
        Assert.AreEqual(PublicRealmState.Unknown, (await Fetch(Report("online", "offline"))).State);
        using var custom = new PublicRealmStatusClient(new Handler([]), () => Now);
        Assert.AreEqual(PublicRealmState.NotApplicable, (await custom.GetAsync("127.0.0.1", 2106)).GetView(Now).State);
    }

    private sealed class Handler(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Any request the client sends must target StatusUri; a request to any other URI fails
            // the test.
            Assert.AreEqual(PublicRealmStatusClient.StatusUri, request.RequestUri);
            return Task.FromResult(Response(body, "application/json"));
        }
    }
}

/*
 * Holds a realm-status sample whose view is recomputed against a caller-supplied time. Unlike the
 * population snapshot, an expired or clock-rewound sample becomes Unknown rather than Stale.
 */
using System;

namespace QuaviNo.Launcher;

public enum PublicRealmState { Online, Offline, Degraded, Unknown, NotApplicable }

public sealed record PublicRealmStatusView(PublicRealmState State, string Detail, DateTimeOffset? ObservedAt);

public sealed class PublicRealmSnapshot
{
    private readonly PublicRealmState state;
    private readonly string detail;
    private readonly DateTimeOffset? observedAt;
    private readonly DateTimeOffset? expiresAt;

    internal PublicRealmSnapshot(PublicRealmState state, string detail, DateTimeOffset? observedAt = null, DateTimeOffset? expiresAt = null)
    {
        this.state = state; this.detail = detail; this.observedAt = observedAt; this.expiresAt = expiresAt;
    }
    public static PublicRealmSnapshot Unknown(string detail) => new(PublicRealmState.Unknown, detail);
    public PublicRealmStatusView GetView(DateTimeOffset now)
    {
        // Whenever an expiry is set, an observation time must be set as well, because it is
        // dereferenced here. A now at or past expiry, or more than five seconds before the
        // observation, yields Unknown.
        if (expiresAt.HasValue && (now >= expiresAt.Value || now < observedAt!.Value.AddSeconds(-5)))
            return new PublicRealmStatusView(PublicRealmState.Unknown, "Public realm status expired; waiting for a fresh report.", observedAt);
        return new PublicRealmStatusView(state, detail, observedAt);
    }
}

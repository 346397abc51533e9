/*
 * Maps a renderer file hash to a render profile: one exact hash yields an experimental definition
 * with a fixed frame-rate target, and any other hash yields null. The status record carries the
 * availability, revert and applied flags for reporting.
 */
namespace QuaviNo.Launcher
{
    public sealed record RenderProfileStatus(bool Available, bool CanRevert, bool Applied, string Message, bool Experimental = false);

    internal sealed record RenderProfileDefinition(string RendererSha256, int TargetFps, string SupportNote, bool Experimental = false);

    internal static class RenderProfiles
    {
        private const string SupportedRendererSha256 = "9694b0041cf14c01691c15e4058793b60ef36eebe2172eb85e00fcb39e0c98b5";
        private const int ExperimentalFpsTarget = 240;

        internal static RenderProfileDefinition? ForRenderer(string rendererSha256)
        {
            // The string comparison is ordinal and case-sensitive, so an uppercase digest or null
            // also returns null.
            if (rendererSha256 != SupportedRendererSha256)
                return null;

            return new RenderProfileDefinition(
                rendererSha256,
                ExperimentalFpsTarget,
                "Experimental ordinary g_maxfps config candidate; client recognition and performance unverified.",
                Experimental: true);
        }
    }
}

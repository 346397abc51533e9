/*
 * Validates a signed launcher release feed and turns it into a release record. Validate checks the
 * outer envelope and verifies its RSA signature over the decoded payload, using a key from
 * LoadPublicKey, before it parses that payload. Fields, Integer, String and Utc are strict readers
 * that reject unknown, duplicate, missing or mistyped values. Each failed rule throws rather than
 * returning a flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace QuaviNo.Launcher {
internal static class LauncherSelfUpdateFeed {
  internal const string FeedUrl = "https://downloads.launcher-releases.example/launcher-stable.json";
  internal const int MaxFeedBytes = 65536;
  internal const long MaxInstallerBytes = 134217728;
  internal const long MaxSequence = 9007199254740991;
  private static readonly System.Text.RegularExpressions.Regex VersionPattern = new("\\A(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\z");
  /// <summary>
  /// Only lowercase hex is accepted, which is the same form Hash produces.
  /// </summary>
  private static readonly System.Text.RegularExpressions.Regex HashPattern = new("\\A[0-9a-f]{64}\\z");
  internal static Version ParseVersion(string value) {
    // Version.TryParse still fails when a part exceeds the int range, as in "99999999999.0.0". A
    // three-part version leaves Revision at -1.
    if (!VersionPattern.IsMatch(value) || !Version.TryParse(value, out var version) || version.Revision != -1) throw new System.IO.InvalidDataException("The launcher release version is invalid.");
    return version;
  }
  internal static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
  /// <summary>
  /// Returns an RSA instance that the caller owns and must dispose.
  /// </summary>
  internal static System.Security.Cryptography.RSA LoadPublicKey(string xml) {
    using var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(xml), new() { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4096 });
    var root = System.Xml.Linq.XDocument.Load(reader).Root;
    // The key must have exactly two plain children, one Modulus and one Exponent, with no
    // attributes or nesting.
    if (root == null || root.Name != "RSAKeyValue" || root.HasAttributes || root.Elements().Count() != 2 || root.Elements().Any(e => e.HasAttributes || e.HasElements) || root.Elements("Modulus").Count() != 1 || root.Elements("Exponent").Count() != 1) throw new System.IO.InvalidDataException("The embedded launcher update key is invalid.");
    byte[] modulus = Convert.FromBase64String(root.Element("Modulus")!.Value);
    byte[] exponent = Convert.FromBase64String(root.Element("Exponent")!.Value);
    // A 384-byte modulus with its high bit set is exactly 3072 bits, and the bytes 1,0,1 encode
    // exponent 65537. This size fixes the 384-byte signature length that Validate checks.
    if (modulus.Length != 384 || modulus[0] < 0x80 || !exponent.AsSpan().SequenceEqual(new byte[] { 1, 0, 1 })) throw new System.IO.InvalidDataException("The embedded launcher update key must be RSA-3072.");
    var rsa = System.Security.Cryptography.RSA.Create();
    // If the import fails, the instance is disposed here because no caller ever receives it.
    try { rsa.ImportParameters(new() { Modulus = modulus, Exponent = exponent }); return rsa; }
    catch { rsa.Dispose(); throw; }
  }
  internal static LauncherSelfUpdateRelease Validate(byte[] envelopeBytes, string publicKey, DateTimeOffset now) {
    if (envelopeBytes.Length is < 1 or > MaxFeedBytes) throw new System.IO.InvalidDataException("The launcher feed is too large or empty.");
    using var document = JsonDocument.Parse(envelopeBytes, new JsonDocumentOptions { MaxDepth = 4 });
    var envelope = Fields(document.RootElement, "schemaVersion", "payload", "signature");
    if (Integer(envelope["schemaVersion"]) != 1) throw new System.IO.InvalidDataException("Unsupported launcher feed schema.");
    byte[] payload = Convert.FromBase64String(String(envelope["payload"]));
    byte[] signature = Convert.FromBase64String(String(envelope["signature"]));
    // The decoded payload gets the same size limits as the envelope. The signature must be 384
    // bytes to match the key.
    if (payload.Length is < 1 or > MaxFeedBytes || signature.Length != 384) throw new System.IO.InvalidDataException("The launcher feed signature is invalid.");
    using var rsa = LoadPublicKey(publicKey);
    // The signature covers the exact decoded payload bytes, so the payload is parsed only after it
    // verifies.
    if (!rsa.VerifyData(payload, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1)) throw new System.IO.InvalidDataException("The launcher feed signature could not be verified.");
    using var releaseDocument = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 4 });
    var release = Fields(releaseDocument.RootElement, "schemaVersion", "product", "channel", "sequence", "version", "publishedUtc", "expiresUtc", "url", "bytes", "sha256", "launcherSha256");
    if (Integer(release["schemaVersion"]) != 1 || String(release["product"]) != "ixdeno" || String(release["channel"]) != "stable") throw new System.IO.InvalidDataException("The launcher release is for an unsupported product or channel.");
    long sequence = Integer(release["sequence"]);
    if (sequence is < 1 or > MaxSequence) throw new System.IO.InvalidDataException("The launcher release sequence is invalid.");
    string version = String(release["version"]);
    ParseVersion(version);
    var published = Utc(release["publishedUtc"]);
    var expires = Utc(release["expiresUtc"]);
    // The dates must satisfy published ≤ now < expires, with a window of at most 90 days. For
    // example, published 10 days ago and expiring in 85 days spans 95 days and is rejected.
    if (published > now || expires <= now || expires <= published || expires - published > TimeSpan.FromDays(90)) throw new System.IO.InvalidDataException("The launcher release is expired or its publication dates are invalid.");
    // The version holds only digits and dots, so the only accepted address is this fixed prefix
    // plus that version. Any other host, path or casing fails the ordinal comparison.
    string expectedUrl = "https://downloads.launcher-releases.example/PrinoZa-Launcher-Setup-" + version + ".exe";
    string actualUrl = String(release["url"]);
    if (!string.Equals(actualUrl, expectedUrl, StringComparison.Ordinal)) throw new System.IO.InvalidDataException("The launcher installer URL does not match the supported release location.");
    long bytes = Integer(release["bytes"]);
    if (bytes is < 1 or > MaxInstallerBytes) throw new System.IO.InvalidDataException("The launcher installer size is invalid.");
    string sha256 = String(release["sha256"]);
    string launcherSha256 = String(release["launcherSha256"]);
    if (!HashPattern.IsMatch(sha256) || !HashPattern.IsMatch(launcherSha256)) throw new System.IO.InvalidDataException("The launcher release hashes are invalid.");
    // The last value is the SHA-256 of the verified payload bytes, not of the envelope.
    return new LauncherSelfUpdateRelease(sequence, version, published, expires, new Uri(actualUrl), bytes, sha256, launcherSha256, Hash(payload));
  }
  /// <summary>
  /// Accepts only an exact set of names. An unknown or repeated name throws inside the loop, and a
  /// missing one leaves the count short. For example, if "payload" appears twice, the second TryAdd
  /// returns false.
  /// </summary>
  internal static Dictionary<string, JsonElement> Fields(JsonElement element, params string[] names) {
    if (element.ValueKind != JsonValueKind.Object) throw new System.IO.InvalidDataException("Expected a launcher update JSON object.");
    var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
    foreach (var property in element.EnumerateObject()) if (!Array.Exists(names, n => n == property.Name) || !result.TryAdd(property.Name, property.Value)) throw new System.IO.InvalidDataException("The launcher update JSON has duplicate or unsupported fields.");
    if (result.Count != names.Length) throw new System.IO.InvalidDataException("The launcher update JSON is missing required fields.");
    return result;
  }
  /// <summary>
  /// The digit-only raw-text check rejects signs, fractions and exponents such as "-1", "1.0" or
  /// "1e3". TryGetInt64 then rejects values beyond the long range.
  /// </summary>
  internal static long Integer(JsonElement element) {
    string raw = element.GetRawText();
    if (element.ValueKind != JsonValueKind.Number || raw.Any(c => c < '0' || c > '9') || !element.TryGetInt64(out long value)) throw new System.IO.InvalidDataException("Expected an integer launcher update value.");
    return value;
  }
  internal static string String(JsonElement element) { if (element.ValueKind != JsonValueKind.String) throw new System.IO.InvalidDataException("Expected a string launcher update value."); return element.GetString()!; }
  /// <summary>
  /// Only a trailing Z is accepted, with whole seconds or up to seven fractional digits. Offsets
  /// such as +02:00 fail the exact formats.
  /// </summary>
  private static DateTimeOffset Utc(JsonElement element) {
    string value = String(element);
    if (!value.EndsWith('Z') || !DateTimeOffset.TryParseExact(value, new[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed)) throw new System.IO.InvalidDataException("Launcher release dates must be UTC timestamps.");
    return parsed;
  }
}
}

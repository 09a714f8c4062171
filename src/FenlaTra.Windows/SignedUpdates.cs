/*
 * Checks signed update manifests against an UpdateAuthority, fetches the feed, and downloads the
 * package. FetchAsync enforces the host, size, time and UTF-8 limits, then passes the text to
 * Check. DownloadAsync streams the package into OwnedTemporaryStore and hashes it on the way. The
 * copy is accepted only if its length and SHA-256 equal the values in the VerifiedUpdate. Verify
 * and Check both delegate to VerifyCore, differing only in the final flag.
 */
using System.Buffers;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenlaTra.Windows;

/// <summary>
/// Hosts lists the only host names that AllowedUri accepts for the feed.
/// </summary>
public sealed record UpdateAuthority(string KeyId, string PublicKeyPem, IReadOnlyList<string> Hosts,
    string Channel = "STABLE");
/// <summary>
/// The constructor is internal, so callers outside this assembly cannot create one; Available
/// defaults to true.
/// </summary>
public sealed class VerifiedUpdate
{
    internal VerifiedUpdate(string version, Uri url, long bytes, string hash, DateTimeOffset expires,
        bool available = true) => (Version, Url, Bytes, Sha256, Expires, Available) = (version, url, bytes, hash, expires, available);
    public bool Available { get; }
    public string Version { get; }
    public Uri Url { get; }
    public long Bytes { get; }
    public string Sha256 { get; }
    public DateTimeOffset Expires { get; }
}
public static partial class SignedUpdates
{
    /// <summary>
    /// Also used as the download buffer size.
    /// </summary>
    public const int MaximumManifestBytes = 64 * 1024;
    public const long MaximumPackageBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Rejects a non-object or an object with a repeated property name; names compare ordinally, so
    /// "a" and "A" count as distinct, and only the top level is checked.
    /// </summary>
    private static void Unique(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new IOException("Objet JSON attendu.");
        HashSet<string> names = new(StringComparer.Ordinal);
        foreach (JsonProperty item in value.EnumerateObject())
            if (!names.Add(item.Name)) throw new IOException("Propriété JSON ambiguë.");
    }
    private static Uri AllowedUri(string value, UpdateAuthority authority)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps
            || uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0
            || !authority.Hosts.Any(x => string.Equals(x, uri.IdnHost, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Adresse HTTPS hors autorité approuvée.");
        return uri;
    }
    public static VerifiedUpdate Verify(string envelope, UpdateAuthority authority,
        string currentVersion, DateTimeOffset? at = null) => VerifyCore(
            envelope, authority, currentVersion, at, false);
    public static VerifiedUpdate Check(string envelope, UpdateAuthority authority,
        string currentVersion, DateTimeOffset? at = null) => VerifyCore(
            envelope, authority, currentVersion, at, true);
    public static async Task<VerifiedUpdate> FetchAsync(Uri feed, UpdateAuthority authority,
        string currentVersion, HttpClient client, CancellationToken token)
    {
        AllowedUri(feed.AbsoluteUri, authority);
        // A 30-second limit is combined with the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(30));
        using var response = await client.GetAsync(feed, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        // A missing Content-Length passes this check, because the lifted comparison is false; the
        // read loop below still caps the size.
        if (response.StatusCode != HttpStatusCode.OK
            || response.Content.Headers.ContentLength > MaximumManifestBytes)
            throw new IOException("Réponse du flux refusée.");
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var bytes = new MemoryStream();
        byte[] buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, deadline.Token)) > 0)
        {
            // For example, 60 000 bytes already buffered plus a full 8192-byte read exceeds 65 536
            // and throws.
            if (bytes.Length + read > MaximumManifestBytes) throw new IOException("Flux trop volumineux.");
            bytes.Write(buffer, 0, read);
        }
        // The strict decoder throws on invalid bytes, which is rethrown as an IOException; the
        // check time defaults because none is passed.
        try { return Check(new UTF8Encoding(false, true).GetString(bytes.ToArray()), authority, currentVersion); }
        catch (DecoderFallbackException exception) { throw new IOException("Flux UTF-8 invalide.", exception);}
    }
    /// <summary>
    /// Redirects are disabled, so a 3xx response is not followed and fails the OK-status checks in
    /// both fetch and download.
    /// </summary>
    public static HttpClient CreateClient() => new(new HttpClientHandler
    { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false })
    { Timeout = TimeSpan.FromSeconds(60) };
    public static async Task<OwnedTempCopy> DownloadAsync(VerifiedUpdate update, HttpClient client,
        string data, IProgress<long>? progress, CancellationToken token)
    {
        if (!update.Available) throw new IOException("Aucune mise à jour plus récente.");
        if (update.Expires <= DateTimeOffset.UtcNow) throw new IOException("Manifeste expiré ; renouveler la vérification.");
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        cancel.CancelAfter(TimeSpan.FromSeconds(60));
        // The lambda writes into the output stream provided by StageUpdateAsync and throws to
        // reject the package.
        return await OwnedTemporaryStore.StageUpdateAsync(data, async (output, stop) =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, update.Url);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop);
            // The && binds tighter than ||, so a missing Content-Length is allowed, while a
            // declared length different from Bytes is refused.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength is long length
                && length != update.Bytes) throw new IOException("Téléchargement refusé : statut, redirection ou taille.");
            await using var input = await response.Content.ReadAsStreamAsync(stop);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[MaximumManifestBytes]; long count = 0;
            while (true)
            {
                int read = await input.ReadAsync(buffer, stop); if (read == 0) break;
                // Stops as soon as the stream passes the signed size instead of buffering the
                // excess.
                if (count + read > update.Bytes) throw new IOException("Paquet plus grand que le manifeste signé.");
                await output.WriteAsync(buffer.AsMemory(0, read), stop); hash.AppendData(buffer, 0, read);
                count += read; progress?.Report(count);
            }
            // ToHexString yields uppercase hex and != compares ordinally, so Sha256 must hold the
            // same uppercase form to match.
            if (count != update.Bytes || Convert.ToHexString(hash.GetHashAndReset()) != update.Sha256)
                throw new IOException("Paquet incomplet ou corrompu ; installation interdite.");
        }, cancel.Token);
    }
    /// <summary>
    /// Accepts only "major.minor.patch" with an optional "-candidate.N" and no leading zeros; for
    /// example "1.2.3-candidate.4" gives (1.2.3, 4), "1.2.3" gives (1.2.3, null), and "01.2.3"
    /// throws.
    /// </summary>
    internal static (Version core, int? revision) Version(string value)
    {
        if (!Regex.IsMatch(value, @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-candidate\.(0|[1-9]\d*))?$",
            RegexOptions.CultureInvariant)) throw new IOException("Version refusée.");
        string[] parts = value.Split("-candidate.", StringSplitOptions.None);
        return (System.Version.Parse(parts[0]), parts.Length == 2
            ? int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : null);
    }
}

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenlaTra.Windows;

public static partial class SignedUpdates
{
    /// <summary>
    /// Envelope {"format":"shield-rsa-pss-v1","keyId","payload","signature"}: payload is base64 UTF-8
    /// JSON, signature is base64 RSA-PSS/SHA-256 over exactly those bytes. The signed payload names
    /// "product", "version", "url", "bytes", "sha256" (upper-case hex) and "expires"
    /// ("yyyy-MM-ddTHH:mm:ssZ"); other payload properties are left to the caller. Verify demands an
    /// installable newer version; Check also accepts a version that is not newer and returns it
    /// with Available false.
    /// </summary>
    private static VerifiedUpdate VerifyCore(string envelope, UpdateAuthority authority, string currentVersion,
        DateTimeOffset? at, bool check)
    {
        if (Encoding.UTF8.GetByteCount(envelope) > MaximumManifestBytes) throw new IOException("Manifeste trop volumineux.");
        try
        {
            using var outer = JsonDocument.Parse(envelope, new JsonDocumentOptions { MaxDepth = 8 });
            JsonElement root = outer.RootElement;
            Unique(root);
            if (root.GetProperty("format").GetString() != "shield-rsa-pss-v1"
                || !string.Equals(root.GetProperty("keyId").GetString(), authority.KeyId, StringComparison.Ordinal))
                throw new IOException("Clé de signature non approuvée.");
            byte[] payload = Convert.FromBase64String(root.GetProperty("payload").GetString()!);
            byte[] signature = Convert.FromBase64String(root.GetProperty("signature").GetString()!);
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportFromPem(authority.PublicKeyPem);
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                    throw new IOException("Signature de mise à jour refusée.");
            }
            // Only the signed bytes are read from here on.
            using var inner = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 8 });
            JsonElement signed = inner.RootElement;
            Unique(signed);
            if (signed.GetProperty("product").GetString() != HubClient.Product) throw new IOException("Produit de mise à jour refusé.");
            string version = signed.GetProperty("version").GetString()!;
            var offered = Version(version);
            var current = Version(currentVersion);
            // A STABLE authority never offers a candidate build.
            if (authority.Channel != "CANDIDATE" && offered.revision is not null) throw new IOException("Version candidate hors canal.");
            // A release ranks above its own candidates.
            int order = offered.core.CompareTo(current.core);
            if (order == 0) order = (offered.revision ?? long.MaxValue).CompareTo(current.revision ?? long.MaxValue);
            if (order <= 0 && !check) throw new IOException("Aucune version plus récente.");
            Uri url = AllowedUri(signed.GetProperty("url").GetString()!, authority);
            long bytes = signed.GetProperty("bytes").GetInt64();
            string sha = signed.GetProperty("sha256").GetString()!;
            if (bytes is < 1 or > MaximumPackageBytes || !Regex.IsMatch(sha, @"^[0-9A-F]{64}\z", RegexOptions.CultureInvariant))
                throw new IOException("Taille ou empreinte du paquet refusée.");
            if (!DateTimeOffset.TryParseExact(signed.GetProperty("expires").GetString(), "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset expires))
                throw new IOException("Échéance du manifeste illisible.");
            if (expires <= (at ?? DateTimeOffset.UtcNow)) throw new IOException("Manifeste expiré ; renouveler la vérification.");
            return new VerifiedUpdate(version, url, bytes, sha, expires, order > 0);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or KeyNotFoundException
            or InvalidOperationException or ArgumentException or CryptographicException or OverflowException)
        {
            throw new IOException("Manifeste signé illisible.", exception);
        }
    }
}

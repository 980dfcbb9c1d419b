/*
 * Signs and verifies build manifests, checks their contents, and sets up HTTP handlers for
 * downloading them. ManifestSigner turns a value into JSON with Wire.Json, signs those bytes with
 * an ECDSA key read from PEM, and returns both as Base64 in a SignedEnvelope. Verify checks the
 * signature before it deserializes anything. ManifestRules.Validate then checks the decoded
 * BuildManifest's paths, sizes, launch data and file URLs, using RequireHttps for the URLs.
 * DevelopmentTls builds a handler that never follows redirects and can trust a custom root
 * certificate, but only for localhost.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace DalneTec.Shared;

public static class Wire
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Turns 32 random bytes into URL-safe Base64 with the padding removed; 44 Base64 characters
    /// lose one '=' and leave 43.
    /// </summary>
    public static string RandomToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Uses the same URL-safe, unpadded encoding as RandomToken, so a SHA-256 digest of the
    /// verifier also comes out as 43 characters.
    /// </summary>
    public static string Challenge(string verifier) => Convert.ToBase64String(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

public sealed class ManifestSigner
{
    public static SignedEnvelope Sign<T>(T value, string privatePem)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json);
        using var key = ECDsa.Create();
        key.ImportFromPem(privatePem);
        // The signature uses DER encoding, and Verify must ask for the same format or every check
        // fails.
        return new(Convert.ToBase64String(payload), Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
    }
    public static T Verify<T>(SignedEnvelope envelope, string publicPem)
    {
        // The limits apply to the Base64 text before decoding, so 33,554,432 characters allow
        // about 24 MiB of payload bytes.
        if (envelope.Payload.Length > 33_554_432 || envelope.Signature.Length > 1024) throw new InvalidDataException("Manifest too large");
        var payload = Convert.FromBase64String(envelope.Payload);
        using var key = ECDsa.Create();
        key.ImportFromPem(publicPem);
        if (!key.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) throw new CryptographicException("Invalid manifest signature");
        // A payload that is the JSON literal null deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(payload, Wire.Json) ?? throw new InvalidDataException("Empty manifest");
    }
}

public static partial class ManifestRules
{
    /// <summary>
    /// A slug is 1 to 40 lowercase letters, digits or hyphens and cannot start with a hyphen.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z0-9][a-z0-9-]{0,39}$")] private static partial System.Text.RegularExpressions.Regex Slug();
    [System.Text.RegularExpressions.GeneratedRegex("^[0-9a-f]{64}$")] private static partial System.Text.RegularExpressions.Regex Digest();
    public static void Validate(BuildManifest m, DateTimeOffset now)
    {
        if (!Slug().IsMatch(m.Project) || !Slug().IsMatch(m.Version) || m.Sequence < 1 || m.ExpiresAt <= now || m.Files.Length is > 100_000 or 0 || m.ControlledDirectories.Length is > 20 or 0) throw new InvalidDataException("Invalid or expired build");
        var directories = m.ControlledDirectories.Select(SafePath.Relative).ToArray();
        // Each managed directory must be a single path segment and cannot be screenshots, logs or
        // saves.
        foreach (var d in directories) if (d.Contains('/') || d is "screenshots" or "logs" or "saves") throw new InvalidDataException("Invalid managed directory");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var f in m.Files)
        {
            var path = SafePath.Relative(f.Path);
            // Duplicates are found case-insensitively. The "/" suffix means "mods/a.jar" falls
            // under "mods", while "modsx/a.jar" does not.
            if (!paths.Add(path) || f.Size < 0 || f.Size > 4L * 1024 * 1024 * 1024 || !Digest().IsMatch(f.Sha256) || !directories.Any(d => path.StartsWith(d + "/", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Invalid file entry");
            // checked makes an overflowing sum throw. Each file may be up to 4 GiB and the whole
            // build up to 100 GiB.
            total = checked(total + f.Size); if (total > 100L * 1024 * 1024 * 1024) throw new InvalidDataException("Build too large"); RequireHttps(f.Url);
        }
        SafePath.Relative(m.Launch.JavaPath);
        // The main class may contain only letters, digits, underscores, dollar signs and dots.
        if (!paths.Contains(m.Launch.JavaPath) || m.Launch.JavaMajor is < 8 or > 30 || m.Launch.ClassPath.Length is > 5000 or 0 || !System.Text.RegularExpressions.Regex.IsMatch(m.Launch.MainClass, @"\A[A-Za-z0-9_$.]+\z")) throw new InvalidDataException("Invalid Java launch");
        foreach (var c in m.Launch.ClassPath) if (!paths.Contains(SafePath.Relative(c))) throw new InvalidDataException("Unmanaged classpath");
        if (m.Preparation is { } recipe)
        {
            // Single throws unless exactly one entry has this exact path. That installer must not
            // itself be a derived file.
            if (recipe.Kind is not ("forge" or "neoforge") || !paths.Contains(SafePath.Relative(recipe.InstallerPath)) || !recipe.InstallerPath.StartsWith("installers/") || m.Files.Single(f => f.Path == recipe.InstallerPath).Derived) throw new InvalidDataException("Invalid client preparation");
        }
        // Derived files are allowed only when there is a preparation recipe, and only under
        // libraries/ or versions/.
        if (m.Files.Any(f => f.Derived) && (m.Preparation is null || m.Files.Any(f => f.Derived && !f.Path.StartsWith("libraries/") && !f.Path.StartsWith("versions/")))) throw new InvalidDataException("Invalid generated client file");
        if (m.Launch.JvmArguments.Length > 100 || m.Launch.GameArguments.Length > 100 || m.Launch.JvmArguments.Concat(m.Launch.GameArguments).Any(x => x.Length > 2048 || x.Contains('\0'))) throw new InvalidDataException("Invalid arguments");
    }
    public static Uri RequireHttps(string url)
    {
        // Rejects relative URLs, other schemes, embedded user info and fragments.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0) throw new InvalidDataException("HTTPS required");
        return uri;
    }
}

public static class DevelopmentTls
{
    public static HttpClientHandler Handler(string endpoint, string? rootCertificate = null)
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        if (string.IsNullOrEmpty(rootCertificate)) return handler;
        // A custom root is accepted only when the endpoint itself points to localhost.
        if (ManifestRules.RequireHttps(endpoint).Host != "localhost") throw new InvalidOperationException("Custom development trust is limited to localhost");
        var root = X509CertificateLoader.LoadCertificateFromFile(rootCertificate);
        handler.ServerCertificateCustomValidationCallback = (request, certificate, _, errors) =>
        {
            // Requests to any other host keep the platform's normal certificate check.
            if (request.RequestUri?.Host != "localhost") return errors == SslPolicyErrors.None;
            // Only chain errors are re-checked against the custom root; a missing certificate or a
            // name mismatch still fails.
            if (certificate is null || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 || (errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0) return false;
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(root);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Requires the server-authentication extended key usage.
            chain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"));
            return chain.Build(certificate);
        };
        return handler;
    }
}

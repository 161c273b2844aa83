/*
 * Holds an immutable trust policy: the flavor, whether manifests must be signed, whether plain
 * HTTP is allowed, which channels may be unsigned, and a set of Ed25519 public keys indexed by
 * keyId. Factory methods build the Lab, PublicRelease or custom policy. The private constructor
 * validates and copies every key, so later changes to the caller's arrays have no effect.
 * TryResolvePublicKey hands out copies of trusted keys for signature checks. IsCdnOriginAllowed
 * applies the flavor's scheme and host rules to download origins. CreateForCurrentBuild always
 * returns the PublicRelease policy.
 */
using System.Text.RegularExpressions;
using Launcher.Core.Abstractions;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Trust;

/// <summary>
/// Immutable TrustStore carrying embedded (or test-injected) Ed25519 public keys.
/// </summary>
public sealed class EmbeddedTrustStore : ITrustStore
{
    /// <summary>
    /// Keys are stored by trimmed keyId and compared ordinally, so ids that differ only in case are
    /// distinct.
    /// </summary>
    private readonly Dictionary<string, TrustPublicKeyEntry> _keys;

    private EmbeddedTrustStore(
        UpdateTrustFlavor flavor,
        bool requireSignedManifest,
        bool allowInsecureHttp,
        IReadOnlyList<string> allowUnsignedChannels,
        IReadOnlyList<TrustPublicKeyEntry> keys)
    {
        Flavor = flavor;
        RequireSignedManifest = requireSignedManifest;
        AllowInsecureHttp = allowInsecureHttp;
        // The channels are copied into a new list, so the caller's collection cannot change the
        // policy afterwards.
        AllowUnsignedChannels = new System.Collections.ObjectModel.ReadOnlyCollection<string>(allowUnsignedChannels.ToList());

        _keys = new Dictionary<string, TrustPublicKeyEntry>(StringComparer.Ordinal);
        foreach (var entry in keys)
        {
            ArgumentNullException.ThrowIfNull(entry);
            if (string.IsNullOrWhiteSpace(entry.KeyId))
            {
                throw new ArgumentException("Trust keyId must be non-empty.");
            }

            // A null entry, blank id, null or wrong-length key, or duplicate trimmed id throws. A
            // store therefore never exists with a partly loaded key set.
            if (entry.PublicKey is null || entry.PublicKey.Length != Ed25519ManifestSignatureVerifier.PublicKeySize)
            {
                throw new ArgumentException($"Trust public key for '{entry.KeyId}' must be {Ed25519ManifestSignatureVerifier.PublicKeySize} bytes.");
            }

            var id = entry.KeyId.Trim();
            // Each entry is stored with its trimmed id and its own copy of the key bytes. TryAdd
            // fails when two entries trim to the same id, for example 'k1' and ' k1 '.
            if (!_keys.TryAdd(id, entry with { KeyId = id, PublicKey = entry.PublicKey.ToArray() }))
            {
                throw new ArgumentException($"Duplicate trust keyId '{id}'.");
            }
        }

        // The ids are sorted ordinally so the listing is stable and does not depend on dictionary
        // order.
        KnownKeyIds = _keys.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
    }

    public UpdateTrustFlavor Flavor { get; }

    public bool RequireSignedManifest { get; }

    public bool AllowInsecureHttp { get; }

    public IReadOnlyList<string> AllowUnsignedChannels { get; }

    public IReadOnlyList<string> KnownKeyIds { get; }

    /// <summary>
    /// The Lab policy accepts unsigned manifests and allows HTTP, which IsCdnOriginAllowed limits
    /// to loopback hosts. It also lists lab and test as channels allowed to be unsigned.
    /// </summary>
    public static EmbeddedTrustStore CreateLab() =>
        new(
            UpdateTrustFlavor.Lab,
            requireSignedManifest: false,
            allowInsecureHttp: true,
            allowUnsignedChannels: new[] { "lab", "test" },
            keys: EmbeddedTrustCatalog.LabKeys);

    public static EmbeddedTrustStore CreatePublicRelease() =>
        new(
            UpdateTrustFlavor.PublicRelease,
            requireSignedManifest: true,
            allowInsecureHttp: false,
            allowUnsignedChannels: Array.Empty<string>(),
            keys: EmbeddedTrustCatalog.PublicReleaseKeys);

    /// <summary>Test / host injection path.</summary>
    public static EmbeddedTrustStore CreateCustom(
        UpdateTrustFlavor flavor,
        IReadOnlyList<TrustPublicKeyEntry> keys,
        bool? requireSignedManifest = null,
        bool? allowInsecureHttp = null,
        IReadOnlyList<string>? allowUnsignedChannels = null)
    {
        // For PublicRelease, any keyId that starts with the Lab id prefix is rejected, ignoring
        // case, before the store is constructed.
        if (flavor == UpdateTrustFlavor.PublicRelease)
        {
            foreach (var entry in keys)
            {
                if (entry.KeyId.StartsWith("syvania-lab-", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException(
                        $"PublicRelease TrustStore must not contain Lab keyId '{entry.KeyId}'.");
                }
            }
        }

        // Options left unset default from the flavor: signing is required only for PublicRelease,
        // while HTTP and the lab and test unsigned channels apply only to Lab.
        return new EmbeddedTrustStore(
            flavor,
            requireSignedManifest ?? flavor == UpdateTrustFlavor.PublicRelease,
            allowInsecureHttp ?? flavor == UpdateTrustFlavor.Lab,
            allowUnsignedChannels
                ?? (flavor == UpdateTrustFlavor.Lab
                    ? new[] { "lab", "test" }
                    : Array.Empty<string>()),
            keys);
    }

    public static EmbeddedTrustStore CreateForCurrentBuild() => CreatePublicRelease();

    /// <summary>
    /// Both the requested alg and the stored entry's Alg must be Ed25519, and the stored Alg is
    /// compared untrimmed. The returned key is a fresh copy. On any failure publicKey is the empty
    /// array.
    /// </summary>
    public bool TryResolvePublicKey(string keyId, string alg, out byte[] publicKey, out string? error)
    {
        publicKey = Array.Empty<byte>();
        error = null;
        if (string.IsNullOrWhiteSpace(keyId))
        {
            error = "keyId is empty.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(alg))
        {
            error = "alg is empty.";
            return false;
        }

        if (!string.Equals(alg.Trim(), "Ed25519", StringComparison.Ordinal))
        {
            error = $"Unsupported trust algorithm '{alg}' (expected Ed25519).";
            return false;
        }

        if (!_keys.TryGetValue(keyId.Trim(), out var entry))
        {
            error = $"Unknown keyId '{keyId.Trim()}' for TrustStore flavor {Flavor}.";
            return false;
        }

        if (!string.Equals(entry.Alg, "Ed25519", StringComparison.Ordinal))
        {
            error = $"Trusted key '{entry.KeyId}' has unsupported alg '{entry.Alg}'.";
            return false;
        }

        publicKey = entry.PublicKey.ToArray();
        return true;
    }

    /// <summary>
    /// In Lab, an r2.dev host must be 'pub-' followed by 16 to 64 hex digits, in any case.
    /// </summary>
    private static readonly Regex LabR2DevHost = new(
            @"^pub-[0-9a-f]{16,64}\.r2\.dev$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public bool IsCdnOriginAllowed(Uri absoluteUri, out string? error)
    {
        error = null;
        if (absoluteUri is null || !absoluteUri.IsAbsoluteUri)
        {
            error = "CDN origin URI must be absolute.";
            return false;
        }

        // HTTP is accepted only when the flavor is Lab, AllowInsecureHttp is set and the host is
        // loopback. A custom PublicRelease store built with AllowInsecureHttp still rejects HTTP.
        if (absoluteUri.Scheme == Uri.UriSchemeHttp)
        {
            if (Flavor != UpdateTrustFlavor.Lab || !AllowInsecureHttp)
            {
                error = "HTTP CDN origins are not allowed for this TrustStore flavor.";
                return false;
            }

            if (!IsLoopbackHost(absoluteUri.DnsSafeHost))
            {
                error = "Lab HTTP CDN origins are limited to loopback hosts.";
                return false;
            }

            return true;
        }

        // Every scheme other than HTTP and HTTPS is rejected, for example ftp or file.
        if (absoluteUri.Scheme != Uri.UriSchemeHttps)
        {
            error = $"Unsupported CDN scheme '{absoluteUri.Scheme}' (HTTPS required).";
            return false;
        }

        var host = absoluteUri.DnsSafeHost;
        var isR2Dev = host.EndsWith(".r2.dev", StringComparison.OrdinalIgnoreCase);

        // PublicRelease first rejects any r2.dev host, then requires an exact match, ignoring
        // case, against the allowlist. Subdomains of an allowed host do not match.
        if (Flavor == UpdateTrustFlavor.PublicRelease)
        {
            if (isR2Dev)
            {
                error = "PublicRelease must not use *.r2.dev CDN hosts. Configure a custom domain.";
                return false;
            }

            foreach (var allowed in EmbeddedTrustCatalog.PublicReleaseCdnHosts)
            {
                if (string.Equals(host, allowed, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            error = $"PublicRelease CDN host '{host}' is not in the production origin allowlist.";
            return false;
        }

        // Every other flavor, over HTTPS, accepts only r2.dev hosts that match the pattern, or
        // loopback hosts.
        if (isR2Dev)
        {
            if (!LabR2DevHost.IsMatch(host))
            {
                error = $"Lab r2.dev host '{host}' does not match required pub-<hex>.r2.dev pattern.";
                return false;
            }

            return true;
        }

        if (IsLoopbackHost(host))
        {
            return true;
        }

        error = $"Lab CDN host '{host}' is not in the Lab origin policy (loopback or pub-*.r2.dev HTTPS).";
        return false;
    }

    private static bool IsLoopbackHost(string host) =>
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
        || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
        || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase);
}

/*
 * Test support: a temporary install root, a signing key pair made for the test and trusted through
 * EmbeddedTrustStore.CreateCustom, signed Manifests over files written into the install, and the
 * launcher's services built through AddLauncherServices with that trust store in place of the
 * build's own. A module initializer points the per-user folders (settings, config.ini) at a
 * temporary folder, so no test touches the real ones.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Launcher.Core.Abstractions;
using Launcher.Core.Services;
using Launcher.Infrastructure;
using Launcher.Infrastructure.Trust;
using Launcher.Models;
using Microsoft.Extensions.DependencyInjection;
using NSec.Cryptography;

namespace Launcher.Tests;

internal sealed class TestInstall : IDisposable
{
    public const string KeyId = "test-key-1";

    private readonly Key _key = Key.Create(
        SignatureAlgorithm.Ed25519,
        new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });

    public TestInstall(UpdateTrustFlavor flavor = UpdateTrustFlavor.PublicRelease)
    {
        Root = Directory.CreateTempSubdirectory("launcher-install-").FullName;
        TrustStore = EmbeddedTrustStore.CreateCustom(
            flavor,
            new[] { new TrustPublicKeyEntry { KeyId = KeyId, Alg = "Ed25519", PublicKey = _key.PublicKey.Export(KeyBlobFormat.RawPublicKey) } });
        Services = new ServiceCollection().AddLauncherServices().AddSingleton<ITrustStore>(TrustStore).BuildServiceProvider();
    }

    public string Root { get; }

    public EmbeddedTrustStore TrustStore { get; }

    public ServiceProvider Services { get; }

    public ILaunchOrchestrator Orchestrator => Get<ILaunchOrchestrator>();

    /// <summary>Settings that point the launcher at this install, with no update channel.</summary>
    public LauncherSettings Settings => new() { GamePath = Root, ServerHost = "127.127.127.127", UpdateBaseUrl = string.Empty };

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public string PathOf(string relativePath) => Path.Combine(Root, relativePath);

    public void WriteFile(string relativePath, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relativePath))!);
        File.WriteAllText(PathOf(relativePath), content);
    }

    /// <summary>A Manifest listing the files with the hash and size of the given content, all tagged required.</summary>
    public static byte[] Manifest(string clientVersion, IEnumerable<(string Path, string Content)> files, string channel = "release")
    {
        var manifest = new
        {
            channel,
            clientVersion,
            generatedUtc = "2026-12-01T00:00:00Z",
            policy = new { blockStartOnMismatch = true },
            files = files.Select(f => new
            {
                path = f.Path,
                size = Encoding.UTF8.GetByteCount(f.Content),
                sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(f.Content))).ToLowerInvariant(),
                tags = new[] { "required" },
            }),
        };
        return JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>The manifest.json.sig envelope over exactly these bytes.</summary>
    public string Sign(byte[] manifestBytes) => JsonSerializer.Serialize(new
    {
        alg = "Ed25519",
        keyId = KeyId,
        sig = Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(_key, manifestBytes)),
    });

    /// <summary>Writes the files and the Manifest (signed unless told otherwise) at the install root.</summary>
    public byte[] Install(string clientVersion, (string Path, string Content)[] files, bool signed = true, string channel = "release")
    {
        foreach (var (path, content) in files)
        {
            WriteFile(path, content);
        }

        var manifest = Manifest(clientVersion, files, channel);
        File.WriteAllBytes(PathOf("manifest.json"), manifest);
        if (signed)
        {
            File.WriteAllText(PathOf("manifest.json.sig"), Sign(manifest));
        }

        return manifest;
    }

    public void Dispose()
    {
        Services.Dispose();
        _key.Dispose();
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
            // A client stand-in may still hold its folder.
        }
    }
}

internal static class TestEnvironment
{
    public static readonly string UserFolders = Directory.CreateTempSubdirectory("launcher-user-").FullName;

    /// <summary>Per-user folders of this test run: launcher-settings.json and config.ini land here.</summary>
    [ModuleInitializer]
    internal static void PointUserFoldersAtTemp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(UserFolders, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(UserFolders, "config")).FullName);
    }
}

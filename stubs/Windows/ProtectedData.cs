// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), compiled into the app off Windows.
using System.Runtime.Versioning;
using CalveTia.App.Config;

// The WindowsDesktop reference pack carries the real types; off Windows these are meant to win. This file is
// only compiled off Windows, so the Unix-only file mode below is always available.
#pragma warning disable CS0436, CA1416

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

/// <summary>
/// AES-GCM under a key kept in the app's data folder; the scope and entropy are bound in as associated data,
/// so a wrong entropy or scope, or damaged data, fails with CryptographicException as DPAPI does.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProtectedData
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static byte[]? _key;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key, TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), AssociatedData(optionalEntropy, scope));
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The protected data is too short.");
        var output = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), output, AssociatedData(optionalEntropy, scope));
        return output;
    }

    private static byte[] AssociatedData(byte[]? entropy, DataProtectionScope scope) => [(byte)scope, .. entropy ?? []];

    private static byte[] Key => _key ??= LoadKey();

    private static byte[] LoadKey()
    {
        var path = Path.Combine(AppPaths.DataDirectory, "protected-data.key");
        if (!File.Exists(path))
        {
            // Written aside and moved in, so a process starting at the same time never reads half a key.
            var temp = $"{path}.{Guid.NewGuid():N}.tmp";
            using (var file = new FileStream(temp, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            }))
            {
                file.Write(RandomNumberGenerator.GetBytes(KeySize));
            }
            try { File.Move(temp, path); }
            catch (IOException) { File.Delete(temp); }
        }
        var key = File.ReadAllBytes(path);
        return key.Length == KeySize ? key : throw new CryptographicException("The protection key file is damaged.");
    }
}

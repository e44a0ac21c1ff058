using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalveTia.App.Config;

namespace CalveTia.App.Identity;

// Cihaz Parolası: bu makineye bağlanmak için kullanılan gizli parola. Diske
// DPAPI (LocalMachine) ile korunan PBKDF2-SHA256 (600.000 iterasyon) tuzlu
// özeti yazılır.
//
// İki mod, ikisi de aynı anda var olabilir:
//  - Rotating: istek üzerine yeni parola üretilir; gösterilebilmesi için
//    metni de DPAPI ile korunarak saklanır.
//  - Fixed: sahibin kendisinin belirlediği parola, süresiz geçerli.
[SupportedOSPlatform("windows")]
public sealed class AccessPasswordStore
{
    /// <summary>
    /// VerifyHash reads the iteration count and key length from each stored entry, so changing
    /// these only affects hashes written later.
    /// </summary>
    private const int Iterations = 600_000;
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const string Prefix = "pbkdf2-sha256";
    private const int RotatingPasswordLength = 8;
    // Okunurluk için büyük harf + rakam; karışan karakterler (0/O, 1/I/L) dışarıda tutuldu.
    private const string RotatingAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Every stored value was protected with these bytes; changing them makes existing entries
    /// unreadable, and Verify then returns None.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CalveTia.accessPassword.v1");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static string FilePath => Path.Combine(AppPaths.DataDirectory, "access-password.json");

    public bool IsConfigured
    {
        get
        {
            var model = TryRead();
            // This reads the file again on each access; an unreadable or corrupt file counts as
            // not configured.
            return !string.IsNullOrEmpty(model?.RotatingProtectedHash) || !string.IsNullOrEmpty(model?.FixedProtectedHash);
        }
    }

    public bool HasFixed => !string.IsNullOrEmpty(TryRead()?.FixedProtectedHash);

    // Sadece rotating parola yenilenir; fixed parola korunur.
    public string RegenerateRotating()
    {
        var candidate = GenerateRandomPassword();
        // A missing or unreadable file starts a fresh model, which drops any fixed password that
        // could not be read.
        var model = TryRead() ?? new OnDiskModel();
        model.RotatingProtectedHash = Protect(Hash(candidate));
        // Only the rotating password keeps a protected copy of its text, so
        // TryGetCurrentRotatingPlainText has something to return.
        model.RotatingProtectedPlainText = Protect(candidate);
        Write(model);
        return candidate;
    }

    public void SetFixed(string password)
    {
        var model = TryRead() ?? new OnDiskModel();
        model.FixedProtectedHash = Protect(Hash(password));
        Write(model);
    }

    public void ClearFixed()
    {
        var model = TryRead();
        // With no readable file there is nothing to clear and nothing is written.
        if (model is null) return;
        model.FixedProtectedHash = null;
        Write(model);
    }

    // "Göster" düğmesi için geçerli rotating parolanın metni. Fixed parola
    // özetinden geri çözülemez. Metin alanı olmayan eski kayıtlarda null döner.
    public string? TryGetCurrentRotatingPlainText()
    {
        try
        {
            var encoded = TryRead()?.RotatingProtectedPlainText;
            return string.IsNullOrEmpty(encoded) ? null : Unprotect(encoded);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    public void ClearAll()
    {
        // A missing file is not an error for File.Delete; lock and permission failures are ignored
        // as well.
        try { File.Delete(FilePath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // Aday parola yalnızca kayıtlı özetlerle doğrulanır. Hangi modun eşleştiği
    // döner; ikisi de eşleşirse öncelik rotating'dedir.
    public AccessPasswordKind Verify(string? candidate)
    {
        var model = TryRead();
        if (model is null) return AccessPasswordKind.None;

        try
        {
            // A null candidate is hashed as an empty string, so it can only match a stored empty
            // password.
            if (!string.IsNullOrEmpty(model.RotatingProtectedHash)
                && VerifyHash(candidate, Unprotect(model.RotatingProtectedHash)))
                return AccessPasswordKind.Rotating;

            if (!string.IsNullOrEmpty(model.FixedProtectedHash)
                && VerifyHash(candidate, Unprotect(model.FixedProtectedHash)))
                return AccessPasswordKind.Fixed;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // DPAPI verisi ya da özet bozuksa eşleşme yok sayılır.
        }
        return AccessPasswordKind.None;
    }

    private static OnDiskModel? TryRead()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            return JsonSerializer.Deserialize<OnDiskModel>(File.ReadAllText(FilePath), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private static void Write(OnDiskModel model)
    {
        // The full content goes to a temp file first and is then moved over the target, so a crash
        // mid-write leaves the old file intact.
        var tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(model, JsonOptions));
        File.Move(tempPath, FilePath, overwrite: true);
    }

    private static string Protect(string plainText)
    {
        var bytes = Encoding.UTF8.GetBytes(plainText);
        // LocalMachine scope lets any account on this computer decrypt the values, so the data
        // folder ACL limits who can read the file.
        var encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(encrypted);
    }

    private static string Unprotect(string protectedText)
    {
        var encrypted = Convert.FromBase64String(protectedText);
        var raw = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(raw);
    }

    private static string GenerateRandomPassword()
    {
        Span<char> chars = stackalloc char[RotatingPasswordLength];
        for (int i = 0; i < RotatingPasswordLength; i++)
            chars[i] = RotatingAlphabet[RandomNumberGenerator.GetInt32(RotatingAlphabet.Length)];
        return new string(chars);
    }

    // Stored format: "{prefix}${iterations}${salt-b64}${hash-b64}". ASLA plaintext.
    private static string Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        // Example: "pbkdf2-sha256$600000$" followed by 24 Base64 characters of salt, '$', and 44
        // characters of hash.
        return $"{Prefix}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    private static bool VerifyHash(string? password, string stored)
    {
        var parts = stored.Split('$');
        // A malformed entry, another prefix or a count below 1 is treated as no match instead of
        // an error.
        if (parts.Length != 4 || parts[0] != Prefix || !int.TryParse(parts[1], out int iterations) || iterations < 1)
            return false;

        try
        {
            byte[] salt = Convert.FromBase64String(parts[2]);
            byte[] expected = Convert.FromBase64String(parts[3]);
            // The key length comes from the stored hash, so entries with a different KeySize still
            // compare at their own length.
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
            // Sabit zamanlı karşılaştırma — parola doğrulaması için daima bu kullanılır.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException) { return false; }
    }

    private sealed class OnDiskModel
    {
        // Alanlar null olabilir; metin alanı olmayan eski kayıtlarda
        // RotatingProtectedPlainText null kalır.
        public string? RotatingProtectedHash { get; set; }
        public string? RotatingProtectedPlainText { get; set; }
        public string? FixedProtectedHash { get; set; }
    }
}

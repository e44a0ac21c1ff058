/*
 * Holds a device's code, secret and optional owner name, and persists them to the identity file in
 * the data directory. Load polls while the file is missing, incomplete or locked, then decrypts
 * the secret with DPAPI at machine scope. Save encrypts the secret the same way and retries a
 * temp-file write plus move. Both share the same retry limits. Load reports corrupt data, and a
 * last attempt that fails on I/O, to CrashLog and returns null; Save rethrows after its last
 * attempt. The secret reaches disk only as a base64 DPAPI blob.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalveTia.App.Config;
using CalveTia.App.Diagnostics;

namespace CalveTia.App.Identity;

public sealed class DeviceIdentity
{
    // Cihaz kodu ve gizli anahtar birlikte saklanır.
    public required string DeviceCode { get; init; }
    /// <summary>
    /// Kept as plain text in memory; only Save turns it into the protected form written to disk.
    /// </summary>
    public required string DeviceSecret { get; init; }

    // Sadece bilgilendirme amaçlı, sahip hesap cihaza bağlı değilken null olur.
    public string? OwnerUsername { get; set; }

    /// <summary>
    /// Derived from OwnerUsername, so it is not serialized; an empty or null name both count as
    /// unlinked.
    /// </summary>
    [JsonIgnore]
    public bool IsLinked => !string.IsNullOrEmpty(OwnerUsername);
}

// Cihaz kimliğini diske DPAPI (LocalMachine) ile korunmuş şekilde yazar.
[SupportedOSPlatform("windows")]
public sealed class IdentityStore
{
    /// <summary>
    /// Load and Save share this limit: 60 attempts 250 ms apart, up to about 15 seconds before giving up.
    /// </summary>
    private const int RetryCount = 60;
    private const int RetryDelayMs = 250;

    /// <summary>
    /// Protect and Unprotect must use these same bytes, so changing them makes existing identity
    /// files fail to decrypt, and Load then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CalveTia.identity.v1");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public DeviceIdentity? Load()
    {
        Exception? lastIoException = null;

        for (int attempt = 1; attempt <= RetryCount; attempt++)
        {
            bool isLastAttempt = attempt == RetryCount;

            try
            {
                // A missing file is treated as not yet written and polled for. With no file at
                // all, attempts 1 to 59 each sleep 250 ms, so null comes back after about 14.75 s.
                if (!File.Exists(AppPaths.IdentityFile))
                {
                    if (isLastAttempt) return null;
                    Thread.Sleep(RetryDelayMs);
                    continue;
                }

                var model = JsonSerializer.Deserialize<OnDiskModel>(File.ReadAllText(AppPaths.IdentityFile), JsonOptions);
                // A null model or an empty code or secret is treated like a partial write and
                // retried the same way.
                if (model is null || string.IsNullOrEmpty(model.DeviceCode) || string.IsNullOrEmpty(model.ProtectedSecret))
                {
                    if (isLastAttempt) return null;
                    Thread.Sleep(RetryDelayMs);
                    continue;
                }

                var encrypted = Convert.FromBase64String(model.ProtectedSecret);
                var raw = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.LocalMachine);
                return new DeviceIdentity
                {
                    DeviceCode = model.DeviceCode,
                    DeviceSecret = Encoding.UTF8.GetString(raw),
                    OwnerUsername = model.OwnerUsername
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Dosya geçici olarak kilitli olabilir (AV, servis); tekrar denenir.
                lastIoException = ex;
                // No sleep after the final attempt; the loop ends and falls through to the summary
                // log below.
                if (!isLastAttempt) Thread.Sleep(RetryDelayMs);
            }
            catch (Exception ex) when (ex is JsonException or CryptographicException or FormatException)
            {
                // Gerçekten bozuk veri — tekrar denemek fayda etmez.
                CrashLog.Write("IdentityStore.Load", ex, isTerminating: false);
                // Returns at once without using the remaining attempts.
                return null;
            }
        }

        // Reached only when the last attempt hit an I/O error, because the other last-attempt
        // paths return inside the loop. The last such error is kept as the inner exception.
        CrashLog.Write("IdentityStore.Load", new IOException($"{RetryCount} denemenin tümü başarısız oldu", lastIoException), isTerminating: false);
        return null;
    }

    public void Save(DeviceIdentity identity)
    {
        // Encrypted once before the loop, so retries only repeat the file write.
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(identity.DeviceSecret), Entropy, DataProtectionScope.LocalMachine);

        var model = new OnDiskModel
        {
            DeviceCode = identity.DeviceCode,
            ProtectedSecret = Convert.ToBase64String(encrypted),
            OwnerUsername = identity.OwnerUsername
        };

        // Content goes to a sibling temp file and is then moved over the identity file, so the
        // target is replaced whole rather than rewritten in place.
        var tempPath = AppPaths.IdentityFile + ".tmp";
        var content = JsonSerializer.Serialize(model, JsonOptions);

        // Dosya geçici olarak kilitli olabilir; tekrar denenir.
        for (int attempt = 1; attempt <= RetryCount; attempt++)
        {
            try
            {
                File.WriteAllText(tempPath, content);
                File.Move(tempPath, AppPaths.IdentityFile, overwrite: true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // After 59 sleeps, the last I/O error reaches the caller unchanged.
                if (attempt == RetryCount) throw;
                Thread.Sleep(RetryDelayMs);
            }
        }
    }

    private sealed class OnDiskModel
    {
        /// <summary>
        /// Defaults of empty string let JSON with these properties missing still deserialize;
        /// Load's empty checks then reject it.
        /// </summary>
        public string DeviceCode { get; set; } = "";
        public string ProtectedSecret { get; set; } = "";
        public string? OwnerUsername { get; set; }
    }
}

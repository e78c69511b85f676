// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), which exists only on Windows.
// It does real authenticated encryption: AES-256-GCM under a random key kept on this machine, in a
// file under the local application data folder, made on first use and readable by its owner only.
// The entropy and the scope are bound as associated data, so data protected with other entropy
// does not open. Output: version byte 1, nonce (12), tag (16), ciphertext.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const byte Version = 1;
    private static readonly Lazy<byte[]> Key = new(LoadKey);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var output = new byte[1 + 12 + 16 + userData.Length];
        output[0] = Version;
        nonce.CopyTo(output, 1);
        using var gcm = new AesGcm(Key.Value, 16);
        gcm.Encrypt(nonce, userData, output.AsSpan(29), output.AsSpan(13, 16), AssociatedData(optionalEntropy, scope));
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 29 || encryptedData[0] != Version)
            throw new CryptographicException("The data is not protected data of this machine.");
        var plain = new byte[encryptedData.Length - 29];
        using var gcm = new AesGcm(Key.Value, 16);
        // A wrong key (data from another machine), other entropy or changed bytes fail the tag check
        // with AuthenticationTagMismatchException, a CryptographicException.
        gcm.Decrypt(encryptedData.AsSpan(1, 12), encryptedData.AsSpan(29), encryptedData.AsSpan(13, 16), plain,
            AssociatedData(optionalEntropy, scope));
        return plain;
    }

    private static byte[] AssociatedData(byte[]? entropy, DataProtectionScope scope) =>
        [(byte)scope, .. entropy ?? []];

    private static byte[] LoadKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "ProtectedData");
        var path = Path.Combine(folder, "machine.key");
        Directory.CreateDirectory(folder);
        if (!File.Exists(path))
        {
            // Written to a temporary file first and moved into place; when another process made the
            // key in the meantime, the move fails and that key is used.
            var temp = path + "." + Guid.NewGuid().ToString("N");
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var f = new FileStream(temp, options)) f.Write(RandomNumberGenerator.GetBytes(32));
            try { File.Move(temp, path); }
            catch (IOException) { File.Delete(temp); }
        }
        var key = File.ReadAllBytes(path);
        if (key.Length != 32) throw new CryptographicException("The machine key file " + path + " is damaged.");
        return key;
    }
}

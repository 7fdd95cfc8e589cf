using System.Security.Cryptography;
using System.Text;

namespace Ixnotor.Platform.Licensing;

// DPAPI-encrypted storage for the stored license key. Encrypted with the user scope (CurrentUser) and a fixed entropy;
// read returns null if no file or decryption fails.
public sealed class LicenseKeyStore
{
    // Encrypt with the user scope + entropy so only this user's session can decrypt.
    public LicenseKeyStore(string path) => _path = path;
    private string _path;
    /// <summary>
    /// Protect and Unprotect must use the same entropy bytes. Changing this string makes every
    /// existing key file undecryptable, so Read then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ixnotor-license-key");

    // Decrypt the stored key; null if absent or not decryptable by this user.
    public string? Read()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            // Only decryption failures map to null. I/O errors while reading the file still
            // propagate.
            return null;
        }
    }

    // Encrypt + persist the (trimmed) key, creating the parent dir.
    public void Write(string key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The key is trimmed before encryption, so Read returns the trimmed value. Any existing
        // file is overwritten.
        File.WriteAllBytes(_path, ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), Entropy, DataProtectionScope.CurrentUser));
    }

    // Remove the stored key file if present.
    public void Delete()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}

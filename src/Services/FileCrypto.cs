using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorroLio.Services;

/// <summary>Client-side encryption of backup and vault files. The passphrase makes the key (PBKDF2);
/// the salt travels in the file header, so File > Decrypt file needs the passphrase alone.
/// Format: "UAE1", salt length, salt, 8-byte nonce prefix, then 1 MiB AES-GCM chunks, each with its
/// tag; the last chunk is marked in its associated data, so a cut-off file does not decrypt.</summary>
public static class FileCrypto
{
    const int ChunkSize = 1 << 20, TagSize = 16;
    static readonly byte[] Magic = "UAE1"u8.ToArray();

    public static string NewSalt() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    /// <summary>A check value for the passphrase, stored in the job instead of the passphrase.</summary>
    public static string MakeVerifier(string passphrase, string saltBase64) =>
        Convert.ToBase64String(SHA256.HashData(Derive(passphrase, Convert.FromBase64String(saltBase64))[32..]));

    public static bool VerifyPassphrase(string passphrase, string saltBase64, string verifierBase64) =>
        CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(MakeVerifier(passphrase, saltBase64)),
                                                Convert.FromBase64String(verifierBase64));

    public static void EncryptFile(string src, string dst, string passphrase, byte[] salt)
    {
        using var input = File.OpenRead(src);
        using var output = File.Create(dst);
        var prefix = RandomNumberGenerator.GetBytes(8);
        output.Write(Magic);
        output.WriteByte((byte)salt.Length);
        output.Write(salt);
        output.Write(prefix);
        using var gcm = new AesGcm(Derive(passphrase, salt)[..32], TagSize);
        var plain = new byte[ChunkSize];
        var cipher = new byte[ChunkSize + TagSize];
        bool last;
        uint n = 0;
        do
        {
            var read = input.ReadAtLeast(plain, ChunkSize, throwOnEndOfStream: false);
            last = input.Position == input.Length;
            gcm.Encrypt(Nonce(prefix, n++), plain.AsSpan(0, read), cipher.AsSpan(0, read), cipher.AsSpan(read, TagSize), [last ? (byte)1 : (byte)0]);
            output.Write(cipher, 0, read + TagSize);
        } while (!last);
    }

    /// <summary>Writes the plain file; a wrong passphrase or a damaged file throws CryptographicException and leaves nothing.</summary>
    public static void DecryptFile(string src, string dst, string passphrase)
    {
        var temp = dst + ".part";
        try
        {
            using var input = File.OpenRead(src);
            var header = new byte[5];
            input.ReadExactly(header);
            if (!header.AsSpan(0, 4).SequenceEqual(Magic)) throw new CryptographicException("Not a file encrypted by Upload.am.");
            var salt = new byte[header[4]];
            var prefix = new byte[8];
            input.ReadExactly(salt);
            input.ReadExactly(prefix);
            using var gcm = new AesGcm(Derive(passphrase, salt)[..32], TagSize);
            using (var output = File.Create(temp))
            {
                var cipher = new byte[ChunkSize + TagSize];
                var plain = new byte[ChunkSize];
                bool last;
                uint n = 0;
                do
                {
                    var read = input.ReadAtLeast(cipher, cipher.Length, throwOnEndOfStream: false) - TagSize;
                    if (read < 0) throw new CryptographicException("The file is cut short.");
                    last = input.Position == input.Length;
                    gcm.Decrypt(Nonce(prefix, n++), cipher.AsSpan(0, read), cipher.AsSpan(read, TagSize), plain.AsSpan(0, read), [last ? (byte)1 : (byte)0]);
                    output.Write(plain, 0, read);
                } while (!last);
            }
            File.Move(temp, dst, true);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }

    // 32 bytes of key, then 32 bytes that only the verifier uses.
    static byte[] Derive(string passphrase, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, 100_000, HashAlgorithmName.SHA256, 64);

    static byte[] Nonce(byte[] prefix, uint n)
    {
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        BitConverter.GetBytes(n).CopyTo(nonce, 8);
        return nonce;
    }
}

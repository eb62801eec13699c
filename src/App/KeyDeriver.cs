/*
 * XORs Mask with the SHA-512 hash of a resource string, then splits the 64 bytes into a 32-byte
 * AES key and a 32-byte HMAC key.
 */
using System.Security.Cryptography;
using System.Text;

namespace App;

internal static class KeyDeriver {
    static readonly byte[] Mask = new byte[64];
    public static (byte[] Key, byte[] MacKey) DeriveKeys() {
        byte[] hash = SHA512.HashData(Encoding.UTF8.GetBytes(Resources.Messages.io()));
        byte[] keys = new byte[64];
        for (int i = 0; i < 64; i++) {
            keys[i] = (byte)(Mask[i] ^ hash[i]);
        }
        CryptographicOperations.ZeroMemory(hash);
        return (keys[..32], keys[32..]);
    }
}

/*
 * Serves files from a zip that is embedded as an assembly resource, stored encrypted and
 * authenticated. Open reads the resource, checks an HMAC-SHA256 tag over all but its last 32
 * bytes, then decrypts the rest with AES-CBC. The constructor indexes the plaintext zip's file
 * entries and every ancestor directory. Lookups return ZipFileInfo objects whose streams come from
 * a per-path byte cache, and Watch never signals a change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;

namespace App;

internal sealed class EncryptedZipProvider : IFileProvider {
    readonly ZipArchive _zip;
    readonly Dictionary<string, ZipArchiveEntry> _files = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The directory set is seeded with the normalized root, so GetDirectoryContents accepts the
    /// root even for an archive with no folders.
    /// </summary>
    readonly HashSet<string> _dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Resources.Messages.aF() };
    readonly Dictionary<string, byte[]> _cache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This single timestamp is reported as LastModified for every entry and is taken when the
    /// provider is created.
    /// </summary>
    readonly DateTimeOffset _stamp = DateTimeOffset.UtcNow;
    private EncryptedZipProvider(byte[] zipBytes) {
        _zip = new ZipArchive(new MemoryStream(zipBytes, false), ZipArchiveMode.Read);
        foreach (ZipArchiveEntry entry in _zip.Entries) {
            // Entries ending in '/' are directory markers. Directories are instead inferred from
            // the file paths below.
            if (entry.FullName.EndsWith('/')) {
                continue;
            }
            string path = entry.FullName.Replace('\\', '/');
            _files[path] = entry;
            int slash = path.LastIndexOf('/');
            // Adds every ancestor folder. For a/b/c.txt, slash starts at 3 and adds a/b, then
            // moves to 1 and adds a, then the search returns -1 and the loop ends.
            while (slash > 0) {
                _dirs.Add(path.Substring(0, slash));
                slash = path.LastIndexOf('/', slash - 1);
            }
        }
    }
    public static EncryptedZipProvider Open() {
        using var stream = typeof(EncryptedZipProvider).Assembly.GetManifestResourceStream(Resources.Messages.iM())
            ?? throw new InvalidOperationException(Localizer.Pick(Resources.Messages.im(), Resources.Messages.iN()));
        byte[] blob = new byte[stream.Length];
        stream.ReadExactly(blob);
        (byte[] key, byte[] macKey) = KeyDeriver.DeriveKeys();
        try {
            // The layout is a 16-byte IV, then the ciphertext, then a 32-byte tag. A minimum of 64
            // bytes leaves room for at least one 16-byte cipher block.
            if (blob.Length < 64) {
                throw new CryptographicException();
            }
            Span<byte> payload = blob.AsSpan(0, blob.Length - 32);
            // The tag is checked in constant time before any decryption is attempted.
            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(macKey, payload), blob.AsSpan(blob.Length - 32))) {
                throw new CryptographicException();
            }
            using Aes aes = Aes.Create();
            aes.Key = key;
            return new EncryptedZipProvider(aes.DecryptCbc(payload.Slice(16), payload.Slice(0, 16)));
        } catch (CryptographicException) {
            // Too-short input, a tag mismatch and decryption failures all surface as the same
            // InvalidOperationException.
            throw new InvalidOperationException(Localizer.Pick(Resources.Messages.@in(), Resources.Messages.iO()));
        } finally {
            // The derived keys are wiped whether opening succeeds or fails.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(macKey);
        }
    }
    static string Normalize(string path) => (path ?? Resources.Messages.aF()).Replace('\\', '/').Trim('/');
    public IFileInfo GetFileInfo(string subpath) {
        string path = Normalize(subpath);
        return _files.TryGetValue(path, out ZipArchiveEntry entry)
            ? new ZipFileInfo(this, path, entry)
            : new NotFoundFileInfo(path);
    }
    public IDirectoryContents GetDirectoryContents(string subpath) {
        string path = Normalize(subpath);
        if (!_dirs.Contains(path)) {
            return NotFoundDirectoryContents.Singleton;
        }
        string prefix = path.Length == 0 ? Resources.Messages.aF() : path + Resources.Messages.Ck();
        return new ZipDirectoryContents(_files
            .Where(item => item.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && item.Key.IndexOf('/', prefix.Length) < 0)
            .Select(item => (IFileInfo)new ZipFileInfo(this, item.Key, item.Value)).ToList());
    }
    public Microsoft.Extensions.Primitives.IChangeToken Watch(string filter) => NullChangeToken.Singleton;
    byte[] ReadBytes(string path, ZipArchiveEntry entry) {
        // The lock covers both the shared cache and the shared ZipArchive, whose entries are
        // opened here. Each entry is decompressed once and kept for the provider's lifetime.
        lock (_cache) {
            if (_cache.TryGetValue(path, out byte[] data)) {
                return data;
            }
            using Stream stream = entry.Open();
            data = new byte[entry.Length];
            stream.ReadExactly(data);
            _cache[path] = data;
            return data;
        }
    }
    sealed class ZipFileInfo : IFileInfo {
        EncryptedZipProvider _owner;
        string _path;
        ZipArchiveEntry _entry;
        public ZipFileInfo(EncryptedZipProvider owner, string path, ZipArchiveEntry entry) {
            _owner = owner;
            _path = path;
            _entry = entry;
        }
        public bool Exists => true;
        public long Length => _entry.Length;
        public string PhysicalPath => null;
        public string Name => Path.GetFileName(_path);
        public DateTimeOffset LastModified => _owner._stamp;
        public bool IsDirectory => false;
        /// <summary>
        /// Each stream is a new read-only view over the same cached array.
        /// </summary>
        public Stream CreateReadStream() => new MemoryStream(_owner.ReadBytes(_path, _entry), false);
    }
    sealed class ZipDirectoryContents : IDirectoryContents {
        List<IFileInfo> _items;
        public ZipDirectoryContents(List<IFileInfo> items) => _items = items;
        public bool Exists => true;
        public IEnumerator<IFileInfo> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

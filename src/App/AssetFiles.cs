using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Extensions.FileProviders;

namespace App;

/// <summary>
/// Zip-in-exe: build embeds a zip of the asset folder. If the folder happens to exist next
/// to the exe (running from source), it wins; otherwise the embedded copy wins.
/// </summary>
internal static class AssetFiles {
    /// <summary>
    /// Built on first use of Provider. Root is a static initializer, so it is already set when
    /// CreateProvider runs.
    /// </summary>
    static IFileProvider _provider;
    public static IFileProvider Provider => _provider ?? (_provider = CreateProvider());
    public static IFileInfo GetAssetInfo(string path) {
        // Backslashes become forward slashes and leading slashes are dropped before the prefix is
        // added. Missing files and directories both return null.
        IFileInfo info = Provider.GetFileInfo(Resources.Messages.Ck() + path.Replace('\\', '/').TrimStart('/'));
        return info.Exists && !info.IsDirectory ? info : null;
    }
    public static string ReadText(string path) {
        IFileInfo info = GetAssetInfo(path);
        if (info == null) {
            return null;
        }
        using StreamReader reader = new StreamReader(info.CreateReadStream());
        return reader.ReadToEnd();
    }
    private static IFileProvider CreateProvider() {
        // Opened even when the local folder exists, so a missing or undecryptable resource fails
        // startup from source too.
        EncryptedZipProvider embedded = EncryptedZipProvider.Open();
        if (!Directory.Exists(Root)) {
            return embedded;
        }
        // Listed first, so a file in the local folder shadows the embedded one with the same path.
        return new CompositeFileProvider(new PhysicalFileProvider(Root), embedded);
    }
    public static readonly string Root = Path.Combine(AppContext.BaseDirectory, Resources.Messages.il());
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Renci.SshNet;

namespace App;

/// <summary>
/// Fetches the safety settings of the controller's running program over SFTP: the first installation file
/// (by name) in the program's folder, turned into JSON by ProfileConverter. Each login is tried in turn.
/// </summary>
internal static class SftpFetcher
{
    public const string Extension = ".installation";
    // The controller's factory login, tried when no password is given.
    const string DefaultUser = "root", DefaultPassword = "easybot";

    /// <summary>The logins to try: the given user (or the factory user) with the given password (or the factory one).</summary>
    public static List<(string User, string Password)> BuildLoginList(string host, string user, string password)
    {
        var logins = new List<(string User, string Password)>();
        string name = string.IsNullOrWhiteSpace(user) ? DefaultUser : user.Trim();
        if (password != null)
            logins.Add((name, password));
        logins.Add((name, DefaultPassword));
        if (name != DefaultUser)
            logins.Add((DefaultUser, DefaultPassword));
        return logins;
    }

    /// <summary>Reads the first installation file next to <paramref name="program"/> (the login's folder when null); throws when no login works or no file is there.</summary>
    public static JsonObject FetchFirstFileJson(string host, int port, IEnumerable<(string User, string Password)> logins, string program)
    {
        Exception last = null;
        foreach (var (user, password) in logins)
        {
            using var sftp = new SftpClient(host, port, user, password);
            sftp.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);
            try { sftp.Connect(); }
            catch (Exception ex) { last = ex; continue; }
            string folder = string.IsNullOrEmpty(program) ? "." : Path.GetDirectoryName(program.Replace('\\', '/'))?.Replace('\\', '/') ?? "/";
            if (folder.Length == 0) folder = ".";
            var file = sftp.ListDirectory(folder)
                .Where(f => f.IsRegularFile && f.Name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.Name, StringComparer.Ordinal)
                .FirstOrDefault() ?? throw new FileNotFoundException($"No {Extension} file in {folder} on {host}:{port}.");
            return ProfileConverter.FromBytes(sftp.ReadAllBytes(file.FullName), file.Name);
        }
        throw last ?? new InvalidOperationException($"No login for {host}:{port}.");
    }
}

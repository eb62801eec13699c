namespace App;

/// <summary>
/// Appends timestamped lines to a log file in the data directory. Once the file exceeds 2 MB it is
/// copied aside and started afresh.
/// </summary>
internal static class Logger
{
    /// <summary>
    /// 2 MB is 2,097,152 bytes. The size is checked before appending, so the file can exceed this
    /// by one entry before it is copied aside.
    /// </summary>
    private const long MaxBytes = 2L * 1024 * 1024;

    private static readonly object Lock = new();

    public static string Dir => Path.Combine(Program.DataDir, Resources.Messages.cB());

    public static string FilePath => Path.Combine(Dir, Resources.Messages.cb());

    public static void Append(string category, string message)
    {
        // Checking the size, copying aside and appending happen under one lock, so two threads
        // can't both copy aside or write between those steps.
        lock (Lock)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var info = new FileInfo(FilePath);
                if (info.Exists && info.Length > MaxBytes)
                {
                    // Overwrite is on, so only one older copy is ever kept.
                    File.Copy(info.FullName, Path.Combine(Dir, Resources.Messages.cC()), true);
                    File.Delete(info.FullName);
                }
                var text = (message ?? Resources.Messages.aF())
                    .Replace(Resources.Messages.aS(), Resources.Messages.aF())
                    .Replace(Resources.Messages.BH(), Resources.Messages.CU());
                // Long messages are cut to 4000 characters, with a marker added after the cut.
                if (text.Length > 4000) text = text.Substring(0, 4000) + Resources.Messages.bq();
                File.AppendAllText(FilePath,
                    DateTime.Now.ToString(Resources.Messages.cc()) + Resources.Messages.cD() + category
                    + Resources.Messages.cd() + text + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}

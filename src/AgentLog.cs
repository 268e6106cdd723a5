using System;
using System.IO;

namespace IxriTro
{
    /// <summary>
    /// The agent's own file log. Lives in the user's local app data, rolls over at half a
    /// megabyte so months of use cannot fill a disk, and keeps one previous file.
    ///
    /// `Console.WriteLine` still happens — it is what an operator sees if someone runs the app
    /// from a terminal.
    /// </summary>
    public static class AgentLog
    {
        /// <summary>
        /// The limit is 512 KiB. It is checked before each append, so the file can run one message
        /// past it before it rolls.
        /// </summary>
        private const long MaxBytes = 512 * 1024;
        private static readonly TimeSpan KeepOldLog = TimeSpan.FromDays(3);
        private static readonly object Gate = new();

        private static string Dir => AgentEnvironment.LocalDir;

        /// <summary>Where the log is.</summary>
        public static string FilePath => Path.Combine(Dir, "agent.log");
        private static string OldFilePath => Path.Combine(Dir, "agent.old.log");

        /// <summary>The last `maxBytes` of the log as readable text.</summary>
        public static string Tail(int maxBytes)
        {
            try
            {
                lock (Gate)
                {
                    if (!File.Exists(FilePath)) return "(this PC has not written a log yet)";
                    // ReadWrite sharing lets the read open a file another handle may still be
                    // writing.
                    using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // Example: a 2,000-byte file with maxBytes 500 starts reading at byte 1,500.
                    // That offset can fall inside a line or a multi-byte character.
                    var start = Math.Max(0, stream.Length - maxBytes);
                    stream.Seek(start, SeekOrigin.Begin);
                    using var reader = new StreamReader(stream);
                    var text = reader.ReadToEnd();
                    if (start > 0)
                    {
                        // The first line is almost certainly cut in half; never show half a line.
                        var newline = text.IndexOf('\n');
                        if (newline >= 0) text = text[(newline + 1)..];
                    }
                    return text;
                }
            }
            catch (Exception ex)
            {
                return "(the log could not be read: " + ex.Message + ")";
            }
        }

        public static void Write(string message)
        {
            Console.WriteLine(message);
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Dir);
                    var info = new FileInfo(FilePath);
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        // Copy then truncate keeps agent.log at the same path. Any older
                        // agent.old.log is overwritten, so only one previous file exists.
                        File.Copy(FilePath, OldFilePath, overwrite: true);
                        File.WriteAllText(FilePath, "");
                    }
                    // Keep the previous file for a while, and let it age out.
                    var old = new FileInfo(OldFilePath);
                    // Age is measured from the old file's last write time. Past three days it is
                    // deleted even if no new rollover has happened.
                    if (old.Exists && DateTime.UtcNow - old.LastWriteTimeUtc > KeepOldLog) old.Delete();
                    // Timestamps use local time, not UTC.
                    File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
                }
            }
            catch { }
        }
    }
}

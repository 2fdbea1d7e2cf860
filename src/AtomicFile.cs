/*
 * Writes bytes to a uniquely named temporary file beside the target and then replaces the target
 * with it. If the replace throws, the temporary file is deleted where possible and the original
 * exception is rethrown.
 */
using System.IO;

namespace CompanionDock;

public static partial class AtomicFile
{
    public static void Write(byte[] data, string target)
    {
        var temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(temporary, data);
        try
        {
            Replace(temporary, target, true);
        }
        catch
        {
            try { File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    public static int Attempts { get; set; } = 10;

    public static TimeSpan Pause { get; set; } = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Moves source over target in one step. A target that another process holds open fails the
    /// move for a moment, so the move is tried up to Attempts times, Pause apart, before the last
    /// failure is thrown.
    /// </summary>
    public static void Replace(string source, string target, bool overwrite = true)
    {
        for (int attempt = 1; ; attempt++)
        {
            try { File.Move(source, target, overwrite); return; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException && attempt < Attempts)
            {
                Thread.Sleep(Pause);
            }
        }
    }
}

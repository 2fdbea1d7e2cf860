/*
 * Writes bytes to a uniquely named temporary file beside the target and then replaces the target
 * with it. If the replace throws, the temporary file is deleted where possible and the original
 * exception is rethrown.
 */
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
}

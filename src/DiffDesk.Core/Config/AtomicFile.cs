namespace DiffDesk.Core.Config;

/// <summary>Writes a file by replacing it wholesale, retried against the transient file
/// locks that indexing, antivirus and backup software take for a moment.</summary>
internal static class AtomicFile
{
    /// <summary>Renames <paramref name="temp"/> over <paramref name="path"/>,
    /// retrying for a few seconds against transient locks.</summary>
    public static void Replace(string temp, string path)
    {
        // The filter stops matching once attempt reaches 20, so that failure propagates to the
        // caller. Waits of 15–59 ms plus 10 ms per attempt total about 2.2 to 3.1 seconds.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                File.Move(temp, path, overwrite: true);
                return;
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < 20)
            {
                // a few seconds in total, longer waits as the attempts go on
                Thread.Sleep(Random.Shared.Next(15, 60) + 10 * attempt);
            }
        }
    }
}

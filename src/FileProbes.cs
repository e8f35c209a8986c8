namespace NetworkDiagnostics
{
    /// <summary>
    /// Probes of the files the user chose: the end of the Happ log, the profile JSON and the DAT
    /// files. Paths and file names never go into a result.
    /// </summary>
    internal static class FileProbes
    {
        internal static bool IsSelectedFile(string path, bool profile)
        {
            return profile ? Safety.IsLocalFile(path, 1024 * 1024, ".json") : Safety.IsLocalFile(path, 64L * 1024 * 1024, ".dat");
        }
    }
}

/*
 * Extracts engine.zip from beside the assembly into a fixed temporary folder and runs engine.exe
 * from there with the peer id and grant as two quoted arguments, holding at most one engine
 * process. Start calls Stop first, and Dispose goes through Stop. Api reads HELPDESK_API on every
 * call, so a change takes effect on the next request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

sealed class DesktopSession : IDisposable {
    readonly string archive = Path.Combine(Path.GetDirectoryName(typeof(DesktopSession).Assembly.Location), "engine.zip");
    Process engine;
    internal string Api(string route) { return (Environment.GetEnvironmentVariable("HELPDESK_API") ?? "https://helpdesk.example").TrimEnd('/') + route; }
    internal bool UsesSciter {
        get {
            // A missing archive and a corrupt one both give false. The name must match the full
            // entry path, ignoring case, so only a root-level sciter.dll counts.
            if (!File.Exists(archive)) return false;
            try {
                using (ZipArchive zip = ZipFile.OpenRead(archive))
                    return zip.Entries.Any(entry => string.Equals(entry.FullName, "sciter.dll", StringComparison.OrdinalIgnoreCase));
            }
            catch (InvalidDataException) { return false; }
        }
    }
    internal bool Exited { get { return engine != null && engine.HasExited; } }
    internal void Start(string peerId, string grant) {
        // The old engine is stopped before its folder is deleted and extracted again.
        Stop();
        string folder = Path.Combine(Path.GetTempPath(), "helpdesk.example-engine");
        // ExtractToDirectory will not overwrite files that already exist, so the previous
        // extraction is removed first.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        try { ZipFile.ExtractToDirectory(archive, folder); }
        catch (InvalidDataException e) { throw new IOException(e.Message, e); }
        engine = Process.Start(new ProcessStartInfo(Path.Combine(folder, "engine.exe"), "\"" + peerId + "\" \"" + grant + "\"") {
            UseShellExecute = false, WorkingDirectory = folder
        });
    }
    internal void Stop() {
        if (engine == null) return;
        if (!engine.HasExited) engine.Kill();
        // Nulling the field makes Exited false and makes a repeated Stop do nothing.
        engine.Dispose(); engine = null;
    }
    public void Dispose() { Stop(); }
}

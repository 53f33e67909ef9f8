using System.Diagnostics;
using System.IO.Compression;

namespace ZalreNix;

/// <summary>Installs the game from its zip package.</summary>
public static class GameFiles
{
    public sealed record Result(string AppDir, string Version, bool VersionOk);

    /// <summary>
    /// Extracts every entry under gameRoot, overwriting what is there, one progress line per file.
    /// The game's executable is the .exe nearest the package's root; its folder is AppDir, or
    /// gameRoot when the package holds none.
    /// </summary>
    public static Result Install(string zipPath, string gameRoot, IProgress<string> progress, CancellationToken token)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // This also refuses an empty gameRoot rather than extracting into the working folder.
        Directory.CreateDirectory(gameRoot);
        string? exe = null;
        int exeDepth = int.MaxValue;
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            string dest = Path.Combine(gameRoot, entry.FullName);
            // Folder entries have no name and only create their folder.
            if (entry.Name == "") { Directory.CreateDirectory(dest); continue; }
            progress.Report($"Extraindo {entry.FullName}");
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, true);
            int depth = entry.FullName.Count(c => c == '/');
            if (entry.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && depth < exeDepth)
            { exe = dest; exeDepth = depth; }
        }
        if (exe is null) return new Result(gameRoot, "", false);
        string version = FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "";
        return new Result(Path.GetDirectoryName(exe)!, version, Version.TryParse(version, out _));
    }
}

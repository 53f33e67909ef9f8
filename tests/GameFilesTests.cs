/*
 * Tests GameFiles.Install both through the --install command line, run as a mono child process,
 * and by direct calls against throwaway zips.
 */
using System.Diagnostics;
using System.Text;

namespace ZalreNix.Tests;

public class GameFilesTests
{
    static readonly IProgress<string> Quiet = new Progress<string>();

    static (int Exit, string Out, string Err) RunInstall(string zip, string root)
    {
        var psi = new ProcessStartInfo("mono", $"\"{Support.Exe}\" --install \"{zip}\" \"{root}\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and stall the child.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    [Fact]
    public void InstallFlagExtractsThePackageAndPrintsTheGameVersion()
    {
        string dir = Support.TempDir(), root = Path.Combine(dir, "jogo");
        // The test's own executable serves as the game exe, giving the package a known file
        // version to check against.
        string zip = Support.Zip(dir, ("Jogo/jogo.exe", File.ReadAllBytes(Support.Exe)), ("Jogo/dados.txt", [1, 2, 3]));

        var (exit, output, _) = RunInstall(zip, root);

        Assert.Equal(0, exit);
        string version = FileVersionInfo.GetVersionInfo(Support.Exe).FileVersion!;
        Assert.Contains($"OK {root}/Jogo version={version} ok=True", output);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(root, "Jogo", "dados.txt")));
    }

    [Fact]
    public void InstallFlagFailsOnAMissingZip()
    {
        string dir = Support.TempDir();
        var (exit, _, err) = RunInstall(Path.Combine(dir, "nada.zip"), Path.Combine(dir, "jogo"));
        Assert.NotEqual(0, exit);
        // A failed install exits non-zero and names the missing zip on stderr.
        Assert.Contains("nada.zip", err);
    }

    [Fact]
    public void PackageWithoutExeGivesTheRootAndNoVersion()
    {
        string dir = Support.TempDir(), root = Path.Combine(dir, "jogo");
        var r = GameFiles.Install(Support.Zip(dir, ("dados/mapa.txt", [7])), root, Quiet, CancellationToken.None);
        // With no exe in the package, AppDir is the root itself, the version is empty and
        // VersionOk is false.
        Assert.Equal(new GameFiles.Result(root, "", false), r);
        Assert.True(File.Exists(Path.Combine(root, "dados", "mapa.txt")));
    }

    [Fact]
    public void CancelledTokenStopsBeforeAnyFile()
    {
        string dir = Support.TempDir(), root = Path.Combine(dir, "jogo");
        using var cts = new CancellationTokenSource();
        // The token is already cancelled before Install runs, so not even the first entry may be
        // written.
        cts.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() =>
            GameFiles.Install(Support.Zip(dir, ("a.txt", [1])), root, Quiet, cts.Token));
        Assert.False(File.Exists(Path.Combine(root, "a.txt")));
    }

    [Fact]
    public void ReinstallOverwritesAndTakesTheExeNearestTheRoot()
    {
        string dir = Support.TempDir(), root = Path.Combine(dir, "jogo");
        byte[] exe = File.ReadAllBytes(Support.Exe);
        Directory.CreateDirectory(Path.Combine(root, "Jogo"));
        // The old file is longer than the new text, so reading back exactly "nova" proves it was
        // overwritten rather than partly rewritten.
        File.WriteAllText(Path.Combine(root, "Jogo", "dados.txt"), "versão antiga, mais longa");
        string zip = Support.Zip(dir, ("Jogo/Ferramentas/editor.exe", exe), ("Jogo/jogo.exe", exe),
            ("Jogo/dados.txt", Encoding.UTF8.GetBytes("nova")));

        // The second install runs over files the first one left behind. Jogo/jogo.exe is one level
        // nearer the root than Ferramentas/editor.exe and must be the one chosen.
        GameFiles.Install(zip, root, Quiet, CancellationToken.None);
        var r = GameFiles.Install(zip, root, Quiet, CancellationToken.None);

        Assert.Equal(Path.Combine(root, "Jogo"), r.AppDir);
        Assert.True(r.VersionOk);
        Assert.Equal("nova", File.ReadAllText(Path.Combine(root, "Jogo", "dados.txt")));
    }
}

namespace ZalreNix;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // A fault in a UI handler is logged and the launcher keeps running.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // This is read before the handler is attached because the handler needs it.
        bool shotMode = Array.IndexOf(args, "--shot") >= 0;
        Application.ThreadException += (_, e) =>
        {
            try
            {
                // Logging failures are swallowed so the handler itself can never throw.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "zalrenix_error.txt"),
                    e.Exception + Environment.NewLine);
            }
            catch { }
            // A headless screenshot run exits instead of waiting on a faulted UI.
            if (shotMode) Environment.Exit(1);
        };

        // Headless, no UI: `--install <zipPath> <gameRoot>`.
        int instAt = Array.IndexOf(args, "--install");
        // Both the zip path and the game root must follow the flag; otherwise the run falls
        // through to the shot or normal UI path.
        if (instAt >= 0 && instAt + 2 < args.Length)
        {
            var prog = new Progress<string>(s => Console.WriteLine(s));
            var r = GameFiles.Install(args[instAt + 1], args[instAt + 2], prog, CancellationToken.None);
            Console.WriteLine($"OK {r.AppDir} version={r.Version} ok={r.VersionOk}");
            return;
        }

        // Headless verification: render the panel at a tab and save a PNG to the
        // given path - `--shot <pngPath> [tab] [driveTab]`.
        int at = Array.IndexOf(args, "--shot");
        if (at >= 0 && at + 1 < args.Length)
        {
            // The tab is optional and falls back to 0 when missing or not an integer.
            int tab = at + 2 < args.Length && int.TryParse(args[at + 2], out var tb) ? tb : 0;
            // The form is placed far off-screen and kept out of the taskbar, so it really renders
            // without being seen.
            var f = new MainForm(tab)
            { StartPosition = FormStartPosition.Manual, Location = new Point(-3000, 0), ShowInTaskbar = false };
            f.Show();
            // The drive tab is optional and is skipped when missing or not an integer.
            if (at + 3 < args.Length && int.TryParse(args[at + 3], out var pi)) f.SelectDriveTab(pi);
            // This pumps messages for about 360 ms so layout and painting finish before the
            // capture.
            for (int i = 0; i < 6; i++) { Application.DoEvents(); Thread.Sleep(60); }
            f.SaveShot(args[at + 1]);
            Environment.Exit(0);
            return;
        }

        Application.Run(new MainForm(0));
    }
}

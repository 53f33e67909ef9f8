using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalreNix.Tests;

/// <summary>Temporary folders, zips, and the event calls a user's mouse and keys would make.</summary>
static class Support
{
    public static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "zalrenix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Writes a zip of the given entries, in order, and returns its path.</summary>
    public static string Zip(string dir, params (string Name, byte[] Data)[] entries)
    {
        string path = Path.Combine(dir, "pkg.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
            using (var s = zip.CreateEntry(name).Open()) s.Write(data, 0, data.Length);
        return path;
    }

    /// <summary>A PE file with a file version: the built launcher itself.</summary>
    public static string Exe => typeof(GameFiles).Assembly.Location;

    /// <summary>Calls a control's protected On… handler, as the window system would.</summary>
    public static void Raise(Control c, string handler, EventArgs e)
        => c.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, [e]);

    public static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    public static void Pump(int ms)
    {
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms;)
        { Application.DoEvents(); Thread.Sleep(10); }
    }
}

/// <summary>
/// A UI thread's queue in miniature. Mono's WinForms context posts to the thread that first made a
/// control, which under the test runner may be another one; this one runs posts in order here.
/// </summary>
sealed class QueueContext : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback Call, object? State)> _posts = [];
    public override void Post(SendOrPostCallback d, object? state) => _posts.Add((d, state));

    public static void RunUntilDone(Func<Task> start)
    {
        var old = Current;
        var queue = new QueueContext();
        SetSynchronizationContext(queue);
        try
        {
            var task = start();
            while (!task.IsCompleted)
                if (queue._posts.TryTake(out var p, 10)) p.Call(p.State);
        }
        finally { SetSynchronizationContext(old); }
    }
}

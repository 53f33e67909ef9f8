namespace ZalreNix;

/// <summary>What the Windows Forms generator writes on newer targets; on .NET Framework it is
/// written by hand.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

namespace SOLNOBEX.Overlay.Host;

/// <summary>
/// Start-up settings of the Windows Forms application, as the generated one on newer frameworks.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

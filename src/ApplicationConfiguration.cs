/// <summary>
/// Call this before any form is created; SetCompatibleTextRenderingDefault throws once a window
/// already exists.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    ///  Initializes application configuration.
    /// </summary>
    public static void Initialize()
    {
        // Enable visual styles for the application
        System.Windows.Forms.Application.EnableVisualStyles();
        // Set the default text rendering to use GDI
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Enable high DPI support
#if NET
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
#endif
    }
}

internal static class ApplicationConfiguration
{
	/// <summary>
	/// Must run before any form is created, because DPI mode and default font only affect windows
	/// made afterwards.
	/// </summary>
	public static void Initialize()
	{
		System.Windows.Forms.Application.EnableVisualStyles();
		System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
		System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
		System.Windows.Forms.Application.SetDefaultFont(new System.Drawing.Font(new System.Drawing.FontFamily("Segoe UI"), 10f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point));
	}
}

/// <summary>
/// Turns on visual styles and sets GDI, not GDI+, as the default text rendering.
/// </summary>
internal static class ApplicationConfiguration
{
	public static void Initialize()
	{
		System.Windows.Forms.Application.EnableVisualStyles();
		System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
	}
}

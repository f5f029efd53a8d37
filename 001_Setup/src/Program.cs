/*
 * Installs the app for the current user, or removes it when an uninstall switch is given. Main
 * reads slash or dash switches into static flags. For uninstall it runs the console removal at
 * once; otherwise it shows a small DPI-scaled progress window and runs InstallApp on a worker task
 * while the main thread pumps messages. InstallApp stops running copies, removes older MSI
 * packages whose name contains the display name, and extracts the embedded zip into the local app
 * data folder. It then adds a Start Menu shortcut, writes an uninstall script and registry entry,
 * and may relaunch the app. The worker posts a close message to the window, and Main waits for the
 * task and returns the exit code it stored.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using Microsoft.Win32;
using WinApi.Windows.Controls;
using WinApi.Windows;
using Setup.Properties;
using static WinApi.Windows.Controls.Window;
using static WinApi.Windows.Controls.StaticBox;
using WinApi.Gdi32;
using WinApi.User32;

namespace Setup
{
	/// <summary>
	/// All state is static and shared between the UI thread and the install task, so every value
	/// the task reads must be set in Main before Task.Run.
	/// </summary>
	internal static class Program
	{
		const string AppDisplayName = "Outlook Calendar Sync";
		const string AppFileName = "OutlookCalendarSync";
		/// <summary>
		/// Install folder under the user's local application data; Main sets it first, and the
		/// extraction, script, registry, shortcut target and error log paths are all built from it.
		/// </summary>
		static string AppDataFolderPath = string.Empty;
		/// <summary>
		/// Version string cached by whichever of LogError or CreateUninstallRegistryEntry runs
		/// first, and cut to at most three dot-separated parts.
		/// </summary>
		static string? ProductVersion = null;
		/// <summary>
		/// Volatile because the install task writes it on a thread-pool thread and Main reads it
		/// after the message loop ends.
		/// </summary>
		static volatile int ExitCode = 0;
		/// <summary>
		/// These switch flags are set once in Main; InstallApp reads them to choose the label text,
		/// whether to relaunch, and which switches to pass on.
		/// </summary>
		static bool ArgDoNotRunProgramSwitch = false;
		static bool ArgShowConfigUiSwitch = false;
		static bool ArgShowConsoleSwitch = false;
		static bool ArgResetConfigSwitch = false;
		static bool ArgCleanCalendarSwitch = false;
		static bool ArgUninstallSwitch = false;

		// DPI scaling constants
		private const int DEFAULT_DPI = 96;
		private const uint MONITOR_DEFAULTTONEAREST = 2;
		private const uint SWP_NOSIZE = 0x0001;
		private const uint SWP_NOZORDER = 0x0004;
		private const uint SWP_NOACTIVATE = 0x0010;
		private const int MDT_EFFECTIVE_DPI = 0;

		// DPI awareness constants
		private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);
		/// <summary>
		/// Pseudo-handle values for SetProcessDpiAwarenessContext, tried from strongest to weakest
		/// in SetDpiAwareness.
		/// </summary>
		private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE = new IntPtr(-3);
		private static readonly IntPtr DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = new IntPtr(-2);
		/// <summary>
		/// DPI read once at startup and used for every size in the progress window; 96 gives a
		/// scale factor of 1.
		/// </summary>
		private static int _systemDpi = DEFAULT_DPI;

		// DPI API imports
		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern int GetDpiForSystem();

		[DllImport("user32.dll", SetLastError = true)]
		private static extern int GetDpiForWindow(IntPtr hWnd);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

		[DllImport("shcore.dll", SetLastError = true)]
		private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

		/// <summary>
		/// Fills a FontInfo from a GDI object; SetDpiAwareFont uses it to copy the stock GUI font
		/// before changing its height.
		/// </summary>
		[DllImport("gdi32.dll", CharSet = CharSet.Auto)]
		public static extern int GetObject(IntPtr hgdiobj, int cbBuffer, [Out] FontInfo lpvObject);

		[DllImport("gdi32.dll")]
		public static extern IntPtr GetStockObject(int fnObject);

		[DllImport("gdi32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr CreateFontIndirect([In] ref FontInfo lplf);

		public enum StockObjects
		{
			DEFAULT_GUI_FONT = 17
		}

		/// <summary>
		/// MsiEnumProducts returns 0 while the index names an installed product and writes its
		/// product code into the buffer; UninstallOldPackages loops on that.
		/// </summary>
		[DllImport("msi.dll", CharSet = CharSet.Auto)]
		private static extern Int32 MsiEnumProducts(Int32 iProductIndex, StringBuilder lpProductBuf);

		[DllImport("msi.dll", CharSet = CharSet.Auto)]
		private static extern Int32 MsiGetProductInfo(string product, string property, StringBuilder valueBuf, ref Int32 len);

		[StructLayout(LayoutKind.Sequential)]
		private struct RECT
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
		}

		/// <summary>
		/// cbSize must hold the size of this struct before GetMonitorInfo is called.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct MONITORINFO
		{
			public int cbSize;
			public RECT rcMonitor;
			public RECT rcWork;
			public uint dwFlags;
		}

		/// <summary>
		/// Returns 0 on success and 1 on failure for both the install and the uninstall path.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			// Enable DPI awareness
			SetDpiAwareness();
			// Read after SetDpiAwareness, since the DPI reported to a process depends on its
			// awareness mode.
			_systemDpi = GetSystemDpi();
			ExitCode = 0;
			AppDataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFileName);
			// A switch matches when it starts with a slash or dash and ends with the name,
			// ignoring case, so "/doNotRun" and "-DONOTRUN" both set the flag.
			ArgDoNotRunProgramSwitch = args.Any(arg => (arg.StartsWith("/") || arg.StartsWith("-")) && arg.EndsWith("doNotRun", StringComparison.OrdinalIgnoreCase));
			ArgShowConsoleSwitch = args.Any(arg => (arg.StartsWith("/") || arg.StartsWith("-")) && arg.EndsWith("showConsole", StringComparison.OrdinalIgnoreCase));
			ArgShowConfigUiSwitch = args.Any(arg => (arg.StartsWith("/") || arg.StartsWith("-")) && arg.EndsWith("config", StringComparison.OrdinalIgnoreCase));
			ArgResetConfigSwitch = args.Any(arg => (arg.StartsWith("/") || arg.StartsWith("-")) && arg.EndsWith("resetConfig", StringComparison.OrdinalIgnoreCase));
			ArgCleanCalendarSwitch = args.Any(arg => (arg.StartsWith("/") || arg.StartsWith("-")) && arg.EndsWith("clean", StringComparison.OrdinalIgnoreCase));
			ArgUninstallSwitch = args.Any(arg => (arg.StartsWith("/") || arg.StartsWith("-")) && arg.EndsWith("uninstall", StringComparison.OrdinalIgnoreCase));

			// Check if this is an uninstall request
			if (ArgUninstallSwitch)
			{
				// Uninstall works on the console only and returns before any window is created.
				ExitCode = UninstallApp() ? 0 : 1;
				return ExitCode;
			}

			// Create the progress window
			using var win = Window.Create(AppDisplayName);
			// Get scaling factor based on system DPI
			float scaleFactor = GetScaleFactor(_systemDpi);

			// Scale the window height for 1 line
			int windowWidth = (int)(400 * scaleFactor);
			// Example: at 144 DPI the factor is 1.5, giving a 600 by 202 window (135 × 1.5 =
			// 202.5, truncated by the cast).
			int windowHeight = (int)(135 * scaleFactor);
			win.SetSize(windowWidth, windowHeight);

			// Center the window
			CenterWindowOnScreen(win.Handle, windowWidth, windowHeight);
			// remove the minimize and maximize boxes and the system menu
			User32Methods.SetWindowLongPtr(win.Handle, -16, User32Methods.GetWindowLongPtr(win.Handle, -16) & ~0x00020000 & ~0x00010000 & ~0x00080000);
			// create label
			int txtXSpace = (int)(10 * scaleFactor);
			int txtYSpace = (int)(10 * scaleFactor);
			// Scale text width based on DPI
			int txtWidth = (int)(360 * scaleFactor);
			// Scale the label height for 1 line
			int txtHeight = (int)(70 * scaleFactor);
			// The label text depends on whether the app will be started again after the install.
			var label = StaticBox.Create(ArgDoNotRunProgramSwitch ? Resources.InstallingTheApplication : Resources.InstallingTheApplicationItWillLaunchAutomaticallyUponCompletion,
				WindowStyles.WS_CHILD | WindowStyles.WS_VISIBLE | WindowStyles.WS_THICKFRAME, null,
				txtXSpace, txtYSpace, txtWidth, txtHeight, win.Handle);

			// The font is set before Show so the label first appears at the scaled size.
			SetDpiAwareFont(label.Handle, scaleFactor);
			win.Show();
			// install the app
			var installTask = Task.Run(() =>
			{
				// Runs on a thread-pool thread; the close request is posted instead of done
				// directly, so the window is handled by the message loop on the main thread.
				ExitCode = InstallApp() ? 0 : 1;
				User32Methods.PostMessage(win.Handle, (uint)WM.CLOSE, IntPtr.Zero, IntPtr.Zero);
			});
			// Run the message loop to keep the window alive
			new EventLoop(null).Run(win);
			// The window may have been closed before the install task finished; its result is
			// awaited, so the value is always the one the install task stored.
			installTask.Wait();
			return ExitCode;
		}

		/// <summary>
		/// Tries per-monitor v2, then per-monitor, then system awareness, and stops at the first
		/// call that returns true. If all three return false or the call throws (for example with a
		/// missing entry point), the process keeps its default mode.
		/// </summary>
		private static void SetDpiAwareness()
		{
			try
			{
				// Try to set the best DPI awareness available
				if (!SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2))
				{
					// Fallback to Per-Monitor DPI Aware
					if (!SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE))
					{
						// Final fallback to System DPI Aware
						SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_SYSTEM_AWARE);
					}
				}
			}
			catch (Exception)
			{
				// If DPI awareness setting fails, continue anyway
			}
		}

		/// <summary>
		/// Falls back to 96 only when the call throws; any value it returns is used as is.
		/// </summary>
		private static int GetSystemDpi()
		{
			try
			{
				return GetDpiForSystem();
			}
			catch (Exception)
			{
				return DEFAULT_DPI;
			}
		}

		/// <summary>
		/// Example: 120 DPI gives 1.25 and 96 gives 1.0.
		/// </summary>
		private static float GetScaleFactor(int dpi)
		{
			// Pure function - returns scale factor for given DPI
			return dpi / (float)DEFAULT_DPI;
		}

		/// <summary>
		/// Centers on the work area of the monitor nearest the window, so the taskbar is left out.
		/// It uses the sizes passed in, not the window's actual rectangle. Example: a work area
		/// from x=0 to 1920 and a 600-wide window give x = 660. SetWindowPos keeps the size and
		/// z-order and does not activate the window.
		/// </summary>
		private static void CenterWindowOnScreen(IntPtr hWnd, int windowWidth, int windowHeight)
		{
			try
			{
				// Get the monitor that contains the window
				IntPtr hMonitor = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST);

				// Get monitor information
				MONITORINFO monitorInfo = new MONITORINFO();
				monitorInfo.cbSize = Marshal.SizeOf(monitorInfo);

				// If GetMonitorInfo fails, the window stays where it was created.
				if (GetMonitorInfo(hMonitor, ref monitorInfo))
				{
					// Calculate center position
					int screenWidth = monitorInfo.rcWork.Right - monitorInfo.rcWork.Left;
					int screenHeight = monitorInfo.rcWork.Bottom - monitorInfo.rcWork.Top;

					int x = monitorInfo.rcWork.Left + (screenWidth - windowWidth) / 2;
					int y = monitorInfo.rcWork.Top + (screenHeight - windowHeight) / 2;

					// Set the window position
					SetWindowPos(hWnd, IntPtr.Zero, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
				}
			}
			catch (Exception)
			{
				// If centering fails, just continue anyway
			}
		}

		/// <summary>
		/// Copies the stock GUI font's attributes, replaces only the height and creates a new font;
		/// at a factor of 1.5 the height becomes 27. The last SendMessage argument of 1 asks the
		/// control to redraw with the new font.
		/// </summary>
		private static void SetDpiAwareFont(IntPtr hWnd, float scaleFactor)
		{
			try
			{
				// Create a DPI-aware font
				IntPtr hFont = GetStockObject((int)StockObjects.DEFAULT_GUI_FONT);
				FontInfo fontInfo = new FontInfo();
				GetObject(hFont, Marshal.SizeOf(typeof(FontInfo)), fontInfo);

				// Scale the font height
				fontInfo.lfHeight = (int)(18 * scaleFactor); // Base font size scaled for DPI

				IntPtr hScaledFont = CreateFontIndirect(ref fontInfo);
				User32Methods.SendMessage(hWnd, (uint)WM.SETFONT, hScaledFont, (IntPtr)1);
			}
			catch (Exception)
			{
				// If font setting fails, continue with default font
			}
		}
		/// <summary>
		/// Runs on the worker task. It returns false if a running copy can't be stopped within
		/// about a minute, if extraction fails, or if an exception escapes. The MSI cleanup,
		/// shortcut, script and registry steps log their own failures, and their results are
		/// ignored, so they don't stop the install.
		/// </summary>
		internal static bool InstallApp()
		{
			const string appZipResourceFileName = "AllFiles.zip";
			const string appExeName = "OutlookCalendarSync.exe";

			try
			{
				// Taken before the kill loop; a copy that was running is restarted without /config
				// unless that switch was given, while a first start always gets /config.
				bool appWasRunningBefore = IsAppRunning(appExeName);
				// close the app
				DateTime applicationCloseTimeout = DateTime.Now.AddMinutes(1);
				// Kills are retried until no process with that name is left or a minute has
				// passed; each KillRunningApp call may wait up to 10 seconds per process.
				do
				{
					KillRunningApp(appExeName);
				}
				while (IsAppRunning(appExeName) && DateTime.Now <= applicationCloseTimeout);

				if (IsAppRunning(appExeName))
				{
					LogError("The application could not be closed automatically and the user didn't close it manually. Exiting setup.");
					return false;
				}

				//----------------------------------------------------------
				// Uninstall old setup packages installed with the Wix installer.

				UninstallOldPackages(AppDisplayName);

				// extract the embedded application files: 
				if (!ExtractEmbeddedZip(appZipResourceFileName, AppDataFolderPath))
					return false;

				// registry key to uninstall the app
				// example: HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\OutlookCalendarSync

				// Create shortcut in the "Programs" folder of the start menu of the user
				CreateStartMenuShortcut(AppDisplayName, Path.Combine(AppDataFolderPath, $"{AppFileName}.exe"), arguments: "/config");

				// Create uninstall script and registry entry
				CreateUninstallScript();
				CreateUninstallRegistryEntry();

				if (!ArgDoNotRunProgramSwitch)
				{
					StringBuilder args = new StringBuilder(32);

					// Example: the app was not running and only /showConsole was given, so args is
					// "/config /showConsole " and Trim drops the trailing space.
					if (ArgShowConfigUiSwitch || !appWasRunningBefore)
						_ = args.Append("/config ");
					if (ArgShowConsoleSwitch)
						_ = args.Append("/showConsole ");
					if (ArgResetConfigSwitch)
						_ = args.Append("/resetConfig ");
					if (ArgCleanCalendarSwitch)
						_ = args.Append("/clean ");

					string programArgs = args.ToString().Trim();

					StartAppWithArguments(appExeName, AppDataFolderPath, programArgs);
				}

			}
			catch (Exception ex)
			{
				LogError("Installation failed", ex);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Creates an uninstall script that safely removes the application while preserving SyncSettings.json with original timestamps
		/// </summary>
		private static bool CreateUninstallScript()
		{
			// The script does the same steps as UninstallApp for use without this setup program.
			// It filters the file list with findstr to keep SyncSettings.json, license.dat and
			// itself, removes every subfolder, deletes the registry key, waits for a key press and
			// then deletes itself.
			try
			{
				// Written next to the app files; the registry UninstallString points at this same
				// path.
				string applicationUninstallScriptPath = Path.Combine(AppDataFolderPath, "uninstall.cmd");

				// More robust uninstall script using BAT syntax that preserves timestamps and handles errors better
				string uninstallScript = $@"@echo off
title Uninstalling {AppDisplayName}
echo Uninstalling {AppDisplayName}...
echo.

REM Step 1: Kill running application
echo Stopping the application...
taskkill /f /im ""{AppFileName}.exe"" >nul 2>&1

REM Step 2: Remove Start Menu shortcut
echo Removing Start Menu shortcut...
del ""%APPDATA%\Microsoft\Windows\Start Menu\Programs\{AppDisplayName}.lnk"" >nul 2>&1

REM Step 3: Delete all files except SyncSettings.json, license.dat, and uninstall.cmd
echo Removing application files...

REM Change to the application directory
cd /d ""{AppDataFolderPath}""

REM Delete all files except the preserved ones (no need to move them)
echo Deleting application files...
for /f ""delims="" %%i in ('dir /b /a-d ^| findstr /v /i ""SyncSettings.json license.dat uninstall.cmd""') do (
    del ""%%i"" >nul 2>&1
)

REM Delete all subdirectories recursively
for /f ""delims="" %%i in ('dir /b /ad') do (
    rmdir /S /Q ""%%i"" >nul 2>&1
)

REM Check what files were preserved
if exist ""SyncSettings.json"" (
    echo SyncSettings.json has been preserved with original timestamps.
)

if exist ""license.dat"" (
    echo license.dat has been preserved with original timestamps.
)

REM Step 4: Remove registry entry
echo Removing registry entries...
reg delete ""HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\{AppFileName}"" /f >nul 2>&1

echo.
echo {AppDisplayName} has been successfully uninstalled.
if exist ""SyncSettings.json"" (
    echo Your settings have been preserved in SyncSettings.json.
)
if exist ""license.dat"" (
    echo Your license has been preserved in license.dat.
)
echo.
echo Press any key to close this window...
pause >nul

REM Delete this script file itself
(goto) 2>nul & del ""%~f0""
";

				// Write the script with UTF-8 encoding (without byte order mark)
				UTF8Encoding uninstallScriptEncoding = new UTF8Encoding(false);
				// Overwrites any earlier script of the same name.
				File.WriteAllText(applicationUninstallScriptPath, uninstallScript, uninstallScriptEncoding);

				return true;
			}
			catch (Exception ex)
			{
				LogError("Failed to create uninstall script", ex);
				return false;
			}
		}
		/// <summary>
		/// Creates a registry entry for the application in HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall
		/// </summary>
		private static bool CreateUninstallRegistryEntry()
		{
			// Writes the Add/Remove Programs values under the current user's Uninstall key and
			// returns false, after logging, if either key can't be opened or created.
			try
			{
				// Fetch app file version first
				if (ProductVersion == null)
				{
					ProductVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
					// Clean version if it has too many parts
					if (ProductVersion.Split('.').Length > 3)
						ProductVersion = string.Join('.', ProductVersion.Split('.').Take(3));
				}

				using (RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
				{
					if (uninstallKey == null)
					{
						LogError("Could not open uninstall registry key");
						return false;
					}

					// Create application-specific subkey
					using (RegistryKey appKey = uninstallKey.CreateSubKey(AppFileName))
					{
						if (appKey == null)
						{
							LogError("Could not create application registry key");
							return false;
						}

						// Set registry values
						appKey.SetValue("DisplayName", AppDisplayName, RegistryValueKind.String);
						appKey.SetValue("DisplayVersion", ProductVersion, RegistryValueKind.String);
						appKey.SetValue("Publisher", "TorteTix", RegistryValueKind.String);
						appKey.SetValue("InstallLocation", AppDataFolderPath, RegistryValueKind.String);
						// InstallDate is eight digits: year, month and day.
						appKey.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);

						// Path to the uninstall script
						string uninstallScriptPath = Path.Combine(AppDataFolderPath, "uninstall.cmd");
						string uninstallCommand = $"\"{uninstallScriptPath}\"";
						appKey.SetValue("UninstallString", uninstallCommand, RegistryValueKind.String);

						// Path to the application icon
						string iconPath = Path.Combine(AppDataFolderPath, "images", "logo.ico");
						// DisplayIcon is set only if the extracted files include images\logo.ico.
						if (File.Exists(iconPath))
						{
							appKey.SetValue("DisplayIcon", iconPath, RegistryValueKind.String);
						}

						// Additional standard values
						appKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
						appKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);

						// Calculate estimated size (sum of the file sizes)
						int estimatedSize = GetEstimatedSize(AppDataFolderPath);
						appKey.SetValue("EstimatedSize", estimatedSize, RegistryValueKind.DWord);
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				LogError("Failed to create uninstall registry entry", ex);
				return false;
			}
		}
		/// <summary>
		/// Performs the actual uninstallation process
		/// </summary>
		private static bool UninstallApp()
		{
			// Console version of the generated uninstall script, with the same steps and the same
			// kept files. After the process stop, each step catches and logs its own errors so the
			// later steps still run, and an app that won't stop only gives a warning. It returns
			// true unless an exception escapes those inner handlers, and both outcomes wait for a
			// key press.
			try
			{
				Console.WriteLine("Uninstalling Outlook Calendar Sync...");

				// Step 1: Kill running application
				Console.WriteLine("Stopping the application...");
				const string appExeName = "OutlookCalendarSync.exe";
				DateTime applicationCloseTimeout = DateTime.Now.AddMinutes(1);

				do
				{
					KillRunningApp(appExeName);
				}
				while (IsAppRunning(appExeName) && DateTime.Now <= applicationCloseTimeout);

				if (IsAppRunning(appExeName))
				{
					Console.WriteLine("Warning: The application could not be stopped automatically.");
					LogError("The application could not be stopped during uninstall");
				}

				// Step 2: Remove Start Menu shortcut
				Console.WriteLine("Removing Start Menu shortcut...");
				try
				{
					string startMenuShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), $"{AppDisplayName}.lnk");
					if (File.Exists(startMenuShortcutPath))
					{
						File.Delete(startMenuShortcutPath);
					}
				}
				catch (Exception ex)
				{
					LogError("Failed to remove Start Menu shortcut", ex);
				}

				// Step 3: Delete all files except SyncSettings.json and license.dat with original timestamps
				Console.WriteLine("Removing application files...");

				if (Directory.Exists(AppDataFolderPath))
				{
					// Preserve SyncSettings.json and license.dat if they exist
					string syncSettingsPath = Path.Combine(AppDataFolderPath, "SyncSettings.json");
					string licensePath = Path.Combine(AppDataFolderPath, "license.dat");

					bool syncSettingsExists = File.Exists(syncSettingsPath);
					bool licenseExists = File.Exists(licensePath);

					if (syncSettingsExists)
					{
						Console.WriteLine("Preserving SyncSettings.json...");
					}
					if (licenseExists)
					{
						Console.WriteLine("Preserving license.dat...");
					}

					// Delete all files except SyncSettings.json and license.dat
					try
					{
						var directoryInfo = new DirectoryInfo(AppDataFolderPath);

						// Delete files recursively except SyncSettings.json and license.dat
						foreach (var file in directoryInfo.GetFiles("*", SearchOption.AllDirectories))
						{
							// Files are matched by name in every subfolder, so a SyncSettings.json
							// inside a subfolder is kept too. Attributes are reset first because a
							// read-only file can't be deleted.
							if (!string.Equals(file.Name, "SyncSettings.json", StringComparison.OrdinalIgnoreCase) &&
								!string.Equals(file.Name, "license.dat", StringComparison.OrdinalIgnoreCase))
							{
								try
								{
									file.Attributes = FileAttributes.Normal;
									file.Delete();
								}
								catch (Exception ex)
								{
									LogError($"Could not delete file {file.FullName}", ex);
								}
							}
						}

						// Delete all directories (will fail if they contain preserved files, which is OK)
						foreach (var directory in directoryInfo.GetDirectories("*", SearchOption.AllDirectories).OrderByDescending(d => d.FullName.Length))
						{
							// Directories are visited longest path first so children go before
							// their parents. A folder still holding a kept file stays, and so does
							// every folder above it; the install folder itself is never removed.
							try
							{
								// Only delete if directory is empty
								if (!directory.GetFiles("*", SearchOption.AllDirectories).Any() &&
									!directory.GetDirectories("*", SearchOption.AllDirectories).Any())
								{
									directory.Delete(false);
								}
							}
							catch (Exception ex)
							{
								LogError($"Could not delete directory {directory.FullName}", ex);
							}
						}
					}
					catch (Exception ex)
					{
						LogError("Error during file deletion", ex);
					}

					// Report what files were preserved
					if (syncSettingsExists)
					{
						Console.WriteLine("SyncSettings.json has been preserved with original timestamps.");
					}
					if (licenseExists)
					{
						Console.WriteLine("license.dat has been preserved with original timestamps.");
					}
				}

				// Step 4: Remove registry entry
				Console.WriteLine("Removing registry entries...");
				try
				{
					using (RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
					{
						if (uninstallKey != null)
						{
							// Passing false means a missing key doesn't throw.
							uninstallKey.DeleteSubKey(AppFileName, false);
						}
					}
				}
				catch (Exception ex)
				{
					LogError("Failed to remove registry entry", ex);
				}

				Console.WriteLine("Outlook Calendar Sync has been successfully uninstalled.");
				Console.WriteLine("Press any key to continue...");
				Console.ReadKey();
				return true;
			}
			catch (Exception ex)
			{
				LogError("Uninstallation failed", ex);
				Console.WriteLine($"Uninstallation failed: {ex.Message}");
				Console.WriteLine("Press any key to continue...");
				Console.ReadKey();
				return false;
			}
		}

		/// <summary>
		/// Provides an estimate of the size of the application folder, given in Kilobytes
		/// </summary>
		private static int GetEstimatedSize(string folderPath)
		{
			// Sums file sizes in all subfolders and divides by 1024, truncating; for example
			// 5,000,000 bytes gives 4882. Returns 0 if the folder is missing or the listing
			// throws.
			try
			{
				if (!Directory.Exists(folderPath))
					return 0;

				var dirInfo = new DirectoryInfo(folderPath);
				return (int)(dirInfo.GetFiles("*", SearchOption.AllDirectories).Sum(file => file.Length) / 1024);
			}
			catch (Exception)
			{
				return 0; // Return 0 if size calculation fails
			}
		}

		private static bool IsAppRunning(string appExe)
		{
			// Matches by process name without the .exe extension, for processes on the local
			// machine.
			Process[] runningApps = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(appExe));
			return runningApps.Any();
		}
		/// <summary>
		/// Returns false at the first process that doesn't exit within 10 seconds or throws, and
		/// doesn't try any process after it. The callers ignore the result and check again with
		/// IsAppRunning.
		/// </summary>
		private static bool KillRunningApp(string appExe)
		{
			Process[] runningApps = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(appExe));
			foreach (Process process in runningApps)
			{
				try
				{
					process.Kill();
					// wait for 10 secs max
					if (!process.WaitForExit(10000))
					{
						LogError("Stopping the running application failed");
						return false;
					}
				}
				catch (Exception ex)
				{
					LogError("Stopping the running application failed", ex);
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Walks installed MSI products by index until MsiEnumProducts returns nonzero. The first
		/// product whose name contains the display name, ignoring case, is removed by a quiet
		/// msiexec run that is waited for. A nonzero msiexec exit code returns false; otherwise the
		/// loop stops after that one product.
		/// </summary>
		private static bool UninstallOldPackages(string appDisplayName)
		{
			try
			{
				Int32 index = 0;
				StringBuilder ProductCode = new StringBuilder(39);

				while (MsiEnumProducts(index, ProductCode) == 0)
				{
					StringBuilder ValueBuf = new StringBuilder(256);
					// Len passes the buffer size in; if the name doesn't fit, the call returns
					// nonzero and that product is skipped.
					Int32 Len = ValueBuf.Capacity;
					if (MsiGetProductInfo(ProductCode.ToString(), "ProductName", ValueBuf, ref Len) == 0)
					{
						if (ValueBuf.ToString().Contains(appDisplayName, StringComparison.OrdinalIgnoreCase))
						{
							using (Process p = new Process
							{
								StartInfo =
								{
									FileName = "msiexec.exe",
									Arguments = $"/x {ProductCode} /quiet /norestart"
								}
							})
							{
								p.Start();
								p.WaitForExit();
								if (p.ExitCode != 0)
								{
									LogError("The uninstallation of the old installer package failed (exit code != 0)");
									return false;
								}
								break;
							}
						}
					}
					index++;
				}
			}
			catch (Exception ex)
			{
				LogError("The uninstallation of the old installer package failed", ex);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Takes the first manifest resource whose name ends with the zip name, ignoring case, so
		/// any prefix on the resource name doesn't matter. Extraction overwrites files of the same
		/// name and leaves files not in the archive in place.
		/// </summary>
		private static bool ExtractEmbeddedZip(string zipFileName, string extractPath)
		{
			try
			{
				Assembly assembly = Assembly.GetExecutingAssembly();
				string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(zipFileName, StringComparison.OrdinalIgnoreCase));
				if (resourceName == null)
				{
					throw new FileNotFoundException($"Resource '{zipFileName}' not found in assembly.");
				}
				using (Stream zipStream = assembly.GetManifestResourceStream(resourceName))
				using (ZipArchive archive = new ZipArchive(zipStream))
				{
					// Overwrite existing content (if any)
					archive.ExtractToDirectory(extractPath, overwriteFiles: true);
				}
			}
			catch (Exception ex)
			{
				LogError("The embedded ZIP file could not be extracted", ex);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Creates the .lnk in the current user's Start Menu Programs folder through the
		/// WScript.Shell COM object, using late binding. Saving over an existing shortcut of the
		/// same name replaces it, and the working directory is the target's folder. Returns false
		/// after logging if any step throws.
		/// </summary>
		internal static bool CreateStartMenuShortcut(string appDisplayName, string targetPath, string arguments = "")
		{
			try
			{
				// Start Menu folder path (for current user)
				string shortcutPath = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.Programs),
					appDisplayName + ".lnk"
				);

				// Create the shortcut file via the Windows Script Host shell object
				dynamic link = ((dynamic)Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell")).CreateShortcut(shortcutPath);
				link.TargetPath = targetPath;
				link.Arguments = arguments;
				link.WorkingDirectory = Path.GetDirectoryName(link.TargetPath);
				link.Save();
			}
			catch (Exception ex)
			{
				LogError("The shortcut in the user start menu could not be created", ex);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Starts the app without waiting for it; the validation exceptions are caught below, so
		/// they are logged and returned the same way as a failed start.
		/// </summary>
		private static bool StartAppWithArguments(string appExe, string workingDirectory, string arguments)
		{
			try
			{
				// Validation: Ensure no null/empty paths
				if (string.IsNullOrWhiteSpace(appExe) || string.IsNullOrWhiteSpace(workingDirectory))
				{
					throw new ArgumentException("Invalid application executable or working directory.");
				}

				string programFile = Path.Combine(workingDirectory, appExe);

				if (!File.Exists(programFile))
				{
					throw new FileNotFoundException("Application executable not found.", programFile);
				}

				Process process = new Process
				{
					StartInfo =
					{
						FileName = programFile,
						Arguments = arguments,
						WorkingDirectory = workingDirectory
					}
				};
				process.Start();
			}
			catch (Exception ex)
			{
				LogError("The application could not be started after installation", ex);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Appends one line per call: the local time with offset, [ERR], the message and, if given,
		/// only the exception message. The file name includes the setup version, such as
		/// ...-Setup-1.4.2-ErrorLog.txt. Write errors are swallowed, so logging never throws, and
		/// if the install folder doesn't exist yet the entry is lost.
		/// </summary>
		private static void LogError(string message, Exception? ex = null)
		{
			// Fetch app file version
			if (ProductVersion == null)
			{
				ProductVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
				if (ProductVersion.Split('.').Length > 3)
					ProductVersion = string.Join('.', ProductVersion.Split('.').Take(3));
			}

			string errorLogFilePath = $"{AppDataFolderPath}\\{AppFileName}-Setup-{ProductVersion}-ErrorLog.txt";
			string timestamp = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [ERR] ";
			StringBuilder sb = new StringBuilder(32);
			sb.Append(timestamp)
			  .Append(message);
			if (ex is not null)
				sb.Append($": {ex.Message}");
			sb.Append(Environment.NewLine);
			try
			{
				File.AppendAllText(errorLogFilePath, sb.ToString());
			}
			catch (Exception)
			{
				// ignore errors
			}
		}
	}
}

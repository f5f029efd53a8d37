using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Primitives;
using OutlookCalendarSync.Licensing;
using OutlookCalendarSync.Resources;
using Polly;
using Serilog;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows.Forms;
using TorteTix.VendorCommon;

namespace OutlookCalendarSync
{
	/// <summary>
	/// Static holder for all process-wide state, which the main form and the background tasks read
	/// and write directly; the fields marked volatile are the ones written from background threads.
	/// </summary>
	internal class Program
	{
		/// <summary>
		/// Both StartNamedPipeServer and SendPipeCommand use this name, so the listening instance
		/// and a second launch always meet on the same local pipe.
		/// </summary>
		private const string PipeName = "OcsInstanceSyncPipe";

		/// <summary>
		/// Replaced in Main by the executable's file name without extension, which then names the
		/// app data folder and the log file and selects the processes killed by /resetConfig.
		/// </summary>
		public static string ProgramName = "OutlookCalendarSync";
		public const string ProgramFriendlyName = "Outlook Calendar Sync";
		/// <summary>
		/// Read by IsUpdateAvailable; Main replaces it with the configuration key of the same name
		/// when that key is present.
		/// </summary>
		internal static string UpdateVersionFileUrl = "https://downloads.vendor.example/outlookcalendarsync/LatestVersion.txt";
		internal static string UpdateSetupFileUrl = "https://downloads.vendor.example/outlookcalendarsync/OutlookCalendarSync-Setup-v$(VERSION).exe";
		internal static string AppWebpageUrl = "https://www.vendor.example/OutlookCalendarSync/";
		internal static string LicensingServiceEndpoint = "https://licensing.vendor.example";
		/// <summary>
		/// Returned by GetLicensingServiceEndpoint instead of the production endpoint when
		/// ProjectConstants.UseDevelopmentMode is set.
		/// </summary>
		internal static string LicensingServiceEndpointDev = "http://localhost:7071";

		public const string ProductName = "OutlookCalendarSync for iCloud (Personal)";
		/// <summary>
		/// Main replaces this with the assembly version cut to three parts. IsUpdateAvailable
		/// parses it, ValidateLicenseToken does not use it, and the licensing payloads send it.
		/// </summary>
		public static string ProductVersion = "1.0.0";
		/// <summary>
		/// Written by the update check on a thread-pool task. It is empty while no newer version is
		/// known and otherwise holds a three-part version such as "1.3.0".
		/// </summary>
		public static volatile string ProductVersionUpdateAvailable = string.Empty;

		/// <summary>
		/// Replaced only by a recognised /lang switch; otherwise it keeps the UI culture the
		/// process started with.
		/// </summary>
		public static CultureInfo UICulture = CultureInfo.CurrentUICulture;

		public const string SyncSettingsFileName = "SyncSettings.json";
		/// <summary>
		/// Relative until Main combines it with the app data folder, so anything that reads it
		/// before then sees the bare file name.
		/// </summary>
		public static string SyncSettingsFilePath = "SyncSettings.json";
		public static string AppDataFolder = string.Empty;
		internal static string OutlookInfo = string.Empty;
		/// <summary>
		/// Cleared by the first InitLoggerFactory call, so the Outlook information is checked
		/// against the log file at most once per process.
		/// </summary>
		private static bool _isNewLoggingContextAfterRestart = true;

		internal static ILoggerFactory TheLoggerFactory;
		internal static IConfiguration AppConfig;
		internal static CalendarSyncSettings CalendarSyncSettings;
		internal static LocalLicenseStore LocalLicenseStore;
		/// <summary>
		/// A regular expression that matches one whole line from its start to its end.
		/// </summary>
		internal const string ReplaceAllPatternSearch = "^.*$";

		// key for (Azure) function CheckLicense. Don't use this code for anything else!
		internal const string CheckLicenseFunctionKey = "<CHECK_LICENSE_FUNCTION_KEY>";

		// key for (Azure) function SendVerificationEmail. Don't use this code for anything else!
		internal const string SendVerificationEmailFunctionKey = "<SEND_VERIFICATION_EMAIL_FUNCTION_KEY>";

		// key for (Azure) function ValidateEmailVerificationCode. Don't use this code for anything else!
		internal const string ValidateEmailVerificationCodeFunctionKey = "<VALIDATE_EMAIL_VERIFICATION_CODE_FUNCTION_KEY>";

		// key for (Azure) function GetPaymentUI. Don't use this code for anything else!
		internal const string GetPaymentUIFunctionKey = "<GET_PAYMENT_UI_FUNCTION_KEY>";

		// key for (Azure) function GetGoogleClientCredentials. Don't use this code for anything else!
		internal const string GetGoogleClientCredentialsKey = "<GET_GOOGLE_CLIENT_CREDENTIALS_KEY>";

		// key for (Azure) function RetrieveLicense. Don't use this code for anything else!
		internal const string RetrieveLicenseFunctionKey = "<RETRIEVE_LICENSE_FUNCTION_KEY>";
		// key for (Azure) function SendTranslationSuggestion. Don't use this code for anything else!
		internal const string SendTranslationSuggestionFunctionKey = "<SEND_TRANSLATION_SUGGESTION_FUNCTION_KEY>";

		/// <summary>
		/// Null until Main creates the form. The pipe listener starts before that, which is why it
		/// calls through the null-conditional operator.
		/// </summary>
		private static Main? _mainForm;
		private static Microsoft.Extensions.Logging.ILogger _logger;
		/// <summary>
		/// Set by /readKey. Exit and the early-return paths then wait in the console for a key
		/// press before ending.
		/// </summary>
		private static bool _readKeyBeforeExit;
		/// <summary>
		/// Counts online license checks made in this process while no purchase is pending.
		/// CheckLicense stops calling the service once it reaches 10.
		/// </summary>
		private static int _checkLicenseRequestCounter;

		/// <summary>
		/// Each switch is matched as "/" plus one of these names, ignoring case; "lang" is matched
		/// as a prefix followed by "=".
		/// </summary>
		public const string LanguageArgumentName = "lang";
		public const string WarmupArgumentName = "warmup";
		public const string RegisterTaskArgumentName = "registerTask";
		public const string UnregisterTaskArgumentName = "unregisterTask";
		public const string ShowConsoleArgumentName = "showConsole";
		public const string ResetConfigArgumentName = "resetConfig";
		internal const string ReadKeyArgumentName = "readKey";
		public const string ShowConfigUiArgumentName = "config";
		public const string CleanupArgumentName = "clean";

		/// <summary>
		/// Only records the /shouldRunElevated switch in ShouldRunElevated; nothing in Main acts on
		/// it.
		/// </summary>
		internal const string ElevationRequestIndicatorArgumentName = "shouldRunElevated";
		internal static bool ShouldRunElevated;

		internal static bool RemovePreviouslySynchedEventsUponStart;
		internal static volatile bool ClearTargetCalendarEventsAndExitRequested;

		internal static bool ShowUiUponStart;
		internal static bool ShowConsoleUponStart;
		internal static bool IsUiCultureOverridden;

		private static ConsoleWindow _consoleWindow;

		/// <summary>
		/// Holds DateTime.Now.TimeOfDay.Ticks cast to int from the last message pump in
		/// ApplicationDoEvents; zero means no pump has run yet.
		/// </summary>
		internal static volatile int LastUiUpdateTimeOfDayTicks;

		/// <summary>
		/// UTC datetime when the last user input event such as mouse double click or mouse down https://learn.microsoft.com/en-us/windows/win32/winmsg/about-mouse-input
		/// Note: The value is truncated to int and retrun values -2147483648 or 2147483647 can mean effectively "never".
		/// </summary>
		internal static volatile int LastInputEventTimeStampMsecs;

		/// <summary>
		/// Flag whether the user appears to be interactive
		/// </summary>
		internal static volatile bool IsUserInteractivityDetected;

		/// <summary>
		/// Set by SaveSettings before it writes the file, so that the reload callback caused by
		/// that write skips exactly one main-form notification and then clears the flag.
		/// </summary>
		private static volatile bool _dontNotifySettingsChangedOnce;

		/// <summary>
		/// Last key pressed in the console
		/// </summary>
		internal static volatile char KeyPressedByUserInConsole = NoKeyPressed;

		// key constant for no key pressed
		internal const char NoKeyPressed = '\x0000';

		// key constant for esc key pressed
		internal const char EscKeyPressed = '\x001b';

		/// <summary>
		/// The synchronization context for UI thread
		/// </summary>
		internal static SynchronizationContext UiSyncContext;

		/// <summary>
		/// Windows Forms needs the UI thread to run in a single-threaded apartment.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			// The application defaults must be set before any window is created, so this comes
			// before the console window is built.
			ApplicationConfiguration.Initialize();
			_consoleWindow = new ConsoleWindow();
			_consoleWindow.InitializeConsoleRedirection();
			// Keeps only the most recent key; earlier presses are overwritten, not queued.
			_consoleWindow.UserHasPressedKey += (sender, e) =>
			{
				KeyPressedByUserInConsole = e.KeyChar;
			};

			var isCodeSignatureValid = true;

			// The signature is checked before the arguments are parsed so that /config can be
			// blocked from signalling another instance; the refusal itself comes after parsing.
			if (!CodeSignatureVerifier.IsCodeSignatureValid())
			{
				isCodeSignatureValid = false;
			}

			try
			{
				ProgramName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
				ProductVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

				if (ProductVersion.Split('.').Length > 3)
				{
					// discard revision and patch parts of the version for easier handling in management
					ProductVersion = string.Join('.', ProductVersion.Split('.').Take(3));
				}

				AppDataFolder = AppDataHelper.GetLocalAppDataFolder(ProgramName);
				SyncSettingsFilePath = Path.Combine(AppDataFolder, SyncSettingsFileName);

				var registerAsTask = false;
				var unregisterAsTask = false;
				var resetConfig = false;
				_readKeyBeforeExit = false;

				// Switches run in command-line order. /warmup and the help switches end the
				// process at once, so any switch after them has no effect, while every other
				// switch only sets a flag that is acted on after the loop.
				foreach (var arg in args)
				{
					// Returns before the OS, signature and configuration steps, so a warm-up
					// launch creates no log file and takes no mutex.
					if (arg.Equals($"/{WarmupArgumentName}", StringComparison.OrdinalIgnoreCase))
					{
						// opened in the background to warmup cache
						return;
					}
					else if (arg.Equals("/h", StringComparison.OrdinalIgnoreCase)
						|| arg.Equals("/help", StringComparison.OrdinalIgnoreCase)
						|| arg.Equals("-h", StringComparison.OrdinalIgnoreCase)
						|| arg.Equals("--help", StringComparison.OrdinalIgnoreCase)
						|| arg.Equals("/?", StringComparison.OrdinalIgnoreCase)
						)
					{
						// The help text needs a visible console, and Exit ends the process
						// afterwards, so no further switch or startup step runs.
						ShowConsoleWindow(true);

						var executable = AppDomain.CurrentDomain.FriendlyName;

						Console.WriteLine($"{executable} [/{ShowConsoleArgumentName}] [/{ShowConfigUiArgumentName}] [/{LanguageArgumentName}=xx] [/{CleanupArgumentName}] [/{ResetConfigArgumentName}] [/{RegisterTaskArgumentName}|{UnregisterTaskArgumentName}] [/help]");

						Console.WriteLine("    /showConsole : Shows the console window on start");
						Console.WriteLine("    /config : Shows the configuration dialog on start");
						Console.WriteLine("    /lang=xx : Overrides the current UI language. Supported codes: en, de, es, fr, ja, zh");
						Console.WriteLine("    /clean : Removes previously synchronized events from the target calendar before the next sync");
						Console.WriteLine("    /resetConfig : Resets the program configuration by deleting the settings file");
						Console.WriteLine("    /registerTask : Enables auto-start (Windows Task Scheduler)");
						Console.WriteLine("    /unregisterTask : Disables auto-start");
						Console.WriteLine("    /help : Shows the command line help");

						ReadKeyBeforeExit();

						Exit();
					}
					else if(arg.StartsWith("/lang=", StringComparison.OrdinalIgnoreCase))
					{
						// "/lang=de" splits into two parts and is used. "/lang=de=x" has three
						// parts and is ignored entirely. An unsupported code such as "it" leaves
						// UICulture unchanged, but it is still applied to the threads below.
						var langArgument = arg.Split('=');
						if (langArgument.Length == 2)
						{
							var langSelect = langArgument[1];
							if (langSelect.Equals("de", StringComparison.OrdinalIgnoreCase))
							{
								UICulture = new CultureInfo("de");
								IsUiCultureOverridden = true;
							}
							else if (langSelect.Equals("en", StringComparison.OrdinalIgnoreCase))
							{
								UICulture = new CultureInfo("en-US");
								IsUiCultureOverridden = true;
							}
							else if (langSelect.Equals("fr", StringComparison.OrdinalIgnoreCase))
							{
								UICulture = new CultureInfo("fr");
								IsUiCultureOverridden = true;
							}
							else if (langSelect.Equals("es", StringComparison.OrdinalIgnoreCase))
							{
								UICulture = new CultureInfo("es");
								IsUiCultureOverridden = true;
							}
							else if (langSelect.Equals("ja", StringComparison.OrdinalIgnoreCase))
							{
								UICulture = new CultureInfo("ja");
								IsUiCultureOverridden = true;
							}
							else if (langSelect.Equals("zh", StringComparison.OrdinalIgnoreCase))
							{
								UICulture = new CultureInfo("zh-CN");
								IsUiCultureOverridden = true;
							}
							// Setting both the current thread and the process-wide default means
							// threads started later also load resources in the chosen language.
							Thread.CurrentThread.CurrentUICulture = UICulture;
							// don't use Resources.Culture = UICulture; as Resources.Culture not thread-specific
							CultureInfo.DefaultThreadCurrentUICulture = UICulture;
						}
					}
					else if (arg.Equals($"/{ElevationRequestIndicatorArgumentName}", StringComparison.OrdinalIgnoreCase))
					{
						ShouldRunElevated = true;
					}
					else if (arg.Equals($"/{RegisterTaskArgumentName}", StringComparison.OrdinalIgnoreCase))
					{
						registerAsTask = true;
					}
					else if (arg.Equals($"/{UnregisterTaskArgumentName}", StringComparison.OrdinalIgnoreCase))
					{
						unregisterAsTask = true;
					}
					else if (arg.Equals($"/{ResetConfigArgumentName}", StringComparison.OrdinalIgnoreCase))
					{
						resetConfig = true;
					}
					else if (arg.Equals($"/{ReadKeyArgumentName}", StringComparison.OrdinalIgnoreCase))
					{
						_readKeyBeforeExit = true;
					}
					else if (arg.Equals($"/{ShowConsoleArgumentName}", StringComparison.OrdinalIgnoreCase))
					{
						ShowConsoleUponStart = true;
					}
					else if (arg.Equals($"/{ShowConfigUiArgumentName}", StringComparison.OrdinalIgnoreCase))
					{
						ShowUiUponStart = true;
						// Sends the request while the arguments are still being parsed. If another
						// instance is already listening, it opens its settings; this instance then
						// fails the mutex check and exits. If no instance is listening, the
						// connect times out and the error is ignored.
						if (isCodeSignatureValid)
						{
							SendPipeCommand(PipeCommand.ShowConfigUi);
						}
					}
					else if (arg.Equals($"/{CleanupArgumentName}", StringComparison.OrdinalIgnoreCase))
					{
						RemovePreviouslySynchedEventsUponStart = true;
					}
				}

				FlexibleMessageBox.MAX_WIDTH_FACTOR = 0.2f;
				FlexibleMessageBox.MAX_HEIGHT_FACTOR = 0.5;

				// Build 22621 is the smallest accepted; for example, Windows 10.0.22000 gets the
				// error box and the program returns without creating a logger.
				if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version < new Version(10, 0, 22621, 0))
				{
					FlexibleMessageBox.Show(Resources.UserInterfaceStrings.ThisAppRequiresWin11v22H2b22621OrLater, ProgramFriendlyName, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}

				// Stops after argument parsing, so help and /warmup still work with an invalid
				// signature, but nothing later does.
				if (!isCodeSignatureValid)
				{
					Console.WriteLine("Error: The code signature of the executable is invalid!");
					FlexibleMessageBox.Show(Resources.UserInterfaceStrings.TheCodeSignatureOfTheExecutableIsInvalid, ProgramFriendlyName, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}

				_consoleWindow.UpdateConsoleWindowTitle();

				// Runs before the configuration is loaded and before the logger exists, which is
				// why it reports through Console. Other processes with the same executable name
				// are killed first so that none of them rewrites the file after it is deleted.
				if (resetConfig)
				{
					Console.WriteLine("Resetting the program's configuration as requested by argument /resetConfig:");
					Console.WriteLine("- Stopping running instances of the program");
					foreach (var process in Process.GetProcessesByName(ProgramName))
					{
						// kill all running instaces but not the current one
						if (process.Id != Process.GetCurrentProcess().Id)
						{
							process.Kill();
						}
					}
					Console.WriteLine($"- Deleting the config file '{Program.SyncSettingsFilePath}'");

					try
					{
						// delete SyncSettings.json file
						File.Delete(Program.SyncSettingsFilePath);
					}
					catch (Exception ex)
					{
						Console.WriteLine($"ERROR: File could not be deleted: '{ex.Message}'");
					}

					Console.WriteLine("- Exit the program after config reset");

					if (_readKeyBeforeExit)
					{
						ReadKeyBeforeExit();
					}

					return;
				}

				// Later sources override earlier ones for the same key, so the sync settings file
				// wins over appsettings.json. reloadOnChange on both files drives the ChangeToken
				// callback registered below, and a missing file is simply skipped.
				AppConfig = new ConfigurationBuilder()
					.SetBasePath(Directory.GetCurrentDirectory())
					.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
					.AddJsonFile(SyncSettingsFilePath, optional: true, reloadOnChange: true)
					.Build();

				// appsettings.json may point the update check elsewhere (e.g. a local server for a try).
				UpdateVersionFileUrl = AppConfig["UpdateVersionFileUrl"] ?? UpdateVersionFileUrl;
				// The configuration indexer gives null for a missing key, which keeps the built-in
				// value.
				UpdateSetupFileUrl = AppConfig["UpdateSetupFileUrl"] ?? UpdateSetupFileUrl;

				LicensingServiceEndpoint = GetLicensingServiceEndpoint();

				// Built before InitLoggerFactory because that method writes this text into the log
				// file; Main also logs it right after the logger exists.
				OutlookInfo = new StringBuilder()
					.Append("Outlook Installation: ")
					.Append($"Classic={OutlookHelpers.IsOutlookInstalled()}")
					.Append($", New={OutlookHelpers.IsOutlookNewInstalled()}")
					.Append($", Version: {OutlookHelpers.GetInstalledOutlookVersion()}")
					.Append($", Bitness: {OutlookHelpers.GetOutlookBitness()}")
					.ToString();

				// The factory must exist before InitLogger asks it for a logger; until then
				// _logger is null and the outer catch rethrows instead of logging.
				InitLoggerFactory();
				InitLogger();

				if (ShowConsoleUponStart)
				{
					ShowConsoleWindow(true);
				}

				_logger.LogInformation(Log("App data folder: " + AppDataFolder));
				_logger.LogInformation(Log(OutlookInfo));

				// Needs _logger, because binding errors and clamped values are logged.
				InitCalendarSyncSettings();

				var isRegisteredAsTask = false;
				// The return value and the ref output are used separately: the output decides
				// whether a missing registration should be created, and the return value decides
				// whether an existing one should be removed.
				var isRegisteredAsTaskDetected = TaskSchedulerHelpers.IsRegisteredAsTask(ref isRegisteredAsTask);

				// Registers when /registerTask was given, or when the settings ask for auto-start
				// but no task exists. The saved setting then records whether registration
				// succeeded. Only the explicit switch ends the program afterwards; the automatic
				// repair continues startup.
				if (registerAsTask || (CalendarSyncSettings.RegisterAsTask && !isRegisteredAsTask))
				{
					try
					{
						var success = TaskSchedulerHelpers.RegisterTask();
						// update settings to reflect the actual state
						CalendarSyncSettings.RegisterAsTask = success;
						SaveSettings(CalendarSyncSettings);
					}
					catch (Exception exc)
					{
						_logger.LogError(Log("Error occurred while registering the task: " + exc.Message));
					}

					if (registerAsTask)
					{
						if (_readKeyBeforeExit)
						{
							ReadKeyBeforeExit();
						}
						return;
					}
				}
				// For example, if the settings have auto-start off but a task is detected, the
				// task is removed silently and startup continues. With /unregisterTask the program
				// returns after the attempt.
				if (unregisterAsTask || (!CalendarSyncSettings.RegisterAsTask && isRegisteredAsTaskDetected))
				{
					try
					{
						var success = TaskSchedulerHelpers.UnregisterTask();
						// update settings to reflect the actual state
						CalendarSyncSettings.RegisterAsTask = !success;
						SaveSettings(CalendarSyncSettings);
					}
					catch (Exception exc)
					{
						_logger.LogError(Log("Error occurred while unregistering the task: " + exc.Message));
					}

					if (unregisterAsTask)
					{
						if (_readKeyBeforeExit)
						{
							ReadKeyBeforeExit();
						}
						return;
					}
				}

				// A named system mutex with a zero wait tests ownership without blocking. A second
				// instance logs a warning, pauses one second or waits for a key, and returns;
				// /config was already forwarded during argument parsing.
				using var mutex = new Mutex(false, "{8F6F0AC4-B9A1-45fd-A8CF-72F04E6BDE8F}");
				if (!mutex.WaitOne(TimeSpan.Zero, true))
				{
					_logger.LogWarning(Log("Only one instance of this program can run at a time"));
					if (_readKeyBeforeExit)
					{
						ReadKeyBeforeExit();
					}
					else
					{
						Task.Delay(1000).Wait();
					}
					return;
				}

				// Only the instance that owns the mutex listens on the pipe. It starts before
				// _mainForm is assigned, so a command that arrives very early is dropped by the
				// null check.
				StartNamedPipeServer();

				_logger.LogDebug(Log("CalendarSyncSettings: " + JsonSerializer.Serialize(CalendarSyncSettings)));

				_mainForm = new Main();

				// check for update
				_ = Task.Run(async () =>
				{
					if (await IsUpdateAvailable())
					{
						_mainForm.NotifyUpdateAvailable();
					}
				});

				// ChangeToken.OnChange registers the callback again after every reload, so it
				// fires for each change to either JSON file, including those written by
				// SaveSettings. It replaces CalendarSyncSettings with a freshly bound object
				// rather than editing the old one.
				ChangeToken.OnChange(() => AppConfig.GetReloadToken(), () =>
				{
					InitCalendarSyncSettings();
					_logger.LogDebug(Log("App Config has changed and settings have been reloaded"));
					_logger.LogDebug(Log("CalendarSyncSettings: " + JsonSerializer.Serialize(CalendarSyncSettings)));

					if (_dontNotifySettingsChangedOnce)
					{
						_dontNotifySettingsChangedOnce = false;
					}
					else
					{
						_mainForm.NotifyCalendarSyncSettingsChanged();
					}
				});

				// Makes requests that use the WebRequest default proxy go through the system
				// proxy.
				WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();

				// Created only here, just before the message loop. CheckLicense, RecoverLicense
				// and ImportLicenseFile dereference it, so they must not be called earlier in
				// startup.
				LocalLicenseStore = new LocalLicenseStore(_logger);

				// Blocks until the main form closes; Exit then ends the process, so Main never
				// returns normally from this path.
				Application.Run(_mainForm);

				Exit();
			}
			catch (Exception exc)
			{
				// Before InitLogger there is no logger: the exception is left to the runtime to report.
				if (_logger is null)
					throw;
				// Only the message is logged. The one-second pause, or the key wait with /readKey,
				// lets the console output be seen before the process goes.
				_logger.LogError(Log("An unhandled exception occurred: " + exc.Message));
				Task.Delay(1000).Wait();
				if (_readKeyBeforeExit)
				{
					ReadKeyBeforeExit();
				}
			}
			finally
			{
				// Runs on every return from the try block, including the early exits for warm-up,
				// OS version, signature, reset, task switches and the second instance.
				Serilog.Log.CloseAndFlush();
			}
		}

		/// <summary>
		/// async void, so Main continues at once and any exception outside the inner try is not
		/// seen by the caller. The loop serves one client at a time and reads one line per
		/// connection. Any failure is swallowed and the loop waits again.
		/// </summary>
		private static async void StartNamedPipeServer()
		{
			await Task.Run(async () =>
			{
				while (true)
				{
					try
					{
						var command = PipeCommand.None;
						// A new server stream is created for each connection and disposed before
						// the command is acted on, so the next client can connect while the
						// settings UI opens.
						using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In))
						{
							await server.WaitForConnectionAsync();

							using var reader = new StreamReader(server);
							// Enum.TryParse also accepts numbers: "0" gives ShowConfigUi, while
							// "5" parses to an undefined value that matches nothing and is
							// ignored. A closed pipe gives a null line, which fails to parse and
							// becomes None.
							command = Enum.TryParse(reader.ReadLine(), out PipeCommand parsedCmd) ? parsedCmd : PipeCommand.None;
						}

						// Called on the pipe's thread-pool thread, not on the UI thread.
						if (command == PipeCommand.ShowConfigUi)
						{
							_mainForm?.ShowSettingsUI(true);
						}
					}
					catch (Exception)
					{
						// continue listering
					}
				}
			});
		}

		/// <summary>
		/// async void, so the caller goes on at the first await. It waits up to two seconds for a
		/// listener, and every failure, including no running instance, is ignored.
		/// </summary>
		private static async void SendPipeCommand(PipeCommand command)
		{
			try
			{
				using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
				await client.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds);

				if (client.IsConnected)
				{
					using var writer = new StreamWriter(client);
					writer.WriteLine(command.ToString());
					await writer.FlushAsync();
				}
			}
			catch (Exception)
			{
				// not important for main program
			}
		}

		/// <summary>
		/// Rewrites only the "CalendarSync" section of the settings file and keeps every other
		/// top-level section. With onlyProviderData, the current in-memory settings are the base
		/// and only the four iCloud and Google fields are taken from settingsToSave. Otherwise the
		/// copy constructor builds a new object. Errors are only logged; the caller is not told.
		/// </summary>
		internal static void SaveSettings(CalendarSyncSettings settingsToSave, bool onlyProviderData = false, bool dontNotifyChanges = false)
		{
			try
			{
				_logger.LogInformation(Log($"Saving settings to file '{SyncSettingsFilePath}'"));
				// Must be set before the file is written, because the write triggers the reload
				// callback that reads and clears this flag.
				_dontNotifySettingsChangedOnce = dontNotifyChanges;

				if (!File.Exists(SyncSettingsFilePath))
				{
					// Seeds a minimal file so that the read and parse below always have an object
					// with a CalendarSync section.
					File.WriteAllText(SyncSettingsFilePath, "{ \"CalendarSync\": {} }");
				}

				var existingJson = File.ReadAllText(SyncSettingsFilePath);
				var jsonDoc = JsonDocument.Parse(existingJson, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
				// Reads the root properties into a dictionary so that sections other than
				// CalendarSync are written back as they were.
				var rootElements = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(existingJson, new JsonSerializerOptions { WriteIndented = true, AllowTrailingCommas = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

				// In the onlyProviderData branch this copy is replaced by the live
				// CalendarSyncSettings object itself, so the changes below also apply to the
				// settings already in memory.
				var updatedSettings = new CalendarSyncSettings(settingsToSave);
				if (onlyProviderData == true)
				{
					// override specific settings only (calendar provider settings)
					updatedSettings = CalendarSyncSettings;
					updatedSettings.ICloud.Username = settingsToSave.ICloud.Username;
					updatedSettings.ICloud.PasswordHash = settingsToSave.ICloud.PasswordHash;
					updatedSettings.Google.ConnectionHash = settingsToSave.Google.ConnectionHash;
					updatedSettings.Google.CreatedCalendarId = settingsToSave.Google.CreatedCalendarId;
				}

				updatedSettings.ICloud.CalendarName = null;		// don't save calendar name as the entry will be obsolete
				// WhenWritingNull drops the calendar name cleared above, and any other null
				// property, from the written JSON.
				var serializerOptions = new JsonSerializerOptions { WriteIndented = true, AllowTrailingCommas = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
				var updatedJson = JsonSerializer.Serialize(updatedSettings, serializerOptions);

				// Replaces the existing section, or adds it if the file lacked one.
				rootElements["CalendarSync"] = JsonDocument.Parse(updatedJson).RootElement;

				string newJson = JsonSerializer.Serialize(rootElements, serializerOptions);

				// Overwrites the whole file as UTF-8 without a byte order mark.
				using (var writer = new StreamWriter(SyncSettingsFilePath, false, new UTF8Encoding(false)))
				{
					writer.Write(newJson);
					writer.Flush();
				}

				// The reload callback may replace this reference again shortly afterwards, when it
				// rebinds from the file just written.
				CalendarSyncSettings = updatedSettings;        // override reference to settings

				if (onlyProviderData == true)
				{
					_logger.LogInformation(Log("Calendar services data saved successfully"));
				}
				else
				{
					_logger.LogInformation(Log("All settings saved successfully"));
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(Log("Settings could not be saved: " + ex.Message));
			}
		}

		/// <summary>
		/// Sets up one log file per program version in the app data folder, plus a console logger.
		/// The file gets a DeviceId line when it is first created and the Outlook information once
		/// per process if that text is not already present. Only Error and above reach the file,
		/// while the console shows Information and above.
		/// </summary>
		private static void InitLoggerFactory()
		{
			var loggerConfiguration = new LoggerConfiguration();
			// For example, version 1.2.3 logs to "<app data
			// folder>\OutlookCalendarSync-1.2.3-ErrorLog.txt", so each new version starts a fresh
			// file.
			var logFile = $"{Program.AppDataFolder}\\{Program.ProgramName}-{Program.ProductVersion}-ErrorLog.txt";
			// Follows the timestamp and level layout of Serilog's default file output, so the
			// lines written by hand look like the sink's own lines.
			var logFilePrefix = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [INF] ";

			if (!File.Exists(logFile))
			{
				var builder = new System.Text.StringBuilder();
				// hardware and OS specific hash
				builder.Append(logFilePrefix).AppendLine($"DeviceId: {DeviceIdGenerator.GenerateDeviceId()}");

				File.WriteAllText(logFile, builder.ToString());
			}

			if (_isNewLoggingContextAfterRestart)
			{
				try
				{
					// Reads the whole file and appends the line only when this exact text is
					// missing, so an unchanged Outlook setup is not logged again at each start.
					if (!File.ReadAllText(logFile).Contains(OutlookInfo))
					{
						File.AppendAllText(logFile, logFilePrefix + OutlookInfo + Environment.NewLine);
					}
				}
				catch (Exception)
				{
					// continue without inserting OutlookInfo in log if failed
				}
				_isNewLoggingContextAfterRestart = false;
			}

			// Error is the lowest level written to the file; the size limit is 1024³ bytes, and 31
			// files are retained.
			loggerConfiguration.WriteTo.File(logFile,
				restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Error,
				retainedFileCountLimit: 31,
				fileSizeLimitBytes: 1024 * 1024 * 1024
				);

			// AddSerilog(null) below uses this static logger, and dispose: false leaves it open
			// when the factory is disposed; Serilog.Log.CloseAndFlush in Main closes it.
			Serilog.Log.Logger = loggerConfiguration.CreateLogger();

			TheLoggerFactory = LoggerFactory.Create(builder =>
			{
				builder.ClearProviders().AddSerilog(null, dispose: false)
				.AddSimpleConsole(options =>	// postfix Console required... clashes with Serilog's extension method https://stackoverflow.com/questions/39289054/asp-net-core-rc2-configuration-addconsole-not-defined
				{
					options.IncludeScopes = true;
					options.SingleLine = true;
					options.TimestampFormat = "[HH:mm:ss.fff] ";
					// Off Windows the formatter would write ANSI escapes; the console window colours "info:"/"fail:" itself.
					options.ColorBehavior = Environment.OSVersion.Platform == PlatformID.Win32NT ? LoggerColorBehavior.Enabled : LoggerColorBehavior.Disabled;
				})
				.SetMinimumLevel(LogLevel.Information)
				.AddFilter("System", LogLevel.Warning)
				.AddFilter("Microsoft", LogLevel.Warning)
				.AddFilter(
					typeof(Program).Namespace,
					LogLevel.Information);
			});
		}

		/// <summary>
		/// Must follow InitLoggerFactory, because TheLoggerFactory is null before it.
		/// </summary>
		private static void InitLogger()
		{
			_logger = TheLoggerFactory.CreateLogger<Program>();
		}

		internal static string GetExecutableFilepath()
		{
			// The assembly location can end in ".dll", for example
			// "C:\App\OutlookCalendarSync.dll", which becomes "C:\App\OutlookCalendarSync.exe".
			return Assembly.GetExecutingAssembly().Location.Replace(".dll", ".exe");
		}

		/// <summary>
		/// Pumps Windows messages at most once every 100 ms. Ticks are 100 ns units, so 1,000,000
		/// ticks is 100 ms: with a last value of 5,000,000 and a current one of 5,400,000 the gap
		/// is 40 ms, and the call returns without pumping. A stored value of zero or less always
		/// lets the pump run.
		/// </summary>
		internal static void ApplicationDoEvents()
		{
			int ticks = (int)DateTime.Now.TimeOfDay.Ticks;
			if (LastUiUpdateTimeOfDayTicks > 0 && (ticks - LastUiUpdateTimeOfDayTicks) < 1000000)
			{
				// only refresh UI every 100ms
				return;
			}
			Application.DoEvents();
			LastUiUpdateTimeOfDayTicks = ticks;
		}

		/// <summary>
		/// True only while a mouse button is held and the cursor, in screen coordinates, is over
		/// the console window or the main form.
		/// </summary>
		internal static bool IsUserMouseInteractingWithForm()
		{
			if (Control.MouseButtons == MouseButtons.None)
			{
				return false;
			}

			var mousePosition = Control.MousePosition;

			// console window
			if (_consoleWindow.Bounds.Contains(mousePosition))
			{
				return true;
			}

			// main form
			if (_mainForm.Bounds.Contains(mousePosition))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Opens a console on start or if an exception occured
		/// </summary>
		public static void ShowConsoleWindow(bool visible)
		{
			// The console window handles showing or hiding itself when ShowUI changes.
			_consoleWindow.ShowUI = visible;
		}

		/// <summary>
		/// Determines if the console window is visible
		/// </summary>
		internal static bool IsConsoleWindowVisible => _consoleWindow?.Visible ?? false;

		/// <summary>
		/// Attempts to download the latest version information
		/// and checks if a newer version is available.
		/// </summary>
		internal static async Task<bool> IsUpdateAvailable()
		{
			// For example, a local "1.2.3" and a remote "1.3.0" give true and store "1.3.0". The
			// remote text must parse as a version with at least three parts: "1.3" passes the
			// comparison but makes ToString(3) throw, which is caught and returns false.
			var currentVersion = new Version(ProductVersion);

			using (HttpClient httpClient = new HttpClient())
			{
				try
				{
					HttpResponseMessage response = await httpClient.GetAsync(UpdateVersionFileUrl);
					response.EnsureSuccessStatusCode();
					string remoteVersionText = await response.Content.ReadAsStringAsync();

					Version remoteVersion = new Version(remoteVersionText);
					var isUpdateAvailable = remoteVersion > currentVersion;

					if (isUpdateAvailable)
					{
						ProductVersionUpdateAvailable = remoteVersion.ToString(3);
					}
					else
					{
						ProductVersionUpdateAvailable = string.Empty;
					}
					return isUpdateAvailable;

				}
				catch (Exception exc)
				{
					_logger.LogError(Log("Error checking for updates: " + exc.Message));
					return false;
				}
			}
		}

		/// <summary>
		/// Never returns normally: the process is killed in the finally block even if closing the
		/// windows throws. The console window is closed through BeginInvoke on its own thread,
		/// which only queues the close and does not wait for it.
		/// </summary>
		public static void Exit()
		{
			if (_readKeyBeforeExit)
			{
				ReadKeyBeforeExit();
			}

			// wrapped in try-catch block as exceptions might be raised during exit otherwise

			try
			{
				_consoleWindow?.BeginInvoke((Action)(() =>
				{
					// ensure console window is closed, invoking on its thread
					if (_consoleWindow?.IsHandleCreated ?? false)
					{
						_consoleWindow?.Close();
					}
				}));

				Process.GetCurrentProcess().CloseMainWindow();
			}
			catch (Exception)
			{
				// ignore exceptions during exit
			}
			finally
			{
				Process.GetCurrentProcess().Kill();
			}
		}

		/// <summary>
		/// Displays "Press any key to exit" in the console and waits for a keypress.
		/// </summary>
		private static void ReadKeyBeforeExit()
		{
			if (!IsConsoleWindowVisible)
			{
				ShowConsoleWindow(true);
			}

			Console.WriteLine();
			Console.WriteLine("Press any key to exit");

			var consoleKeyPressed = false;
			EventHandler<KeyPressEventArgs> userHasPressedKeyHandler = (sender, e) =>
			{
				consoleKeyPressed = true;
			};
			_consoleWindow.UserHasPressedKey += userHasPressedKeyHandler;

			while (!consoleKeyPressed)
			{
				WaitNonblocking(TimeSpan.FromMilliseconds(100));
			}

			_consoleWindow.UserHasPressedKey -= userHasPressedKeyHandler;
		}

		/// <summary>
		/// Builds a new settings object from the "CalendarSync" section and then clamps the numeric
		/// ranges. Main calls it at startup and the reload callback calls it on a background
		/// thread; each call replaces the static reference. Without a section, the defaults are
		/// kept.
		/// </summary>
		private static void InitCalendarSyncSettings()
		{
			CalendarSyncSettings = new CalendarSyncSettings();
			var calendarSyncConfig = AppConfig.GetSection("CalendarSync");

			if (calendarSyncConfig.Exists())
			{
				// The configuration binder appends to the items a list already holds, so the
				// default patterns are removed first; otherwise they would be duplicated ahead of
				// the configured ones.
				CalendarSyncSettings.TransformationPatterns.Clear();

				try
				{
					calendarSyncConfig.Bind(CalendarSyncSettings);
				}
				catch (Exception ex)
				{
					_logger.LogError(Log("Error loading settings: " + ex.Message));
					_logger.LogInformation(Log("Using default settings"));
				}
			}

			// validate certain settings
			if (CalendarSyncSettings.SyncIntervalInMinutes < 0)
			{
				_logger.LogWarning(Log($"Invalid value {CalendarSyncSettings.SyncIntervalInMinutes} for CalendarSyncSettings.SyncIntervalInMinutes was adjusted to constraint >= 0"));
				CalendarSyncSettings.SyncIntervalInMinutes = 0;
			}
			else if (CalendarSyncSettings.SyncIntervalInMinutes > 1440)
			{
				_logger.LogWarning(Log($"Invalid value {CalendarSyncSettings.SyncIntervalInMinutes} for CalendarSyncSettings.SyncIntervalInMinutes was adjusted to constraint <= 1440"));
				CalendarSyncSettings.SyncIntervalInMinutes = 1440;
			}

			if (CalendarSyncSettings.PastDaysToSync < 0)
			{
				_logger.LogWarning(Log($"Invalid value {CalendarSyncSettings.PastDaysToSync} for CalendarSyncSettings.PastDaysToSync was adjusted to constraint >= 0"));
				CalendarSyncSettings.PastDaysToSync = 0;
			}
			else if (CalendarSyncSettings.PastDaysToSync > 36500)
			{
				_logger.LogWarning(Log($"Invalid value {CalendarSyncSettings.PastDaysToSync} for CalendarSyncSettings.PastDaysToSync was adjusted to constraint <= 36500 (100 years)"));
				CalendarSyncSettings.PastDaysToSync = 36500;
			}

			// FutureDaysToSync must be at least 1, unlike PastDaysToSync which may be 0; both are
			// capped at 36500.
			if (CalendarSyncSettings.FutureDaysToSync < 1)
			{
				_logger.LogWarning(Log($"Invalid value {CalendarSyncSettings.FutureDaysToSync} for CalendarSyncSettings.FutureDaysToSync was adjusted to constraint >= 1"));
				CalendarSyncSettings.FutureDaysToSync = 1;
			}
			else if (CalendarSyncSettings.FutureDaysToSync > 36500)
			{
				_logger.LogWarning(Log($"Invalid value {CalendarSyncSettings.FutureDaysToSync} for CalendarSyncSettings.FutureDaysToSync was adjusted to constraint <= 36500 (100 years)"));
				CalendarSyncSettings.FutureDaysToSync = 36500;
			}

			// Runs after clamping, so the migration sees values that are already within range.
			CalendarSyncSettings.MigrateToNewSettings();
		}

		/// <summary>
		/// Waits for the given span while pumping messages between short delays. The delay is 100
		/// ms when user interactivity has been detected and 500 ms otherwise, never more than the
		/// span. For example, 250 ms with interactivity runs as 100, 100 and 50 ms steps; without
		/// it, one 250 ms step. A zero or negative span returns at once without pumping.
		/// </summary>
		internal static void WaitNonblocking(TimeSpan timeSpan)
		{
			// evaluate arguments
			int pollIntervalMsecs = IsUserInteractivityDetected ? 100 : 500;

			if (timeSpan.TotalMilliseconds < pollIntervalMsecs)
			{
				pollIntervalMsecs = (int)timeSpan.TotalMilliseconds;
			}

			// perform waiting until condition
			DateTime timeStampEnd = DateTime.Now + timeSpan;

			while (DateTime.Now < timeStampEnd)
			{
				// sleep interval is the interval between two invocations of Application.DoEvents(). This interval should be short
				// enough to not block Windows UI, at most 500 ms.
				TimeSpan timeSpanToEndTime = timeStampEnd - DateTime.Now;
				// The last step is shortened to the time that remains; a remainder that rounds to
				// 0 ms pumps once and returns.
				int sleepIntervalMsecsLocal = Math.Min(pollIntervalMsecs, Math.Min(500, (int)timeSpanToEndTime.TotalMilliseconds));
				if (sleepIntervalMsecsLocal <= 0)
				{
					// immediately return if no waiting, but don't forget DoEvents
					Application.DoEvents();
					return;
				}
				// The delay starts before DoEvents, so the time spent pumping counts toward the
				// step instead of being added to it.
				Task taskDelay = Task.Delay(sleepIntervalMsecsLocal);   // update UI at regular interval for repsonsiveness
				Application.DoEvents();
				taskDelay.Wait();
			}
		}

		/// <summary>
		/// Decrypt the given piece of cipher text using Aes
		/// </summary>
		public static string Decrypt(string base64CipherText, string? base64Key = null, string? base64IV = null)
		{
			if (string.IsNullOrWhiteSpace(base64Key))
			{
				base64Key = GetEncryptionKey();
			}
			if (string.IsNullOrWhiteSpace(base64IV))
			{
				base64IV = _mainForm?.GetEncryptionIv() ?? null;
			}

			byte[] cipherText = Convert.FromBase64String(base64CipherText);
			byte[] key = Convert.FromBase64String(base64Key);
			byte[] iv = Convert.FromBase64String(base64IV);

			// Convert.FromBase64String does not return null, so these checks only catch empty
			// input, for example an empty cipher text string.
			if (cipherText == null || cipherText.Length == 0)
			{
				throw new ArgumentNullException("cipherText");
			}

			if (key == null || key.Length == 0)
			{
				throw new ArgumentNullException("key");
			}

			if (iv == null || iv.Length == 0)
			{
				throw new ArgumentNullException("iv");
			}

			// Declare the string used to hold
			// the decrypted text.
			string plaintext = string.Empty;

			// Create an Aes object
			// with the specified key and IV.
			using (Aes aesAlg = Aes.Create())
			{
				// The key must be 16, 24 or 32 bytes long, or this setter throws.
				aesAlg.Key = key;
				aesAlg.IV = iv;

				// Create a decryptor
				ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

				// Create the streams used for decryption.
				using (MemoryStream memStream = new MemoryStream(cipherText))
				{
					using (CryptoStream csDecrypt = new CryptoStream(memStream, decryptor, CryptoStreamMode.Read))
					{
						using (StreamReader srDecrypt = new StreamReader(csDecrypt))
						{
							// Read the decrypted bytes from the decrypting stream
							// and place them in a string.
							plaintext = srDecrypt.ReadToEnd();
						}
					}
				}
			}

			return plaintext;
		}

		/// <summary>
		/// Sends one request and retries up to three more times on HttpRequestException, waiting 2,
		/// 4 and then 8 seconds (2 to the power of the attempt). Timeouts and non-success status
		/// codes are not retried; the caller receives those responses as they are. Each attempt
		/// uses a new HttpClient with the same handler and a 20-second timeout.
		/// </summary>
		internal static async Task<HttpResponseMessage> SendRequestAsync(HttpMethod method, string url, HttpContent? payload = null)
		{
			// Define the retry policy using Polly
			var retryPolicy = Policy.Handle<HttpRequestException>()
				.WaitAndRetryAsync(3, retryAttempt =>
					TimeSpan.FromSeconds(Math.Pow(2, retryAttempt))); // Exponential backoff

			// Define the HttpClientHandler to validate certificate
			var certValidationHandler = new HttpClientHandler()
			{
				ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
				{
					// Called for every TLS handshake. It uses Decrypt with the default key and IV,
					// so it depends on the main form existing.
					var decryptedDomainName = Program.Decrypt("QggrQ1zCPgEafWVXfX2YuisHMZtN5q+kej2tG/mVnzc=");

					bool isValid = true;

					// a) is valid certificate
					if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
					{
						isValid = false;
					}

					// b) check lice service name
					if (isValid == true)
					{
						// Any TLS policy error already rejects the certificate; otherwise the
						// subject must begin with "CN=" and end with the decrypted name.
						isValid = isValid && cert.Subject.StartsWith("CN=") && cert.Subject.EndsWith(decryptedDomainName);
					}

					return isValid;
				}
			};

			return await retryPolicy.ExecuteAsync(() =>
			{
				var httpClient = new HttpClient(certValidationHandler);

				httpClient.Timeout = TimeSpan.FromSeconds(20);      // default is 100 seconds, we wait a little bit more

				var requestMessage = new HttpRequestMessage(method, url);

				// Only POST and PUT carry a body; without a payload they send an empty JSON
				// object.
				if (method == HttpMethod.Post || method == HttpMethod.Put)
				{
					requestMessage.Content = payload ?? new StringContent("{}", Encoding.UTF8, "application/json");
				}

				return httpClient.SendAsync(requestMessage);
			});
		}

		/// <summary>
		/// Prefers the locally stored token and calls the licensing service only when asked to,
		/// when free activation is requested, when a purchase is pending, or when a valid paid
		/// token lacks a confirmed device registration. An online success replaces the stored
		/// license. Network failures during an unconfirmed paid check fall back to the grace rules
		/// in GetUnconfirmedLicenseNetworkFailure.
		/// </summary>
		internal static LicenseInfo CheckLicense(bool forceOnlineCheck = false, bool activateFreeVersion = false, bool suppressPendingPurchaseCheck = false)
		{
			if (activateFreeVersion)
			{
				forceOnlineCheck = true;
			}

			// generate a specific fingerprint for the current computer (and user)
			string deviceId = DeviceIdGenerator.GenerateDeviceId();
			var currentLicenseToken = LocalLicenseStore.LicenseToken;
			var currentTokenSigningPublicKey = LocalLicenseStore.TokenSigningPublicKey;
			var pendingPurchaseSinceUtc = LocalLicenseStore.PendingPurchaseSinceUtc;
			LicenseInfo pendingUnconfirmedLicense = null;

			if (pendingPurchaseSinceUtc.HasValue && !suppressPendingPurchaseCheck)
			{
				forceOnlineCheck = true;
			}

			// ValidateLicenseToken throws on blank input, so both stored values are checked first.
			// A true result can still carry the status Expired, and that is returned without going
			// online when no online check is forced.
			if (!string.IsNullOrWhiteSpace(currentLicenseToken) && !string.IsNullOrWhiteSpace(currentTokenSigningPublicKey)
				&& ValidateLicenseToken(currentLicenseToken, currentTokenSigningPublicKey, deviceId, out LicenseInfo localLicenseInfo))
			{
				// A paid token whose device registration is not confirmed is remembered as the
				// fallback for network failures, and the service is asked to confirm it.
				if (localLicenseInfo.Status == LicenseCheckResult.Paid && !LocalLicenseStore.DeviceRegistrationConfirmed)
				{
					pendingUnconfirmedLicense = localLicenseInfo;
					forceOnlineCheck = true;
				}
				else if (!forceOnlineCheck)
				{
					return localLicenseInfo;
				}
			}

			var computedLicenseInfo = new LicenseInfo() { Status = LicenseCheckResult.None };

			// attempt to check online
			if (_checkLicenseRequestCounter >= 10 && !pendingPurchaseSinceUtc.HasValue)
			{
				// guard against infinite requests
				_logger.LogError(Log("Maximum number of online license checks exceeded. Restart the program for license checks and recovery to work again."));
				return computedLicenseInfo;
			}

			StringContent? payload = null;
			try
			{
				if (!string.IsNullOrWhiteSpace(currentLicenseToken))
				{
					// The previous product name and version come from the stored token's claims;
					// the sentinel "unknown" marks a missing claim, which is then replaced by this
					// build's values.
					Dictionary<string, Claim> claims = TorteTix.VendorCommon.TokenHelper.GetTokenClaims(currentLicenseToken);

					string unknown = "unknown";

					string productName = claims.ContainsKey("productName") ? claims["productName"].Value : unknown;
					string productVersion = claims.ContainsKey("productVersion") ? claims["productVersion"].Value : unknown;
					var payloadAsString = JsonSerializer.Serialize(new
					{
						DeviceId = deviceId,
						PreviousProductName = !productName.Equals(unknown) ? productName : ProductName,
						PreviousProductVersion = !productVersion.Equals(unknown) ? productVersion : ProductVersion,
						ActivateFreeVersion = activateFreeVersion,
						PreviousLicenseToken = currentLicenseToken
					});
					payload = new StringContent(payloadAsString, Encoding.UTF8, "application/json");
				}
				else
				{
					var payloadAsString = JsonSerializer.Serialize(new
					{
						DeviceId = deviceId,
						PreviousProductName = ProductName,
						PreviousProductVersion = ProductVersion,
						ActivateFreeVersion = activateFreeVersion,
						PreviousLicenseToken = currentLicenseToken
					});
					payload = new StringContent(payloadAsString, Encoding.UTF8, "application/json");
				}

				// Incremented before the request is sent, so failed requests also count toward the
				// limit.
				if (!pendingPurchaseSinceUtc.HasValue)
				{
					// Count all calls to license service
					// This shall prevent unlimited calls and might save the server from abuse
					_checkLicenseRequestCounter++;
				}

				// invoke licensing service here
				var task = Task.Run(() =>
				{
					// The function key constant is decrypted for each request and sent as the
					// "code" query parameter.
					return SendRequestAsync(HttpMethod.Post, GetLicensingServiceEndpoint() + "/CheckLicense?code=" + Decrypt(CheckLicenseFunctionKey), payload);
				});

				while (!task.IsCompleted)
				{
					WaitNonblocking(TimeSpan.FromMilliseconds(100));
				}

				HttpResponseMessage response = task.Result;

				if (response.IsSuccessStatusCode)
				{
					var result = response.Content.ReadAsStringAsync().Result;
					var deserializedResult = JsonSerializer.Deserialize<LicenseInfo>(result, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
					if (deserializedResult != null)
					{
						computedLicenseInfo = deserializedResult;

						// Stores whatever license the service returned; registration counts as
						// confirmed only when the status is Paid.
						LocalLicenseStore.SetLicense(
							computedLicenseInfo.LicenseToken,
							computedLicenseInfo.TokenSigningPublicKey,
							computedLicenseInfo.Status == LicenseCheckResult.Paid);

						// The pending purchase is cleared only when the store was saved, a
						// purchase was pending, the service reported Paid, and the returned token
						// also validates locally as Paid; the conditions are evaluated in that
						// order and stop at the first false one.
						if (LocalLicenseStore.SaveToDisk()
							&& pendingPurchaseSinceUtc.HasValue
							&& computedLicenseInfo.Status == LicenseCheckResult.Paid
							&& ValidateLicenseToken(
								computedLicenseInfo.LicenseToken,
								computedLicenseInfo.TokenSigningPublicKey,
								deviceId,
								out var savedLicenseInfo)
							&& savedLicenseInfo.Status == LicenseCheckResult.Paid)
						{
							LocalLicenseStore.ClearPendingPurchase(pendingPurchaseSinceUtc.Value);
						}
					}
				}
				else
				{
					// Every non-success response starts as Error; the cases below only add the
					// message and flags, or switch to the grace fallback.
					computedLicenseInfo.Status = LicenseCheckResult.Error;

					switch (response.StatusCode)
					{
						case HttpStatusCode.BadRequest:
						case HttpStatusCode.NotFound:
							try
							{
								var deserializedError = JsonSerializer.Deserialize<LicenseCheckError>(response.Content.ReadAsStringAsync().Result, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

								// A body that is not JSON or is empty throws and lands in the
								// catch below. A JSON null deserializes to null and throws here on
								// ErrorCode; that is caught the same way, giving the generic
								// message.
								switch (deserializedError.ErrorCode)
								{
									case LicenseCheckErrorCode.MissingInput:
										_logger.LogError(Log("License check request failed (internal program error, contact the developer): " + deserializedError.Message));
										computedLicenseInfo.Message = "Internal program error, please contact the developer.";
										break;
									case LicenseCheckErrorCode.InvalidInput:
										_logger.LogError(Log("License check request failed (invalid input): " + deserializedError.Message));
										computedLicenseInfo.Message = deserializedError.Message;
										break;
									case LicenseCheckErrorCode.MaxNumberOfDevicesReached:
										_logger.LogError(Log("License check request failed: " + deserializedError.Message));
										// The device limit also removes the stored license from
										// memory and disk, so the next check finds no local token.
										LocalLicenseStore.SetLicense(string.Empty, string.Empty, false);
										LocalLicenseStore.SaveToDisk();
										computedLicenseInfo.Message = Resources.UserInterfaceStrings.DeviceLimitReachedContactSupport;
										computedLicenseInfo.IsMessageForUser = true;
										computedLicenseInfo.RecoveryRequired = false;
										break;
									case LicenseCheckErrorCode.RegistrationRateLimited:
										_logger.LogWarning(Log("License check request was rate limited: " + deserializedError.Message));
										computedLicenseInfo.Message = "The license service temporarily limited device registrations.";
										break;
									case LicenseCheckErrorCode.RecoveryRequired:
										_logger.LogError(Log("License check request failed: " + deserializedError.Message));
										computedLicenseInfo.Message = deserializedError.Message;
										computedLicenseInfo.RecoveryRequired = true;
										break;
									case LicenseCheckErrorCode.LicenseTokenInvalid:
										_logger.LogError(Log("License token is invalid: " + deserializedError.Message));
										computedLicenseInfo.Message = Resources.UserInterfaceStrings.TheLicenseForTheProgramOnThisComputerIsNotValid;
										computedLicenseInfo.IsMessageForUser = true;
										break;
									case LicenseCheckErrorCode.LicenseTokenMismatch:
										_logger.LogError(Log("License token mismatch: " + deserializedError.Message));
										computedLicenseInfo.Message = Resources.UserInterfaceStrings.TheProgramSLicenseOnThisComputerDoesNotMatchTheOneOnTheLicensingServer;
										computedLicenseInfo.IsMessageForUser = true;
										break;
									case LicenseCheckErrorCode.NoMatchingLicenseFound:
										_logger.LogError(Log("No matching license found: " + deserializedError.Message));
										computedLicenseInfo.Message = Resources.UserInterfaceStrings.NoLicenseWasFoundForThisUser;
										computedLicenseInfo.IsMessageForUser = true;
										break;
									default:
										_logger.LogError(Log("Unknown error occurred in the licensing service: " + deserializedError.Message));
										computedLicenseInfo.Message = deserializedError.Message;
										break;
								}
							}
							catch (Exception ex)
							{
								_logger.LogError(Log("Unknown error occurred in the licensing service (internal program error, contact the developer): " + ex.Message));
								computedLicenseInfo.Message = "Unknown error occurred in the licensing service.";
							}
							break;

						// With a paid token awaiting confirmation, a server error is treated like
						// a network failure and may keep the paid status during the grace period.
						case HttpStatusCode.InternalServerError:
							computedLicenseInfo.Status = LicenseCheckResult.Error;
							computedLicenseInfo.Message = "Unknown error occurred in the licensing service.";
							if (pendingUnconfirmedLicense != null)
							{
								computedLicenseInfo = GetUnconfirmedLicenseNetworkFailure(pendingUnconfirmedLicense);
							}
							break;

						default:
							_logger.LogError(Log($"License check request failed: HTTP status code {response.StatusCode}"));
							computedLicenseInfo.Message = "Communication with the licensing service failed.";
							// Any other 5xx code, such as 503, follows the same grace rule as 500;
							// 4xx codes other than 400 and 404 only set the communication message.
							if ((int)response.StatusCode >= 500 && pendingUnconfirmedLicense != null)
							{
								computedLicenseInfo = GetUnconfirmedLicenseNetworkFailure(pendingUnconfirmedLicense);
							}
							break;
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(Log("License check request failed: " + ex.Message));
				// Only failures that look like network problems allow the grace fallback:
				// HttpRequestException, TaskCanceledException, which includes HttpClient timeouts,
				// and IOException. Any other exception gives a plain Error result.
				var exception = ex is AggregateException aggregate ? aggregate.Flatten().InnerExceptions.FirstOrDefault() : ex;

				computedLicenseInfo = pendingUnconfirmedLicense != null
					&& (exception is HttpRequestException
						|| exception is TaskCanceledException
						|| exception is IOException)
					? GetUnconfirmedLicenseNetworkFailure(pendingUnconfirmedLicense)
					: new LicenseInfo { Status = LicenseCheckResult.Error };
			}
			finally
			{
				payload?.Dispose();
				payload = null;
			}

			return computedLicenseInfo;
		}

		/// <summary>
		/// Records the first failure time as the grace start and saves it; later calls reuse it,
		/// and nothing here resets it. For example, with the grace start on day 0, a failure on day
		/// 9 returns the cached license as Paid, while day 15, or a clock set before day 0, returns
		/// PendingPurchaseAwaitingConfirmation with the token data kept.
		/// </summary>
		private static LicenseInfo GetUnconfirmedLicenseNetworkFailure(LicenseInfo cachedPaidLicense)
		{
			var now = DateTime.UtcNow;
			var graceStartUtc = LocalLicenseStore.RegistrationGraceStartUtc;
			if (!graceStartUtc.HasValue)
			{
				graceStartUtc = now;
				LocalLicenseStore.RegistrationGraceStartUtc = graceStartUtc;
				LocalLicenseStore.SaveToDisk();
			}

			if (now < graceStartUtc.Value || now > graceStartUtc.Value.AddDays(14))
			{
				return new LicenseInfo
				{
					Status = LicenseCheckResult.PendingPurchaseAwaitingConfirmation,
					Message = Resources.UserInterfaceStrings.DeviceRegistrationCheckFailedOffline,
					IsMessageForUser = true,
					LicenseToken = cachedPaidLicense.LicenseToken,
					TokenSigningPublicKey = cachedPaidLicense.TokenSigningPublicKey,
					Expires = cachedPaidLicense.Expires,
				};
			}

			// Changes and returns the object that was passed in, not a copy.
			cachedPaidLicense.Status = LicenseCheckResult.Paid;
			return cachedPaidLicense;
		}

		/// <summary>
		/// Asks the licensing service for the licenses tied to the hash of the given e-mail address
		/// and this device, and keeps one of them in the local store. Errors mostly leave the
		/// status at None; only with requirePaidLicense does an exception give Error.
		/// </summary>
		internal static LicenseInfo RecoverLicense(string email, bool requirePaidLicense = false)
		{
			// generate a specific fingerprint for the current computer (and user)
			string deviceId = DeviceIdGenerator.GenerateDeviceId();
			var pendingPurchaseSinceUtc = LocalLicenseStore.PendingPurchaseSinceUtc;
			var computedLicenseInfo = new LicenseInfo { Status = LicenseCheckResult.None };
			StringContent? payload = null;
			try
			{
				payload = new StringContent(
					JsonSerializer.Serialize(new
					{
						DeviceId = deviceId,
						EmailHash = EmailHasher.Hash(email),
						ProductName = ProductName,
						ProductVersion = ProductVersion,
						RequirePaidLicense = requirePaidLicense,
					}),
					Encoding.UTF8,
					"application/json");

				var task = Task.Run(() => SendRequestAsync(HttpMethod.Post, GetLicensingServiceEndpoint() + "/RetrieveLicenses?code=" + Decrypt(RetrieveLicenseFunctionKey), payload));

				while (!task.IsCompleted)
				{
					WaitNonblocking(TimeSpan.FromMilliseconds(100));
				}

				using var response = task.Result;
				if (response.IsSuccessStatusCode)
				{
					var result = response.Content.ReadAsStringAsync().Result;
					using var jsonDocument = JsonDocument.Parse(result);
					// The response must contain the property "licenceInfos"; if it is missing,
					// GetProperty throws and the outer catch handles it.
					var val = jsonDocument.RootElement.GetProperty("licenceInfos");
					var deserializedResult = JsonSerializer.Deserialize<LicenseInfo[]>(val.GetRawText(), new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
					if (deserializedResult != null)
					{
						// Picks the license with the highest numeric Status value and, among equal
						// statuses, the one that expires last.
						computedLicenseInfo = deserializedResult
							.OrderByDescending(l => l.Status)
							.ThenByDescending(l => l.Expires)
							.FirstOrDefault();
						LocalLicenseStore.SetLicense(
							computedLicenseInfo.LicenseToken,
							computedLicenseInfo.TokenSigningPublicKey,
							computedLicenseInfo.Status == LicenseCheckResult.Paid);
						if (LocalLicenseStore.SaveToDisk()
							&& pendingPurchaseSinceUtc.HasValue
							&& computedLicenseInfo.Status == LicenseCheckResult.Paid
							&& ValidateLicenseToken(
								computedLicenseInfo.LicenseToken,
								computedLicenseInfo.TokenSigningPublicKey,
								deviceId,
								out var recoveredLicenseInfo)
							&& recoveredLicenseInfo.Status == LicenseCheckResult.Paid)
						{
							LocalLicenseStore.ClearPendingPurchase(pendingPurchaseSinceUtc.Value);
						}

						_logger.LogInformation(Log("The active license was successfully recovered from the licensing service."));
					}
				}
				else
				{
					computedLicenseInfo.Status = LicenseCheckResult.Error;
					switch (response.StatusCode)
					{
						case HttpStatusCode.BadRequest:
						case HttpStatusCode.NotFound:
							try
							{
								var deserializedError = JsonSerializer.Deserialize<LicenseCheckError>(
									response.Content.ReadAsStringAsync().Result,
									new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
								if (deserializedError != null && deserializedError.ErrorCode == LicenseCheckErrorCode.MaxNumberOfDevicesReached)
								{
									_logger.LogError(Log("License restoration refused because the device limit was reached."));
									computedLicenseInfo.Message = Resources.UserInterfaceStrings.DeviceLimitReachedContactSupport;
									computedLicenseInfo.IsMessageForUser = true;
								}
								else
								{
									_logger.LogError(Log(deserializedError?.Message ?? "License restoration was refused."));
									computedLicenseInfo.Message = deserializedError?.Message ?? "License restoration was refused.";
								}
							}
							catch (Exception ex)
							{
								_logger.LogError(Log("Unknown error occurred in the licensing service (internal program error, contact the developer): " + ex.Message));
								computedLicenseInfo.Message = "Unknown error occurred in the licensing service.";
							}
							// Set after the message so the status depends only on the HTTP code:
							// 404 means no license was found (None), and 400 stays Error.
							computedLicenseInfo.Status = response.StatusCode == HttpStatusCode.NotFound
								? LicenseCheckResult.None
								: LicenseCheckResult.Error;
							break;
						case HttpStatusCode.InternalServerError:
							computedLicenseInfo.Message = "Unknown error occurred in the licensing service.";
							break;
						default:
							_logger.LogError(Log($"License restore request failed: HTTP status code {response.StatusCode}"));
							computedLicenseInfo.Message = "Communication with the licensing service failed.";
							break;
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(Log("License restore request failed: " + ex.Message));
				if (requirePaidLicense)
				{
					computedLicenseInfo.Status = LicenseCheckResult.Error;
					computedLicenseInfo.Message = "Communication with the licensing service failed.";
				}
			}
			finally
			{
				payload?.Dispose();
				payload = null;
			}

			return computedLicenseInfo;
		}

		/// <summary>
		/// Imports a license file and makes it the stored license. Only an Imported result with
		/// license data changes anything. If the store cannot be saved, the four values read before
		/// the change are restored in memory and the import is reported as InvalidFormat.
		/// </summary>
		internal static LicenseFileImportResult ImportLicenseFile(string filePath)
		{
			var importResult = LicenseFileImporter.Import(filePath, _logger);
			if (importResult.Status != LicenseFileImportStatus.Imported || importResult.LicenseInfo == null)
			{
				return importResult;
			}

			var previousLicenseToken = LocalLicenseStore.LicenseToken;
			var previousSigningPublicKey = LocalLicenseStore.TokenSigningPublicKey;
			var previousRegistrationConfirmed = LocalLicenseStore.DeviceRegistrationConfirmed;
			var previousGraceStartUtc = LocalLicenseStore.RegistrationGraceStartUtc;
			var importedLicense = importResult.LicenseInfo;

			LocalLicenseStore.SetLicense(
				importedLicense.LicenseToken,
				importedLicense.TokenSigningPublicKey,
				importResult.RegistrationConfirmed);
			if (!LocalLicenseStore.SaveToDisk())
			{
				LocalLicenseStore.SetLicense(
					previousLicenseToken,
					previousSigningPublicKey,
					previousRegistrationConfirmed);
				LocalLicenseStore.RegistrationGraceStartUtc = previousGraceStartUtc;
				_logger.LogError("Imported license could not be saved to local storage.");
				return new LicenseFileImportResult(LicenseFileImportStatus.InvalidFormat, null, false);
			}

			var pendingPurchaseSinceUtc = LocalLicenseStore.PendingPurchaseSinceUtc;
			// Clears a pending purchase only after a successful save and only for an imported Paid
			// license.
			if (pendingPurchaseSinceUtc.HasValue && importedLicense.Status == LicenseCheckResult.Paid)
			{
				LocalLicenseStore.ClearPendingPurchase(pendingPurchaseSinceUtc.Value);
			}

			return importResult;
		}

		/// <summary>
		/// Returns true only for a token whose signature checks out and whose claims match this
		/// device, product and major version with a known license type; true can still carry the
		/// status Expired. Blank arguments throw ArgumentException, and a non-numeric "exp" claim
		/// throws from long.Parse to the caller.
		/// </summary>
		internal static bool ValidateLicenseToken(string localLicenseToken, string tokenSigningPublicKey, string deviceId, out LicenseInfo? licenseInfo)
		{
			if (string.IsNullOrWhiteSpace(localLicenseToken))
			{
				throw new ArgumentException("localLicenseToken is required");
			}
			if (string.IsNullOrWhiteSpace(tokenSigningPublicKey))
			{
				throw new ArgumentException("tokenSigningPublicKey is required");
			}
			if (string.IsNullOrWhiteSpace(deviceId))
			{
				throw new ArgumentException("deviceId is required");
			}

			licenseInfo = new LicenseInfo { Status = LicenseCheckResult.None };
			// check JWT standard
			if (TokenHelper.VerifyTokenSignature(localLicenseToken, tokenSigningPublicKey, out var failureMessage))
			{
				var claims = TokenHelper.GetTokenClaims(localLicenseToken);
				if (claims != null && claims.Values.Count > 0)
				{
					if (claims.ContainsKey("typ"))
					{
						var tokenType = claims["typ"].Value;
					}
					if (claims.ContainsKey("iss"))
					{
						var issuer = claims["iss"].Value;
					}
					// A token without "exp" gets DateTime.MinValue, so it is always reported as
					// Expired.
					var expires = claims.ContainsKey("exp") ? DateTimeOffset.FromUnixTimeSeconds(long.Parse(claims["exp"].Value)).UtcDateTime : new DateTime(DateTime.MinValue.Ticks, DateTimeKind.Utc);
					var subType = claims.ContainsKey("subType") ? claims["subType"].Value : "unknown";
					var subject = claims.ContainsKey("sub") ? claims["sub"].Value : "unknown";
					var productName = claims.ContainsKey("productName") ? claims["productName"].Value : "unknown";
					var productVersion = claims.ContainsKey("productVersion") ? claims["productVersion"].Value : "unknown";
					var licenseTypeValue = claims.ContainsKey("licenseType") ? claims["licenseType"].Value : "unknown";
					// The license type is parsed ignoring case; an unknown text logs an error and
					// the method returns false.
					if (Enum.TryParse<TorteTix.VendorCommon.LicenseType>(licenseTypeValue, true, out var parsedLicenseType))
					{
						var licenseTypeVerified = true;
						// Only tokens with subType "device" are bound to this machine; any other
						// subType skips the device comparison.
						if (subType.Equals("device"))
						{
							licenseTypeVerified = licenseTypeVerified && subject.Equals(deviceId);
						}
						licenseTypeVerified = licenseTypeVerified && productName.Equals(ProductName);
						// The version test is a plain prefix check: "1.4.0" passes, while "2.0.0"
						// and a missing claim ("unknown") fail.
						licenseTypeVerified = licenseTypeVerified && productVersion.StartsWith("1.");
						if (licenseTypeVerified && (parsedLicenseType is LicenseType.Trial or LicenseType.Updates
							|| TokenHelper.IsPaidLicenseType(parsedLicenseType)))
						{
							var status = LicenseCheckResult.PendingPurchaseAwaitingConfirmation;

							if (parsedLicenseType == LicenseType.Trial)
							{
								status = LicenseCheckResult.Trial;
							}
							else if (parsedLicenseType == LicenseType.Updates)
							{
								status = LicenseCheckResult.UpdatesOnly;
							}
							else if (TokenHelper.IsPaidLicenseType(parsedLicenseType))
							{
								status = LicenseCheckResult.Paid;
							}
							else
							{
								// must never be reached
								_logger.LogError($"Invalid license type '{licenseTypeValue}' in the locally stored license token");
								status = LicenseCheckResult.PendingPurchaseAwaitingConfirmation;
							}

							if (status != LicenseCheckResult.PendingPurchaseAwaitingConfirmation)
							{
								// Expiry is compared in UTC; an expired token still returns true
								// so that callers can show that it has expired.
								if (expires < DateTime.UtcNow)
								{
									status = LicenseCheckResult.Expired;
								}

								licenseInfo = new LicenseInfo
								{
									Expires = expires,
									Status = status,
									LicenseToken = localLicenseToken,
									TokenSigningPublicKey = tokenSigningPublicKey
								};
								return true;
							}
						}
						else
						{
							_logger.LogError("The locally stored license token is invalid");
						}
					}
					else
					{
						_logger.LogError($"Invalid license type '{licenseTypeValue}' in license token");
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Prefixes the managed thread id, for example "[7] Saving settings…", so messages from the
		/// UI thread, pipe thread and background tasks can be told apart.
		/// </summary>
		private static string Log(string logMessage)
		{
			return $"[{Thread.CurrentThread.ManagedThreadId}] " + logMessage;
		}

		/// <summary>
		/// Returns the constant reversed character by character; Decrypt uses it whenever no key is
		/// passed.
		/// </summary>
		private static string GetEncryptionKey()
		{
			return new string("<ENCRYPTION_KEY_BASE64_REVERSED>".Reverse().ToArray());
		}

		internal static string GetLicensingServiceEndpoint()
		{
			if (ProjectConstants.UseDevelopmentMode)
			{
				return LicensingServiceEndpointDev;
			}
			return LicensingServiceEndpoint;
		}

		/// <summary>
		/// Sent over the pipe as the member name. Because ShowConfigUi is 0, the text "0" also
		/// parses to it, and None is what the listener uses for anything it cannot parse.
		/// </summary>
		private enum PipeCommand
		{
			ShowConfigUi = 0,
			None = 1,
		}
	}
}

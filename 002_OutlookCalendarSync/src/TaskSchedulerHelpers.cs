/*
 * Registers the running executable as a scheduled task by making late-bound reflection calls on
 * the Task Scheduler COM service, and can also remove that task or report whether it exists and is
 * enabled. When the process lacks administrator rights, registering and unregistering relaunch the
 * executable elevated with the matching switch plus /shouldRunElevated, then query the task to
 * verify the outcome. The elevated child sees Program.ShouldRunElevated and returns false instead
 * of relaunching again. A startup-folder shortcut is the fallback when elevation fails and the
 * user agrees. All methods share one static logger built from Program.TheLoggerFactory, which must
 * exist before the class is first touched.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OutlookCalendarSync
{
	public class TaskSchedulerHelpers
	{
		private static Microsoft.Extensions.Logging.ILogger _logger;
		/// <summary>
		/// Runs once before first use, so every method can rely on _logger being set.
		/// </summary>
		static TaskSchedulerHelpers()
		{
			InitLogger();
		}
		/// <summary>
		/// Public so the logger can be rebuilt from whatever factory Program currently holds.
		/// </summary>
		public static void InitLogger()
		{
			_logger = Program.TheLoggerFactory.CreateLogger<TaskSchedulerHelpers>();
		}

		/// <summary>
		/// Every lookup, registration and deletion in the root folder uses this one name.
		/// </summary>
		private const string TaskName = "OutlookCalendarSync";

		/// <summary>
		/// Checks whether the program is currently running with administrator privileges.
		/// </summary>
		public static bool IsRunningWithAdminPrivileges()
		{
			WindowsIdentity identity = WindowsIdentity.GetCurrent();
			// Without an identity there is no principal to test, so the process is treated as not
			// elevated.
			if (identity == null)
			{
				return false;
			}
			WindowsPrincipal principal = new WindowsPrincipal(identity);
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// Registers the current executable in the Windows Task Scheduler so it runs daily, repeating every 15 minutes.
		/// If the program is not running with admin privileges, attempts to restart it with admin privileges.
		/// </summary>
		public static bool RegisterTask(bool showConsole = false, bool showConfigUi = false)
		{
			_logger.LogInformation("Registering program as a scheduled task in Windows Task Scheduler...");

			// Each switch keeps a trailing space, so both flags give "/showConsole /config ". The
			// same string goes to the elevated relaunch and to the task action's arguments.
			string args = string.Empty;
			if (showConsole) {
				args += "/showConsole ";
			}
			if (showConfigUi) {
				args += "/config ";
			}

			if (!IsRunningWithAdminPrivileges())
			{
				// ShouldRunElevated marks this process as the elevated child already; relaunching
				// again here would loop, so it gives up instead.
				if (!Program.ShouldRunElevated)
				{
					_logger.LogInformation("The program is not running with admin privileges. Restarting the program with admin privileges...");
					bool adminRestartOk = RunWithAdminPrivileges("/registerTask " + args);
					// Relaunch failed, for example because UAC was declined or the task was not
					// found afterwards. The user is shown a command line to run by hand and
					// offered the shortcut fallback.
					if (!adminRestartOk)
					{
                        System.Threading.Thread.CurrentThread.CurrentUICulture = Program.UICulture;
                        string cmdLine = @"& """ + Program.GetExecutableFilepath() + @""" /registerTask";
						var result = FlexibleMessageBox.Show(string.Format(Resources.UserInterfaceStrings.ProgramCouldNotBeRegisteredInTaskScheduler, cmdLine), "Outlook Calendar Sync", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
						if (result == DialogResult.Yes)
						{
							CreateShortcutInStartupFolder(create: true);
						}
						else
						{
							return false;
						}
					}
				}
				else
				{
					return false;
				}
				// Returns true when the elevated child registered the task or the shortcut was
				// created, even though this process registered nothing itself.
				return true;
			}

			try
			{	// Use the Windows Task Scheduler COM interface
				object schedule = Microsoft.VisualBasic.Interaction.CreateObject("Schedule.Service");
				Type scheduleType = schedule.GetType();
				// Four null arguments connect to the local machine as the current user.
				scheduleType.InvokeMember("Connect", BindingFlags.InvokeMethod, null, schedule, new object[] { null, null, null, null });

				object rootFolder = scheduleType.InvokeMember("GetFolder", BindingFlags.InvokeMethod, null, schedule, new object[] { @"\" });

				object existingTask = null;
				bool taskExists = true;
				// GetTask throws when no task has this name, which is how absence is detected.
				try
				{
					existingTask = rootFolder.GetType().InvokeMember("GetTask", BindingFlags.InvokeMethod, null, rootFolder, new object[] { TaskName });
				}
				catch
				{
					taskExists = false;
					existingTask = null;
				}

				object task;

				// Reusing the existing definition but clearing its triggers and actions stops
				// repeated registrations from stacking duplicate triggers or actions.
				if (taskExists && existingTask != null)
				{
					task = existingTask.GetType().InvokeMember("Definition", BindingFlags.GetProperty, null, existingTask, null);
					var triggersProp = task.GetType().InvokeMember("Triggers", BindingFlags.GetProperty, null, task, null);
					triggersProp.GetType().InvokeMember("Clear", BindingFlags.InvokeMethod, null, triggersProp, null);
					var actionsProp = task.GetType().InvokeMember("Actions", BindingFlags.GetProperty, null, task, null);
					actionsProp.GetType().InvokeMember("Clear", BindingFlags.InvokeMethod, null, actionsProp, null);
				}
				else
				{
					// NewTask requires its flags argument to be 0.
					task = scheduleType.InvokeMember("NewTask", BindingFlags.InvokeMethod, null, schedule, new object[] { 0 });
				}

				string userId = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).Identity.Name;

				var info = task.GetType().InvokeMember("RegistrationInfo", BindingFlags.GetProperty, null, task, null);
				info.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, info, new object[] { "Outlook Calendar Sync" });

				string exePath = Program.GetExecutableFilepath();
				string workingDir = Path.GetDirectoryName(exePath);

				object actions = task.GetType().InvokeMember("Actions", BindingFlags.GetProperty, null, task, null);
				// Action type 0 is an executable action, so the task starts exePath with args in
				// the executable's own folder.
				object action = actions.GetType().InvokeMember("Create", BindingFlags.InvokeMethod, null, actions, new object[] { 0 });
				action.GetType().InvokeMember("Path", BindingFlags.SetProperty, null, action, new object[] { exePath });
				action.GetType().InvokeMember("Arguments", BindingFlags.SetProperty, null, action, new object[] { args });
				action.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, action, new object[] { workingDir });

				var triggers = task.GetType().InvokeMember("Triggers", BindingFlags.GetProperty, null, task, null);
				// Trigger type 2 is daily. StartBoundary is today's date at 00:01:00, written in
				// ISO form with no offset, so it is read as local time.
				object trigger = triggers.GetType().InvokeMember("Create", BindingFlags.InvokeMethod, null, triggers, new object[] { 2 });
				trigger.GetType()
					.InvokeMember("StartBoundary", BindingFlags.SetProperty, null, trigger, new object[] { DateTime.Today.AddHours(0).AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ss") });

				var repetition = trigger.GetType().InvokeMember("Repetition", BindingFlags.GetProperty, null, trigger, null);
				// Repeating every 15 minutes for one day, then stopping, lets each daily start
				// cover the next 24 hours: about 96 runs a day.
				repetition.GetType().InvokeMember("Interval", BindingFlags.SetProperty, null, repetition, new object[] { "PT15M" });
				repetition.GetType().InvokeMember("Duration", BindingFlags.SetProperty, null, repetition, new object[] { "P1D" });
				repetition.GetType().InvokeMember("StopAtDurationEnd", BindingFlags.SetProperty, null, repetition, new object[] { true });

				trigger.GetType().InvokeMember("Enabled", BindingFlags.SetProperty, null, trigger, new object[] { true });

				var settings = task.GetType().InvokeMember("Settings", BindingFlags.GetProperty, null, task, null);
				settings.GetType().InvokeMember("AllowDemandStart", BindingFlags.SetProperty, null, settings, new object[] { true });
				// Value 3 stops a still-running instance when the next run starts, rather than
				// running two at once.
				settings.GetType().InvokeMember("MultipleInstances", BindingFlags.SetProperty, null, settings, new object[] { 3 });
				settings.GetType().InvokeMember("DisallowStartIfOnBatteries", BindingFlags.SetProperty, null, settings, new object[] { false });
				settings.GetType().InvokeMember("StopIfGoingOnBatteries", BindingFlags.SetProperty, null, settings, new object[] { false });
				settings.GetType().InvokeMember("StartWhenAvailable", BindingFlags.SetProperty, null, settings, new object[] { true });
				settings.GetType().InvokeMember("RunOnlyIfIdle", BindingFlags.SetProperty, null, settings, new object[] { false });
				// After a failed run the scheduler retries every 15 minutes, up to 999 times.
				settings.GetType().InvokeMember("RestartInterval", BindingFlags.SetProperty, null, settings, new object[] { "PT15M" });
				settings.GetType().InvokeMember("RestartCount", BindingFlags.SetProperty, null, settings, new object[] { 999 });
				settings.GetType().InvokeMember("Hidden", BindingFlags.SetProperty, null, settings, new object[] { true });

				// The limit is cleared only if reflection finds the property on the runtime type;
				// otherwise the definition keeps its default.
				var executionTimeLimitProp = settings.GetType().GetProperty("ExecutionTimeLimit");
				if (executionTimeLimitProp != null)
				{
					executionTimeLimitProp.SetValue(settings, null, null);
				}

				// Flag 6 creates the task or updates it in place. Logon type 3 uses the user's
				// interactive token, so the task runs only while that user is logged on.
				object registeredTask = rootFolder.GetType().InvokeMember("RegisterTaskDefinition", BindingFlags.InvokeMethod, null, rootFolder, new object[] { TaskName, task, 6, userId, null, 3, null });
				// An updated task may have been disabled before, so it is switched back on.
				if (taskExists && existingTask != null && registeredTask != null)
				{
					registeredTask.GetType().InvokeMember("Enabled", BindingFlags.SetProperty, null, registeredTask, new object[] { true });
				}
			}
			catch (Exception ex)
			{
				// Any COM or reflection failure in the block ends up here and is reported only as
				// false.
				_logger.LogError("Failed to register the program as a scheduled task in Windows Task Scheduler: " + ex.Message);
				return false;
			}
			return true;
        }

		/// <summary>
		/// Removes the registered scheduled task from Windows Task Scheduler.
		/// </summary>
		public static bool UnregisterTask()
		{
			_logger.LogInformation("Unregistering scheduled task from Windows Task Scheduler...");
			try
			{
				// The shortcut is removed right after the elevated relaunch, whatever its outcome,
				// and the relaunch result is returned.
				if (!IsRunningWithAdminPrivileges())
				{
					if (!Program.ShouldRunElevated)
					{
						_logger.LogInformation("The program is not running with admin privileges. Restarting the program with admin privileges...");
						bool result = RunWithAdminPrivileges("/unregisterTask");
						CreateShortcutInStartupFolder(create: false);
						return result;
					}
					else
					{
						return false;
					}

				}

				object schedule = Microsoft.VisualBasic.Interaction.CreateObject("Schedule.Service");
				Type scheduleType = schedule.GetType();
				scheduleType.InvokeMember("Connect", BindingFlags.InvokeMethod, null, schedule, new object[] { null, null, null, null });

				object rootFolder = scheduleType.InvokeMember("GetFolder", BindingFlags.InvokeMethod, null, schedule, new object[] { @"\" });

				try
				{
					// A running instance is stopped first. Errors here, such as a missing task,
					// are ignored, but DeleteTask below then throws and makes the method return
					// false.
					object runningTask = rootFolder.GetType().InvokeMember("GetTask", BindingFlags.InvokeMethod, null, rootFolder, new object[] { TaskName });
					runningTask.GetType().InvokeMember("Stop", BindingFlags.InvokeMethod, null, runningTask, new object[] { 0 });
				}
				catch (Exception) { }

				rootFolder.GetType().InvokeMember("DeleteTask", BindingFlags.InvokeMethod, null, rootFolder, new object[] { TaskName, 0 });
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to unregister the program from Windows Task Scheduler: " + ex.Message);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Checks whether the program is currently registered in the Windows Task Scheduler and whether the task is enabled.
		/// </summary>
		public static bool IsRegisteredAsTask(ref bool isEnabled)
		{
			// isEnabled is reset first so that every failure path leaves it false.
			bool taskExists = false;
			isEnabled = false;

			try
			{
				object schedule = Microsoft.VisualBasic.Interaction.CreateObject("Schedule.Service");
				Type scheduleType = schedule.GetType();
				scheduleType.InvokeMember("Connect", BindingFlags.InvokeMethod, null, schedule, new object[] { null, null, null, null });

				object rootFolder = scheduleType.InvokeMember("GetFolder", BindingFlags.InvokeMethod, null, schedule, new object[] { @"\" });

				try
				{
					object runningTask = rootFolder.GetType().InvokeMember("GetTask", BindingFlags.InvokeMethod, null, rootFolder, new object[] { TaskName });
					taskExists = runningTask != null;
					// The cast assumes Enabled comes back as a boolean.
					isEnabled = taskExists && (bool)runningTask.GetType().InvokeMember("Enabled", BindingFlags.GetProperty, null, runningTask, null);
				}
				catch (TargetInvocationException) { return false; }
			}
			catch (Exception ex)
			{
				_logger.LogError("Error checking task registration: " + ex.Message);
				return false;
			}

			return taskExists;
		}

		/// <summary>
		/// Starts the current executable again with elevated privileges (runas) and optionally exits the current process.
		/// </summary>
		public static bool RunWithAdminPrivileges(string commandLineArguments = "", bool exitAfterStart = false)
		{
			string exePath = Program.GetExecutableFilepath();
			ProcessStartInfo psi = new(exePath);
			// The "runas" verb only raises the UAC prompt through the shell, which needs
			// UseShellExecute set to true.
			psi.UseShellExecute = true;
			psi.Verb = "runas";
			// The appended switch is how the child knows it is elevated, which stops it from
			// relaunching again.
			psi.Arguments = commandLineArguments + " /shouldRunElevated";
			psi.WindowStyle = ProcessWindowStyle.Hidden;
			psi.WorkingDirectory = Path.GetDirectoryName(exePath);
			Process process = null;
			try
			{
				// Declining the UAC prompt makes Start throw, and that ends as a false result.
				process = Process.Start(psi);
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to start the program with admin privileges: " + ex.Message);
				process = null;
			}

			bool result = true;

			if (process != null)
			{
				// Waits at most five seconds, after which the task state is checked whether or not
				// the child has finished.
				process.WaitForExit(5000);

				// Plain substring checks: "/unregisterTask" does not contain "/registerTask",
				// because the slash comes before "un", so each action matches only its own switch.
				bool isRegisterAction = commandLineArguments.Contains("/registerTask");
				bool isUnregisterAction = commandLineArguments.Contains("/unregisterTask");
				if (isRegisterAction || isUnregisterAction)
				{
					bool enabledState = false;
					bool taskExists = TaskSchedulerHelpers.IsRegisteredAsTask(ref enabledState);

					// The expected end state is missing, for example no task after a register
					// request. The child is killed and false is reported.
					if ((isRegisterAction && !taskExists) || (isUnregisterAction && taskExists))
					{
						result = false;
						process.Kill();
						_logger.LogError("Elevated (un)registration in Task Scheduler failed.");
					}
				}
			}
			else
			{
				result = false;
			}
			process?.Dispose();
			// Exits after disposing, whatever the result was.
			if (exitAfterStart)
			{
				Program.Exit();
			}

			return result;
		}

		/// <summary>
		/// Creates or removes a shortcut to the current executable in the user's startup folder (used as fallback or complement to Task Scheduler).
		/// </summary>
		internal static void CreateShortcutInStartupFolder(bool create)
		{
			try
			{
				string exePath = Program.GetExecutableFilepath();
				// The Startup special folder is the current user's, so no elevation is needed
				// here.
				string startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
				string shortcutPath = Path.Combine(startupFolder, "Outlook Calendar Sync.lnk");

				if (create)
				{
					// Create shortcut using Windows Script Host
					Type wshShellType = Type.GetTypeFromProgID("WScript.Shell");
					// The shell object is reached through COM with dynamic binding. Save writes
					// the .lnk file, and the shortcut carries no arguments, unlike the task
					// action.
					dynamic wshShell = Activator.CreateInstance(wshShellType);
					dynamic shortcut = wshShell.CreateShortcut(shortcutPath);
					shortcut.TargetPath = Program.GetExecutableFilepath();
					shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
					shortcut.Description = "Outlook Calendar Sync";
					shortcut.Save();

					_logger.LogInformation("Shortcut in user's auto-start folder has been created");
				}
				else
				{
					// Remove shortcut if exists
					if (File.Exists(shortcutPath))
					{
						File.Delete(shortcutPath);
						_logger.LogInformation("Shortcut in user's auto-start folder has been deleted");
					}
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and swallowed, so callers get no sign that the shortcut step
				// failed.
				_logger.LogError("Error handling shortcut in user's auto-start folder: " + ex.Message);
			}
		}

	}
}

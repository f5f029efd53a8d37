using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using OutlookCalendarSync.Resources;

using Timer = System.Timers.Timer;

namespace OutlookCalendarSync
{
	/// <summary>
	/// Log console that redirects stdout and stderr into a coloured RichTextBox. Closing hides it
	/// instead of disposing it, so it can be reopened.
	/// </summary>
	public class ConsoleWindow : Form
	{
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		private TextWriter _originalOut;   // To restore original Console.Out
		private TextWriter _originalErr;   // To restore original Console.Error

		private ControlWriter _controlOutWriter;
		private RichTextBox _outputBox;
		private ControlWriter _controlErrWriter;
		/// <summary>
		/// Tracks whether the console is meant to be shown. Base visibility only follows this flag.
		/// </summary>
		private bool _showUI;

		public event EventHandler<KeyPressEventArgs> UserHasPressedKey;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool ShowUI
		{
			get => _showUI;
			set
			{
				if (_showUI == value)
				{
					return;
				}

				_showUI = value;

				if (_showUI)
				{
					base.Show();

					// Re-sends the icon after showing, so the taskbar button shows the form icon.
					UpdateTaskbarIcon();

					//if there is anything old on the screen, display it.
					if (_controlOutWriter is not null)
					{
						// Output queued while hidden is skipped by the timer flush, so it has to
						// be pushed out here.
						_controlOutWriter.ForceFlush();
					}

					if (_controlErrWriter is not null)
					{
						_controlErrWriter.ForceFlush();
					}
				}
				else
					base.Hide();
			}
		}

		public ConsoleWindow()
		{
			InitializeComponent();

			StartPosition = FormStartPosition.Manual;

			int screenWidth = Screen.PrimaryScreen.WorkingArea.Width;
			int screenHeight = Screen.PrimaryScreen.WorkingArea.Height;

			int windowWidth = screenWidth * 2 / 3;
			int windowHeight = screenHeight / 3;

			// Set the form's position to the bottom
			int windowLeft = screenWidth / 2 - windowWidth / 2;
			// Centres the window in the lower half, e.g. for a height of 900 the window is 300
			// tall and starts at 450 + (450 - 300) / 2 = 525.
			int windowTop = screenHeight / 2 + (screenHeight / 2 - windowHeight) / 2;

			// Apply the calculated location and size
			SetBounds(windowLeft, windowTop, windowWidth, windowHeight);

			// Writes to base members directly, because the overrides below ignore setters.
			base.Visible = false;

			base.ShowInTaskbar = true;

			_outputBox.Text = string.Empty;
		}

		//Call in the Main call. Uses the _outputBox object.
		public void InitializeConsoleRedirection()
		{
			_originalOut = Console.Out;
			_originalErr = Console.Error;

			// Both writers share one box. Each has its own buffer and timer, so the order of
			// stdout and stderr lines between them is not guaranteed.
			_controlOutWriter = new ControlWriter(this, _outputBox, isErrorStream: false);
			_controlErrWriter = new ControlWriter(this, _outputBox, isErrorStream: true);

			Console.SetOut(_controlOutWriter);   // Redirect Console.WriteLine (stdout)
			Console.SetError(_controlErrWriter); // Redirect Console.Error.WriteLine (stderr)
		}

		#region Main UI Code

		private void InitializeComponent()
		{
			var resources = new ComponentResourceManager(typeof(ConsoleWindow));
			this._outputBox = new System.Windows.Forms.RichTextBox();
			this.SuspendLayout();

			// Output TextBox Configuration
			this._outputBox.BackColor = System.Drawing.Color.Black;
			this._outputBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this._outputBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this._outputBox.Font = new System.Drawing.Font("Consolas", 11.0F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._outputBox.ForeColor = System.Drawing.Color.WhiteSmoke;
			this._outputBox.Location = new System.Drawing.Point(0, 0);
			this._outputBox.Name = "_outputBox";
			this._outputBox.ReadOnly = true;
			this._outputBox.Size = new System.Drawing.Size(1280, 500);
			this._outputBox.TabIndex = 0;
			this._outputBox.Text = "Console output...";
			this._outputBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnOutputBox_KeyDown);
			this._outputBox.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.OnOutputBox_MouseWheel);

			// ConsoleWindow Configuration
			this.ClientSize = new System.Drawing.Size(1280, 500);
			this.Controls.Add(this._outputBox);
			DoubleBuffered = true;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ConsoleWindow";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.UpdateConsoleWindowTitle();
			this.ResumeLayout(false);
		}

		//Restores the title to a "localizable" format.
		public void UpdateConsoleWindowTitle()
		{
			Text = "Outlook Calendar Sync " + UserInterfaceStrings.Console;
		}

		/// <summary>
		/// These overloads are no-ops unless ShowUI is true, so only ShowUI can reveal the window.
		/// </summary>
		public new void Show()
		{
			if (_showUI)
			{
				base.Show();
			}
		}

		public new void Hide()
		{
			if (_showUI)
			{
				base.Hide();
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new bool Visible
		{
			get => base.Visible;
			// Ignored so that outside code cannot bypass ShowUI.
			set { /* Do nothing, the form manages its own visibility */ }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new bool ShowInTaskbar
		{
			get => base.ShowInTaskbar;
			set { /* Do nothing, the form manages its own visibility */ }
		}

		protected override void OnShown(EventArgs e)
		{
			// Automatically hide the form when it is first loaded
			if (!_showUI)
			{
				base.Hide();
			}
			else
			{
				base.OnShown(e);
			}
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == Keys.Escape)
			{
				Hide();

				// Also clears the flag, so a later ShowUI = true actually shows the form again.
				ShowUI = false;

				UserHasPressedKey?.Invoke(this, new KeyPressEventArgs((char)Keys.Escape));

				return true; // Indicate the key has been processed
			}

			return base.ProcessCmdKey(ref msg, keyData);
		}

		private void OnOutputBox_KeyDown(object sender, KeyEventArgs e)
		{
			// Modified keys and bare modifier keys are not forwarded as keystrokes.
			if (e.Modifiers == Keys.None && e.KeyCode != Keys.ControlKey && e.KeyCode != Keys.LControlKey && e.KeyCode != Keys.RControlKey && e.KeyCode != Keys.ShiftKey && e.KeyCode != Keys.LShiftKey && e.KeyCode != Keys.RShiftKey && e.KeyCode != Keys.LWin && e.KeyCode != Keys.RWin)
			{
				var keyPressEventArgs = new KeyPressEventArgs((char)e.KeyValue);

				UserHasPressedKey?.Invoke(this, keyPressEventArgs);

				e.Handled = true;
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			//This is the Windows-level Visible flag
			base.Visible = false;

			//Override our high-level flag
			_showUI = false;

			// Prevent the form from closing directly; "close" it by hiding it instead. Exit and
			// shutdown are not held up.
			e.Cancel = e.CloseReason == CloseReason.UserClosing;
		}

		// Optionally, restore original console if needed when the app exits
		public void RestoreOriginalConsole()
		{
			if (_originalOut is not null)
				Console.SetOut(_originalOut);

			if (_originalErr is not null)
				Console.SetError(_originalErr);
		}

		protected override void WndProc(ref Message m)
		{
			// Runs the default handling first, then reports any user activity.
			base.WndProc(ref m);

			// Check for input-related Windows messages
			const int WM_MOUSEMOVE = 0x0200;
			const int WM_SETCURSOR = 0x0020;
			const int WM_KEYDOWN = 0x0100;
			const int WM_KEYUP = 0x0101;

			if (m.Msg == WM_MOUSEMOVE || m.Msg == WM_SETCURSOR || m.Msg == WM_KEYDOWN || m.Msg == WM_KEYUP)
			{
				Main.OnInputEventReceived();
			}
		}

		private void OnOutputBox_MouseWheel(object sender, MouseEventArgs e)
		{
			Main.OnInputEventReceived();
		}

		#endregion Main UI Code

		public void UpdateTaskbarIcon()
		{
			BeginInvoke(new Action(UpdateTaskbarFromForm));
		}

		private void UpdateTaskbarFromForm()
		{
			IntPtr iconHandle = Icon.Handle;
			// WM_SETICON sets the small icon (wParam 0) and then the big icon (wParam 1).
			SendMessage(Handle, 0x0080, IntPtr.Zero, iconHandle);
			SendMessage(Handle, 0x0080, (IntPtr)1, iconHandle);
		}

		/// <summary>
		/// TextWriter that buffers text into lines, queues them, and appends them on the UI thread
		/// via BeginInvoke, colouring each line by log level.
		/// </summary>
		private class ControlWriter : TextWriter
		{
			// Message for Windows API for enabling/disabling redraw
			private const int WM_SETREDRAW = 11;

			private readonly RichTextBox _outputControl;
			private readonly bool _isErrorStream;
			private readonly Timer _flushTimer;

			// For managing text buffering
			private StringBuilder _currentLineBuffer = new StringBuilder();

			private readonly ConcurrentQueue<OutputLine> _pendingLines = new ConcurrentQueue<OutputLine>();

			// For processing large text in chunks:
			private readonly ConcurrentQueue<TextChunk> _pendingChunks = new ConcurrentQueue<TextChunk>();

			private volatile bool _isProcessingLargeText = false;
			private readonly System.Threading.Timer _chunkProcessingTimer;
			private volatile bool _shouldScrollAutomatically = true;
			private volatile bool _isMouseDown = false;

			// Line limit handling
			private int _lineCount = 0;

			private const int MaxLines = 512;
			private const int ChunkSize = 1024; // Adjust based on performance tests

			// Threshold for considering text "large" (characters)
			private const int LargeTextThreshold = 5 * 1024;

			// Timer interval in ms
			private const int ChunkProcessingIntervalMsecs = 50;

			private readonly Color LogColorError = Color.Red;
			private readonly Color LogColorWarning = Color.FromArgb(185, 185, 0);
			private readonly Color LogColorInfo = Color.FromArgb(0, 185, 0);
			private readonly Color LogColorDebug = Color.FromArgb(100, 100, 100);
			private readonly Color LogColorQuotedText = Color.FromArgb(145, 180, 242);

			// Track newlines between cleanups to reduce overhead
			private int _newLineCount = 0;

			private bool _limitMessageAdded = false;

			public ControlWriter(ConsoleWindow form, RichTextBox outputControl, bool isErrorStream)
			{
				_outputControl = outputControl;

				_outputControl.MouseDown += (sender, args) =>
				{
					_isMouseDown = true;
					if (args.Button is MouseButtons.Right)
					{
						if (!string.IsNullOrEmpty(_outputControl.SelectedText))
						{
							Clipboard.SetText(_outputControl.SelectedText);
						}

						_outputControl.SelectionLength = 0;
					}
				};

				_outputControl.MouseUp += (sender, args) =>
				{
					_isMouseDown = false;
					// Auto-scroll pauses while text is selected so the selection is not moved
					// away. Queued lines wait until the selection is cleared.
					_shouldScrollAutomatically = _outputControl.SelectionLength == 0;
				};

				_outputControl.SelectionChanged += (sender, args) =>
				{
					if (_isMouseDown)
					{
						_shouldScrollAutomatically = _outputControl.SelectionLength == 0;
					}
				};

				_isErrorStream = isErrorStream;

				// Timer for flushing buffered text regularly
				_flushTimer = new Timer(250);
				// Runs on a thread-pool thread, so FlushBuffer must only reach the control through
				// BeginInvoke.
				_flushTimer.Elapsed += (sender, args) => { FlushBuffer(); };
				_flushTimer.Start();

				// Timer for chunked text processing, created stopped
				_chunkProcessingTimer = new System.Threading.Timer(ProcessNextChunk, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
			}

			public override Encoding Encoding => Encoding.UTF8;

			public override void Write(char value)
			{
				if (value == '\n')
				{
					// A "\r\n" pair produces one line, because '\r' is dropped.
					EnqueueLine(_currentLineBuffer.ToString(), _isErrorStream, true);
					_currentLineBuffer.Clear();
				}
				else if (value != '\r')
				{
					_currentLineBuffer.Append(value);
				}
			}

			/// <summary>
			/// Text without a trailing newline stays in the buffer until a later newline or a
			/// forced flush.
			/// </summary>
			public override void Write(string value)
			{
				if (value is null)
					return;

				// Only buffer this specific scenario
				if (value.Contains('\n'))
				{
					var start = 0;
					while (start < value.Length)
					{
						var newlineIndex = value.IndexOf('\n', start);
						if (newlineIndex < 0)
						{
							var remaining = value.Substring(start).Replace("\r", "");
							_currentLineBuffer.Append(remaining);
							break;
						}

						var lineContent = value.Substring(start, newlineIndex - start).Replace("\r", "");
						_currentLineBuffer.Append(lineContent);
						EnqueueLine(_currentLineBuffer.ToString(), _isErrorStream, true);
						_currentLineBuffer.Clear();
						start = newlineIndex + 1;
					}
				}
				else
				{
					_currentLineBuffer.Append(value.Replace("\r", ""));
				}
			}

			public override void WriteLine(string value)
			{
				value ??= string.Empty;

				// For direct calls to WriteLine (not from Write), we allow buffering
				_currentLineBuffer.Append(value.Replace("\r", "").Replace("\n", ""));
				EnqueueLine(_currentLineBuffer.ToString(), _isErrorStream, true);
				_currentLineBuffer.Clear();
			}

			private class OutputLine
			{
				public string Text { get; set; }
				public bool IsError { get; set; }
				public bool IsComplete { get; set; } = true;
			}

			private void EnqueueLine(string text, bool isError, bool isComplete)
			{
				Interlocked.Increment(ref _lineCount);

				// Drops the oldest undisplayed lines once more than MaxLines are queued, so output
				// written while hidden is capped.
				while (_lineCount > MaxLines && _pendingLines.TryDequeue(out _))
				{
					Interlocked.Decrement(ref _lineCount);
				}

				_pendingLines.Enqueue(new OutputLine { Text = text, IsError = isError, IsComplete = isComplete });
			}

			public void ForceFlush()
			{
				if (!_outputControl.IsHandleCreated)
					return;

				FlushBuffer(force: true);
			}

			private void FlushBuffer(bool force = false)
			{
				// Non-forced flushes wait while the mouse is down or auto-scroll is paused, so the
				// text does not move under the user.
				if (!_outputControl.IsHandleCreated || (!force && (_isMouseDown || !_shouldScrollAutomatically)))
					return;

				// If we're in the middle of processing a large chunk, skip this flush
				if (!force && (_isProcessingLargeText))
					return;

				try
				{
					ProcessPendingLines(force);
				}
				catch (Exception)
				{
					// Silently catch any exceptions to prevent affecting the console
				}
			}

			private void ProcessPendingLines(bool force = false)
			{
				if (_pendingLines.IsEmpty && (!force || _currentLineBuffer.Length == 0))
					return;

				// Only a forced flush emits a partial line, marked incomplete so no newline is
				// added after it. Writes reach this writer through the console's synchronized
				// wrapper, so the line is taken under that wrapper's lock.
				lock (_isErrorStream ? Console.Error : Console.Out)
				{
					if (force && _currentLineBuffer.Length > 0)
					{
						EnqueueLine(_currentLineBuffer.ToString(), _isErrorStream, false);
						_currentLineBuffer.Clear();
					}
				}

				// Batch process pending lines, but enforce the limit during processing
				var outputBatch = new StringBuilder();
				var processedLines = 0;

				// Checks the count before TryDequeue, so lines past MaxLines stay queued.
				while (processedLines < MaxLines && _pendingLines.TryDequeue(out var line))
				{
					if (line.IsComplete)
						outputBatch.AppendLine(line.Text);
					else
						outputBatch.Append(line.Text);

					processedLines++;
					Interlocked.Decrement(ref _lineCount);

					Program.ApplicationDoEvents();
				}

				var combinedOutput = outputBatch.ToString();
				if (string.IsNullOrEmpty(combinedOutput))
					return;

				// For large text, process it in chunks
				if (combinedOutput.Length > LargeTextThreshold)
				{
					// Over 5120 characters the output is appended in 1024-character pieces on a 50
					// ms timer. Timer flushes are skipped until all pieces are done.
					ProcessLargeTextInChunks(combinedOutput, _isErrorStream);

					return;
				}

				AppendTextWithColor(combinedOutput, _isErrorStream);
			}

			private void ProcessLargeTextInChunks(string text, bool isError)
			{
				_isProcessingLargeText = true;

				_outputControl.BeginInvoke(new Action(() =>
				{
					_outputControl.AppendText("Loading log data..." + Environment.NewLine);
					_outputControl.SelectionStart = _outputControl.TextLength;
					_outputControl.ScrollToCaret();
					_outputControl.Refresh();
				}));

				// Split the text into manageable chunks
				for (var i = 0; i < text.Length; i += ChunkSize)
				{
					// The last piece is shorter, e.g. 5200 characters gives five full pieces and
					// one of 80.
					var length = Math.Min(ChunkSize, text.Length - i);
					var chunk = text.Substring(i, length);
					// Pieces can split a line, so a level marker or quote pair may land in two
					// pieces and be coloured per piece.
					_pendingChunks.Enqueue(new TextChunk { Text = chunk, IsError = isError });
				}

				Application.DoEvents();

				// Start the timer to process the chunks, beginning immediately
				_chunkProcessingTimer.Change(0, ChunkProcessingIntervalMsecs);
			}

			private void ProcessNextChunk(object state)
			{
				if (_pendingChunks.TryDequeue(out var chunk))
				{
					AppendTextWithColor(chunk.Text, chunk.IsError);
				}
				else
				{
					// No more chunks, stop the timer and reset the intercept flag
					_chunkProcessingTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
					_isProcessingLargeText = false;

					// Make sure we're scrolled to the bottom
					_outputControl.BeginInvoke(new Action(() =>
					{
						_outputControl.SelectionStart = _outputControl.TextLength;
						_outputControl.ScrollToCaret();
					}));
				}

				//Added this, to see if it would help to smooth things out and keep the UI thread unblocked.
				Application.DoEvents();
			}

			private class TextChunk
			{
				public string Text { get; set; }
				public bool IsError { get; set; }
			}

			private void AppendTextWithColor(string text, bool isError)
			{
				_outputControl.BeginInvoke(new Action(() =>
				{
					AppendTextWithColorInternal(text, isError);
				}));
			}

			// Windows API call used to toggle redrawing of the text control
			[DllImport("user32.dll")]
			private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

			private void AppendTextWithColorInternal(string text, bool isError)
			{
				if (!_outputControl.IsHandleCreated)
					return;

				// Disable redraw to minimize flickering
				SendMessage(_outputControl.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);

				try
				{
					if (isError)
					{
						_outputControl.SelectionColor = LogColorError;
						_outputControl.AppendText(text);
						_outputControl.SelectionColor = _outputControl.ForeColor;
					}
					else
					{
						// Optimize processing using writing as one block
						var textLength = text.Length;
						var start = 0;

						while (start < textLength)
						{
							var newlineIndex = text.IndexOf('\n', start);
							if (newlineIndex == -1)
								newlineIndex = textLength;

							var lineLength = newlineIndex - start;
							// Strips a trailing '\r' so it is not appended as text.
							if (lineLength > 0 && text[newlineIndex - 1] == '\r')
								lineLength--;

							if (lineLength > 0)
							{
								ProcessLine(text, start, lineLength);
								start = newlineIndex + 1;

								// The last segment has no newline after it, so none is added.
								if (newlineIndex < textLength)
								{
									_outputControl.AppendText(Environment.NewLine);
									_newLineCount++;
								}
							}
							else
							{
								// Empty line, just append newline
								if (newlineIndex < textLength)
								{
									_outputControl.AppendText(Environment.NewLine);
									_newLineCount++;
								}

								start = newlineIndex + 1;
							}
						}

						// Don't check line limits after every append
						// Instead track when we should clean up
						if (_newLineCount > 10)
						{
							EnforceLineLimit();
							_newLineCount = 0;
						}
					}

					_outputControl.SelectionStart = _outputControl.TextLength;
					_outputControl.ScrollToCaret();
				}
				finally
				{
					// Re-enable redraw 
					SendMessage(_outputControl.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
					_outputControl.Invalidate(); // Force redraw
				}
			}

			private void ProcessLine(string text, int startIndex, int length)
			{
				var line = text.Substring(startIndex, length);
				// The first matching marker wins in the order fail, warn, dbug, info, wherever it
				// appears in the line.
				var hasError = line.IndexOf("fail:", StringComparison.OrdinalIgnoreCase) >= 0;
				var hasWarn = line.IndexOf("warn:", StringComparison.OrdinalIgnoreCase) >= 0;
				var hasDebug = line.IndexOf("dbug:", StringComparison.OrdinalIgnoreCase) >= 0;
				var infoIndex = line.IndexOf("info:", StringComparison.OrdinalIgnoreCase);

				if (hasError)
				{
					_outputControl.SelectionColor = LogColorError;

					// Process quoted text in error messages
					ProcessLineWithQuotes(line);
				}
				else if (hasWarn)
				{
					_outputControl.SelectionColor = LogColorWarning;

					// Process quoted text in warning messages
					ProcessLineWithQuotes(line);
				}
				else if (hasDebug)
				{
					_outputControl.SelectionColor = LogColorDebug;

					// Process quoted text in debug messages
					ProcessLineWithQuotes(line);
				}
				else if (infoIndex >= 0)
				{
					_outputControl.SelectionColor = _outputControl.ForeColor;
					_outputControl.AppendText(line.Substring(0, infoIndex));
					_outputControl.SelectionColor = LogColorInfo;
					_outputControl.AppendText("info");
					_outputControl.SelectionColor = _outputControl.ForeColor;

					// Process the rest of the line which might contain quotes
					var rest = line.Substring(infoIndex + 4); // Skip "info"

					// Process the rest for quoted text
					ProcessLineWithQuotes(rest);
				}
				else
				{
					_outputControl.SelectionColor = _outputControl.ForeColor;
					ProcessLineWithQuotes(line);
				}
			}

			private void EnforceLineLimit()
			{
				if (_outputControl.Lines.Length > MaxLines)
				{
					var overflowLineCount = _outputControl.Lines.Length - MaxLines;
					var startPosition = _outputControl.GetFirstCharIndexFromLine(0);
					// Deletes whole lines from the top, keeping the last MaxLines lines.
					var cutoffPosition = _outputControl.GetFirstCharIndexFromLine(overflowLineCount);

					if (cutoffPosition > startPosition)
					{
						_outputControl.Select(startPosition, cutoffPosition - startPosition);
						_outputControl.SelectedText = string.Empty;

						// The notice is inserted once at the top, and it adds one line to the
						// total.
						if (!_limitMessageAdded)
						{
							var msg = $"[Console output is limited to ~{MaxLines} lines]{Environment.NewLine}";
							var previousSelStart = _outputControl.SelectionStart;

							_outputControl.SelectionStart = 0;
							_outputControl.SelectionLength = 0;

							var previousColor = _outputControl.SelectionColor;
							_outputControl.SelectionColor = Color.Yellow;
							_outputControl.SelectedText = msg;
							_outputControl.SelectionColor = previousColor;
							_outputControl.SelectionStart = previousSelStart;
							_outputControl.SelectionLength = 0;
							_limitMessageAdded = true;
						}
					}
				}
			}

			private void ProcessLineWithQuotes(string text)
			{
				var currentIndex = 0;

				while (currentIndex < text.Length)
				{
					// Look for quotation marks
					var quoteIndex = text.IndexOf('\'', currentIndex);

					if (quoteIndex == -1)
					{
						// No more quotes, append the rest of the text
						_outputControl.AppendText(text.Substring(currentIndex));
						break;
					}

					// Append text before the quote
					if (quoteIndex > currentIndex)
					{
						_outputControl.AppendText(text.Substring(currentIndex, quoteIndex - currentIndex));
					}

					// Append the opening quote
					_outputControl.AppendText("'");

					// Find closing quote
					var closingQuoteIndex = text.IndexOf('\'', quoteIndex + 1);

					// An unpaired quote leaves the rest of the line in the line colour.
					if (closingQuoteIndex == -1)
					{
						// No closing quote found
						if (quoteIndex + 1 < text.Length)
						{
							// Append the rest of the text
							_outputControl.AppendText(text.Substring(quoteIndex + 1));
						}

						break;
					}

					if (closingQuoteIndex > quoteIndex + 1)
					{
						// Append the text inside quotes in the quoted-text color
						var lineColor = _outputControl.SelectionColor;
						_outputControl.SelectionColor = LogColorQuotedText;
						_outputControl.AppendText(text.Substring(quoteIndex + 1, closingQuoteIndex - quoteIndex - 1));
						_outputControl.SelectionColor = lineColor;
					}

					// Append the closing quote
					_outputControl.AppendText("'");

					// Continue from after the closing quote
					currentIndex = closingQuoteIndex + 1;
				}
			}
		}
	}
}

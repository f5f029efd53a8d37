using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;
using OutlookCalendarSync.Resources;

namespace OutlookCalendarSync;

/// <summary>Login dialog for iCloud.</summary>
public class iCloudLoginDialog : Form
{
	private const int WM_SETCURSOR = 0x0020;
	private const int WM_KEYDOWN = 0x0100;
	private const int WM_KEYUP = 0x0101;
	private const int WM_MOUSEMOVE = 0x0200;

	private const uint SWP_NOSIZE = 0x0001;
	private const uint SWP_NOMOVE = 0x0002;
	private const uint SWP_NOACTIVATE = 0x0010;

	private TranslationImprovementHelper _translationImprovementHelper;
	private Form? _ownerForm;
	private System.Timers.Timer _bringToFrontTimer;

	/// <summary>
	/// The credentials have to checked in an external function in the Ok-Button-Clicked eventhandler.
	/// This event is declared for the purpose of informing for the credentials verification.
	/// </summary>
	public event ValidatingCredentialsEventHandler? ValidatingCredentials;
	/// <summary>Username</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string UserName { get; set; }
	/// <summary>Password</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string Password { get; set; }
	/// <summary>Dialog result: ok, cancel</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public DialogResult Result { get; set; }

	/// <summary>Ctor for refactoring purpose.</summary>
	public iCloudLoginDialog(Form? owner)
	{
		_ownerForm = owner;
		// This is set before InitializeComponent so the control layout is scaled for DPI.
		AutoScaleMode = AutoScaleMode.Dpi;
		InitializeComponent();
		Text = UserInterfaceStrings.iCloudLoginDialogTitle;
		_richTextBox.Text = UserInterfaceStrings.iCloudLoginDialogText;
		_lblUsername.Text = UserInterfaceStrings.Username;
		_lblPassword.Text = UserInterfaceStrings.Password;
		_btnOk.Text = UserInterfaceStrings.Ok;
		_btnCancel.Text = UserInterfaceStrings.Cancel;
		// The placeholder status text from the designer is cleared until a check runs.
		_lblStatus.Text = string.Empty;
		_lblStatus.ForeColor = Color.Black;
		VisibleChanged += Form_VisibleChanged;
		AcceptButton = _btnOk;
		CancelButton = _btnCancel;

		_translationImprovementHelper = new TranslationImprovementHelper(this);

		// Timer to bring dialog to front periodically
		_bringToFrontTimer = new System.Timers.Timer(250);  // Check every 250ms
		// The timer is started only in OnShown, so no tick runs before the form is displayed.
		_bringToFrontTimer.Elapsed += BringToFrontTimer_Elapsed;
	}

	/// <summary>
	/// Starts the timer that keeps the dialog in front once the form is shown.
	/// </summary>
	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		_bringToFrontTimer.Start();
	}

	/// <summary>
	/// Stops and releases the bring-to-front timer after the form has closed.
	/// </summary>
	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		base.OnFormClosed(e);
		// The timer is released once the form has closed, so it no longer ticks against a closed
		// window.
		_bringToFrontTimer.Stop();
		_bringToFrontTimer.Dispose();
	}

	/// <summary>
	/// Processes Windows messages
	/// </summary>
	protected override void WndProc(ref Message m)
	{
		// The message is handled normally first. Only then is the idle timer reset, for mouse,
		// cursor and key messages. WM_SETCURSOR arrives often, so any pointer activity over the
		// dialog counts as input.
		base.WndProc(ref m);

		// Check if this is an input event
		if (m.Msg == WM_MOUSEMOVE || m.Msg == WM_SETCURSOR || m.Msg == WM_KEYDOWN || m.Msg == WM_KEYUP)
		{
			// Received input. The idle timer will be reset.
			Main.OnInputEventReceived();
		}
	}

	private void Form_VisibleChanged(object? sender, EventArgs e)
	{
		// Result is reset each time the dialog becomes visible, so a reused instance does not
		// report the outcome of its previous showing.
		if (Visible)
		{
			Result = DialogResult.None;
		}
	}

	/// <summary>
	/// Ctor
	/// </summary>
	/// <param name="username"></param>
	/// <param name="password"></param>
	/// <param name="owner"></param>
	public iCloudLoginDialog(string username, string password, Form? owner = null) : this(owner)
	{
		_txtUsername.Text = username;
		_txtPassword.Text = password;
	}

	private void ButtonOk_Click(object? sender, EventArgs e)
	{
		// UserName and Password are updated on every attempt, including rejected ones.
		UserName = _txtUsername.Text;
		Password = _txtPassword.Text;
		_lblStatus.ForeColor = Color.Black;
		_lblStatus.Text = UserInterfaceStrings.ValidatingCredentials;
		ValidatingCredentialsEventArgs args = new ValidatingCredentialsEventArgs(UserName, Password);
		ValidatingCredentials?.Invoke(this, args);
		// A subscriber rejects the credentials by setting Cancel. With no subscriber, Cancel stays
		// false and the credentials are accepted as entered.
		if (args.Cancel == false)
		{
			Result = DialogResult.OK;
			_lblStatus.Text = string.Empty;
			Close();
		}
		else
		{
			_lblStatus.ForeColor = Color.Red;
			_lblStatus.Text = UserInterfaceStrings.CredentialsAreInvalid;
		}
	}

	private void ButtonCancel_Click(object? sender, EventArgs e)
	{
		Result = DialogResult.Cancel;
		Close();
	}

	private void RichTextBox_LinkClicked(object? sender, LinkClickedEventArgs e)
	{
		// By default, HTTP-links in the for text are automatically in rich text boxes.
		// The Process.Start function sometimes sometimes has issues opening HTTP links (https://stackoverflow.com/a/18632674/6364126).
		// This event handling changes the click event of HTML links so that the link is clicked via a diffent mechanism.
		ProcessStartInfo info = new ProcessStartInfo
		{
			FileName = e.LinkText,
			UseShellExecute = true,
			Verb = "open",
			LoadUserProfile = true,
			WorkingDirectory = "C:\\Windows\\System32"
		};
		Process.Start(info);
	}

	#region windows designer
	private IContainer? components = null;
	private Label _lblUsername;
	private TextBox _txtUsername;
	private TextBox _txtPassword;
	private Label _lblPassword;
	private Button _btnOk;
	private Button _btnCancel;
	private Label _lblStatus;
	private RichTextBox _richTextBox;

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		_lblUsername = new Label();
		_txtUsername = new TextBox();
		_txtPassword = new TextBox();
		_lblPassword = new Label();
		_btnOk = new Button();
		_btnCancel = new Button();
		_lblStatus = new Label();
		_richTextBox = new RichTextBox();
		SuspendLayout();
		// 
		// _lblUsername
		// 
		_lblUsername.AutoSize = true;
		_lblUsername.Location = new Point(18, 150);
		_lblUsername.Margin = new Padding(2, 0, 2, 0);
		_lblUsername.Name = "_lblUsername";
		_lblUsername.Size = new Size(71, 19);
		_lblUsername.TabIndex = 0;
		_lblUsername.Text = "Username";
		// 
		// _txtUsername
		// 
		_txtUsername.Location = new Point(130, 148);
		_txtUsername.Margin = new Padding(2);
		_txtUsername.Name = "_txtUsername";
		_txtUsername.Size = new Size(223, 25);
		_txtUsername.TabIndex = 1;
		// 
		// _txtPassword
		// 
		_txtPassword.Location = new Point(130, 190);
		_txtPassword.Margin = new Padding(2);
		_txtPassword.Name = "_txtPassword";
		_txtPassword.Size = new Size(223, 25);
		_txtPassword.TabIndex = 3;
		_txtPassword.UseSystemPasswordChar = true;
		// 
		// _lblPassword
		// 
		_lblPassword.AutoSize = true;
		_lblPassword.Location = new Point(18, 192);
		_lblPassword.Margin = new Padding(2, 0, 2, 0);
		_lblPassword.Name = "_lblPassword";
		_lblPassword.Size = new Size(67, 19);
		_lblPassword.TabIndex = 2;
		_lblPassword.Text = "Password";
		// 
		// _btnOk
		// 
		_btnOk.DialogResult = DialogResult.OK;
		_btnOk.Location = new Point(130, 255);
		_btnOk.Margin = new Padding(2);
		_btnOk.Name = "_btnOk";
		_btnOk.Size = new Size(90, 32);
		_btnOk.TabIndex = 4;
		_btnOk.Text = OutlookCalendarSync.Resources.UserInterfaceStrings.Ok;
		_btnOk.UseVisualStyleBackColor = true;
		_btnOk.Click += ButtonOk_Click;
		// 
		// _btnCancel
		// 
		_btnCancel.DialogResult = DialogResult.Cancel;
		_btnCancel.Location = new Point(224, 255);
		_btnCancel.Margin = new Padding(2);
		_btnCancel.Name = "_btnCancel";
		_btnCancel.Size = new Size(129, 32);
		_btnCancel.TabIndex = 5;
		_btnCancel.Text = OutlookCalendarSync.Resources.UserInterfaceStrings.Cancel;
		_btnCancel.UseVisualStyleBackColor = true;
		_btnCancel.Click += ButtonCancel_Click;
		// 
		// _lblStatus
		// 
		_lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		_lblStatus.Location = new Point(130, 290);
		_lblStatus.Margin = new Padding(2, 0, 2, 0);
		_lblStatus.Name = "_lblStatus";
		_lblStatus.Size = new Size(239, 42);
		_lblStatus.TabIndex = 7;
		_lblStatus.Text = "Status text";
		// 
		// _richTextBox
		// 
		_richTextBox.BackColor = SystemColors.Control;
		_richTextBox.BorderStyle = BorderStyle.None;
		_richTextBox.CausesValidation = false;
		_richTextBox.HideSelection = false;
		_richTextBox.Location = new Point(20, 13);
		_richTextBox.Name = "_richTextBox";
		_richTextBox.ReadOnly = true;
		_richTextBox.ScrollBars = RichTextBoxScrollBars.None;
		_richTextBox.ShortcutsEnabled = false;
		_richTextBox.Size = new Size(333, 115);
		_richTextBox.TabIndex = 8;
		_richTextBox.Text = "";
		_richTextBox.LinkClicked += RichTextBox_LinkClicked;
		// 
		// iCloudLoginDialog
		// 
		AutoScaleDimensions = new SizeF(96F, 96F);
		AutoScaleMode = AutoScaleMode.Dpi;
		ClientSize = new Size(381, 335);
		Controls.Add(_richTextBox);
		Controls.Add(_lblStatus);
		Controls.Add(_btnCancel);
		Controls.Add(_btnOk);
		Controls.Add(_txtPassword);
		Controls.Add(_lblPassword);
		Controls.Add(_txtUsername);
		Controls.Add(_lblUsername);
		DoubleBuffered = true;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		Margin = new Padding(2, 2, 2, 2);
		MaximizeBox = false;
		MinimizeBox = false;
		Name = "iCloudLoginDialog";
		ShowIcon = false;
		ShowInTaskbar = false;
		SizeGripStyle = SizeGripStyle.Hide;
		StartPosition = FormStartPosition.CenterParent;
		Text = "iCloud Login";
		ResumeLayout(false);
		PerformLayout();
	}

	#endregion windows designer

	/// <summary>
	/// This handler runs on a thread-pool thread, because the timer has no synchronizing object. A
	/// tick can still arrive after the form is disposed, so the timer is stopped and released here
	/// as well as in OnFormClosed.
	/// </summary>
	private void BringToFrontTimer_Elapsed(object? sender, ElapsedEventArgs e)
	{
		if (IsDisposed)
		{
			_bringToFrontTimer.Stop();
			_bringToFrontTimer.Dispose();
			return;
		}

		// Bring this form to front if it's owned by another form
		if (_ownerForm != null && Visible)
		{
			// The form can close between the checks above and this call. The resulting exception
			// is ignored, and the next tick checks IsDisposed again.
			try
			{
				if (IsHandleCreated)
				{
					// Window calls must run on the UI thread, so the move is marshalled there.
					// BeginInvoke needs a window handle, which is why IsHandleCreated is checked
					// first.
					BeginInvoke(new Action(MoveToTopOfZOrder));
				}
			}
			catch
			{
				// Ignore errors in timer execution
			}
		}
	}

	private void MoveToTopOfZOrder()
	{
		// Raises the window to the top of the z-order while keeping its size and position. It does
		// not activate the window, so focus is not taken from another window every 250 ms.
		Win32Helpers.SetWindowPos(Handle, Win32Helpers.HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
	}
}

/// <summary>
/// Custom event data containing user credentials
/// </summary>
public class ValidatingCredentialsEventArgs : CancelEventArgs
{
	/// <summary>
	/// Username to be validated
	/// </summary>
	public string UserName { get; set; }

	/// <summary>
	/// Password to be validated
	/// </summary>
	public string Password { get; set; }

	/// <summary>
	/// constructor
	/// </summary>
	/// <param name="username"></param>
	/// <param name="password"></param>
	public ValidatingCredentialsEventArgs(string username, string password)
	{
		UserName = username;
		Password = password;
	}
}

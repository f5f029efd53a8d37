using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Polly;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using TorteTix.VendorCommon;

namespace OutlookCalendarSync;

public class PaymentForm : Form
{
	const string WebView2TempDataFolderName = "WebView2TempData";

	private readonly ILogger _logger;

	private CoreWebView2Environment? _coreWebView2Environment;
	private volatile bool _webViewCoreWebView2Initialized = false;
	private readonly bool _useRecoveryWorkflow = false;
	public event EventHandler<LicenseRecoveryApprovedEventArgs>? LicenseRecoveryApproved;
	public bool LicenseRestored { get; private set; } = false;
	private readonly string ProductVersionString = Program.ProductVersion;
	private readonly double ScalingFactor = 1.0;
	private readonly string LocaleString = "de";
	private readonly string RegionCodeAlpha2 = "DE";
	private TranslationImprovementHelper? _translationImprovementHelper;

	public PaymentForm(bool useRecoveryWorkflow = false)
	{
		_logger = Program.TheLoggerFactory.CreateLogger<PaymentForm>();
		_logger.LogInformation("Payment process initiated");

		InitializeComponent();

		// Mono has no Control.DeviceDpi (a call fails when the calling method is compiled, hence the
		// local function); its WinForms draws at 96 dpi.
		int FormDpi() => this.DeviceDpi;
		ScalingFactor = (Type.GetType("Mono.Runtime") == null ? FormDpi() : 96) / 96.0;

		// Make sure dialog result is none unless explicitly set by this form
		DialogResult = DialogResult.None;

		// Determine used culture / locale
		LocaleString = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
		// A neutral UI culture (e.g. "ja" from /lang) names no region; its specific culture does
		RegionCodeAlpha2 = new RegionInfo(CultureInfo.CreateSpecificCulture(CultureInfo.CurrentUICulture.Name).Name).TwoLetterISORegionName;

		// Initialize UI texts
		_useRecoveryWorkflow = useRecoveryWorkflow;
		_lblEmail.Text = Resources.UserInterfaceStrings.EmailAddress;
		_btnVerifyEmail.Text = Resources.UserInterfaceStrings.UpdateUiState_RequestVerificationCode;
		_picEmailVerifiedIcon.Image = SystemIcons.Exclamation.ToBitmap();
		var warningText = Resources.UserInterfaceStrings.PaymentForm_YourEmailAddressMustBeVerified;
		var temporaryEmailAddressText = Resources.UserInterfaceStrings.DonTUseATemporaryEmailAddressThisMightPreventLicenseRecovery;
		var paymentProcessingText = Resources.UserInterfaceStrings.PaymentForm_ItWillOnlyBeUsedForPaymentProcessingAndLaterLicenseRecovery;
		_toolTip.SetToolTip(_picEmailVerifiedIcon, warningText + " " + temporaryEmailAddressText);
		_txtImportantNote.Text = $"{warningText} {temporaryEmailAddressText} {paymentProcessingText}";
		Text = Resources.UserInterfaceStrings.EmailVerification;
		_lblVerificationCode.Text = Resources.UserInterfaceStrings.EnterCode;

		ClientSize = new System.Drawing.Size(Scale(450), Scale(180));
		MinimumSize = Size;
		MaximumSize = Size;

		// Initialize WebView with meaningful settings
		CleanupWebView2();
		_webView.Visible = false;
		if (!_useRecoveryWorkflow)
		{
			InitializeWebView2WithCustomUserDataFolder().ContinueWith(t =>
			{
				// Customize advanced web settings for the web page
				_webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
				_webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
				_webView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
				_webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
				_webView.CoreWebView2.Settings.IsReputationCheckingRequired = false;
				_webView.CoreWebView2.Settings.IsScriptEnabled = true;
				_webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
				_webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
				_webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
#if DEBUG
				_webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
#else
				_webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
#endif

				_webViewCoreWebView2Initialized = true;
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		// Hook up event handlers
		Load += OnFormLoad;
		Shown += OnFormShown;
		FormClosed += OnFormClosed;
		_txtEmail.KeyDown += OnTxtFieldsKeyDown;
		_txtVerificationCode.KeyDown += OnTxtFieldsKeyDown;

		// Initialize translation improvement helper
		_translationImprovementHelper = new TranslationImprovementHelper(this);

		WorkflowState = (int)WorkflowStates.DetectEmailAddress;
	}

	int Scale(int value)
	{
		return (int)(value * ScalingFactor);
	}

	private async Task InitializeWebView2WithCustomUserDataFolder()
	{
		string appLocalDataFolder = Program.AppDataFolder;
		string userDataFolder = Path.Combine(appLocalDataFolder, WebView2TempDataFolderName);
		System.IO.Directory.CreateDirectory(userDataFolder);
		_coreWebView2Environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
		await _webView.EnsureCoreWebView2Async(_coreWebView2Environment);
	}

	void OnFormLoad(object? sender, EventArgs e)
	{
		CenterForm();
	}

	void OnFormShown(object? sender, EventArgs e)
	{
		// Show in taskbar only if no owner window present or hide if owner window is visible
		ShowInTaskbar = this.Owner == null || !this.Owner.IsHandleCreated || !this.Owner.Visible;
		CenterForm(); // Again call after form was shown to make sure form is centered
	}

	void OnFormClosed(object? sender, FormClosedEventArgs e)
	{
		// set dialog result to cancel if not set explicitly before
		if (DialogResult == DialogResult.None)
		{
			DialogResult = DialogResult.Cancel;
		}
		HandlePaymentHtmlPageEvent("checkout.closed");
		CleanupWebView2();
	}

	void CleanupWebView2()
	{
		// Cleanup / free WebView2 resources
		bool coreWebView2Available = _webView != null && _webView.CoreWebView2 != null;
		string userDataFolder = coreWebView2Available ? _webView.CoreWebView2.Environment.UserDataFolder : Path.Join(Program.AppDataFolder, WebView2TempDataFolderName);
		try
		{
			// Free resources
			if (coreWebView2Available)
			{
				_webView.Dispose();
				_coreWebView2Environment = null;
			}

			// WebView2 user data folder
			Action deleteFolderFunc = () =>
			{
				try
				{
					if (Directory.Exists(userDataFolder))
					{
						Directory.Delete(userDataFolder, true);
					}
				}
				catch (Exception ex)
				{
					_logger.LogError("Failed to delete WebView2 user data folder: " + ex.Message);
				}
			};

			// wait a little bit if CoreWebView2 was active,
			// to allow it to unlock access to it
			if (coreWebView2Available)
			{
				Task.Delay(3000).ContinueWith(_ => deleteFolderFunc(), TaskScheduler.FromCurrentSynchronizationContext());
			} else {
				// Call func immediately
				deleteFolderFunc();
			}
		}
		catch (Exception ex)
		{
			_logger.LogError("Failed to cleanup WebView2: " + ex.Message);
		}
	}

	void OnTxtFieldsKeyDown(object? sender, KeyEventArgs e)
	{
		// Allow Enter key to trigger verify button click
		if (e.KeyCode == Keys.Enter)
		{
			e.SuppressKeyPress = true; // Prevent Enter from being typed into the textbox
			_btnVerifyEmail.PerformClick();
		}
	}

	private void CenterForm()
	{
		if (this.Owner != null && this.Owner.IsHandleCreated && this.Owner.Visible)
		{
			// Owner is present and visible, use its area for centering the form
			StartPosition = FormStartPosition.Manual;
			Left = Owner.Left + (Owner.Width - Width) / 2;
			Top = Owner.Top + (Owner.Height - Height) / 2;
		}
		else
		{
			// No owner window, use primary screen area for centering the form
			StartPosition = FormStartPosition.Manual;
			var screen = Screen.FromPoint(Cursor.Position);
			Left = screen.WorkingArea.Left + (screen.WorkingArea.Width - Width) / 2;
			Top = screen.WorkingArea.Top + (screen.WorkingArea.Height - Height) / 2;
		}
	}

	// Internal state
	int _workflowState;
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public int WorkflowState
	{
		get
		{
			return _workflowState;
		}
		set
		{
			_workflowState = value;
			UpdateUiState();
		}
	}

	// Update the UI using the current state
	void UpdateUiState()
	{
		switch ((WorkflowStates)WorkflowState)
		{
			case WorkflowStates.DetectEmailAddress:
				_btnVerifyEmail.Visible = false;
				_btnVerifyEmail.Text = Resources.UserInterfaceStrings.UpdateUiState_RequestVerificationCode;
				_lblVerificationCode.Visible = false;
				_txtVerificationCode.Visible = false;
				_txtVerificationCode.Text = string.Empty;
				_picEmailVerifiedIcon.Visible = true;
				_txtImportantNote.Dock = DockStyle.Bottom;
				_txtImportantNote.Height = Scale(80);
				_txtImportantNote.Visible = true;
				_webView.Enabled = false;
				break;

			case WorkflowStates.MaybeValidEmailAddress:
				_btnVerifyEmail.Enabled = true;
				_btnVerifyEmail.Visible = true;
				_btnVerifyEmail.Text = Resources.UserInterfaceStrings.UpdateUiState_RequestVerificationCode;
				_lblVerificationCode.Visible = false;
				_txtVerificationCode.Visible = false;
				_txtVerificationCode.Text = string.Empty;
				_picEmailVerifiedIcon.Visible = true;
				_txtImportantNote.Visible = true;
				_webView.Enabled = false;
				break;

			case WorkflowStates.VerificationCodeEmailSent:
				_btnVerifyEmail.Visible = true;
				_btnVerifyEmail.Text = Resources.UserInterfaceStrings.UpdateUiState_RequestVerificationCode;
				_lblVerificationCode.Visible = true;
				_txtVerificationCode.Visible = true;
				_txtVerificationCode.Text = string.Empty;
				_txtVerificationCode.Focus();
				_picEmailVerifiedIcon.Visible = true;
				_txtImportantNote.Visible = true;
				_webView.Enabled = false;
				break;

			case WorkflowStates.VerificationCodeReady:
				_btnVerifyEmail.Enabled = true;
				_btnVerifyEmail.Visible = true;
				_btnVerifyEmail.Text = Resources.UserInterfaceStrings.UpdateUiState_ValidateCode;
				_lblVerificationCode.Visible = true;
				_txtVerificationCode.Visible = true;
				_picEmailVerifiedIcon.Visible = true;
				_txtImportantNote.Visible = true;
				_webView.Enabled = false;
				break;

			case WorkflowStates.EmailAddressVerified:
				_txtEmail.Enabled = false;
				_picEmailVerifiedIcon.Visible = false;
				_lblVerificationCode.Visible = false;
				_txtVerificationCode.Visible = false;
				_picEmailVerifiedIcon.Visible = false;
				_txtImportantNote.Visible = false;
				_btnVerifyEmail.Enabled = false;
				if (!_useRecoveryWorkflow)
				{
					_webView.Focus();
					ShowCheckoutForm();
				}
				else
				{
					var email = _txtEmail.Text.Trim().ToLowerInvariant();
					this.DialogResult = DialogResult.OK;
					LicenseRecoveryApproved?.Invoke(this, new LicenseRecoveryApprovedEventArgs(email));
					this.Close();
				}
				break;
		}
	}

	private void ShowCheckoutForm()
	{
		_logger.LogInformation("Showing checkout form...");
		Text = Resources.UserInterfaceStrings.ShowCheckoutForm_PurchaseLicense;
		MaximumSize = System.Drawing.Size.Empty;
		int pfWidth = Scale(820);
		int pfHeight = Scale(680);
		ClientSize = new System.Drawing.Size(pfWidth, pfHeight);
		MinimumSize = new System.Drawing.Size(pfWidth * 2 / 3, pfHeight * 2 / 3);
		CenterForm();
		_txtImportantNote.Text = Resources.UserInterfaceStrings.PriceExplanation;
		_txtImportantNote.Dock = DockStyle.Top;
		_txtImportantNote.Height = Scale(60);
		_txtImportantNote.Visible = true;
		_webView.Bounds = ClientRectangle;
		_webView.Top += _txtImportantNote.Height;
		_webView.Height -= _txtImportantNote.Height;
		_webView.BringToFront();
		_webView.Visible = true;
		OpenCheckoutWebPage();
	}

	private void OpenCheckoutWebPage()
	{
		var email = _txtEmail.Text.Trim().ToLowerInvariant();
		const string productName = "OutlookCalendarSync for iCloud (Personal)";
		_logger.LogInformation($"Selected product: Name='{productName}', Version='{ProductVersionString}', License='{LicenseType.Personal}'");
		string deviceId = DeviceIdGenerator.GenerateDeviceId();
		var encDeviceId = UrlEncoder.Default.Encode(deviceId);
		var encProductName = UrlEncoder.Default.Encode(productName);
		var encProductVersion = UrlEncoder.Default.Encode(ProductVersionString);
		var encEmail = UrlEncoder.Default.Encode(email);
		var encLicenseType = UrlEncoder.Default.Encode(Program.Decrypt(Program.GetPaymentUIFunctionKey));
		var url = $"{Program.GetLicensingServiceEndpoint()}/GetPaymentUI?locale={LocaleString}&deviceId={encDeviceId}&productName={encProductName}&productVersion={encProductVersion}&licenseType={LicenseType.Personal}&customerEmail={encEmail}&countryCodeAlpha2={RegionCodeAlpha2}&code={encLicenseType}";
		// before navigating need to wait until CoreWebView2 is created
		while (_webView.CoreWebView2 == null || !_webViewCoreWebView2Initialized) Program.WaitNonblocking(TimeSpan.FromMilliseconds(300));
		// Disable the web message received event before navigating
		_webView.CoreWebView2.WebMessageReceived -= OnCoreWebView2WebMessageReceived;
		// Handle messages from WebView2
		_webView.CoreWebView2.WebMessageReceived += OnCoreWebView2WebMessageReceived;
		// Open the checkout web page
		_webView.CoreWebView2.Navigate(url);
		_webView.Enabled = true;
	}

	private void OnCoreWebView2WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
	{
		try
		{
			var jsonDocument = JsonDocument.Parse(args.WebMessageAsJson);
			var nameString = jsonDocument.RootElement.GetProperty("name").GetString();
			if (string.IsNullOrWhiteSpace(nameString))
			{
				throw new ArgumentException("Unsupported event received from WebView2, property 'name' not found");
			}
			_logger.LogDebug($"Received WebView2 event: {nameString}");
			HandlePaymentHtmlPageEvent(nameString, jsonDocument);
		}
		catch (Exception ex)
		{
			_logger.LogError($"Cannot handle the received WebView2 event: {ex.Message}");
		}
	}

	private void HandlePaymentHtmlPageEvent(string name, JsonDocument? jsonEvent = null)
	{
		switch (name)
		{
			case "checkout.completed":
				_logger.LogInformation("Checkout completed");
				Program.LocalLicenseStore.MarkPurchasePending();
				DialogResult = DialogResult.OK;
				Close();
				break;

			case "checkout.canceled":
				_logger.LogError("Checkout canceled");
				DialogResult = DialogResult.Cancel;
				Close();
				break;

			case "checkout.closed":
				_logger.LogDebug("Checkout form closed");
				if (this.DialogResult == DialogResult.None)
				{
					this.DialogResult = DialogResult.Cancel;
				}
				this.Close();
				break;

			case "checkout.error":
				if (jsonEvent != null &&
					jsonEvent.RootElement.TryGetProperty("data", out JsonElement detailEvent))
				{
					_logger.LogError("Checkout failed: " + detailEvent.GetProperty("error").GetProperty("detail").GetString());
				}
				else
				{
					_logger.LogError("Checkout failed");
				}
				break;
		}
	}

	void OnTxtEmailTextChanged(object? sender, EventArgs e)
	{
		// Very simple / lazy way to do some kind of validation
		string email = _txtEmail.Text.Trim().ToLower();
		int atIndex = email.IndexOf('@');
		int dotIndex = email.LastIndexOf('.');
		if (email.Length > 0 && atIndex > 0 && dotIndex > atIndex && dotIndex < email.Length - 1)
		{
			WorkflowState = (int)WorkflowStates.MaybeValidEmailAddress;
		}
		else
		{
			WorkflowState = (int)WorkflowStates.DetectEmailAddress;
		}
	}

	void OnTxtVerificationCodeTextChanged(object? sender, EventArgs e)
	{
		if (_txtVerificationCode.Text.Trim().Length == 6)
		{
			WorkflowState = (int)WorkflowStates.VerificationCodeReady;
		}
	}

	void OnBtnVerifyClick(object? sender, EventArgs e)
	{
		if (WorkflowState > (int)WorkflowStates.DetectEmailAddress && WorkflowState < (int)WorkflowStates.VerificationCodeReady)
		{
			// Disable form while we are sending the verification email
			_btnVerifyEmail.Enabled = false;
			// Send verification mail
			Task.Run(() => SendVerificationEmailAsync(_txtEmail.Text.Trim().ToLowerInvariant())).ContinueWith(t =>
			{
				if (t.IsFaulted || !t.Result)
				{
					FlexibleMessageBox.ShowAsync(this,
						Resources.UserInterfaceStrings.VerificationEmailCouldNotBeSentNPleaseTryAgainABitLater,
						Resources.UserInterfaceStrings.EmailVerification,
						MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
					_btnVerifyEmail.Enabled = true;
					return;
				}
				FlexibleMessageBox.ShowAsync(this,
					Resources.UserInterfaceStrings.PleaseCheckYourInboxForVerificationCode,
					Resources.UserInterfaceStrings.EmailVerification,
					MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);

				// Verification email has been sent, update UI so that the user can enter the verification code
				WorkflowState = (int)WorkflowStates.VerificationCodeEmailSent;

				// Re-enable button after 30 seconds
				Task.Delay(30000).ContinueWith(_ =>
				{
					_btnVerifyEmail.Enabled = true;
				}, TaskScheduler.FromCurrentSynchronizationContext());
				_txtVerificationCode.Focus();
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}
		else if (WorkflowState == (int)WorkflowStates.VerificationCodeReady)
		{
			// Validate verification code and check result
			string email = _txtEmail.Text.Trim().ToLowerInvariant();
			string enteredCode = _txtVerificationCode.Text.Trim();
			Task.Run(() => ValidateEmailVerificationCodeAsync(email, enteredCode))
				.ContinueWith(async t =>
				{
				if (t.IsFaulted || !t.Result)
				{
					FlexibleMessageBox.Show(Resources.UserInterfaceStrings.VerificationCodeIsIncorrect, Resources.UserInterfaceStrings.ErrorStatusTextPrefix, MessageBoxButtons.OK, MessageBoxIcon.Error);
					WorkflowState = (int)WorkflowStates.VerificationCodeEmailSent;
					return;
				}
				if (_useRecoveryWorkflow)
				{
					WorkflowState = (int)WorkflowStates.EmailAddressVerified;
				}
				else
				{
					await RestoreExistingPaidLicenseAsync(email);
				}
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}
	}

	private async Task RestoreExistingPaidLicenseAsync(string email)
	{
		_btnVerifyEmail.Enabled = false;
		var restoreResult = await Task.Run(() => Program.RecoverLicense(email, requirePaidLicense: true));
		if (IsDisposed || Disposing)
		{
			return;
		}
		if (restoreResult.Status == LicenseCheckResult.Paid)
		{
			LicenseRestored = true;
			DialogResult = DialogResult.Cancel;
			Close();
			return;
		}
		if (restoreResult.Status == LicenseCheckResult.Error)
		{
			var errorMessage = restoreResult.IsMessageForUser && !string.IsNullOrWhiteSpace(restoreResult.Message)
				? restoreResult.Message
				: Resources.UserInterfaceStrings.AnErrorWasEncounteredDuringTheLicenseRestorationProcess;
			FlexibleMessageBox.ShowAsync(this,
				errorMessage,
				"Outlook Calendar Sync",
				MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			WorkflowState = (int)WorkflowStates.VerificationCodeReady;
			_btnVerifyEmail.Enabled = true;
			return;
		}
		WorkflowState = (int)WorkflowStates.EmailAddressVerified;
	}

	async private Task<bool> SendVerificationEmailAsync(string toEmail)
	{
		var retryPolicy = Policy
			.Handle<HttpRequestException>()
			.WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)));
		using (var payload = new StringContent(JsonSerializer.Serialize(new { Locale = Program.UICulture.Name.Split('-')[0], toEmail }), Encoding.UTF8, "application/json"))
		{
			var response = await retryPolicy.ExecuteAsync(() =>
			{
				return Program.SendRequestAsync(
					HttpMethod.Post,
					Program.GetLicensingServiceEndpoint() + $"/SendVerificationEmail?code={Program.Decrypt(Program.SendVerificationEmailFunctionKey)}",
					payload
				);
			});
			if (response.IsSuccessStatusCode)
			{
				_logger.LogInformation("Verification email was sent successfully");
			}
			else
			{
				_logger.LogError("Verification email could not be sent");
			}
			return response.IsSuccessStatusCode;
		}
	}

	async private Task<bool> ValidateEmailVerificationCodeAsync(string email, string verificationCode)
	{
		var retryPolicy = Policy
			.Handle<HttpRequestException>()
			.WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)));
		using (var payload = new StringContent(JsonSerializer.Serialize(new { emailHash = EmailHasher.Hash(email), verificationCode }), Encoding.UTF8, "application/json"))
		{
			var response = await retryPolicy.ExecuteAsync(() =>
			{
				return Program.SendRequestAsync(
					HttpMethod.Post,
					Program.GetLicensingServiceEndpoint() + $"/ValidateEmailVerificationCode?code={Program.Decrypt(Program.ValidateEmailVerificationCodeFunctionKey)}",
					payload
				);
			});
			if (response.IsSuccessStatusCode)
			{
				_logger.LogInformation("Email verification code was validated successfully");
			}
			else
			{
				_logger.LogError("Email verification code validation failed");
			}
			return response.IsSuccessStatusCode;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			components?.Dispose();
			components = null;
		}
		base.Dispose(disposing);
	}

	private System.ComponentModel.IContainer? components;
	private Microsoft.Web.WebView2.WinForms.WebView2 _webView;
	private System.Windows.Forms.TextBox _txtEmail;
	private System.Windows.Forms.Label _lblEmail;
	private System.Windows.Forms.Button _btnVerifyEmail;
	private System.Windows.Forms.PictureBox _picEmailVerifiedIcon;
	private System.Windows.Forms.RichTextBox _txtImportantNote;
	private System.Windows.Forms.TextBox _txtVerificationCode;
	private System.Windows.Forms.Label _lblVerificationCode;
	private System.Windows.Forms.ToolTip _toolTip;

	private void InitializeComponent()
	{
		components = new System.ComponentModel.Container();
		this._txtEmail = new System.Windows.Forms.TextBox();
		this._lblEmail = new System.Windows.Forms.Label();
		this._btnVerifyEmail = new System.Windows.Forms.Button();
		this._picEmailVerifiedIcon = new System.Windows.Forms.PictureBox();
		this._txtImportantNote = new System.Windows.Forms.RichTextBox();
		this._webView = new Microsoft.Web.WebView2.WinForms.WebView2();
		this._txtVerificationCode = new System.Windows.Forms.TextBox();
		this._lblVerificationCode = new System.Windows.Forms.Label();
		this._toolTip = new System.Windows.Forms.ToolTip(this.components);
		((System.ComponentModel.ISupportInitialize)(this._webView)).BeginInit();
		((System.ComponentModel.ISupportInitialize)(this._picEmailVerifiedIcon)).BeginInit();
		this.SuspendLayout();
		//
		// _webView
		//
		this._webView.AllowExternalDrop = true;
		this._webView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) |
			System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
		this._webView.BackColor = System.Drawing.SystemColors.Window;
		this._webView.CreationProperties = null;
		this._webView.DefaultBackgroundColor = System.Drawing.Color.White;
		this._webView.Enabled = false;
		this._webView.Location = new System.Drawing.Point(1, 99);
		this._webView.Name = "_webView";
		this._webView.Size = new System.Drawing.Size(611, 274);
		this._webView.TabIndex = 3;
		this._webView.ZoomFactor = 1D;
		// 
		// _txtEmail
		// 
		this._txtEmail.CausesValidation = false;
		this._txtEmail.Location = new System.Drawing.Point(151, 15);
		this._txtEmail.MaxLength = 256;
		this._txtEmail.Name = "_txtEmail";
		this._txtEmail.Size = new System.Drawing.Size(231, 25);
		this._txtEmail.TabIndex = 1;
		this._txtEmail.TextChanged += new System.EventHandler(this.OnTxtEmailTextChanged);
		// 
		// _lblEmail
		// 
		this._lblEmail.AutoSize = true;
		this._lblEmail.Location = new System.Drawing.Point(12, 18);
		this._lblEmail.Name = "_lblEmail";
		this._lblEmail.Size = new System.Drawing.Size(97, 19);
		this._lblEmail.TabIndex = 4;
		this._lblEmail.Text = "Email Address:";
		// 
		// _btnVerifyEmail
		// 
		this._btnVerifyEmail.AutoSize = true;
		this._btnVerifyEmail.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		this._btnVerifyEmail.Location = new System.Drawing.Point(236, 55);
		this._btnVerifyEmail.Name = "_btnVerifyEmail";
		this._btnVerifyEmail.Size = new System.Drawing.Size(171, 29);
		this._btnVerifyEmail.TabIndex = 6;
		this._btnVerifyEmail.Text = "Request verification code";
		this._btnVerifyEmail.UseVisualStyleBackColor = true;
		this._btnVerifyEmail.Click += new System.EventHandler(this.OnBtnVerifyClick);
		// 
		// _picEmailVerifiedIcon
		// 
		this._picEmailVerifiedIcon.Location = new System.Drawing.Point(385, 16);
		this._picEmailVerifiedIcon.Name = "_picEmailVerifiedIcon";
		this._picEmailVerifiedIcon.Size = new System.Drawing.Size(22, 22);
		this._picEmailVerifiedIcon.SizeMode = PictureBoxSizeMode.Zoom;
		this._picEmailVerifiedIcon.TabIndex = 7;
		this._picEmailVerifiedIcon.TabStop = false;
		// 
		// _txtImportantNote
		// 
		this._txtImportantNote.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
		this._txtImportantNote.BackColor = System.Drawing.SystemColors.Info;
		this._txtImportantNote.BorderStyle = System.Windows.Forms.BorderStyle.None;
		this._txtImportantNote.Font = new System.Drawing.Font("Segoe UI", 10.1F, System.Drawing.FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
		this._txtImportantNote.Location = new System.Drawing.Point(1, 99);
		this._txtImportantNote.Name = "_txtImportantNote";
		this._txtImportantNote.ReadOnly = true;
		this._txtImportantNote.ScrollBars = RichTextBoxScrollBars.Vertical;
		this._txtImportantNote.Size = new System.Drawing.Size(601, 80);
		this._txtImportantNote.TabIndex = 8;
		this._txtImportantNote.TabStop = false;
		this._txtImportantNote.Text = "Your email address must be verified. Don\'t use a temporary email address, this mi" +
	"ght prevent license recovery. It will only be used for payment processing and la" +
	"ter license recovery.";
		// 
		// _txtVerificationCode
		// 
		this._txtVerificationCode.CausesValidation = false;
		this._txtVerificationCode.Location = new System.Drawing.Point(151, 57);
		this._txtVerificationCode.Name = "_txtVerificationCode";
		this._txtVerificationCode.Size = new System.Drawing.Size(71, 25);
		this._txtVerificationCode.TabIndex = 9;
		this._txtVerificationCode.TextChanged += new System.EventHandler(this.OnTxtVerificationCodeTextChanged);
		// 
		// _lblVerificationCode
		// 
		this._lblVerificationCode.AutoSize = true;
		this._lblVerificationCode.Location = new System.Drawing.Point(32, 60);
		this._lblVerificationCode.Name = "_lblVerificationCode";
		this._lblVerificationCode.Size = new System.Drawing.Size(77, 19);
		this._lblVerificationCode.TabIndex = 10;
		this._lblVerificationCode.Text = "Enter code:";
		// 
		// PaymentForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(602, 362);
		this.Controls.Add(this._txtImportantNote);
		this.Controls.Add(this._webView);
		this.Controls.Add(this._lblVerificationCode);
		this.Controls.Add(this._txtVerificationCode);
		this.Controls.Add(this._picEmailVerifiedIcon);
		this.Controls.Add(this._btnVerifyEmail);
		this.Controls.Add(this._lblEmail);
		this.Controls.Add(this._txtEmail);
		this.DoubleBuffered = true;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "PaymentForm";
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
		this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
		this.Text = "Payment";
		((System.ComponentModel.ISupportInitialize)(this._webView)).EndInit();
		((System.ComponentModel.ISupportInitialize)(this._picEmailVerifiedIcon)).EndInit();
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}

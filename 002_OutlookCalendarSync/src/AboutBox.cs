/*
 * A single-instance About dialog that shows the version, homepage link and license status, and
 * keeps a device id hidden until the title is double-clicked. GetInstance creates the form on
 * first use or after it was disposed; otherwise it re-centres and activates the existing one.
 * Show(owner) then sets the owner and the taskbar visibility. Each time the form becomes visible
 * it centres itself over its owner, or over its screen's working area when it has none. Selected
 * window messages are forwarded to Main.OnInputEventReceived, and Escape closes the form.
 */
using System.ComponentModel;
using System.Globalization;
using Ical.Net.DataTypes;
using Microsoft.Win32;
using OutlookCalendarSync.Resources;
using TorteTix.VendorCommon;

namespace OutlookCalendarSync
{
	public class AboutBox : Form
	{
		private static AboutBox? instance;
		private TranslationImprovementHelper _translationImprovementHelper;
		private IContainer? components;
		private Label _lblTitle;
		private RichTextBox _rtbInfos;
		private PictureBox _picIcon;
		private TextBox _txtDeviceId;

		private AboutBox()
		{
			InitializeComponent();
			var productVersion = Program.ProductVersion;
			var licInfo = Program.CheckLicense();
			string licStatus;
			// NewTrial and Trial both show the same Trial text, and any status not listed here
			// falls back to Unknown.
			switch (licInfo.Status)
			{
				case LicenseCheckResult.Expired:
					licStatus = UserInterfaceStrings.Expired;
					break;
				case LicenseCheckResult.Invalid:
					licStatus = UserInterfaceStrings.Invalid;
					break;
				case LicenseCheckResult.Paid:
					licStatus = UserInterfaceStrings.Valid;
					break;
				case LicenseCheckResult.NewTrial:
				case LicenseCheckResult.Trial:
					licStatus = UserInterfaceStrings.Trial;
					break;
				case LicenseCheckResult.Free:
					licStatus = UserInterfaceStrings.Free;
					break;
				default:
					licStatus = UserInterfaceStrings.Unknown;
					break;
			}
			this.Text = UserInterfaceStrings.AboutTheProgram;
			_lblTitle.Text = "Outlook Calendar Sync";
			var url = UserInterfaceStrings.HomepageUrl;
			// A language query is appended only when the UI culture is overridden and its
			// two-letter code is de or en; otherwise the homepage URL is used unchanged.
			if (Program.IsUiCultureOverridden)
			{
				if (Program.UICulture.TwoLetterISOLanguageName.Equals("de", StringComparison.OrdinalIgnoreCase))
					url += "?lang=de";
				else if (Program.UICulture.TwoLetterISOLanguageName.Equals("en", StringComparison.OrdinalIgnoreCase))
					url += "?lang=en";
			}

			var validUntilText = string.Format(CultureInfo.CurrentUICulture, "{0:d. MMM yyyy}", licInfo.Expires);

			_rtbInfos.Text
				= UserInterfaceStrings.Version + " " + productVersion + "\n"
				  + $"Copyright (c) Jordan Example, 2023-{DateTime.Now.Year}\n"
				  + url + "\n\n"
				  + UserInterfaceStrings.YourLicense + " " + licStatus
				  + " (" + UserInterfaceStrings.ValidUntil + " " + validUntilText + ")";

			_rtbInfos.LinkClicked += Main.OnRichTextBoxLinkClickedShared;

			_txtDeviceId.Visible = false;
			_txtDeviceId.Text = DeviceIdGenerator.GenerateDeviceId();
			// Double-clicking the title toggles the device id box, which starts hidden.
			_lblTitle.MouseDoubleClick += (sender, e) => _txtDeviceId.Visible = !_txtDeviceId.Visible;
			_translationImprovementHelper = new (this);
		}

		protected override void WndProc(ref Message m)
		{
			base.WndProc(ref m);

			// Only these four message codes are reported as input, and they are checked after base
			// processing so the form still handles them normally.
			if (m.Msg == 0x0200
			    || m.Msg == 0x0020
			    || m.Msg == 0x0100
			    || m.Msg == 0x0101)
			{
				Main.OnInputEventReceived();
			}
		}


		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			CenterForm();
		}

		private void CenterForm()
		{
			if (Visible)
			{
				if (Owner != null)
				{
					// For example, an owner at Left 100 and Width 800 with a form Width of 500
					// gives x = 100 + 300/2 = 250.
					var x = Owner.Left + (Owner.Width - Width) / 2;
					var y = Owner.Top + (Owner.Height - Height) / 2;
					Location = new Point(x, y);
				}
				else
				{
					var screen = Screen.FromControl(this);
					var x = screen.WorkingArea.Left + (screen.WorkingArea.Width - Width) / 2;
					var y = screen.WorkingArea.Top + (screen.WorkingArea.Height - Height) / 2;
					Location = new Point(x, y);
				}
			}
		}

		public void Show(Form? owner)
		{
			if (Visible)
			{
				instance.CenterForm();
				instance.Activate();
				return;
			}

			Owner = owner;
			// The form appears in the taskbar when there is no owner, or the owner has no handle
			// or is hidden, so the dialog stays reachable.
			ShowInTaskbar = owner == null || !(owner.IsHandleCreated && owner.Visible);
			Show();
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == Keys.Escape)
			{
				Close();
				// Do NOT call base.ProcessCmdKey to prevent further handling
				return true;
			}
			else
			{
				return base.ProcessCmdKey(ref msg, keyData);
			}
		}


		public static AboutBox GetInstance()
		{
			if (instance == null || instance.IsDisposed)
			{
				instance = new AboutBox();
			}
			else
			{
				instance.CenterForm();
				instance.Activate();
			}

			return instance;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				components?.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			ComponentResourceManager resources = new ComponentResourceManager(typeof(AboutBox));
			_lblTitle = new System.Windows.Forms.Label();
			_rtbInfos = new System.Windows.Forms.RichTextBox();
			_picIcon = new System.Windows.Forms.PictureBox();
			_txtDeviceId = new System.Windows.Forms.TextBox();
			((System.ComponentModel.ISupportInitialize)(_picIcon)).BeginInit();
			SuspendLayout();
			//
			// lblTitle
			//
			_lblTitle.AutoSize = true;
			_lblTitle.Font = new System.Drawing.Font("Segoe UI", 13.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			_lblTitle.Location = new System.Drawing.Point(29, 36);
			_lblTitle.Name = "_lblTitle";
			_lblTitle.Size = new System.Drawing.Size(216, 25);
			_lblTitle.TabIndex = 0;
			_lblTitle.Text = "Outlook Calendar Sync";
			//
			// rtbInfos
			//
			_rtbInfos.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
									| System.Windows.Forms.AnchorStyles.Left)
									| System.Windows.Forms.AnchorStyles.Right)));
			_rtbInfos.BackColor = System.Drawing.SystemColors.Control;
			_rtbInfos.BorderStyle = System.Windows.Forms.BorderStyle.None;
			_rtbInfos.Font = new System.Drawing.Font("Segoe UI", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			_rtbInfos.Location = new System.Drawing.Point(34, 74);
			_rtbInfos.Name = "_rtbInfos";
			_rtbInfos.ReadOnly = true;
			_rtbInfos.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
			_rtbInfos.ShortcutsEnabled = false;
			_rtbInfos.Size = new System.Drawing.Size(449, 108);
			_rtbInfos.TabIndex = 1;
			_rtbInfos.TabStop = false;
			_rtbInfos.Text = "Version: <VERSION>\nCopyright (c) Jordan Example, 2024\nhttps://www.apps.vendor.example/OutlookCalendarSync\n\nYour License: <LICENSE>\n\n";
			//
			// picIcon
			//
			_picIcon.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			_picIcon.Image = ((System.Drawing.Image)(resources.GetObject("_picIcon.Image")));
			_picIcon.Location = new System.Drawing.Point(397, 12);
			_picIcon.Name = "_picIcon";
			_picIcon.Size = new System.Drawing.Size(96, 96);
			_picIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			_picIcon.TabIndex = 2;
			_picIcon.TabStop = false;
			//
			// txtDeviceId
			//
			_txtDeviceId.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			_txtDeviceId.BackColor = System.Drawing.SystemColors.Control;
			_txtDeviceId.BorderStyle = System.Windows.Forms.BorderStyle.None;
			_txtDeviceId.CausesValidation = false;
			_txtDeviceId.Cursor = System.Windows.Forms.Cursors.IBeam;
			_txtDeviceId.HideSelection = false;
			_txtDeviceId.Location = new System.Drawing.Point(34, 177);
			_txtDeviceId.Name = "_txtDeviceId";
			_txtDeviceId.ReadOnly = true;
			_txtDeviceId.Size = new System.Drawing.Size(459, 18);
			_txtDeviceId.TabIndex = 3;
			_txtDeviceId.TabStop = false;
			_txtDeviceId.Text = "<DeviceId>";
			_txtDeviceId.Visible = false;
			_txtDeviceId.WordWrap = false;
			//
			// AboutBox
			//
			AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(521, 214);
			Controls.Add(_txtDeviceId);
			Controls.Add(_picIcon);
			Controls.Add(_rtbInfos);
			Controls.Add(_lblTitle);
			DoubleBuffered = true;
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "AboutBox";
			ShowIcon = false;
			ShowInTaskbar = false;
			SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			Text = "About the program";
			((System.ComponentModel.ISupportInitialize)(_picIcon)).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}

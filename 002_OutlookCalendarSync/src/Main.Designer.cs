using OutlookCalendarSync.Resources;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Timer = System.Windows.Forms.Timer;

namespace OutlookCalendarSync
{
    [ClassInterface(ClassInterfaceType.None)]
    public partial class Main : Form
    {
        #region Implementation: Form UI initialization

        /// <summary>
        /// BeginInit and SuspendLayout defer range checks and layout until EndInit and
        /// ResumeLayout, after every property is set.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new(typeof(Main));
            _txtDescription = new TextBox();
            _lblSyncInterval = new Label();
            _numSyncIntervalLayout = new FlowLayoutPanel();
            _numSyncInterval = new NumericUpDown();
            _lblSyncIntervalComment = new Label();
            _numPastDays = new NumericUpDown();
            _lnkNumPastDaysOneWeek = new LinkLabel();
            _lnkNumPastDaysOneMonth = new LinkLabel();
            _lnkNumPastDaysSixMonths = new LinkLabel();
            _lnkNumPastDaysOneYear = new LinkLabel();
            _lnkNumPastDaysAllTime = new LinkLabel();
            _lblSyncStartTime = new Label();
            _dtpSyncStartTime = new DateTimePicker();
            _lblSyncEndTime = new Label();
            _dtpSyncEndTime = new DateTimePicker();
            _lblPastDays = new Label();
            _lblFutureDays = new Label();
            _numFutureDays = new NumericUpDown();
            _lblTargetCalendar = new Label();
            _txtTargetCalendarName = new TextBox();
            _lblSubjectIgnore = new RichTextBox();
            _txtSubjectIgnore = new TextBox();
            _lblOrganizerIgnore = new RichTextBox();
            _txtOrganizerIgnore = new TextBox();
            _btnSave = new Button();
            _btnReset = new Button();
            _btnClose = new Button();
            _formLayout = new TableLayoutPanel();
            _numPastDaysLayout = new FlowLayoutPanel();
            _numPastDaysDaysLayout = new FlowLayoutPanel();
            _numPastDaysOptionsLayout = new FlowLayoutPanel();
            _cbDontRemoveOlderPastEvents = new CheckBox();
            _cbDontUpdatePastEventsAtAll = new CheckBox();
            _numFutureDaysLayout = new FlowLayoutPanel();
            _lnkNumFutureDaysOneWeek = new LinkLabel();
            _lnkNumFutureDaysOneMonth = new LinkLabel();
            _lnkNumFutureDaysSixMonths = new LinkLabel();
            _lnkNumFutureDaysOneYear = new LinkLabel();
            _lnkNumFutureDaysAllTime = new LinkLabel();
            _iCloudLayout = new FlowLayoutPanel();
            _cboCalendarProvider = new ComboBox();
            _btnTargetCalendarLogin = new Button();
            _replacementsLayout = new FlowLayoutPanel();
            _cbReplaceAllTitles = new CheckBox();
            _cbExcludeLocations = new CheckBox();
            _buttonLayout = new FlowLayoutPanel();
            _cbRegisterAsTask = new CheckBox();
            _txtStatusText = new TextBox();
            _errorProvider = new ErrorProvider(components);
            _toolTip = new ToolTip(components);
            _numSyncIntervalLayout.SuspendLayout();
            ((ISupportInitialize)_numSyncInterval).BeginInit();
            ((ISupportInitialize)_numPastDays).BeginInit();
            ((ISupportInitialize)_numFutureDays).BeginInit();
            _formLayout.SuspendLayout();
            _numPastDaysLayout.SuspendLayout();
            _numPastDaysDaysLayout.SuspendLayout();
            _numPastDaysOptionsLayout.SuspendLayout();
            _numFutureDaysLayout.SuspendLayout();
            _iCloudLayout.SuspendLayout();
            _replacementsLayout.SuspendLayout();
            _buttonLayout.SuspendLayout();
            ((ISupportInitialize)_errorProvider).BeginInit();
            SuspendLayout();
            // 
            // _txtDescription
            // 
            _txtDescription.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _txtDescription.BorderStyle = BorderStyle.None;
            _formLayout.SetColumnSpan(_txtDescription, 2);
            _txtDescription.HideSelection = false;
            _txtDescription.Location = new Point(4, 0);
            _txtDescription.Margin = new Padding(4, 0, 4, 8);
            _txtDescription.Multiline = true;
            _txtDescription.Name = "_txtDescription";
            _txtDescription.ReadOnly = true;
            _txtDescription.ShortcutsEnabled = false;
            _txtDescription.Size = new Size(976, 61);
            _txtDescription.TabIndex = 0;
            _txtDescription.TabStop = false;
            _txtDescription.Text = "The settings for the application are loaded from and saved to the appsettings.json file located in the same folder as the executable.";
            // 
            // _lblSyncInterval
            // 
            _lblSyncInterval.AutoSize = true;
            _lblSyncInterval.Location = new Point(4, 79);
            _lblSyncInterval.Margin = new Padding(4, 4, 4, 0);
            _lblSyncInterval.Name = "_lblSyncInterval";
            _lblSyncInterval.Size = new Size(154, 19);
            _lblSyncInterval.TabIndex = 1;
            _lblSyncInterval.Text = "Sync interval in minutes";
            // 
            // _numSyncIntervalLayout
            // 
            _numSyncIntervalLayout.AutoSize = true;
            _numSyncIntervalLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _numSyncIntervalLayout.Controls.Add(_numSyncInterval);
            _numSyncIntervalLayout.Controls.Add(_lblSyncIntervalComment);
            _numSyncIntervalLayout.Location = new Point(330, 77);
            _numSyncIntervalLayout.Margin = new Padding(2);
            _numSyncIntervalLayout.Name = "_numSyncIntervalLayout";
            _numSyncIntervalLayout.Size = new Size(543, 29);
            _numSyncIntervalLayout.TabIndex = 5;
            _numSyncIntervalLayout.WrapContents = false;
            // 
            // _numSyncInterval
            // 
            _numSyncInterval.Location = new Point(3, 2);
            _numSyncInterval.Margin = new Padding(3, 2, 2, 2);
            _numSyncInterval.Maximum = new decimal(new int[] { 1440, 0, 0, 0 });
            _numSyncInterval.Name = "_numSyncInterval";
            _numSyncInterval.Size = new Size(70, 25);
            _numSyncInterval.TabIndex = 1;
            _numSyncInterval.Value = new decimal(new int[] { Constants.DefaultSyncIntervalMinutes, 0, 0, 0 });
            _numSyncInterval.ValueChanged += OnNumSyncIntervalValueChanged;
            // 
            // _lblSyncIntervalComment
            // 
            _lblSyncIntervalComment.AutoSize = true;
            _lblSyncIntervalComment.Location = new Point(79, 4);
            _lblSyncIntervalComment.Margin = new Padding(4);
            _lblSyncIntervalComment.Name = "_lblSyncIntervalComment";
            _lblSyncIntervalComment.Size = new Size(460, 19);
            _lblSyncIntervalComment.TabIndex = 1;
            _lblSyncIntervalComment.Text = "(0 indicates that the program will terminate after a single synchronization)";
            // 
            // _numPastDays
            // 
            _numPastDays.Location = new Point(2, 2);
            _numPastDays.Margin = new Padding(2);
            _numPastDays.Maximum = new decimal(new int[] { 36500, 0, 0, 0 });
            _numPastDays.Name = "_numPastDays";
            _numPastDays.Size = new Size(70, 25);
            _numPastDays.TabIndex = 4;
            _numPastDays.Value = new decimal(new int[] { 7, 0, 0, 0 });
            _numPastDays.ValueChanged += OnNumPastDaysValueChanged;
            // 
            // _lnkNumPastDaysOneWeek
            // 
            _lnkNumPastDaysOneWeek.AutoSize = true;
            _lnkNumPastDaysOneWeek.Location = new Point(82, 4);
            _lnkNumPastDaysOneWeek.Margin = new Padding(8, 4, 3, 0);
            _lnkNumPastDaysOneWeek.Name = "_lnkNumPastDaysOneWeek";
            _lnkNumPastDaysOneWeek.Size = new Size(70, 19);
            _lnkNumPastDaysOneWeek.TabIndex = 5;
            _lnkNumPastDaysOneWeek.TabStop = true;
            _lnkNumPastDaysOneWeek.Text = "One week";
            _lnkNumPastDaysOneWeek.TextAlign = ContentAlignment.MiddleLeft;
            _lnkNumPastDaysOneWeek.LinkClicked += OnLnkNumDaysLinkClicked;
            // 
            // _lnkNumPastDaysOneMonth
            // 
            _lnkNumPastDaysOneMonth.AutoSize = true;
            _lnkNumPastDaysOneMonth.Location = new Point(163, 4);
            _lnkNumPastDaysOneMonth.Margin = new Padding(8, 4, 3, 0);
            _lnkNumPastDaysOneMonth.Name = "_lnkNumPastDaysOneMonth";
            _lnkNumPastDaysOneMonth.Size = new Size(80, 19);
            _lnkNumPastDaysOneMonth.TabIndex = 6;
            _lnkNumPastDaysOneMonth.TabStop = true;
            _lnkNumPastDaysOneMonth.Text = "One month";
            _lnkNumPastDaysOneMonth.TextAlign = ContentAlignment.MiddleLeft;
            _lnkNumPastDaysOneMonth.LinkClicked += OnLnkNumDaysLinkClicked;
            // 
            // _lnkNumPastDaysSixMonths
            // 
            _lnkNumPastDaysSixMonths.AutoSize = true;
            _lnkNumPastDaysSixMonths.Location = new Point(254, 4);
            _lnkNumPastDaysSixMonths.Margin = new Padding(8, 4, 3, 0);
            _lnkNumPastDaysSixMonths.Name = "_lnkNumPastDaysSixMonths";
            _lnkNumPastDaysSixMonths.Size = new Size(68, 19);
            _lnkNumPastDaysSixMonths.TabIndex = 7;
            _lnkNumPastDaysSixMonths.TabStop = true;
            _lnkNumPastDaysSixMonths.Text = "6 months";
            _lnkNumPastDaysSixMonths.TextAlign = ContentAlignment.MiddleLeft;
            _lnkNumPastDaysSixMonths.LinkClicked += OnLnkNumDaysLinkClicked;
            // 
            // _lnkNumPastDaysOneYear
            // 
            _lnkNumPastDaysOneYear.AutoSize = true;
            _lnkNumPastDaysOneYear.Location = new Point(333, 4);
            _lnkNumPastDaysOneYear.Margin = new Padding(8, 4, 3, 0);
            _lnkNumPastDaysOneYear.Name = "_lnkNumPastDaysOneYear";
            _lnkNumPastDaysOneYear.Size = new Size(65, 19);
            _lnkNumPastDaysOneYear.TabIndex = 8;
            _lnkNumPastDaysOneYear.TabStop = true;
            _lnkNumPastDaysOneYear.Text = "One year";
            _lnkNumPastDaysOneYear.TextAlign = ContentAlignment.MiddleLeft;
            _lnkNumPastDaysOneYear.LinkClicked += OnLnkNumDaysLinkClicked;
            // 
            // _lnkNumPastDaysAllTime
            // 
            _lnkNumPastDaysAllTime.AutoSize = true;
            _lnkNumPastDaysAllTime.Location = new Point(409, 4);
            _lnkNumPastDaysAllTime.Margin = new Padding(8, 4, 3, 0);
            _lnkNumPastDaysAllTime.Name = "_lnkNumPastDaysAllTime";
            _lnkNumPastDaysAllTime.Size = new Size(24, 19);
            _lnkNumPastDaysAllTime.TabIndex = 9;
            _lnkNumPastDaysAllTime.TabStop = true;
            _lnkNumPastDaysAllTime.Text = "All";
            _lnkNumPastDaysAllTime.TextAlign = ContentAlignment.MiddleLeft;
            _lnkNumPastDaysAllTime.LinkClicked += OnLnkNumDaysLinkClicked;
            // 
            // _lblSyncStartTime
            // 
            _lblSyncStartTime.AutoSize = true;
            _lblSyncStartTime.Location = new Point(4, 112);
            _lblSyncStartTime.Margin = new Padding(4, 4, 4, 0);
            _lblSyncStartTime.Name = "_lblSyncStartTime";
            _lblSyncStartTime.Size = new Size(213, 19);
            _lblSyncStartTime.TabIndex = 2;
            _lblSyncStartTime.Text = "Time of day to start regular syncs";
            // 
            // _dtpSyncStartTime
            // 
            _dtpSyncStartTime.CustomFormat = "HH:mm";
            _dtpSyncStartTime.Format = DateTimePickerFormat.Custom;
            _dtpSyncStartTime.Location = new Point(333, 110);
            _dtpSyncStartTime.Margin = new Padding(5, 2, 2, 2);
            _dtpSyncStartTime.Name = "_dtpSyncStartTime";
            _dtpSyncStartTime.ShowUpDown = true;
            _dtpSyncStartTime.Size = new Size(108, 25);
            _dtpSyncStartTime.TabIndex = 2;
            _dtpSyncStartTime.Value = new DateTime(2024, 8, 24, 6, 0, 0, 0);
            _dtpSyncStartTime.ValueChanged += OnDtpSyncStartTimeValueChanged;
            // 
            // _lblSyncEndTime
            // 
            _lblSyncEndTime.AutoSize = true;
            _lblSyncEndTime.Location = new Point(4, 141);
            _lblSyncEndTime.Margin = new Padding(4, 4, 4, 0);
            _lblSyncEndTime.Name = "_lblSyncEndTime";
            _lblSyncEndTime.Size = new Size(208, 19);
            _lblSyncEndTime.TabIndex = 3;
            _lblSyncEndTime.Text = "Time of day to end regular syncs";
            // 
            // _dtpSyncEndTime
            // 
            _dtpSyncEndTime.CustomFormat = "HH:mm";
            _dtpSyncEndTime.Format = DateTimePickerFormat.Custom;
            _dtpSyncEndTime.Location = new Point(333, 139);
            _dtpSyncEndTime.Margin = new Padding(5, 2, 2, 2);
            _dtpSyncEndTime.Name = "_dtpSyncEndTime";
            _dtpSyncEndTime.ShowUpDown = true;
            _dtpSyncEndTime.Size = new Size(108, 25);
            _dtpSyncEndTime.TabIndex = 3;
            _dtpSyncEndTime.Value = new DateTime(2024, 8, 24, 22, 0, 0, 0);
            _dtpSyncEndTime.ValueChanged += OnDtpSyncEndTimeValueChanged;
            // 
            // _lblPastDays
            // 
            _lblPastDays.AutoSize = true;
            _lblPastDays.Location = new Point(4, 174);
            _lblPastDays.Margin = new Padding(4, 8, 4, 0);
            _lblPastDays.Name = "_lblPastDays";
            _lblPastDays.Size = new Size(274, 19);
            _lblPastDays.TabIndex = 4;
            _lblPastDays.Text = "The number of past days to sync events for";
            // 
            // _lblFutureDays
            // 
            _lblFutureDays.AutoSize = true;
            _lblFutureDays.Location = new Point(4, 241);
            _lblFutureDays.Margin = new Padding(4, 5, 4, 0);
            _lblFutureDays.Name = "_lblFutureDays";
            _lblFutureDays.Size = new Size(285, 19);
            _lblFutureDays.TabIndex = 6;
            _lblFutureDays.Text = "The number of future days to sync events for";
            // 
            // _numFutureDays
            // 
            _numFutureDays.Location = new Point(3, 2);
            _numFutureDays.Margin = new Padding(3, 2, 2, 2);
            _numFutureDays.Maximum = new decimal(new int[] { 36500, 0, 0, 0 });
            _numFutureDays.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            _numFutureDays.Name = "_numFutureDays";
            _numFutureDays.Size = new Size(70, 25);
            _numFutureDays.TabIndex = 10;
            _numFutureDays.Value = new decimal(new int[] { Constants.FutureSyncDaysWarningThreshold, 0, 0, 0 });
            _numFutureDays.ValueChanged += OnNumFutureDaysValueChanged;
            // 
            // _lblTargetCalendar
            // 
            _lblTargetCalendar.AutoSize = true;
            _lblTargetCalendar.Location = new Point(4, 275);
            _lblTargetCalendar.Margin = new Padding(4, 6, 4, 0);
            _lblTargetCalendar.Name = "_lblTargetCalendar";
            _lblTargetCalendar.Size = new Size(246, 19);
            _lblTargetCalendar.TabIndex = 11;
            _lblTargetCalendar.Text = "Name of the target calendar to sync to";
            // 
            // _txtTargetCalendarName
            // 
            _txtTargetCalendarName.Location = new Point(159, 3);
            _txtTargetCalendarName.Margin = new Padding(3, 3, 35, 2);
            _txtTargetCalendarName.MaxLength = 256;
            _txtTargetCalendarName.Name = "_txtTargetCalendarName";
            _txtTargetCalendarName.Size = new Size(198, 25);
            _txtTargetCalendarName.TabIndex = 16;
            _txtTargetCalendarName.Text = "Work";
            _txtTargetCalendarName.TextChanged += OnTxtTargetCalendarTextChanged;
            _txtTargetCalendarName.Enter += OnTxtTargetCalendarNameEnter;
            // 
            // _lblSubjectIgnore
            // 
            _lblSubjectIgnore.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _lblSubjectIgnore.AutoSize = true;
            _lblSubjectIgnore.BorderStyle = BorderStyle.None;
            _lblSubjectIgnore.Location = new Point(4, 342);
            _lblSubjectIgnore.Margin = new Padding(4, 5, 4, 0);
            _lblSubjectIgnore.Name = "_lblSubjectIgnore";
            _lblSubjectIgnore.ReadOnly = true;
            _lblSubjectIgnore.ScrollBars = RichTextBoxScrollBars.None;
            _lblSubjectIgnore.Size = new Size(320, 185);
            _lblSubjectIgnore.TabIndex = 8;
            _lblSubjectIgnore.TabStop = false;
            _lblSubjectIgnore.Text = "Patterns to ignore for the event subjects (regular expressions, case-sensitive, see https://docs.example/OutlookCalendarSync-pub?tab=readme-ov-file#usage-tips)";
            _lblSubjectIgnore.LinkClicked += OnRichTextBoxLinkClicked;
            // 
            // _txtSubjectIgnore
            // 
            _txtSubjectIgnore.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _txtSubjectIgnore.Location = new Point(332, 339);
            _txtSubjectIgnore.Margin = new Padding(4, 2, 35, 10);
            _txtSubjectIgnore.Multiline = true;
            _txtSubjectIgnore.Name = "_txtSubjectIgnore";
            _txtSubjectIgnore.ScrollBars = ScrollBars.Vertical;
            _txtSubjectIgnore.Size = new Size(617, 178);
            _txtSubjectIgnore.TabIndex = 20;
            _toolTip.SetToolTip(_txtSubjectIgnore, UserInterfaceStrings.IgnorePatternsForTheEventSubjectToolTip);
            _txtSubjectIgnore.TextChanged += OnTxtSubjectIgnoreTextChanged;
            // 
            // _lblOrganizerIgnore
            // 
            _lblOrganizerIgnore.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _lblOrganizerIgnore.AutoSize = true;
            _lblOrganizerIgnore.BorderStyle = BorderStyle.None;
            _lblOrganizerIgnore.Location = new Point(4, 532);
            _lblOrganizerIgnore.Margin = new Padding(4, 5, 4, 0);
            _lblOrganizerIgnore.Name = "_lblOrganizerIgnore";
            _lblOrganizerIgnore.ReadOnly = true;
            _lblOrganizerIgnore.ScrollBars = RichTextBoxScrollBars.None;
            _lblOrganizerIgnore.Size = new Size(320, 122);
            _lblOrganizerIgnore.TabIndex = 21;
            _lblOrganizerIgnore.TabStop = false;
            _lblOrganizerIgnore.Text = "Patterns to ignore for the event organizer names (regular expressions, case-sensitive, see https://docs.example/OutlookCalendarSync-pub?tab=readme-ov-file#usage-tips)";
            _lblOrganizerIgnore.LinkClicked += OnRichTextBoxLinkClicked;
            // 
            // _txtOrganizerIgnore
            // 
            _txtOrganizerIgnore.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _txtOrganizerIgnore.Location = new Point(332, 529);
            _txtOrganizerIgnore.Margin = new Padding(4, 2, 35, 10);
            _txtOrganizerIgnore.Multiline = true;
            _txtOrganizerIgnore.Name = "_txtOrganizerIgnore";
            _txtOrganizerIgnore.ScrollBars = ScrollBars.Vertical;
            _txtOrganizerIgnore.Size = new Size(617, 115);
            _txtOrganizerIgnore.TabIndex = 21;
            _toolTip.SetToolTip(_txtOrganizerIgnore, UserInterfaceStrings.IgnorePatternsForTheEventOrganizersToolTip);
            _txtOrganizerIgnore.TextChanged += OnTxtOrganizerIgnoreTextChanged;
            // 
            // _btnSave
            // 
            _btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnSave.AutoSize = true;
            _btnSave.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _btnSave.Location = new Point(248, 2);
            _btnSave.Margin = new Padding(2);
            _btnSave.Name = "_btnSave";
            _btnSave.Padding = new Padding(10, 3, 10, 3);
            _btnSave.Size = new Size(67, 35);
            _btnSave.TabIndex = 24;
            _btnSave.Text = UserInterfaceStrings.Save;
            _btnSave.Click += OnButtonSaveClick;
            // 
            // _btnReset
            // 
            _btnReset.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnReset.AutoSize = true;
            _btnReset.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _btnReset.Location = new Point(106, 2);
            _btnReset.Margin = new Padding(2);
            _btnReset.Name = "_btnReset";
            _btnReset.Padding = new Padding(10, 3, 10, 3);
            _btnReset.Size = new Size(138, 35);
            _btnReset.TabIndex = 23;
            _btnReset.Text = UserInterfaceStrings.DiscardChanges;
            _btnReset.Click += OnButtonResetClick;
            // 
            // _btnClose
            // 
            _btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnClose.AutoSize = true;
            _btnClose.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _btnClose.Location = new Point(319, 2);
            _btnClose.Margin = new Padding(2);
            _btnClose.Name = "_btnClose";
            _btnClose.Padding = new Padding(10, 3, 10, 3);
            _btnClose.Size = new Size(72, 35);
            _btnClose.TabIndex = 25;
            _btnClose.Text = UserInterfaceStrings.Close;
            _btnClose.Click += OnButtonCloseClick;
            // 
            // _formLayout
            // 
            _formLayout.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _formLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _formLayout.ColumnCount = 2;
            _formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
            _formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66.66667F));
            _formLayout.Controls.Add(_txtDescription, 0, 0);
            _formLayout.Controls.Add(_lblSyncInterval, 0, 1);
            _formLayout.Controls.Add(_numSyncIntervalLayout, 1, 1);
            _formLayout.Controls.Add(_lblSyncStartTime, 0, 2);
            _formLayout.Controls.Add(_dtpSyncStartTime, 1, 2);
            _formLayout.Controls.Add(_lblSyncEndTime, 0, 3);
            _formLayout.Controls.Add(_dtpSyncEndTime, 1, 3);
            _formLayout.Controls.Add(_lblPastDays, 0, 4);
            _formLayout.Controls.Add(_numPastDaysLayout, 1, 4);
            _formLayout.Controls.Add(_lblFutureDays, 0, 5);
            _formLayout.Controls.Add(_numFutureDaysLayout, 1, 5);
            _formLayout.Controls.Add(_lblTargetCalendar, 0, 6);
            _formLayout.Controls.Add(_iCloudLayout, 1, 6);
            _formLayout.Controls.Add(_replacementsLayout, 1, 7);
            _formLayout.Controls.Add(_lblSubjectIgnore, 0, 8);
            _formLayout.Controls.Add(_txtSubjectIgnore, 1, 8);
            _formLayout.Controls.Add(_lblOrganizerIgnore, 0, 9);
            _formLayout.Controls.Add(_txtOrganizerIgnore, 1, 9);
            _formLayout.Controls.Add(_buttonLayout, 1, 10);
            _formLayout.Controls.Add(_txtStatusText, 0, 10);
            _formLayout.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            _formLayout.Location = new Point(12, 12);
            _formLayout.Margin = new Padding(2);
            _formLayout.Name = "_formLayout";
            _formLayout.RowCount = 11;
            _formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 75F));
            _formLayout.RowStyles.Add(new RowStyle());
            _formLayout.RowStyles.Add(new RowStyle());
            _formLayout.RowStyles.Add(new RowStyle());
            _formLayout.RowStyles.Add(new RowStyle());
            _formLayout.RowStyles.Add(new RowStyle());
            _formLayout.RowStyles.Add(new RowStyle());
            _formLayout.RowStyles.Add(new RowStyle());
            _formLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
            _formLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            _formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            _formLayout.Size = new Size(984, 705);
            _formLayout.TabIndex = 0;
            // 
            // _numPastDaysLayout
            // 
            _numPastDaysLayout.AutoSize = true;
            _numPastDaysLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _numPastDaysLayout.Controls.Add(_numPastDaysDaysLayout);
            _numPastDaysLayout.Controls.Add(_numPastDaysOptionsLayout);
            _numPastDaysLayout.FlowDirection = FlowDirection.TopDown;
            _numPastDaysLayout.Location = new Point(330, 168);
            _numPastDaysLayout.Margin = new Padding(2);
            _numPastDaysLayout.Name = "_numPastDaysLayout";
            _numPastDaysLayout.Size = new Size(552, 66);
            _numPastDaysLayout.TabIndex = 5;
            _numPastDaysLayout.WrapContents = false;
            // 
            // _numPastDaysDaysLayout
            // 
            _numPastDaysDaysLayout.AutoSize = true;
            _numPastDaysDaysLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _numPastDaysDaysLayout.Controls.Add(_numPastDays);
            _numPastDaysDaysLayout.Controls.Add(_lnkNumPastDaysOneWeek);
            _numPastDaysDaysLayout.Controls.Add(_lnkNumPastDaysOneMonth);
            _numPastDaysDaysLayout.Controls.Add(_lnkNumPastDaysSixMonths);
            _numPastDaysDaysLayout.Controls.Add(_lnkNumPastDaysOneYear);
            _numPastDaysDaysLayout.Controls.Add(_lnkNumPastDaysAllTime);
            _numPastDaysDaysLayout.Location = new Point(2, 2);
            _numPastDaysDaysLayout.Margin = new Padding(2);
            _numPastDaysDaysLayout.Name = "_numPastDaysDaysLayout";
            _numPastDaysDaysLayout.Size = new Size(436, 29);
            _numPastDaysDaysLayout.TabIndex = 5;
            _numPastDaysDaysLayout.WrapContents = false;
            // 
            // _numPastDaysOptionsLayout
            // 
            _numPastDaysOptionsLayout.AutoSize = true;
            _numPastDaysOptionsLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _numPastDaysOptionsLayout.Controls.Add(_cbDontRemoveOlderPastEvents);
            _numPastDaysOptionsLayout.Controls.Add(_cbDontUpdatePastEventsAtAll);
            _numPastDaysOptionsLayout.Location = new Point(2, 35);
            _numPastDaysOptionsLayout.Margin = new Padding(2);
            _numPastDaysOptionsLayout.Name = "_numPastDaysOptionsLayout";
            _numPastDaysOptionsLayout.Size = new Size(548, 29);
            _numPastDaysOptionsLayout.TabIndex = 5;
            _numPastDaysOptionsLayout.WrapContents = false;
            // 
            // _cbDontRemoveOlderPastEvents
            // 
            _cbDontRemoveOlderPastEvents.AutoSize = true;
            _cbDontRemoveOlderPastEvents.Location = new Point(3, 3);
            _cbDontRemoveOlderPastEvents.Name = "_cbDontRemoveOlderPastEvents";
            _cbDontRemoveOlderPastEvents.Size = new Size(221, 23);
            _cbDontRemoveOlderPastEvents.TabIndex = 1;
            _cbDontRemoveOlderPastEvents.Text = "Don't remove older past events";
            _toolTip.SetToolTip(_cbDontRemoveOlderPastEvents, "Synchronized events which are older than the past days to sync will neither be removed from nor be updated anymore in the target calendar.");
            _cbDontRemoveOlderPastEvents.UseVisualStyleBackColor = true;
            _cbDontRemoveOlderPastEvents.CheckedChanged += OnCbDontRemoveOlderPastEventsCheckedChanged;
            // 
            // _cbDontUpdatePastEventsAtAll
            // 
            _cbDontUpdatePastEventsAtAll.AutoSize = true;
            _cbDontUpdatePastEventsAtAll.Location = new Point(230, 3);
            _cbDontUpdatePastEventsAtAll.Name = "_cbDontUpdatePastEventsAtAll";
            _cbDontUpdatePastEventsAtAll.Size = new Size(315, 23);
            _cbDontUpdatePastEventsAtAll.TabIndex = 2;
            _cbDontUpdatePastEventsAtAll.Text = "Don't update past events at all after initial sync";
            _toolTip.SetToolTip(_cbDontUpdatePastEventsAtAll, "All synchronized past events will neither be updated nor be removed from the target calendar.");
            _cbDontUpdatePastEventsAtAll.UseVisualStyleBackColor = true;
            _cbDontUpdatePastEventsAtAll.CheckedChanged += OnCbDontUpdatePastEventsAtAllCheckedChanged;
            // 
            // _numFutureDaysLayout
            // 
            _numFutureDaysLayout.AutoSize = true;
            _numFutureDaysLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _numFutureDaysLayout.Controls.Add(_numFutureDays);
            _numFutureDaysLayout.Controls.Add(_lnkNumFutureDaysOneWeek);
            _numFutureDaysLayout.Controls.Add(_lnkNumFutureDaysOneMonth);
            _numFutureDaysLayout.Controls.Add(_lnkNumFutureDaysSixMonths);
            _numFutureDaysLayout.Controls.Add(_lnkNumFutureDaysOneYear);
            _numFutureDaysLayout.Controls.Add(_lnkNumFutureDaysAllTime);
            _numFutureDaysLayout.Location = new Point(330, 238);
            _numFutureDaysLayout.Margin = new Padding(2);
            _numFutureDaysLayout.Name = "_numFutureDaysLayout";
            _numFutureDaysLayout.Size = new Size(437, 29);
            _numFutureDaysLayout.TabIndex = 7;
            _numFutureDaysLayout.WrapContents = false;
            // 
            // _lnkNumFutureDaysOneWeek
            // 
            _lnkNumFutureDaysOneWeek.AutoSize = true;
            _lnkNumFutureDaysOneWeek.Location = new Point(83, 4);
            _lnkNumFutureDaysOneWeek.Margin = new Padding(8, 4, 3, 0);
            _lnkNumFutureDaysOneWeek.Name = "_lnkNumFutureDaysOneWeek";
            _lnkNumFutureDaysOneWeek.Size = new Size(70, 19);
            _lnkNumFutureDaysOneWeek.TabIndex = 11;
            _lnkNumFutureDaysOneWeek.TabStop = true;
            _lnkNumFutureDaysOneWeek.Text = "One week";
            _lnkNumFutureDaysOneWeek.TextAlign = ContentAlignment.MiddleLeft;
            _lnkNumFutureDaysOneWeek.LinkClicked += OnLnkNumDaysLinkClicked;
            // 
            // _lnkNumFutureDaysOneMonth
            // 
            _lnkNumFutureDaysOneMonth.AutoSize = true;
            _lnkNumFutureDaysOneMonth.Location = new Point(164, 4);
            _lnkNumFutureDaysOneMonth.Margin = new Padding(8, 4, 3, 0);
            _lnkNumFutureDaysOneMonth.Name = "_lnkNumFutureDaysOneMonth";
            _lnkNumFutureDaysOneMonth.Size = new Size(80, 19);
            _lnkNumFutureDaysOneMonth.TabIndex = 12;
            _lnkNumFutureDaysOneMonth.TabStop = true;
            _lnkNumFutureDaysOneMonth.Text = "One month";
            _lnkNumFutureDaysOneMonth.TextAlign = ContentAlignment.MiddleLeft;
            _lnkNumFutureDaysOneMonth.LinkClicked += OnLnkNumDaysLinkClicked;
            // 
            // _lnkNumFutureDaysSixMonths
            // 
            _lnkNumFutureDaysSixMonths.AutoSize = true;
            _lnkNumFutureDaysSixMonths.Location = new Point(255, 4);
            _lnkNumFutureDaysSixMonths.Margin = new Padding(8, 4, 3, 0);
            _lnkNumFutureDaysSixMonths.Name = "_lnkNumFutureDaysSixMonths";
            _lnkNumFutureDaysSixMonths.Size = new Size(68, 19);
            _lnkNumFutureDaysSixMonths.TabIndex = 13;
            _lnkNumFutureDaysSixMonths.TabStop = true;
            _lnkNumFutureDaysSixMonths.Text = "6 months";
            _lnkNumFutureDaysSixMonths.TextAlign = ContentAlignment.MiddleLeft;
            _lnkNumFutureDaysSixMonths.LinkClicked += OnLnkNumDaysLinkClicked;
            // 
            // _lnkNumFutureDaysOneYear
            // 
            _lnkNumFutureDaysOneYear.AutoSize = true;
            _lnkNumFutureDaysOneYear.Location = new Point(334, 4);
            _lnkNumFutureDaysOneYear.Margin = new Padding(8, 4, 3, 0);
            _lnkNumFutureDaysOneYear.Name = "_lnkNumFutureDaysOneYear";
            _lnkNumFutureDaysOneYear.Size = new Size(65, 19);
            _lnkNumFutureDaysOneYear.TabIndex = 8;
            _lnkNumFutureDaysOneYear.TabStop = true;
            _lnkNumFutureDaysOneYear.Text = "One year";
            _lnkNumFutureDaysOneYear.TextAlign = ContentAlignment.MiddleLeft;
            _lnkNumFutureDaysOneYear.LinkClicked += OnLnkNumDaysLinkClicked;
            // 
            // _lnkNumFutureDaysAllTime
            // 
            _lnkNumFutureDaysAllTime.AutoSize = true;
            _lnkNumFutureDaysAllTime.Location = new Point(410, 4);
            _lnkNumFutureDaysAllTime.Margin = new Padding(8, 4, 3, 0);
            _lnkNumFutureDaysAllTime.Name = "_lnkNumFutureDaysAllTime";
            _lnkNumFutureDaysAllTime.Size = new Size(24, 19);
            _lnkNumFutureDaysAllTime.TabIndex = 15;
            _lnkNumFutureDaysAllTime.TabStop = true;
            _lnkNumFutureDaysAllTime.Text = "All";
            _lnkNumFutureDaysAllTime.TextAlign = ContentAlignment.MiddleLeft;
            _lnkNumFutureDaysAllTime.LinkClicked += OnLnkNumDaysLinkClicked;
            // 
            // _iCloudLayout
            // 
            _iCloudLayout.AutoSize = true;
            _iCloudLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _iCloudLayout.Controls.Add(_cboCalendarProvider);
            _iCloudLayout.Controls.Add(_txtTargetCalendarName);
            _iCloudLayout.Controls.Add(_btnTargetCalendarLogin);
            _iCloudLayout.Location = new Point(330, 271);
            _iCloudLayout.Margin = new Padding(2);
            _iCloudLayout.Name = "_iCloudLayout";
            _iCloudLayout.Size = new Size(585, 33);
            _iCloudLayout.TabIndex = 12;
            _iCloudLayout.WrapContents = false;
            // 
            // _cboCalendarProvider
            // 
            _cboCalendarProvider.AllowDrop = true;
            _cboCalendarProvider.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboCalendarProvider.FormattingEnabled = true;
            _cboCalendarProvider.Items.AddRange(new object[] { "Apple iCloud", "Google" });
            _cboCalendarProvider.Location = new Point(3, 3);
            _cboCalendarProvider.Name = "_cboCalendarProvider";
            _cboCalendarProvider.Size = new Size(150, 25);
            _cboCalendarProvider.TabIndex = 1;
            _cboCalendarProvider.SelectedValueChanged += OnCboCalendarProviderSelectedValueChanged;
            // 
            // _btnTargetCalendarLogin
            // 
            _btnTargetCalendarLogin.AutoSize = true;
            _btnTargetCalendarLogin.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _btnTargetCalendarLogin.Location = new Point(394, 2);
            _btnTargetCalendarLogin.Margin = new Padding(2, 2, 35, 2);
            _btnTargetCalendarLogin.Name = "_btnTargetCalendarLogin";
            _btnTargetCalendarLogin.Size = new Size(156, 29);
            _btnTargetCalendarLogin.TabIndex = 17;
            _btnTargetCalendarLogin.Text = UserInterfaceStrings.ConfigureICloudLogin;
            _btnTargetCalendarLogin.UseVisualStyleBackColor = true;
            _btnTargetCalendarLogin.Click += OnButtonTargetCalendarLoginClick;
            // 
            // _replacementsLayout
            // 
            _replacementsLayout.AutoSize = true;
            _replacementsLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _replacementsLayout.Controls.Add(_cbReplaceAllTitles);
            _replacementsLayout.Controls.Add(_cbExcludeLocations);
            _replacementsLayout.Location = new Point(330, 308);
            _replacementsLayout.Margin = new Padding(2);
            _replacementsLayout.Name = "_replacementsLayout";
            _replacementsLayout.Size = new Size(311, 27);
            _replacementsLayout.TabIndex = 13;
            _replacementsLayout.WrapContents = false;
            // 
            // _cbReplaceAllTitles
            // 
            _cbReplaceAllTitles.AutoSize = true;
            _cbReplaceAllTitles.Location = new Point(2, 2);
            _cbReplaceAllTitles.Margin = new Padding(2, 2, 10, 2);
            _cbReplaceAllTitles.Name = "_cbReplaceAllTitles";
            _cbReplaceAllTitles.Size = new Size(170, 23);
            _cbReplaceAllTitles.TabIndex = 18;
            _cbReplaceAllTitles.Text = UserInterfaceStrings.SameTitleForAllEvents;
            _cbReplaceAllTitles.UseVisualStyleBackColor = true;
            _cbReplaceAllTitles.CheckedChanged += OnCbReplaceAllTitlesCheckedChangedWithDisclaimer;
            // 
            // _cbExcludeLocations
            // 
            _cbExcludeLocations.AutoSize = true;
            _cbExcludeLocations.Location = new Point(184, 2);
            _cbExcludeLocations.Margin = new Padding(2);
            _cbExcludeLocations.Name = "_cbExcludeLocations";
            _cbExcludeLocations.Size = new Size(125, 23);
            _cbExcludeLocations.TabIndex = 19;
            _cbExcludeLocations.Text = UserInterfaceStrings.ExcludeLocation;
            _cbExcludeLocations.UseVisualStyleBackColor = true;
            _cbExcludeLocations.CheckedChanged += OnCbExcludeLocationsCheckedChangedWithDisclaimer;
            // 
            // _buttonLayout
            // 
            _buttonLayout.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _buttonLayout.AutoSize = true;
            _buttonLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _buttonLayout.Controls.Add(_cbRegisterAsTask);
            _buttonLayout.Controls.Add(_btnReset);
            _buttonLayout.Controls.Add(_btnSave);
            _buttonLayout.Controls.Add(_btnClose);
            _buttonLayout.Location = new Point(589, 664);
            _buttonLayout.Margin = new Padding(2);
            _buttonLayout.Name = "_buttonLayout";
            _buttonLayout.Size = new Size(393, 39);
            _buttonLayout.TabIndex = 22;
            _buttonLayout.WrapContents = false;
            // 
            // _cbRegisterAsTask
            // 
            _cbRegisterAsTask.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            _cbRegisterAsTask.AutoSize = true;
            _cbRegisterAsTask.Location = new Point(2, 2);
            _cbRegisterAsTask.Margin = new Padding(2, 2, 10, 2);
            _cbRegisterAsTask.Name = "_cbRegisterAsTask";
            _cbRegisterAsTask.Size = new Size(92, 35);
            _cbRegisterAsTask.TabIndex = 22;
            _cbRegisterAsTask.Text = UserInterfaceStrings.AutoStartWithWindowsTaskScheduler;
            _cbRegisterAsTask.UseVisualStyleBackColor = true;
            _cbRegisterAsTask.CheckedChanged += OnCbRegisterAsTaskCheckedChanged;
            // 
            // _txtStatusText
            // 
            _txtStatusText.Anchor = AnchorStyles.Right;
            _txtStatusText.BackColor = SystemColors.Control;
            _txtStatusText.BorderStyle = BorderStyle.None;
            _txtStatusText.Location = new Point(2, 679);
            _txtStatusText.Margin = new Padding(2, 0, 2, 0);
            _txtStatusText.Multiline = true;
            _txtStatusText.Name = "_txtStatusText";
            _txtStatusText.ShortcutsEnabled = false;
            _txtStatusText.Size = new Size(324, 26);
            _txtStatusText.TabIndex = 23;
            _txtStatusText.TabStop = false;
            _txtStatusText.Text = "Synchronization in progress";
            _txtStatusText.TextChanged += OnTxtStatusTextTextChanged;
            // 
            // _errorProvider
            // 
            _errorProvider.ContainerControl = this;
            // 
            // Main
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            ClientSize = new Size(1008, 729);
            Controls.Add(_formLayout);
            DoubleBuffered = true;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(2);
            MinimumSize = new Size(1024, 768);
            Name = "Main";
            Padding = new Padding(10);
            SizeGripStyle = SizeGripStyle.Show;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Outlook Calendar Sync Settings";
            WindowState = FormWindowState.Minimized;
            FormClosing += OnFormClosing;
            Resize += OnFormResize;
            _numSyncIntervalLayout.ResumeLayout(false);
            _numSyncIntervalLayout.PerformLayout();
            ((ISupportInitialize)_numSyncInterval).EndInit();
            ((ISupportInitialize)_numPastDays).EndInit();
            ((ISupportInitialize)_numFutureDays).EndInit();
            _formLayout.ResumeLayout(false);
            _formLayout.PerformLayout();
            _numPastDaysLayout.ResumeLayout(false);
            _numPastDaysLayout.PerformLayout();
            _numPastDaysDaysLayout.ResumeLayout(false);
            _numPastDaysDaysLayout.PerformLayout();
            _numPastDaysOptionsLayout.ResumeLayout(false);
            _numPastDaysOptionsLayout.PerformLayout();
            _numFutureDaysLayout.ResumeLayout(false);
            _numFutureDaysLayout.PerformLayout();
            _iCloudLayout.ResumeLayout(false);
            _iCloudLayout.PerformLayout();
            _replacementsLayout.ResumeLayout(false);
            _replacementsLayout.PerformLayout();
            _buttonLayout.ResumeLayout(false);
            _buttonLayout.PerformLayout();
            ((ISupportInitialize)_errorProvider).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}

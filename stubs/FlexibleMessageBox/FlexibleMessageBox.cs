// Replacement for FlexibleMessageBox (a message box that sizes itself to its text), which no
// registry serves: only the members the app calls. Show runs on the calling thread; ShowAsync
// runs on the owner's UI thread when there is one and returns the DialogResult to any caller.
namespace FlexibleMessageBox
{
    public class FlexibleMessageBox
    {
        /// <summary>Largest width and height of the box, as a share of the screen's working area.</summary>
        public static double MAX_WIDTH_FACTOR = 0.7;
        public static double MAX_HEIGHT_FACTOR = 0.9;

        public static DialogResult Show(string text, string caption = "", MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1) =>
            ShowCore(null, text, caption, buttons, icon, defaultButton);

        public static DialogResult ShowAsync(IWin32Window owner, string text, string caption = "", MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            if (owner is Control control && control.IsHandleCreated && !control.IsDisposed && control.InvokeRequired)
            {
                return (DialogResult)control.Invoke(new Func<DialogResult>(() => ShowCore(owner, text, caption, buttons, icon, defaultButton)));
            }
            return ShowCore(owner, text, caption, buttons, icon, defaultButton);
        }

        private static DialogResult ShowCore(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            using var form = new Form
            {
                Text = caption,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = owner == null,
                StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                TopMost = owner == null,
            };
            var screen = Screen.PrimaryScreen.WorkingArea;
            var maxTextSize = new Size((int)(screen.Width * MAX_WIDTH_FACTOR), (int)(screen.Height * MAX_HEIGHT_FACTOR));
            var textSize = TextRenderer.MeasureText(text ?? string.Empty, form.Font, new Size(Math.Max(maxTextSize.Width, 200), 0), TextFormatFlags.WordBreak);

            var iconImage = icon switch
            {
                MessageBoxIcon.Error => SystemIcons.Error,
                MessageBoxIcon.Warning => SystemIcons.Warning,
                MessageBoxIcon.Question => SystemIcons.Question,
                MessageBoxIcon.Information => SystemIcons.Information,
                _ => null,
            };
            var results = buttons switch
            {
                MessageBoxButtons.OKCancel => new[] { DialogResult.OK, DialogResult.Cancel },
                MessageBoxButtons.AbortRetryIgnore => new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore },
                MessageBoxButtons.YesNoCancel => new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel },
                MessageBoxButtons.YesNo => new[] { DialogResult.Yes, DialogResult.No },
                MessageBoxButtons.RetryCancel => new[] { DialogResult.Retry, DialogResult.Cancel },
                _ => new[] { DialogResult.OK },
            };

            // The size is set before the controls are added, so their anchors keep them in place.
            var left = iconImage != null ? 56 : 12;
            var textBoxSize = new Size(Math.Min(textSize.Width + 8, maxTextSize.Width), Math.Min(textSize.Height + 8, maxTextSize.Height));
            var clientWidth = Math.Max(left + textBoxSize.Width + 12, results.Length * 90 + 24);
            var buttonTop = 12 + textBoxSize.Height + 16;
            form.ClientSize = new Size(clientWidth, buttonTop + 38);

            if (iconImage != null)
            {
                form.Controls.Add(new PictureBox { Image = iconImage.ToBitmap(), Location = new Point(12, 12), Size = new Size(32, 32) });
            }
            form.Controls.Add(new TextBox
            {
                Text = (text ?? string.Empty).Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = form.BackColor,
                ScrollBars = textSize.Height > maxTextSize.Height ? ScrollBars.Vertical : ScrollBars.None,
                Location = new Point(left, 12),
                Size = textBoxSize,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                TabStop = false,
            });
            for (var i = 0; i < results.Length; i++)
            {
                // Each button shows the English DialogResult name, such as Yes or Cancel, whatever
                // the UI culture; FlexibleMessageBox itself picks its button texts by the current
                // UI culture's language.
                var button = new Button
                {
                    Text = results[i].ToString(),
                    DialogResult = results[i],
                    Size = new Size(80, 26),
                    Location = new Point(clientWidth - (results.Length - i) * 90, buttonTop),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                };
                form.Controls.Add(button);
                if (i == (int)defaultButton / 0x100)
                {
                    form.AcceptButton = button;
                    form.ActiveControl = button;
                }
                if (results[i] == DialogResult.Cancel || results[i] == DialogResult.No || results.Length == 1)
                {
                    form.CancelButton = button;
                }
            }

            var result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
            // Closing the window without a button answers like Escape would (Cancel, No or OK).
            return result == DialogResult.Cancel && form.CancelButton is Button cancel ? cancel.DialogResult : result;
        }
    }
}

namespace OutlookCalendarSync
{
    /// <summary>The same box under the bare name that the app's own namespace uses.</summary>
    public class FlexibleMessageBox : global::FlexibleMessageBox.FlexibleMessageBox
    {
    }
}

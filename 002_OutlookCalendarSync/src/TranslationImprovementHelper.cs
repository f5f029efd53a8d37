/*
 * Adds an item to a form's context menu that lets the user propose a new text and tooltip for the
 * control under the mouse, and posts the proposal as JSON to the licensing service. The menu's
 * Opening handler stores that control in _control before the item's click handler reads it. When
 * no control is found there, the dialog works on the form itself. Sending is not awaited, and its
 * failures are only logged.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OutlookCalendarSync.Resources;

namespace OutlookCalendarSync;

/// <summary>
/// Lets the user suggest a better translation for a text of the form: the form's context menu
/// gets a "suggest improved translation" item for the control under the mouse, which opens a
/// small dialog and sends the suggestion to the licensing service.
/// </summary>
public class TranslationImprovementHelper
{
    private readonly Form _form;
    private readonly ILogger _logger = Program.TheLoggerFactory.CreateLogger<TranslationImprovementHelper>();
    private Control _control;

    public TranslationImprovementHelper(Form form)
    {
        _form = form;
        // ??= keeps a menu the form already has, so the item is appended to that menu instead of
        // replacing it.
        _form.ContextMenuStrip ??= new ContextMenuStrip();
        _form.ContextMenuStrip.Items.Add(UserInterfaceStrings.SuggestImprovedTranslation, null, (_, _) => ShowSuggestionDialog());
        _form.ContextMenuStrip.Opening += (_, _) => _control = FindControl(_form, _form.PointToClient(Cursor.Position));
    }

    /// <summary>
    /// Walks down to the deepest child under the point, mapping the point into each child's client
    /// coordinates by way of screen coordinates. Null means no child lies there, so the last child
    /// found is returned, or null at the form level.
    /// </summary>
    private static Control FindControl(Control parent, Point location) =>
        parent.GetChildAtPoint(location) is Control child ? FindControl(child, child.PointToClient(parent.PointToScreen(location))) ?? child : null;

    private void ShowSuggestionDialog()
    {
        var control = _control ?? _form;
        using var dialog = new Form { Text = UserInterfaceStrings.SuggestImprovedTranslation, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(420, 220), MinimizeBox = false, MaximizeBox = false };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
        var suggestedText = new TextBox { Text = control.Text, Multiline = true, Dock = DockStyle.Fill };
        var suggestedToolTip = new TextBox { Dock = DockStyle.Fill };
        var send = new Button { Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right };
        layout.Controls.Add(new Label { Text = UserInterfaceStrings.TranslationSuggestionForm_Description, AutoSize = true });
        layout.Controls.Add(new Label { Text = UserInterfaceStrings.TranslationSuggestionForm_Text, AutoSize = true });
        layout.Controls.Add(suggestedText);
        layout.Controls.Add(new Label { Text = UserInterfaceStrings.TranslationSuggestionForm_ToolTip, AutoSize = true });
        layout.Controls.Add(suggestedToolTip);
        layout.Controls.Add(send);
        dialog.Controls.Add(layout);
        dialog.AcceptButton = send;
        if (dialog.ShowDialog(_form) != DialogResult.OK)
        {
            return;
        }

        var suggestion = new SuggestedTranslationImprovement
        {
            FormName = _form.Name,
            ControlName = control.Name,
            OriginalText = control.Text,
            SuggestedText = suggestedText.Text,
            SuggestedToolTip = suggestedToolTip.Text,
        };
        // The task is discarded so the dialog closes at once; SendAsync catches its own
        // exceptions.
        _ = SendAsync(suggestion);
    }

    private async Task SendAsync(SuggestedTranslationImprovement suggestion)
    {
        try
        {
            // Locale comes from the app's UI culture and sits beside the suggestion object in one
            // JSON payload.
            using var payload = new StringContent(JsonSerializer.Serialize(new { Locale = Program.UICulture.Name, suggestion }), Encoding.UTF8, "application/json");
            using var response = await Program.SendRequestAsync(HttpMethod.Post, Program.GetLicensingServiceEndpoint() + "/SendTranslationSuggestion?code=" + Program.Decrypt(Program.SendTranslationSuggestionFunctionKey), payload);
            response.EnsureSuccessStatusCode();
            _logger.LogInformation($"Translation suggestion for '{suggestion.ControlName}' sent");
        }
        catch (Exception ex)
        {
            _logger.LogError($"Translation suggestion could not be sent: {ex.Message}");
        }
    }
}

namespace OutlookCalendarSync;

/// <summary>
/// Used as event handler when confirming credentials.
/// </summary>
/// <param name="e"><see cref="ValidatingCredentialsEventArgs"/></param>
public delegate void ValidatingCredentialsEventHandler(object sender, ValidatingCredentialsEventArgs e);

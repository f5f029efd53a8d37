namespace OutlookCalendarSync
{
	/// <summary>
	/// Represents a single suggested translation improvement for a UI control.
	/// Captures the form, control identity, original texts, and suggestions.
	/// </summary>
	public struct SuggestedTranslationImprovement
	{
		/// <summary>
		/// Gets or sets the form name.
		/// </summary>
		public string FormName { get; set; }
		/// <summary>
		/// Gets or sets the control name.
		/// </summary>
		public string ControlName { get; set; }
		/// <summary>
		/// Gets or sets the original text.
		/// </summary>
		public string OriginalText { get; set; }
		/// <summary>
		/// Gets or sets the suggested text.
		/// </summary>
		public string SuggestedText { get; set; }
		/// <summary>
		/// Gets or sets the original tool tip.
		/// </summary>
		public string OriginalToolTip { get; set; }
		/// <summary>
		/// Gets or sets the suggested tool tip.
		/// </summary>
		public string SuggestedToolTip { get; set; }
	}
}

namespace MIRARIO.Calc.App
{
    public sealed class ResultCheckRow
    {
        /// <summary>
        /// Values are stored as passed, with no null or empty checks, so Title, Value and Hint may
        /// be null.
        /// </summary>
        public ResultCheckRow(bool ok, string title, string value, string hint)
        {
            Ok = ok;
            Title = title;
            Value = value;
            Hint = hint;
        }

        public bool Ok { get; }
        public string Title { get; }
        public string Value { get; }
        public string Hint { get; }

        /// <summary>
        /// Ok alone selects each badge property, the check mark for true and the exclamation mark
        /// for false.
        /// </summary>
        public string BadgeText => Ok ? "✓" : "!";
        public string BadgeBackground => Ok ? "#DCFCE7" : "#FEF3C7";
        public string BadgeForeground => Ok ? "#15803D" : "#B45309";

        // ResultsWindow.axaml binds these names.
        public string Mark => BadgeText;
        /// <summary>
        /// These aliases forward to the Badge properties and stay in step with them.
        /// </summary>
        public string MarkBackground => BadgeBackground;
        public string MarkForeground => BadgeForeground;
        /// <summary>
        /// Detail returns Hint, not Value.
        /// </summary>
        public string Detail => Hint;
    }
}

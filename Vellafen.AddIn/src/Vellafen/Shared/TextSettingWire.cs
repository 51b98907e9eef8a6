namespace Vellafen.Shared
{
    // The one text-setting save's shared contract: the route, the body field that
    // carries the text, the character cap and the error code for text over the cap.
    public sealed record TextSettingWire(string Route, string TextField, int MaxChars, string TooLongError)
    {
        /// <summary>
        /// These body field names sit beside the text field on every text-setting save.
        /// </summary>
        public const string OrgIdField = "orgId";
        public const string SharedWithOrgField = "sharedWithOrg";
        public const string UpdatedAtField = "updatedAt";
        public const string UpdatedByField = "updatedBy";

        // Company Rules caps are characters, not tokens.
        public static readonly TextSettingWire CompanyRules = new("/api/v1/company-rules", "rulesText", ModelingStandardsLimits.MaxChars, "rules_too_long");

        /// <summary>
        /// Uses the 4 000-character drawing-instructions cap with its own error code.
        /// </summary>
        public static readonly TextSettingWire DrawingInstructions = new("/api/v1/drawing-instructions", "instructionsText", DrawingInstructionsLimits.MaxChars, "instructions_too_long");

        // True when the text is within the setting's character cap.
        public bool Fits(string text)
        {
            // Throws on null text, unlike the Limits classes, which count null as length 0.
            return text.Length <= MaxChars;
        }
    }
}

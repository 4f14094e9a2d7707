/*
 * Holds fixed user-facing text for a drawing-checking tool: tooltip strings for option settings,
 * notification headings, and license and trial notices, plus four small builders that insert
 * runtime values into text. All members are static and keep no state, so callers can use them from
 * anywhere and in any order. The builders only concatenate or format strings and do no validation,
 * so a negative day count or a null app name goes straight into the resulting text.
 */
using System;
using System.Linq;

namespace DimIQ
{
    /// <summary>
    /// Every public string here is a const, which C# inlines into each calling assembly, so
    /// changing a value means recompiling those callers as well as this one.
    /// </summary>
    public static class StandardMessages
    {
        //Tooltips
        public const string AutoCheckTip = "Automatically check drawings and notify on save";
        public const string AutoZoomTip = "Automatically zoom the current sheet to fit when the drawing is saved.";
        public const string SkipIandOTip = "For datum or view sequence checks, ignore missing letters I, O & Q (per ASME Y14.5)";
        public const string SpellCheckTip = "Notify of spelling errors on any drawing annotations";
        public const string BalloonsMissingTip = "Notify if any items do not have a corresponding balloon on the drawing";
        public const string BalloonOverridesTip = "Notify if a balloon does not contain an item number, which could indicate that the value has been manually overridden";
        public const string ItemSequenceTip = "Notify if any item numbers are skipped in the table sequence";
        public const string DatumsDanglingTip = "Notify if any datum tags are dangling (i.e. not attached to a drawing entity)";
        public const string DatumSequenceTip = "Notify if a datum letter is skipped, resulting in a non-consecutive datum letter sequence";
        public const string DimensionOverridesTip = "Notify if any dimension has been overriddeen or has been modified and is no longer parametrically linked";
        public const string MissingRefDatumsTip = "Notify if a datum referenced in any feature control frame has not been defined any drawing sheet";
        public const string OrphanedDatumTip = "Notify if a specified datum is not referenced in any feature control frame";
        public const string OrphanedDatumTargetTip = "Notify if a datum symbol does not exist for a specified datum target";        
        public const string DatumTargetsDanglingTip = "Notify if a datum target is not associated with a model face or edge";
        public const string DanglingDimsTip = "Notify of dangling dimensions (multi-sheet drawings requires Full Check)";
        public const string HiddenDimsTip = "Notify if hidden drawing dimensions are found";
        public const string DuplicateViewsTip = "Notify if multiple labaelled drawing views (aux/detail/section) are found with the same view label";
        public const string HiddenViewsTip = "Notify if hidden drawing views are found";
        public const string InvalidViewProjectionsTip = "Notify if any view projections do not match the selected drawing projection angle";
        public const string ViewScaleTip = "Notify if any drawing view scale is not linked to the sheet or parent view scale";
        public const string ViewSequenceTip = "Notify if a detail/section view letter is skipped, resulting in a non-consecutive view letter sequence";
        public const string FlatPatternTip = "Only show view scale notifications for offending flat pattern views";
        public const string FullCheckTip = "Some checks, such as tolerance limits and dangling dimensions, require activation of all sheets to fully execute";
        /// <summary>
        /// The embedded carriage return and line feed split this tooltip into two lines at that
        /// point.
        /// </summary>
        public const string ResetSequenceTip = "If balloons have been removed from features that do not need inspection, check this box and\r\nre-run 'Add Inspection Ballons' to re-apply the balloons sequentially";
        
        //Notification messages
        public const string AutoCheckLimit = "You have reached the limit for automatic drawing checks. To check the drawing for issues manually, open the DimIQ drawing check window.";
        public const string SpellingErrors = "The following spelling errors were found";
        public const string BalloonOverrides = "The following balloons have been overridden and are not linked to any bom items";
        public const string MissingBalloons = "The following balloons were not found";
        public const string DrawingCheckIncomplete = "Some drawing sheets have not yet been checked. Click here to activate and check these sheets now.";
        public const string DanglingDatums = "The following datum symbols are not attached to any drawing entities (i.e. dangling)";
        public const string DanglingDatumTargets = "The following datum targets are not attached to any drawing entities (i.e. dangling)";
        public const string MissingRefDatums = "The following referenced datums have not been defined";
        public const string OrphanedDatums = "The following datums have not been referenced by any GTol";
        public const string OrphanedDatumTargets = "No matching datums were found for the following datum targets";
        public const string SkippedTableItem = "The following item # is missing from the sequence";
        public const string SkippedDatumLetter = "The following datum letter is missing from the sequence";
        public const string SkippedViewLetter = "The following detail/section view letter is missing from the sequence";
        public const string DimOverrides = "The following dimensions have been modified or overridden";
        public const string HiddenDims = "The following hidden dimensions were found";
        public const string ThreasholdTols = "The following dimension tolerances may be excessively tight for the selected component tolerance class";
        public const string HiddenViews = "The following hidden views were found";
        public const string MismatchScaleViews = "The following drawing views are not set to use sheet scale";
        public const string InvalidViewProjections = "The following views do not match the drawing projection angle";
        public const string ReadOnlyTols = "Standard tolerance notifications are based on ISO 2768-1. To modify tolerance limits, upgrade to Dim IQ Premium";
        public const string MoreDangling = "Not all sheets have been checked, and additional dangling dimensions may exist.";
        public const string MoreTolThreshold = "Not all sheets have been checked, and additional tightly toleranced dimensions may exist.";
        public const string LicenseExpired = "Your license has expired.";
        public const string LicenseCheckError = "Unable to contact license server";
        public const string TrialCreationError = "Unable to create trial license. Please try again later.";
        public const string CheckLimit = "You have reached the drawing check limit for the day. Click to upgrade to Dim IQ Premium.";
        public const string InspBalloonLimit = "To add Inspection balloons, a valid license is required. Click here to purchase Dim IQ premium for unlimited usage without restrictions.";

        
        /// <summary>
        /// Private and reachable only through GetAboutInfo. It starts with a space because the app
        /// name is placed directly in front of it. Its lines use hard-coded carriage return and
        /// line feed pairs, with a blank line after the opening sentence.
        /// </summary>
        private const string AboutInfo = " would not be possible without amazing work from the following developers who shared their work for everyone's benefit:"
            + "\r\n\r\nHunspellSharp by Pat Sample"
            + "\r\nNewtonsoft JSON by Lee Example"
            + "\r\nNotification.Wpf by Sam Placeholder"
            + "\r\nWPLMNETClient.Framework by Kim Testperson";


        /// <summary>
        /// Plain concatenation, so GetAboutInfo("X") returns "X would not be possible..." followed
        /// by the credit lines. A null appName counts as empty in C# concatenation, so the result
        /// then starts with the space.
        /// </summary>
        public static string GetAboutInfo (string appName)
        {
            return appName + AboutInfo;
        }

        /// <summary>
        /// The count is inserted unchanged: TrialExpiringMessage(5) gives "Your free trial of Dim
        /// IQ expires in 5 days." followed by the purchase sentence.
        /// </summary>
        public static string TrialExpiringMessage (int days)
        {
            return String.Format("Your free trial of Dim IQ expires in {0} days. Click here to purchase Dim IQ premium for unlimited usage without restrictions.", days);
        }


        /// <summary>
        /// The parameters are in the opposite order to the placeholders: appName fills {0} and days
        /// fills {1}. For example, LicenseExpiringMessage(30, "X") gives "Your X license will
        /// expire in 30 days." followed by the rest of the text.
        /// </summary>
        public static string LicenseExpiringMessage (int days, string appName)
        {
            return String.Format("Your {0} license will expire in {1} days. Click here to visit dordafen.ca to continue enjoying this product.", appName, days);
        }

        /// <summary>
        /// Builds a multi-line summary in a fixed order: table, datums, dimensions, spelling,
        /// views. A category appears only when its count is above zero, so zero and negative counts
        /// are both left out. Spelling is a flag and shows no number. For example, (2, 0, 3, false,
        /// 0) gives the header, a blank line, "- Table Issues: 2" and "- Dimension Issues: 3".
        /// </summary>
        public static string FoundIssuesMessage(int issueCountTable
            , int issueCountDatums
            , int issueCountDims
            , bool spellingIssues
            , int issueCountViews)
        {

            // Environment.NewLine depends on the platform, unlike the fixed carriage return and
            // line feed pairs in the constants above. Each appended line also starts with a
            // newline, so a blank line follows the header.
            string message = "The following drawing issues were detected:" + Environment.NewLine;
            // Strictly greater than zero, so a negative count is treated the same as no issues.
            if (issueCountTable > 0)
            {
                message += String.Format("{0}- Table Issues: {1}", Environment.NewLine, issueCountTable);
            }
            if (issueCountDatums > 0)
            {
                message += String.Format("{0}- Datum Symbol & Target Issues: {1}", Environment.NewLine, issueCountDatums);
            }
            if (issueCountDims > 0)
            {
                message += String.Format("{0}- Dimension Issues: {1}", Environment.NewLine, issueCountDims);
            }
            // Only a yes/no is available for spelling, so this line never shows a count.
            if (spellingIssues)
            {
                message += String.Format("{0}- Spelling Errors", Environment.NewLine);
            }
            // View issues come last even though they are the last parameter, not grouped with the
            // other counts.
            if (issueCountViews > 0)
            {
                message += String.Format("{0}- View Issues: {1}", Environment.NewLine, issueCountViews);
            }
            // When every count is zero or less and spellingIssues is false, the result is just the
            // header and one trailing newline, which callers receive as a non-empty string.
            return message;
        }
    }
}

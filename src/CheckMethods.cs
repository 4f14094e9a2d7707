/*
 * Runs the drawing checks that are switched on in the settings over the stored data for a
 * SolidWorks drawing, and turns the results into issue models for display and for a notification
 * when the drawing is saved. GetDrawingIssueMessages reads the stored drawing data and uses
 * MissingDataSheetIndicies to find sheets with no data yet. If there are any, it can offer a toast
 * whose click runs ActivateAndCheckSheets, and then it returns null instead of results. Otherwise
 * each enabled check that finds something adds one CheckIssueModel, and the per-item rows come
 * from the two GetIssueTextFromDetails overloads. CheckAndNotify calls GetDrawingIssueMessages,
 * keeps only the issues at the highest severity present, and shows a summary toast. The addin's
 * _xmlDrawingData dictionary is passed by reference into the storage read, the sheet re-check and
 * every IssueDetails constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using System.Windows;
using System.Collections.ObjectModel;
using static DimIQ.Data.ParseData;
using Notification.Wpf;
using DimIQ.Models;
using System.Windows.Forms;

namespace DimIQ
{
    /// <summary>
    /// Stateless helpers. All state lives on the SwAddin, the TaskPaneViewModel and the drawing
    /// passed in.
    /// </summary>
    public static class CheckMethods
    {

        /// <summary>
        /// Builds the issue list for a drawing. It returns an empty list when swDwg is not a
        /// drawing. It returns null when unchecked sheets exist and the incomplete-check toast is
        /// shown. Otherwise it returns one entry for each enabled check that found something, in
        /// the fixed order of the blocks below. maxIgnoreLevel is only passed through to every
        /// IssueDetails row.
        /// </summary>
        public static List<CheckIssueModel> GetDrawingIssueMessages(ModelDoc2 swDwg, bool suppressIncompleteCheckToast, SwAddin dimIqAddin, TaskPaneViewModel taskPaneViewModel = null,
            CriticalityLevel_e maxIgnoreLevel = CriticalityLevel_e.High)
        {
            // Returned as is when the active-document test fails, so non-drawings give callers an
            // empty, non-null result.
            List<CheckIssueModel> messageList = new List<CheckIssueModel>();

            if (!SwxMethods.General.ActiveDocIsDwg(swDwg))
            {
                return messageList;
            }

            // All checks share one try block. An exception in any step shows a debug toast, and
            // the method returns whatever issues were added before it. A failure late in the
            // sequence still reports the earlier checks.
            try
            {
                // Every check below reads drawingData. The addin's cached dictionary is passed by
                // reference, so the read can update the addin's own copy.
                var drawingData = SwxMethods.ThirdPartyStorage.ReadXMLDrawingData(swDwg, ref dimIqAddin._xmlDrawingData);

                // check the data here and see if it matches what is on the file, if not, we can display a toast message asking if they want to run the check

                List<int> sheetIndiciesWithoutData = MissingDataSheetIndicies(swDwg, drawingData);

                // Example: a three-sheet drawing with stored data only for sheets 1 and 3 gives
                // [2], so the toast is offered. With suppressIncompleteCheckToast true, the checks
                // run anyway on the partial data.
                if (sheetIndiciesWithoutData.Count > 0 && !suppressIncompleteCheckToast)
                {
                    // prompt the user to activate and check the sheets that have no data yet
                    Action okAction = ()
                        => ActivateAndCheckSheets(swDwg, dimIqAddin, sheetIndiciesWithoutData,
                            dimIqAddin.Tolerances,
                            ref drawingData, ref dimIqAddin._xmlDrawingData, taskPaneViewModel, dimIqAddin.DimIqLicenseInfo.ActivePurch || dimIqAddin.DimIqLicenseInfo.ActiveTrial);

                    // The lambda runs only if the user clicks the toast. It checks just the
                    // missing sheets with the addin's tolerances. Its license flag is true for
                    // either an active purchase or an active trial.
                    HelperMethods.ShowToast("Drawing Check Incomplete", "Some drawing sheets have not yet been checked. Click here to activate and check these sheets now.",
                        NotificationType.Information, okAction, null, 4, false);

                    // Null, unlike an empty list, tells callers such as CheckAndNotify that no
                    // check ran, so they skip their own summary toast.
                    return null;
                }

                // ************** SPELL CHECK
                if (AppSettings.GetRegValueBool("SpellCheck", false))
                {
                    // Each block follows the same pattern: an IssueId, a category that
                    // CheckAndNotify counts by, a display title, and the registry name under which
                    // the task pane keeps this check's severity.
                    var issueId = IssueId.SpellingError;
                    var issueType = IssueType_e.Spelling;
                    var issueTitle = "Spelling Error";
                    var severityRegValueName = "SpellCheck_LVL";

                    // The addin's dictionary paths are handed to the spelling lookup. A null or
                    // empty result fails the ?.Count test below and adds no issue.
                    List<Details> spellingErrors = GetSpellingErrors(drawingData, issueType, dimIqAddin.DictionaryPaths);

                    if (spellingErrors?.Count > 0)
                    {
                        // Severity comes from the task pane's SeverityLevels map, keyed by the
                        // _LVL name. With no task pane, or with the key absent, the
                        // null-conditional gives false and the check falls back to Low.
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        // Message is only a heading. The findings themselves are the rows in
                        // IssueDetails, and each row is built with this same severity and
                        // maxIgnoreLevel.
                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following spelling errors were found:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, spellingErrors, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconSpellCheck.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        // Pluralises only for two or more items: one error stays "Spelling Error",
                        // three become "Spelling Errors".
                        if (spellingErrors.Count > 1)
                            m.Title = $"{m.Title}s";

                        // Added only when something was found, so a disabled or clean check leaves
                        // no entry in the list.
                        messageList.Add(m);
                    }
                }

                // ************** MISSING BALLOON CHECK
                if (AppSettings.GetRegValueBool("BalloonsMissing", false))
                {
                    var issueId = IssueId.MissingBalloon;
                    // The balloon and table-item checks all use IssueType_e.Table, so
                    // CheckAndNotify counts them together as table issues.
                    var issueType = IssueType_e.Table;
                    var issueTitle = "Missing Balloon";
                    var severityRegValueName = "BalloonsMissing_LVL";

                    // Missing balloons come back as plain strings, so the string overload of
                    // GetIssueTextFromDetails builds these rows. Each string is both the row's
                    // issue and its text.
                    List<string> missingBalloonItems = GetMissingBalloons(drawingData, issueType);

                    if (missingBalloonItems?.Count > 0)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following balloons were not found:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, missingBalloonItems, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconMissingBalloon.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        if (missingBalloonItems.Count > 1)
                            m.Title = $"{m.Title}s";

                        messageList.Add(m);
                    }
                }

                // ************** BALLOON OVERRIDE CHECK
                if (AppSettings.GetRegValueBool("BalloonOverrides", false))
                {
                    var issueId = IssueId.BalloonOverride;
                    var issueType = IssueType_e.Table;
                    var issueTitle = "Balloon Override";
                    var severityRegValueName = "BalloonOverrides_LVL";

                    // The overrides are already held on drawingData. GetIssueDetails builds the
                    // Details list for this issue type from that stored collection.
                    List<Details> balloonOverrideDetails = GetIssueDetails(drawingData, drawingData.BalloonOverrides, issueType);

                    if (balloonOverrideDetails?.Count > 0)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following balloons have been overridden and are not linked to any bom items:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, balloonOverrideDetails, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconBalloonOverride.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        if (balloonOverrideDetails.Count > 1)
                            m.Title = $"{m.Title}s";

                        messageList.Add(m);
                    }
                }

                // ************** MISSING BOM ITEM CHECK
                if (AppSettings.GetRegValueBool("BomSequence", false))
                {
                    var issueId = IssueId.SkippedTableItem;
                    var issueType = IssueType_e.Table;
                    var issueTitle = "Skipped Table Item";
                    var severityRegValueName = "BomSequence_LVL";

                    // This check yields at most one skipped item: a single Details or null. Below,
                    // it is wrapped in a one-element list for the row builder, and its title is
                    // never pluralised.
                    Details missingBomItemDetails = MissingItemInSequence(drawingData, issueType);

                    if (missingBomItemDetails != null)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        messageList.Add(new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following item # is missing from the sequence:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, new List<Details>() { missingBomItemDetails }, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconSkippedBomItem.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        });
                    };
                }


                // ************** DANGLING TARGET CHECK
                if (AppSettings.GetRegValueBool("DatumTargetsDangling", false))
                {
                    var issueId = IssueId.DanglingDatumTarget;
                    var issueType = IssueType_e.Datum;
                    var issueTitle = "Dangling Datum Target";
                    var severityRegValueName = "DatumTargetsDangling_LVL";

                    // Reads the dangling datum targets stored on drawingData, in the same way as
                    // the balloon overrides above.
                    List<Details> danglingDatumTargetDetails = GetIssueDetails(drawingData, drawingData.DanglingDatumTargets, issueType);

                    if (danglingDatumTargetDetails?.Count > 0)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following datum targets are not attached to any drawing entities (i.e. dangling):",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, danglingDatumTargetDetails, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconDanglingDatumTarget.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        if (danglingDatumTargetDetails.Count > 1)
                            m.Title = $"{m.Title}s";

                        messageList.Add(m);
                    }
                }

                // ************** MISSING REFERENCED DATUMS
                if (AppSettings.GetRegValueBool("DatumsMissingRef", false))
                {
                    var issueId = IssueId.MissingReferencedDatum;
                    var issueType = IssueType_e.Datum;
                    var issueTitle = "Missing Referenced Datum";
                    var severityRegValueName = "DatumsMissingRef_LVL";

                    // These datums are strings with no drawing entity behind them. The trailing
                    // false sets CanZoomTo to false on every row.
                    List<string> missingReferencedDatums = GetMissingReferencedDatums(drawingData, issueType);

                    if (missingReferencedDatums?.Count > 0)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following referenced datums have not been defined:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, missingReferencedDatums, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData, false),
                            ImagePath = @"Images\IconMissingDatum.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        if (missingReferencedDatums.Count > 1)
                            m.Title = $"{m.Title}s";

                        messageList.Add(m);
                    }
                }

                // ************** UNUSED DATUMS CHECK
                if (AppSettings.GetRegValueBool("DatumsOrphaned", false))
                {
                    var issueId = IssueId.UnusedDatumSymbol;
                    var issueType = IssueType_e.Datum;
                    var issueTitle = "Unused Datum Symbol";
                    var severityRegValueName = "DatumsOrphaned_LVL";

                    // An empty or null result means every datum symbol is referenced, and no entry
                    // is added.
                    List<Details> orphanedDatums = GetOrphanedDatums(drawingData, issueType);

                    if (orphanedDatums?.Count > 0)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following datums have not been referenced by any GTol:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, orphanedDatums, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconOrphanedDatum.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        if (orphanedDatums.Count > 1)
                            m.Title = $"{m.Title}s";

                        messageList.Add(m);
                    }
                }

                // ************** ORPHANED DATUM TARGET CHECK
                if (AppSettings.GetRegValueBool("DatumTargetsOrphaned", false))
                {
                    var issueId = IssueId.OrphanedDatumTarget;
                    var issueType = IssueType_e.Datum;
                    var issueTitle = "Orphaned Datum Target";
                    var severityRegValueName = "DatumTargetsOrphaned_LVL";

                    // Targets whose datum letter has no match are listed here. Each Details keeps
                    // its view and sheet for the row text.
                    List<Details> orphanedDatumTarget = GetOrphanedDatumTargets(drawingData, issueType);

                    if (orphanedDatumTarget?.Count > 0)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "No matching datums were found for the following datum targets:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, orphanedDatumTarget, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconOrphanedDatumTarget.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        if (orphanedDatumTarget.Count > 1)
                            m.Title = $"{m.Title}s";

                        messageList.Add(m);
                    }
                }

                // ************** MISSING DATUM IN SEQUENCE
                if (AppSettings.GetRegValueBool("DatumSequence", false))
                {
                    var issueId = IssueId.SkippedDatumLetter;
                    var issueType = IssueType_e.Datum;
                    var issueTitle = "Skipped Datum Letter";
                    var severityRegValueName = "DatumSequence_LVL";

                    // The same MissingInSequence helper serves datums here and view labels further
                    // down, chosen by issueType. It reports one gap or null.
                    Details missingDatumDetails = MissingInSequence(drawingData, issueType);

                    if (missingDatumDetails != null)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        // use this to get datum that follows the missing datum
                        List<Details> sequenceParts = GetNextItem(drawingData, drawingData.Datums, missingDatumDetails);
                        // Overwrites the first entry's Item with the missing letter, so the row
                        // names the gap. The rest of that entry is left as GetNextItem returned
                        // it.
                        sequenceParts[0].Item = missingDatumDetails.Item;


                        // The two false arguments drop the view and sheet names from the row text,
                        // leaving only the letter. showZoomTo keeps its default of true.
                        messageList.Add(new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following datum letter is missing from the sequence:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, sequenceParts, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData, false, false),
                            ImagePath = @"Images\IconSkippedDatum.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        });
                    }
                }

                // ************** DANGLING DIMENSIONS
                if (AppSettings.GetRegValueBool("DanglingDims", false))
                {
                    var issueId = IssueId.DanglingDimension;
                    var issueType = IssueType_e.Dim;
                    var issueTitle = "Dangling Dimension";
                    var severityRegValueName = "DanglingDims_LVL";

                    // Dangling dimensions are read from the stored data like the other stored
                    // collections. Their completeness is then checked against the sheets below.
                    List<Details> danglingDims = GetIssueDetails(drawingData, drawingData.DanglingDims, issueType);

                    if (danglingDims?.Count > 0)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        // RequiresFullCheck marks an issue whose result depends on every sheet
                        // having data. Only this check and the tolerance check set it.
                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following dangling dimensions were found:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, danglingDims, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconDimsDangling.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            RequiresFullCheck = true,
                            Severity = severity
                        };

                        // Pluralised before the incomplete-data marker is added, giving for
                        // example "Dangling Dimensions*".
                        if (danglingDims.Count > 1)
                            m.Title = $"{m.Title}s";

                        // When AllSheetsHaveData reports that the stored dangling-dimension data
                        // does not cover every sheet, the title gains an asterisk and the message
                        // gets a footnote saying the list may be incomplete.
                        if (!AllSheetsHaveData(swDwg, drawingData.DanglingDims))
                        {
                            m.Title = $"{m.Title}*";
                            m.Message = $"{m.Message}{Environment.NewLine}{Environment.NewLine}*Not all sheets have been checked, and additional dangling dimensions may exist.";
                        }

                        messageList.Add(m);
                    }
                }

                // ************** DIMENSION OVERRIDES
                if (AppSettings.GetRegValueBool("DimOverrides", false))
                {
                    var issueId = IssueId.DimensionOverride;
                    var issueType = IssueType_e.Dim;
                    var issueTitle = "Dimension Override";
                    var severityRegValueName = "DimOverrides_LVL";

                    // Overrides of dimension values are read from their own stored collection on
                    // drawingData.
                    List<Details> dimOverrideDetails = GetIssueDetails(drawingData, drawingData.DimOverrides, issueType);

                    if (dimOverrideDetails?.Count > 0)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following dimensions have been modified or overridden:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, dimOverrideDetails, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconDimOverride.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        if (dimOverrideDetails.Count > 1)
                            m.Title = $"{m.Title}s";

                        messageList.Add(m);
                    }
                }

                // ************** HIDDEN DIMENSIONS
                if (AppSettings.GetRegValueBool("HiddenDims", false))
                {
                    var issueId = IssueId.HiddenDimension;
                    var issueType = IssueType_e.Dim;
                    var issueTitle = "Hidden Dimension";
                    var severityRegValueName = "HiddenDims_LVL";

                    // Hidden dimensions get the same handling as overrides, with their own icon
                    // and severity key.
                    List<Details> hiddenDimDetails = GetIssueDetails(drawingData, drawingData.HiddenDims, issueType);

                    if (hiddenDimDetails?.Count > 0)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following hidden dimensions were found:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, hiddenDimDetails, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconHiddenDim.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        if (hiddenDimDetails.Count > 1)
                            m.Title = $"{m.Title}s";

                        messageList.Add(m);
                    }
                }

                // ************** TOLERANCES
                if (AppSettings.GetRegValueBool("Tolerance", false))
                {
                    var issueId = IssueId.ToleranceThreshold;
                    var issueType = IssueType_e.Dim;
                    var issueTitle = "Tolerance Threshold";
                    var severityRegValueName = "Tolerance_LVL";

                    // The dimensions whose tolerances were judged too tight are already stored on
                    // drawingData. This block only reports them.
                    List<Details> tolThresholdDims = GetIssueDetails(drawingData, drawingData.TolThresholdDims, issueType);

                    if (tolThresholdDims?.Count > 0)
                    {
                        // Unlike the other checks, a missing severity setting falls back to
                        // CriticalityLevel_e.Safe instead of Low. CheckAndNotify counts only High,
                        // Medium and Low, so the fallback value falls outside those counts.
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Safe;

                        // The title is never pluralised for this check, whatever the number of
                        // dimensions.
                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following dimension tolerances may be excessively tight for the selected component tolerance class",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, tolThresholdDims, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconTolThreshold.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            RequiresFullCheck = true,
                            Severity = severity
                        };

                        // Uses the same asterisk-and-footnote marking as the dangling-dimension
                        // check when the stored data does not cover every sheet.
                        if (!AllSheetsHaveData(swDwg, drawingData.TolThresholdDims))
                        {
                            m.Title = $"{m.Title}*";
                            m.Message = $"{m.Message}{Environment.NewLine}{Environment.NewLine}*Not all sheets have been checked, and additional tightly toleranced dimensions may exist.";
                        }

                        messageList.Add(m);
                    }

                }

                // ************** DUPLICATE VIEW LABELS
                if (AppSettings.GetRegValueBool("DuplicateViews", false))
                {
                    var issueId = IssueId.DuplicateViewLabels;
                    var issueType = IssueType_e.View;
                    var issueTitle = "Duplicate View Labels";
                    var severityRegValueName = "DuplicateViews_LVL";

                    // Duplicate labels are strings, like missing referenced datums. The false
                    // passed below turns off zoom for these rows.
                    List<string> duplicateViewLabels = GetDuplicateViewLabels(drawingData, issueType);

                    if (duplicateViewLabels?.Count > 0)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following duplicate view labels were found:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, duplicateViewLabels, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData, false),
                            ImagePath = @"Images\IconDuplicateViews.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        if (duplicateViewLabels.Count > 1)
                            m.Title = $"{m.Title}s";

                        messageList.Add(m);
                    }
                }

                // ************** HIDDEN VIEWS
                if (AppSettings.GetRegValueBool("HiddenViews", false))
                {
                    var issueId = IssueId.HiddenView;
                    var issueType = IssueType_e.View;
                    var issueTitle = "Hidden View";
                    var severityRegValueName = "HiddenViews_LVL";

                    // Hidden views are read from their own stored collection and reported with the
                    // shared pattern.
                    List<Details> hiddenViews = GetIssueDetails(drawingData, drawingData.HiddenViews, issueType);

                    if (hiddenViews?.Count > 0)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following hidden views were found:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, hiddenViews, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconHiddenView.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        if (hiddenViews.Count > 1)
                            m.Title = $"{m.Title}s";

                        messageList.Add(m);
                    }
                }

                // ************** VIEW SEQUENCE
                if (AppSettings.GetRegValueBool("ViewSequence", false))
                {
                    var issueId = IssueId.SkippedViewLabel;
                    var issueType = IssueType_e.View;
                    var issueTitle = "Non-Consecutive Detail/Section Views";
                    var severityRegValueName = "ViewSequence_LVL";

                    // Same helper as the datum sequence, now for detail and section view labels.
                    // At most one missing label is reported.
                    Details missingViewDetails = MissingInSequence(drawingData, issueType);

                    if (missingViewDetails != null)
                    {

                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        // use this to get the view that follows the missing view label
                        List<Details> sequenceParts = GetNextItem(drawingData, drawingData.LabelledViews, missingViewDetails);

                        // reassign Item to be the missing view label
                        if (sequenceParts != null)
                            sequenceParts[0].Item = missingViewDetails.Item;

                        // As with the datum sequence, the row shows only the missing label, with
                        // the view and sheet names turned off. The title is never pluralised.
                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following detail/section view letter is missing from the sequence:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, sequenceParts, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData, false, false),
                            ImagePath = @"Images\IconSkippedView.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        messageList.Add(m);
                    }
                }

                // ************** VIEW SCALES
                bool flatPatternsOnly = AppSettings.GetRegValueBool("FlatPatternsOnly", false);
                // flatPatternsOnly is read just above, whatever this setting is, and is used only
                // as an argument to GetMismatchScaleViews.
                if (AppSettings.GetRegValueBool("ViewsMismatchScale", false))
                {
                    var issueId = IssueId.NonSheetScaleView;
                    var issueType = IssueType_e.View;
                    var issueTitle = "Non Sheet-Scale View";
                    var severityRegValueName = "ViewsMismatchScale_LVL";

                    List<Details> mismatchScaleViews = GetMismatchScaleViews(drawingData, issueType, flatPatternsOnly);

                    if (mismatchScaleViews?.Count > 0)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following drawing views are not set to use sheet scale:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, mismatchScaleViews, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconScaleMismatch.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        if (mismatchScaleViews.Count > 1)
                            m.Title = $"{m.Title}s";

                        messageList.Add(m);
                    }
                }

                // ************** VIEW PROJECTIONS
                if (AppSettings.GetRegValueBool("ViewProjections", false))
                {
                    var issueId = IssueId.InvalidViewProjection;
                    var issueType = IssueType_e.View;
                    var issueTitle = "Invalid View Projection";
                    var severityRegValueName = "ViewProjections_LVL";

                    // Views whose projection angle differs from the drawing's are read from stored
                    // data, like the other view checks.
                    List<Details> invalidProjectedViews = GetIssueDetails(drawingData, drawingData.InvalidViewProjections, issueType);

                    if (invalidProjectedViews?.Count > 0)
                    {
                        CriticalityLevel_e severity = (taskPaneViewModel?.SeverityLevels.ContainsKey(severityRegValueName) ?? false) ? taskPaneViewModel.SeverityLevels[severityRegValueName] : CriticalityLevel_e.Low;

                        var m = new CheckIssueModel()
                        {
                            Title = issueTitle,
                            Message = "The following views do not match the drawing projection angle:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, invalidProjectedViews, severity, maxIgnoreLevel, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconInvalidProjection.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            Severity = severity
                        };

                        if (invalidProjectedViews.Count > 1)
                            m.Title = $"{m.Title}s";

                        messageList.Add(m);
                    }
                }

            }
            catch (Exception e)
            {
                // The debug toast is the only report of the failure. No exception reaches the
                // caller.
                HelperMethods.DisplayDebugErrorToast(e);
            }

            // Reached after all enabled checks or after an exception. A null result comes only
            // from the incomplete-sheet branch.
            return messageList;

        }

        /// <summary>
        /// Runs the drawing check at the stored MaxIgnore level. When NotifyOnSave is on, it shows
        /// one toast that summarises the issues at the highest severity present. It stops early
        /// when the check was deferred by the incomplete-sheet toast.
        /// </summary>
        public static void CheckAndNotify(ModelDoc2 swDwg, Dictionary<string, string> xmlDrawingData, int autoCheckLimit, bool validLicense, SwAddin dimIqAddin)
        {
            // The registry integer is cast straight to the enum, so stored values must match
            // CriticalityLevel_e numbers. A missing value gives Low.
            CriticalityLevel_e maxIgnoreLevel = (CriticalityLevel_e)AppSettings.GetRegValueInt("MaxIgnore", (int)CriticalityLevel_e.Low);

            // Supplies the per-check severities. If it is null, every check uses its default
            // level.
            TaskPaneViewModel existingTaskPaneViewModel = dimIqAddin.GetTaskPaneViewModel();

            var messageList = GetDrawingIssueMessages(swDwg, suppressIncompleteCheckToast: false, dimIqAddin, maxIgnoreLevel: maxIgnoreLevel, taskPaneViewModel: existingTaskPaneViewModel);

            // Null means the incomplete-check toast is already showing, so no second toast is
            // added.
            if (messageList == null) return;

            // The setting is read after the check. With NotifyOnSave off, the checks still run and
            // may show the incomplete-check toast, but no summary follows.
            if (!AppSettings.GetRegValueBool("NotifyOnSave", false)) return;

            // Clicking the summary toast opens the check view through the addin.
            Action okAction = ()
                => dimIqAddin.OpenCheckDwg();

            // With no issues there is no toast and no custom properties are written.
            if (messageList.Count > 0)
            {
                // These counts cover the whole list, not just the part shown in the toast. They
                // feed the custom properties below.
                List<CriticalityLevel_e> severityList = (from i in messageList select i.Severity).ToList();
                int criticalCount = (from x in severityList where x == CriticalityLevel_e.High select x).Count();
                int majorCount = (from x in severityList where x == CriticalityLevel_e.Medium select x).Count();
                int minorCount = (from x in severityList where x == CriticalityLevel_e.Low select x).Count();

                NotificationType toastLevel = NotificationType.Information;
                CriticalityLevel_e? filterSeverity = null;

                // Picks the most severe level present. Example: severities High, Low, Low give
                // criticalCount 1, an Error toast, and only the High issue in the text.
                if (criticalCount > 0)
                {
                    toastLevel = NotificationType.Error;
                    filterSeverity = CriticalityLevel_e.High;
                }
                else if (majorCount > 0)
                {
                    toastLevel = NotificationType.Warning;
                    filterSeverity = CriticalityLevel_e.Medium;
                }
                else if (minorCount > 0)
                {
                    toastLevel = NotificationType.Information;
                    filterSeverity = CriticalityLevel_e.Low;
                }

                // If no issue is High, Medium or Low, for instance a single tolerance issue at
                // CriticalityLevel_e.Safe, filterSeverity stays null. The toast then lists every
                // issue at Information level.
                var messageListShown = messageList;

                if (filterSeverity != null)
                    messageListShown = (from m in messageList
                                        where m.Severity == filterSeverity
                                        select m).ToList();

                // build the messageText part of the code
                var messageText = "";

                // Per-category counts of the filtered issues only, which form the toast's summary
                // sentence.
                var tableIssueCount = 0;
                var datumIssueCount = 0;
                var dimIssueCount = 0;
                var spellingIssue = false;
                var viewIssueCount = 0;

                foreach (var issue in messageListShown)
                {
                    // Each count is keyed on IssueType_e and passed by position to
                    // FoundIssuesMessage, so the variable order must keep matching that call.
                    if (issue.IssueType == IssueType_e.Table)
                    {
                        tableIssueCount += 1;
                    }
                    else if (issue.IssueType == IssueType_e.Datum)
                    {
                        datumIssueCount += 1;
                    }
                    else if (issue.IssueType == IssueType_e.Dim)
                    {
                        dimIssueCount += 1;
                    }
                    else if (issue.IssueType == IssueType_e.Spelling)
                    {
                        spellingIssue = true;
                    }
                    else if (issue.IssueType == IssueType_e.View)
                    {
                        viewIssueCount += 1;
                    }
                }

                // Continuing the example, if the High issue is a dimension check the call receives
                // (0, 0, 1, false, 0). Spelling is a flag rather than a count, because
                // GetDrawingIssueMessages produces at most one spelling issue.
                var foundIssueText = StandardMessages.FoundIssuesMessage(tableIssueCount, datumIssueCount, dimIssueCount, spellingIssue, viewIssueCount);

                var showInTaskPaneText = Environment.NewLine + Environment.NewLine;

                // The wording depends on whether a VersaNote addin is attached. The same reference
                // is passed to ShowToast below.
                if (dimIqAddin.VersaNoteAddin == null)
                    showInTaskPaneText += "Click here for more details.";
                else
                    showInTaskPaneText += "See the Dim IQ task pane tab for more details";

                messageText = $"{foundIssueText}{showInTaskPaneText}";

                // Writes counts from the full list. The example above stores 2 minor, 0 major and
                // 1 critical, even though the toast names only the critical issue.
                if (dimIqAddin.StoreCheckResults)
                    SwxMethods.General.AddCheckResultCustomProps(swDwg, minorCount, majorCount, criticalCount);

                //toast notification of file check
                HelperMethods.ShowToast("Dim IQ Found Drawing Issues",
                        messageText, toastLevel, okAction, dimIqAddin.VersaNoteAddin, 6, false);
            }

        }

        /// <summary>
        /// This is an overload with the same steps as above, but for when the issues are stored as a list of strings
        /// </summary>
        /// <param name="drawingData"></param>
        /// <param name="issueId"></param>
        /// <param name="issueType"></param>
        /// <param name="issueTitle"></param>
        /// <param name="issueDetails"></param>
        /// <param name="maxIgnoreLevel"></param>
        /// <returns></returns>
        public static ObservableCollection<IssueDetails> GetIssueTextFromDetails(SwAddin swAddin, DrawingData drawingData, IssueId issueId, IssueType_e issueType, string issueTitle, List<string> issueDetails, CriticalityLevel_e severity,
            CriticalityLevel_e maxIgnoreLevel, ModelDoc2 swDwg, ref Dictionary<string, string> xmlDrawingData, bool showZoomTo = true)
        {
            // One row per input string, built in input order.
            ObservableCollection<IssueDetails> detailsList = new ObservableCollection<IssueDetails>();

            foreach (string issue in issueDetails)
            {
                // Each string goes to IssueDetails as the issue itself and is also used verbatim
                // as IssueText. The row gets the caller's xmlDrawingData by reference.
                detailsList.Add(new IssueDetails(swAddin, swDwg, issueId, issueType, issueTitle, issue, severity, maxIgnoreLevel, ref xmlDrawingData)
                {
                    IssueText = issue,
                    CanZoomTo = showZoomTo
                });
            }

            // An empty input list gives an empty collection. Callers build rows only after a
            // non-empty result.
            return detailsList;
        }


        /// <summary>
        /// This gets a list of strings to display to the user completed the issue details with an ignore option in one method
        /// </summary>
        /// <param name="drawingData"></param>
        /// <param name="issueId"></param>
        /// <param name="issueType"></param>
        /// <param name="issueTitle"></param>
        /// <param name="issueDetails"></param>
        /// <param name="maxIgnoreLevel"></param>
        /// <returns></returns>
        public static ObservableCollection<IssueDetails> GetIssueTextFromDetails(SwAddin swAddin, DrawingData drawingData, IssueId issueId, IssueType_e issueType, string issueTitle, List<Details> issueDetails, CriticalityLevel_e severity,
            CriticalityLevel_e maxIgnoreLevel, ModelDoc2 swDwg, ref Dictionary<string, string> xmlDrawingData, bool includeViewName = true, bool includeSheetName = true, bool showZoomTo = true)
        {
            // One row per Details entry, in input order.
            ObservableCollection<IssueDetails> detailsList = new ObservableCollection<IssueDetails>();

            foreach (Details item in issueDetails)
            {
                // A null entry is tolerated here: its text becomes null, but a row is still added
                // with the null item.
                var issueText = item?.ConvertToString(includeViewName, includeSheetName);

                // View and sheet names are included by default. The sequence checks pass false for
                // both, so only the label remains.
                detailsList.Add(new IssueDetails(swAddin, swDwg, issueId, issueType, issueTitle, item, severity, maxIgnoreLevel, ref xmlDrawingData)
                {
                    IssueText = issueText,
                    CanZoomTo = showZoomTo
                });
            }

            return detailsList;
        }

        /// <summary>
        /// Checks the doc drawing data against the number of sheets in the drawing and outputs a
        /// list of sheet numbers for sheets that have not yet been checked for data
        /// </summary>
        /// <param name="swDwg"></param>
        /// <param name="drawingData"></param>
        /// <returns></returns>
        public static List<int> MissingDataSheetIndicies(ModelDoc2 swDwg, DrawingData drawingData)
        {
            // Sheet numbers are 1-based, matching the loop below.
            List<int> allSheets = new List<int>();

            // Without a document there are no sheets. The empty result means no incomplete-check
            // toast.
            if (swDwg == null) return allSheets;

            // determine total number of sheets in the drawing
            var drawing = (DrawingDoc)swDwg;
            // The cast assumes a drawing. GetDrawingIssueMessages confirms this before calling.
            var sheetCount = drawing.GetSheetCount();

            for (int i = 1; i <= sheetCount; i++)
                allSheets.Add(i);

            // With no stored data at all, every sheet counts as unchecked.
            if (drawingData == null) return allSheets;
            if (drawingData.SheetIndiciesWithData == null) return allSheets;

            var checkedSheets = drawingData.SheetIndiciesWithData.ToList();
            if (checkedSheets == null) return allSheets;

            // Example: four sheets with data for 1, 2 and 4 give [3]. Stored indices above the
            // sheet count are ignored. Once every sheet has data the result is empty, and the
            // checks go ahead.
            return allSheets.Except(checkedSheets).ToList();
        }

        /// <summary>
        /// Visits each unchecked sheet and stores its drawing data. It then returns to the sheet
        /// the user was on and reruns the task pane check. Sheets arrive as 1-based indices and are
        /// activated by name.
        /// </summary>
        public static void ActivateAndCheckSheets(ModelDoc2 swDwg, SwAddin swAddin, List<int> sheetIndiciesWithoutData, List<ToleranceModel> tolerances,
    ref DrawingData drawingData, ref Dictionary<string, string> xmlDrawingData, TaskPaneViewModel taskPaneViewModel, bool validLicense)
        {
            var drawDoc = (DrawingDoc)swDwg;
            var sheetCount = drawDoc.GetSheetCount();

            // store active sheet name so we can bring the user back to this sheet later.
            Sheet swActiveSheet = (Sheet)drawDoc.GetCurrentSheet();
            // Saved before any activation, so the original sheet can be restored at the end.
            var activeSheetName = swActiveSheet.GetName();

            // wait until any running sheet data read has finished
            if (swAddin != null)
            {
                // Pumps the Windows message loop until another sheet read finishes. DoEvents runs
                // at least once, even when no read is in progress.
                do
                    System.Windows.Forms.Application.DoEvents();
                while (swAddin.ReadingSheetData);

                swAddin.ReadingSheetData = true; // set to true so the active sheet notify does not trigger
            }

            // cycle through the sheets without data and store their data
            foreach (int sheetIndex in sheetIndiciesWithoutData)
            {
                // Indices come from MissingDataSheetIndicies, so they are 1-based.
                var sheetName = SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);
                // The sheet is activated before the store call, which takes no sheet argument.
                drawDoc.ActivateSheet(sheetName);

                try
                {
                    // The tolerance class comes from the task pane when there is one. A failure on
                    // one sheet is swallowed, so the remaining sheets are still processed.
                    SwxMethods.ThirdPartyStorage.StoreDrawingData(swDwg, tolerances, ref xmlDrawingData, validLicense, taskPaneViewModel?.TolClass);
                }
                catch (Exception)
                {
                    // dont show anything. Not worth exiting
                }
            }

            // reset the active sheet when we were done
            drawDoc.ActivateSheet(activeSheetName);

            // reset the reading sheet data background task
            if (swAddin != null)
            {
                // Cleared only after the original sheet is reactivated, so that last activation is
                // also covered by the flag.
                swAddin.ReadingSheetData = false;
            }

            if (taskPaneViewModel != null)
            {
                // Reruns the task pane check so it reflects the newly stored sheets. Without a
                // task pane nothing is refreshed.
                taskPaneViewModel.ExecuteCheckDrawing(null);
            }
        }



    }

}

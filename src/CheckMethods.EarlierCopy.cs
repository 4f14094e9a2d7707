/*
 * Runs the drawing checks switched on in the registry against stored per-sheet drawing data, and
 * turns each finding into a CheckIssueModel for the task pane or a notification toast.
 * GetDrawingIssueMessages first reads the saved data. If any sheet has none, it shows a toast
 * whose click runs ActivateAndCheckSheets, and it returns null instead of a list. Otherwise each
 * enabled check adds at most one grouped issue, and both GetIssueTextFromDetails overloads expand
 * the raw findings into IssueDetails rows that share the add-in's XML data dictionary by
 * reference. CheckAndNotify calls the checker and sums the results by type into a warning toast,
 * while ActivateAndCheckSheets waits on the add-in's ReadingSheetData flag, reads the missing
 * sheets and then restores the sheet the user had open.
 */
using DimIQ.Data;
using DimIQ.Models;
using DimIQ.SwxMethods;
using Notification.Wpf;
using DimIQ;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;

namespace DimIQ
{
    /// <summary>
    /// Has no fields of its own, so all state lives in the add-in, the drawing document and the
    /// drawing data passed to each method.
    /// </summary>
    public static class CheckMethods
    {
        /// <summary>
        /// Returns null when the check was put off behind the incomplete-data toast, and an empty
        /// list when the document is not a drawing. Otherwise it returns one CheckIssueModel per
        /// enabled check that found something, in the fixed order of the blocks below. Passing
        /// suppressIncompleteCheckToast as true skips the missing-sheet gate, so the checks run on
        /// partial data, which the asterisk notes on the dimension checks point out. The
        /// taskPaneViewModel is only forwarded to the deferred sheet check so that the pane can
        /// re-run afterwards.
        /// </summary>
        public static List<CheckIssueModel> GetDrawingIssueMessages(ModelDoc2 swDwg, bool suppressIncompleteCheckToast, SwAddin dimIqAddin, TaskPaneViewModel taskPaneViewModel = null)
        {
            var issues = new List<CheckIssueModel>();

            // A non-drawing gives an empty list, not null, so callers read it as "no issues"
            // rather than "check deferred".
            if (General.ActiveDocIsDwg(swDwg) == false)
                return issues;

            try
            {
                // The add-in's cached dictionary is passed by ref, so the read can replace the
                // add-in's copy as well as return the parsed data.
                var drawingData = ThirdPartyStorage.ReadXMLDrawingData(swDwg, ref dimIqAddin._xmlDrawingData);
                // For example, a drawing with 3 sheets whose stored data covers sheets 1 and 3
                // yields [2].
                var sheetIndiciesWithoutData = MissingDataSheetIndicies(swDwg, drawingData);

                // Any sheet without data stops all checks unless the caller asked to suppress this
                // prompt.
                if (sheetIndiciesWithoutData.Count > 0 && !suppressIncompleteCheckToast)
                {
                    // The action does not run here. The toast runs it only when clicked, and by
                    // then it works on the captured drawingData local and the add-in's dictionary.
                    var autoCheck = new Action(() =>
                    {
                        // The license flag is true for either a purchased or a trial licence, and
                        // ActivateAndCheckSheets passes it on to StoreDrawingData.
                        ActivateAndCheckSheets(swDwg, dimIqAddin, sheetIndiciesWithoutData, dimIqAddin.Tolerances, ref drawingData, ref dimIqAddin._xmlDrawingData, taskPaneViewModel, 
                            dimIqAddin.DimIqLicenseInfo.ActivePurch || dimIqAddin.DimIqLicenseInfo.ActiveTrial);
                    });

                    // The toast is given autoCheck as its click handler, so the user chooses
                    // whether to read the unchecked sheets.
                    HelperMethods.ShowToast("Drawing Check Incomplete", $"Some drawing sheets have not yet been checked. Click here to activate and check these sheets now.", NotificationType.Information, autoCheck, null, 4);

                    // Null, unlike an empty list, tells callers such as CheckAndNotify that no
                    // check ran and they should not report anything.
                    return null;
                }

                // Every check flag defaults to false, so a check runs only when its registry value
                // is set.
                if (AppSettings.GetRegValueBool("SpellCheck",false))
                {
                    var issueId = IssueId.SpellingError;
                    var issueType = IssueType_e.Spelling;
                    var issueTitle = "Spelling Error";
                    // The spelling check needs the add-in's dictionary paths on top of the drawing
                    // and its stored data.
                    var spellingList = ParseData.GetSpellingErrors(swDwg, drawingData, issueType, dimIqAddin.DictionaryPaths);

                    // The null-safe count treats a null result the same as an empty one, so
                    // neither adds an issue.
                    if ((spellingList?.Count ?? 0) > 0)
                    {
                        var spellingError = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following spelling errors were found:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin,drawingData,issueId, issueType, issueTitle, spellingList, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconSpellCheck.png",
                            IssueType = issueType,
                            IssueId = issueId
                        };
                        // The title is made plural by the count: one finding keeps "Spelling
                        // Error", two or more give "Spelling Errors". The other grouped checks use
                        // the same rule.
                        if (spellingList.Count > 1) spellingError.Title += "s";
                        issues.Add(spellingError);
                    }
                }

                if (AppSettings.GetRegValueBool("BalloonsMissing", false))
                {
                    var issueId = IssueId.MissingBalloon;
                    var issueType = IssueType_e.Table;
                    var issueTitle = "Missing Balloon";
                    // Unlike the override and dangling checks, which only convert lists already
                    // stored in drawingData, this check also receives the live drawing document.
                    var missingBalloons = ParseData.GetMissingBalloons(swDwg, drawingData, issueType);

                    if ((missingBalloons?.Count ?? 0) > 0)
                    {
                        var missingBalloon = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following balloons were not found:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin,drawingData,issueId, issueType, issueTitle, missingBalloons, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconMissingBalloon.png",
                            IssueType = issueType,
                            IssueId = issueId
                        };
                        if (missingBalloons.Count > 1) missingBalloon.Title += "s";
                        issues.Add(missingBalloon);
                    }
                }

                if (AppSettings.GetRegValueBool("BalloonOverrides", false))
                {
                    var issueId = IssueId.BalloonOverride;
                    var issueType = IssueType_e.Table;
                    var issueTitle = "Balloon Override";
                    // Converts the override list saved with the drawing data into Details entries
                    // for this issue type.
                    var overrideBalloons = ParseData.GetIssueDetails(drawingData, drawingData.BalloonOverrides, issueType);

                    if ((overrideBalloons?.Count ?? 0) > 0)
                    {
                        var overrideBalloon = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following balloons have been overridden and are not linked to any bom items:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, overrideBalloons, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconBalloonOverride.png",
                            IssueType = issueType,
                            IssueId = issueId
                        };
                        if (overrideBalloons.Count > 1) overrideBalloon.Title += "s";
                        issues.Add(overrideBalloon);
                    }
                }

                if (AppSettings.GetRegValueBool("BomSequence", false))
                {
                    var issueId = IssueId.SkippedTableItem;
                    var issueType = IssueType_e.Table;
                    var issueTitle = "Skipped Table Item";
                    // Returns a single Details or null, so a hit is wrapped in a one-item list to
                    // reuse the Details overload of GetIssueTextFromDetails.
                    var missingBalloon = ParseData.MissingItemInSequence(swDwg, drawingData, issueType);

                    // Only a gap in the item sequence is reported; null means the numbering is
                    // complete. No plural is applied because there is only one entry.
                    if (missingBalloon != null)
                    {
                        issues.Add(new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following item # is missing from the sequence:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, new List<Details> { missingBalloon }, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconSkippedBomItem.png",
                            IssueType = issueType,
                            IssueId = issueId,
                        });
                    }
                }

                if (AppSettings.GetRegValueBool("DatumTargetsDangling", false))
                {
                    var issueId = IssueId.DanglingDatumTarget;
                    var issueType = IssueType_e.Datum;
                    var issueTitle = "Dangling Datum Target";
                    // Dangling datum targets come from the stored drawing data, not from a live
                    // query of the document.
                    var danglingDatumTargets = ParseData.GetIssueDetails(drawingData, drawingData.DanglingDatumTargets, issueType);

                    if ((danglingDatumTargets?.Count ?? 0) > 0)
                    {
                        var datumTarget = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following datum targets are not attached to any drawing entities (i.e. dangling):",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, danglingDatumTargets, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconDanglingDatumTarget.png",
                            IssueType = issueType,
                            IssueId = issueId
                        };
                        if (danglingDatumTargets.Count > 1) datumTarget.Title += "s";
                        issues.Add(datumTarget);
                    }
                }

                if (AppSettings.GetRegValueBool("DatumsMissingRef", false))
                {
                    var issueId = IssueId.MissingReferencedDatum;
                    var issueType = IssueType_e.Datum;
                    var issueTitle = "Missing Referenced Datum";
                    var gTolMissingReferencedDatums = ParseData.GetMissingReferencedDatums(swDwg, drawingData, issueType);

                    if ((gTolMissingReferencedDatums?.Count ?? 0) > 0)
                    {
                        var gTolMissingReferencedDatum = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following referenced datums have not been defined:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, gTolMissingReferencedDatums, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconMissingDatum.png",
                            IssueType = issueType,
                            IssueId = issueId
                        };
                        if (gTolMissingReferencedDatums.Count > 1) gTolMissingReferencedDatum.Title += "s";
                        issues.Add(gTolMissingReferencedDatum);
                    }
                }

                if (AppSettings.GetRegValueBool("DatumsOrphaned", false))
                {
                    var issueId = IssueId.UnusedDatumSymbol;
                    var issueType = IssueType_e.Datum;
                    var issueTitle = "Unused Datum Symbol";
                    var orphanedDatums = ParseData.GetOrphanedDatums(swDwg, drawingData, issueType);

                    if ((orphanedDatums?.Count ?? 0) > 0)
                    {
                        var orphanedDatum = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following datums have not been referenced by any GTol:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, orphanedDatums, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconOrphanedDatum.png",
                            IssueType = issueType,
                            IssueId = issueId
                        };
                        if (orphanedDatums.Count > 1) orphanedDatum.Title += "s";
                        issues.Add(orphanedDatum);
                    }
                }

                if (AppSettings.GetRegValueBool("DatumTargetsOrphaned", false))
                {
                    var issueId = IssueId.OrphanedDatumTarget;
                    var issueType = IssueType_e.Datum;
                    var issueTitle = "Orphaned Datum Target";
                    var datumTargetOrphaned = ParseData.GetOrphanedDatumTargets(swDwg, drawingData, issueType);

                    if ((datumTargetOrphaned?.Count ?? 0) > 0)
                    {
                        var datumTargetnOrphaned = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "No matching datums were found for the following datum targets:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, datumTargetOrphaned, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconOrphanedDatumTarget.png",
                            IssueType = issueType,
                            IssueId = issueId
                        };
                        if (datumTargetOrphaned.Count > 1) datumTargetnOrphaned.Title += "s";
                        issues.Add(datumTargetnOrphaned);
                    }
                }

                if (AppSettings.GetRegValueBool("DatumSequence", false))
                {
                    var issueId = IssueId.SkippedDatumLetter;
                    var issueType = IssueType_e.Datum;
                    var issueTitle = "Skipped Datum Letter";
                    // The same sequence helper serves datum letters and view labels; the issue
                    // type chooses which sequence it checks.
                    var missingDatum = ParseData.MissingInSequence(swDwg, drawingData, issueType);

                    if (missingDatum != null)
                    {
                        issues.Add(new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following datum letter is missing from the sequence:",
                            IssueDetails = new ObservableCollection<IssueDetails>
                            {
                                new IssueDetails(dimIqAddin, swDwg, issueId, issueType, issueTitle, missingDatum, ref dimIqAddin._xmlDrawingData)
                                {
                                    // The result is used both as the detail's source object and
                                    // directly as its display text, without going through
                                    // ConvertToString.
                                    IssueText = missingDatum
                                }
                            },
                            ImagePath = @"Images\IconSkippedDatum.png",
                            IssueType = issueType,
                            IssueId = issueId
                        });
                    }
                }

                if (AppSettings.GetRegValueBool("DanglingDims", false))
                {
                    var issueId = IssueId.DanglingDimension;
                    var issueType = IssueType_e.Dim;
                    var issueTitle = "Dangling Dimension";

                    // The dangling-dimension list is read from stored data, which may cover only
                    // some sheets when the incomplete-data gate was suppressed.
                    var danglingDims = ParseData.GetIssueDetails(drawingData, drawingData.DanglingDims, issueType);
                    if ((danglingDims?.Count ?? 0) > 0)
                    {
                        var danglingDim = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following dimensions are not attached to any drawing entities (i.e. dangling):",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, danglingDims, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconDimsDangling.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            RequiresFullCheck = true
                        };
                        if (danglingDims.Count > 1) danglingDim.Title += "s";

                        // When the stored dangling list does not cover every sheet, the issue is
                        // still shown but marked as possibly incomplete. For example, two findings
                        // on a partly read drawing give the title "Dangling Dimensions*" and a
                        // footnote added to the message.
                        if (!ParseData.AllSheetsHaveData(swDwg, drawingData.DanglingDims))
                        {
                            danglingDim.Title += "*";
                            danglingDim.Message += $"{Environment.NewLine}{Environment.NewLine}*Not all sheets have been checked, and additional dangling dimensions may exist.";
                        }
                        issues.Add(danglingDim);
                    }
                }

                if (AppSettings.GetRegValueBool("DimOverrides",false))
                {
                    var issueId = IssueId.DimensionOverride;
                    var issueType = IssueType_e.Dim;
                    var issueTitle = "Dimension Override";

                    // Overridden dimensions come from the stored list in the drawing data.
                    var dimOverrides = ParseData.GetIssueDetails(drawingData, drawingData.DimOverrides, issueType);

                    if ((dimOverrides?.Count ?? 0) > 0)
                    {
                        var overriddenDim = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following dimensions have been modified or overridden:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, dimOverrides, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconDimOverride.png",
                            IssueType = issueType,
                            IssueId = issueId
                        };
                        if (dimOverrides.Count > 1) overriddenDim.Title += "s";
                        issues.Add(overriddenDim);
                    }
                }

                if (AppSettings.GetRegValueBool("HiddenDims", false))
                {
                    var issueId = IssueId.HiddenDimension;
                    var issueType = IssueType_e.Dim;
                    var issueTitle = "Hidden Dimension";

                    // Hidden dimensions come from the stored list in the drawing data.
                    var hiddenDims = ParseData.GetIssueDetails(drawingData, drawingData.HiddenDims, issueType);

                    if ((hiddenDims?.Count ?? 0) > 0)
                    {
                        var hiddenDim = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following hidden dimensions were found:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, hiddenDims, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconHiddenDim.png",
                            IssueType = issueType,
                            IssueId = issueId
                        };
                        if (hiddenDims.Count > 1) hiddenDim.Title += "s";
                        issues.Add(hiddenDim);
                    }
                }

                if (AppSettings.GetRegValueBool("Tolerance",false))
                {
                    var issueId = IssueId.ToleranceThreshold;
                    var issueType = IssueType_e.Dim;
                    var issueTitle = "Tolerance Threshold";
                    // Dimensions over the tolerance threshold come from the stored list, which was
                    // built with the tolerance class passed to StoreDrawingData.
                    var tightlyToleranced = ParseData.GetIssueDetails(drawingData, drawingData.TolThresholdDims, issueType);

                    if ((tightlyToleranced?.Count ?? 0) > 0)
                    {
                        var tightlyTolerancedDims = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following dimension tolerances may be excessively tight for the selected component tolerance class",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, tightlyToleranced, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconTolThreshold.png",
                            IssueType = issueType,
                            IssueId = issueId,
                            RequiresFullCheck = true
                        };

                        // The same partial-sheet footnote rule as for dangling dimensions applies,
                        // and this issue is also flagged as needing a full check.
                        if (!ParseData.AllSheetsHaveData(swDwg, drawingData.TolThresholdDims))
                        {
                            tightlyTolerancedDims.Title += "*";
                            tightlyTolerancedDims.Message += $"{Environment.NewLine}{Environment.NewLine}*Not all sheets have been checked, and additional tightly toleranced dimensions may exist.";
                        }

                        issues.Add(tightlyTolerancedDims);
                    }
                }

                if (AppSettings.GetRegValueBool("HiddenViews", false))
                {
                    var issueId = IssueId.HiddenView;
                    var issueType = IssueType_e.View;
                    var issueTitle = "Hidden View";

                    // Hidden views come from the stored list in the drawing data.
                    var hiddenViews = ParseData.GetIssueDetails(drawingData, drawingData.HiddenViews, issueType);

                    if ((hiddenViews?.Count ?? 0) > 0)
                    {
                        var hiddenView = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following hidden views were found:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, hiddenViews, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconHiddenView.png",
                            IssueType = issueType,
                            IssueId = issueId
                        };
                        if (hiddenViews.Count > 1) hiddenView.Title += "s";
                        issues.Add(hiddenView);
                    }
                }

                if (AppSettings.GetRegValueBool("ViewSequence", false))
                {
                    var issueId = IssueId.SkippedViewLabel;
                    var issueType = IssueType_e.View;
                    var issueTitle = "Non-Consecutive Detail/Section Views";
                    // The same helper as the datum-letter check, here given the View issue type so
                    // that it checks detail/section labels.
                    var missingView = ParseData.MissingInSequence(swDwg, drawingData, issueType);

                    // A null or empty result adds no issue.
                    if ((missingView?.Count() ?? 0) > 0)
                    {
                        var skippedView = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following detail/section view letter is missing from the sequence:",
                            IssueDetails = new ObservableCollection<IssueDetails>
                            {
                                new IssueDetails(dimIqAddin, swDwg, issueId, issueType, issueTitle, missingView, ref dimIqAddin._xmlDrawingData)
                                {
                                    // As with datum letters, the returned value is the display
                                    // text itself.
                                    IssueText = missingView
                                }
                            },
                            ImagePath = @"Images\IconSkippedView.png",
                            IssueType = issueType,
                            IssueId = issueId
                        };
                        issues.Add(skippedView);
                    }
                }

                // Read even when the scale check is off; it only matters as a filter passed to the
                // mismatch-scale query below.
                var flatPatternsOnly = AppSettings.GetRegValueBool("FlatPatternsOnly", false);
                if (AppSettings.GetRegValueBool("ViewsMismatchScale", false))
                {
                    var issueId = IssueId.NonSheetScaleView;
                    var issueType = IssueType_e.View;
                    var issueTitle = "Non Sheet-Scale View";
                    // Returns views whose scale differs from the sheet scale, limited by
                    // flatPatternsOnly.
                    var viewScale = ParseData.GetMismatchScaleViews(swDwg, drawingData, issueType, flatPatternsOnly);

                    if ((viewScale?.Count ?? 0) > 0)
                    {
                        var misScaledView = new CheckIssueModel
                        {
                            Title = issueTitle,
                            Message = "The following drawing views are not set to use sheet scale:",
                            IssueDetails = GetIssueTextFromDetails(dimIqAddin, drawingData, issueId, issueType, issueTitle, viewScale, swDwg, ref dimIqAddin._xmlDrawingData),
                            ImagePath = @"Images\IconScaleMismatch.png",
                            IssueType = issueType,
                            IssueId = issueId
                        };
                        if (viewScale.Count > 1) misScaledView.Title += "s";
                        issues.Add(misScaledView);
                    }
                }
                // Returns the issues in the order the enabled checks ran.
                return issues;
            }
            catch (Exception ex)
            {
                // Because issues are added one check at a time, a failure part-way through returns
                // the issues found before it rather than nothing.
                HelperMethods.DisplayDebugErrorToast(ex);
            }

            return issues;
        }

        /// <summary>
        /// Runs a full issue check and, if notifications are turned on, shows one warning toast
        /// that sums up the issues by type. Clicking the toast opens the add-in's check view.
        /// </summary>
        public static void CheckAndNotify(ModelDoc2 swDwg, Dictionary<string, string> xmlDrawingData, int autoCheckLimit, bool validLicense, SwAddin dimIqAddin)
        {
            // Passing false lets an incomplete drawing show the "check incomplete" toast instead.
            // No taskPaneViewModel is passed, so clicking that toast only reads the sheets and
            // does not re-run a pane check.
            var issues = GetDrawingIssueMessages(swDwg, false, dimIqAddin);

            // Null means the incomplete-data toast was shown, so no summary follows.
            if (issues == null) return;
            // The setting is read after the check, so the incomplete-data prompt still appears
            // when save notifications are off.
            if (!AppSettings.GetRegValueBool("NotifyOnSave", false)) return;

            // Used as the warning toast's click handler.
            var openCheckDwg = new Action(() =>
            {
                dimIqAddin.OpenCheckDwg();
            });

            if (issues.Count > 0)
            {
                var numTableIssues = 0;
                var numBalloonIssues = 0;
                var numDimIssues = 0;
                var spellCheck = false;
                var numViewIssues = 0;
                // Only Table, Balloon, Dim, Spelling and View types are counted. Datum issues add
                // to none of the counters, yet they still cause the toast to show because
                // issues.Count is above zero.
                foreach (var issue in issues)
                {
                    if (issue.IssueType == IssueType_e.Table) numTableIssues++;
                    else if (issue.IssueType == IssueType_e.Balloon) numBalloonIssues++;
                    else if (issue.IssueType == IssueType_e.Dim) numDimIssues++;
                    else if (issue.IssueType == IssueType_e.Spelling) spellCheck = true;
                    else if (issue.IssueType == IssueType_e.View) numViewIssues++;

                }
                var appendage = $"{Environment.NewLine}{Environment.NewLine}";
                // The closing hint depends on whether the add-in holds a VersaNoteAddin reference,
                // which is also passed to the toast.
                if(dimIqAddin.VersaNoteAddin == null)
                {
                    appendage += "Click here for more details.";
                }
                else
                {
                    appendage += "See the Dim IQ task pane tab for more details";
                }

                // The counts are turned into body text by StandardMessages.FoundIssuesMessage,
                // with the hint added after a blank line.
                HelperMethods.ShowToast("Dim IQ Found Drawing Issues", StandardMessages.FoundIssuesMessage(numTableIssues, numBalloonIssues, numDimIssues, spellCheck, numViewIssues) + appendage, NotificationType.Warning, openCheckDwg, dimIqAddin.VersaNoteAddin, 6);
            }
        }
        
        /// <summary>
        /// The overload for findings that are already strings: each string becomes one IssueDetails
        /// row with the string itself as its text. The drawingData argument is not read here.
        /// </summary>
        public static ObservableCollection<IssueDetails> GetIssueTextFromDetails(SwAddin swAddin,
                                                                                 DrawingData drawingData,
                                                                                 IssueId issueId,
                                                                                 IssueType_e issueType,
                                                                                 string issueTitle,
                                                                                 List<string> issueDetails,
                                                                                 ModelDoc2 swDwg,
                                                                                 ref Dictionary<string, string> xmlDrawingData)
        {
            var issueModels = new ObservableCollection<IssueDetails>();
            foreach (var i in issueDetails)
            {
                // Each row receives the shared XML dictionary by ref, so every row refers to the
                // same variable the caller passed.
                issueModels.Add(new IssueDetails(swAddin, swDwg, issueId, issueType, issueTitle, i, ref xmlDrawingData)
                {
                    IssueText = i.ToString()
                });
            }

            return issueModels;
        }

        /// <summary>
        /// The overload for structured findings: each Details item is turned into display text and
        /// wrapped in an IssueDetails row that keeps the original item as its source.
        /// </summary>
        public static ObservableCollection<IssueDetails> GetIssueTextFromDetails(SwAddin swAddin,
                                                                                 DrawingData drawingData,
                                                                                 IssueId issueId,
                                                                                 IssueType_e issueType,
                                                                                 string issueTitle,
                                                                                 List<Details> issueDetails,
                                                                                 ModelDoc2 swDwg,
                                                                                 ref Dictionary<string, string> xmlDrawingData)
        {
            var issueModels = new ObservableCollection<IssueDetails>();
            foreach (var i in issueDetails)
            {
                // Only the HiddenView and NonSheetScaleView issues ask ConvertToString to leave
                // out view information.
                bool suppressViewInfo = (issueId == IssueId.HiddenView || issueId == IssueId.NonSheetScaleView);
                var issue = i.ConvertToString(suppressViewInfo);
                issueModels.Add(new IssueDetails(swAddin, swDwg, issueId, issueType, issueTitle, i, ref xmlDrawingData)
                {
                    IssueText = issue
                });
            }

            return issueModels;
        }

        /// <summary>
        /// Returns the 1-based indices of sheets that have no stored data, in ascending order. A
        /// null document gives an empty list, and missing drawing data gives every sheet.
        /// </summary>
        public static List<int> MissingDataSheetIndicies(ModelDoc2 swDwg, DrawingData drawingData)
        {
            var sheetsWithoutData = new List<int>();

            if (swDwg == null) return sheetsWithoutData;

            // The ModelDoc2 is cast to DrawingDoc to get the sheet count, so the caller must pass
            // a drawing.
            var sheetCnt = ((DrawingDoc)swDwg).GetSheetCount();
            // Sheet indices here are 1-based, from 1 to the sheet count inclusive.
            for (var i = 1; i <= sheetCnt; i++)
                sheetsWithoutData.Add(i);

            // Without drawing data, every sheet counts as unchecked.
            if (drawingData == null) return sheetsWithoutData;
            if (drawingData.SheetIndiciesWithData == null) return sheetsWithoutData;

            var sheetIndiciesWithDim = drawingData.SheetIndiciesWithData.ToList();
            if (sheetIndiciesWithDim == null) return sheetsWithoutData;

            // Except removes any index that has data. Indices in the stored data beyond the sheet
            // count are ignored, and for example 4 sheets with data {1, 2, 7} return [3, 4].
            return sheetsWithoutData.Except(sheetIndiciesWithDim).ToList();
        }
        /// <summary>
        /// Reads and stores data for each listed sheet by switching to it, then returns to the
        /// sheet the user had open and, when a task pane is given, re-runs its drawing check. The
        /// drawingData parameter is not read or assigned here; the stored data flows through
        /// xmlDrawingData.
        /// </summary>
        public static void ActivateAndCheckSheets(ModelDoc2 swDwg, SwAddin swAddin, List<int> sheetIndiciesWithoutData, 
            List<ToleranceModel> tolerances, ref DrawingData drawingData, ref Dictionary<string, string> xmlDrawingData, 
            TaskPaneViewModel taskPaneViewModel, bool validLicense)
        {
            var swDrawing = (DrawingDoc)swDwg;

            // ReSharper disable once UnusedVariable
            var numSheets = swDrawing.GetSheetCount();
            // The starting sheet's name is saved so it can be reactivated after the loop moves
            // through other sheets.
            var origSheetName = ((Sheet)swDrawing.GetCurrentSheet()).GetName();

            if (swAddin != null)
            {
                // The message loop is pumped at least once, and then until any other sheet read
                // clears the flag, keeping the UI responsive while this method waits its turn.
                do System.Windows.Forms.Application.DoEvents();
                while (swAddin.ReadingSheetData);
                // Claims the flag so that other readers wait in the same way.
                swAddin.ReadingSheetData = true;
            }
            foreach (var sheetIndex in sheetIndiciesWithoutData)
            {
                // Sheets are activated by name, so the 1-based index is first resolved to a sheet
                // name.
                var sheetName = General.GetSheetNameByIndex(swDwg, sheetIndex);
                swDrawing.ActivateSheet(sheetName);
                try
                {
                    // StoreDrawingData is called after each activation, so it reads the sheet just
                    // made active. An exception on one sheet is caught so the remaining sheets are
                    // still processed.
                    ThirdPartyStorage.StoreDrawingData(swDwg, tolerances, ref xmlDrawingData, validLicense, taskPaneViewModel?.TolClass );
                }
                catch (Exception)
                {
                }
            }
            // Puts the user back on the sheet they started on.
            swDrawing.ActivateSheet(origSheetName);

            // Releases the flag after the original sheet is restored.
            if(swAddin != null) swAddin.ReadingSheetData = false;

            if (taskPaneViewModel != null)
            {
                // Re-runs the pane's check so that it picks up the data just stored for the
                // previously unchecked sheets.
                taskPaneViewModel.ExecuteCheckDrawing(null);
                taskPaneViewModel = null;
            };
        }
    }
}

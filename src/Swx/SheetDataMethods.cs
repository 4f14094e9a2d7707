/*
 * Reads a drawing document through the SolidWorks API and gathers, for one sheet index, flat lists
 * of Details records describing notes, table cells, balloons, datums, datum targets, views,
 * dimensions and geometric tolerances. Most public methods share one pattern: they build the
 * result holder with the sheet index, return it early when SwxMethods.General reports that the
 * document is not a drawing, resolve the sheet name, then walk views from GetFirstView through
 * GetNextView, appending to local lists that become arrays at the end. The dimension checks pass
 * values converted to millimetres, together with the caller's tolerance list and fit class, to
 * HelperMethods. GetHiddenDimensionsFromSheet works differently: it walks the feature tree with
 * two private helpers instead of the view chain. No state is kept between calls, since every
 * member is static and builds its own lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace DimIQ.Swx
{
    /// <summary>
    /// Stateless collection of static extractors; each call builds a fresh result object, so calls
    /// can be made in any order and repeated on the same document.
    /// </summary>
    public class SheetDataMethods
    {
        /// <summary>
        /// Collects every table cell and every non-empty note text for the view chain, each tagged
        /// with its annotation name, view name and sheet name. Any exception during the walk is
        /// swallowed, so the caller gets whatever was gathered before the failure, possibly
        /// nothing, with no sign that the walk stopped early.
        /// </summary>
        public static SheetData GetAnnotationsFromSheet(ModelDoc2 swDwg, int sheetIndex)
        {
            SheetData manSheetData = new SheetData() { SheetIndex = sheetIndex };
            List<Details> lst = new List<Details>();
            // A non-drawing document returns the holder with only SheetIndex set; Details is left
            // unassigned rather than set to an empty array.
            if (!SwxMethods.General.ActiveDocIsDwg(swDwg)) { return manSheetData; }
            string strSheet = SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);

            try
            {
                DrawingDoc swDraw = (DrawingDoc)swDwg;
                View swView = (View)swDraw.GetFirstView();

                while (swView != null)
                {
                    dynamic swAnnotations = swView.GetAnnotations();
                    dynamic swTableAnnotations = swView.GetTableAnnotations();
                    string strView = swView.Name;

                    // A view named exactly like the sheet is recorded with an empty view name, so
                    // items on it show no view.
                    if (strView == strSheet) { strView = ""; }

                    if (swTableAnnotations != null)
                    {
                        TableAnnotation swTableAnnotation = null;
                        foreach (dynamic item in swTableAnnotations)
                        {
                            swTableAnnotation = (TableAnnotation)item;
                            Annotation swAnn = swTableAnnotation.GetAnnotation();

                            // Cells are added column by column: for a 2x3 table the order is
                            // (0,0),(1,0),(0,1),(1,1),(0,2),(1,2) as [row, column]. Empty cells
                            // and header rows are included, and every cell gets the table
                            // annotation's name, not a per-cell name.
                            for (int i = 0; i < swTableAnnotation.ColumnCount; i++)
                            {
                                for (int j = 0; j < swTableAnnotation.RowCount; j++)
                                {
                                    lst.Add(new Details()
                                    {
                                        Item = swTableAnnotation[j, i],
                                        ItemName = swAnn.GetName(),
                                        ViewName = strView,
                                        SheetName = strSheet
                                    });
                                }
                            }
                        }
                    }
                    if (swAnnotations != null)
                    {
                        foreach (dynamic item in swAnnotations)
                        {
                            Annotation swAnn = (Annotation)item;
                            // Only plain note annotations pass; dimensions, GTols and other
                            // annotation types in the same array are skipped.
                            if (swAnn.GetType() == (int)swAnnotationType_e.swNote)
                            {
                                Note swNote = null;
                                // A failing GetSpecificAnnotation leaves swNote null, which just
                                // skips that one annotation instead of ending the whole walk
                                // through the outer catch.
                                try
                                {
                                    swNote = swAnn.GetSpecificAnnotation();
                                }
                                catch (Exception) { }
                                
                                if (swNote != null)
                                {
                                    string sText = swNote.GetText();
                                    // Only exactly empty text is skipped; text made only of spaces
                                    // passes this test and is then trimmed to an empty Item.
                                    if (sText != "")
                                    {
                                        lst.Add(new Details()
                                        {
                                            Item = sText.Trim(),
                                            ItemName = swNote.GetName(),
                                            ViewName = strView,
                                            SheetName = strSheet
                                        });
                                    }
                                }
                            }
                        }
                    }

                    // Advancing here is the only exit from the loop; the chain ends when
                    // GetNextView returns null.
                    swView = (View)swView.GetNextView();
                }
            }
            catch (Exception)
            {
            }

            manSheetData.Details = lst.ToArray();
            return manSheetData;
        }

        /// <summary>
        /// Returns the numeric item-number cells of every table of the requested type in the view
        /// chain. Unlike GetAnnotationsFromSheet, exceptions are rethrown to the caller, and view
        /// names are kept as they are even when equal to the sheet name.
        /// </summary>
        public static SheetData GetTableItemsFromSheet(ModelDoc2 swDwg, int sheetIndex, swTableAnnotationType_e tableType)
        {
            SheetData manSheetData = new SheetData() { SheetIndex = sheetIndex };
            List<Details> lst = new List<Details>();

            if (!SwxMethods.General.ActiveDocIsDwg(swDwg)) { return manSheetData; }

            // Picks which column counts as the item number. BOM tables use the BOM item-number
            // column; weldment cut lists and weld tables both use the weld item-number column. Any
            // other table type keeps the BOM default.
            swTableColumnTypes_e colType = swTableColumnTypes_e.swBomTableColumnType_ItemNumber;
            if (tableType == swTableAnnotationType_e.swTableAnnotation_BillOfMaterials)
            {
                colType = swTableColumnTypes_e.swBomTableColumnType_ItemNumber;
            }
            else if (tableType == swTableAnnotationType_e.swTableAnnotation_WeldmentCutList)
            {
                colType = swTableColumnTypes_e.swWeldTableColumnType_ItemNumber;
            }
            else if (tableType == swTableAnnotationType_e.swTableAnnotation_WeldTable)
            {
                colType = swTableColumnTypes_e.swWeldTableColumnType_ItemNumber;
            }

            string strSheet = SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);

            try
            {
                DrawingDoc swDraw = (DrawingDoc)swDwg;
                View swView = (View)swDraw.GetFirstView();

                while (swView != null)
                {
                    dynamic swTableAnnotations = swView.GetTableAnnotations();

                    if (swTableAnnotations != null)
                    {
                        foreach (dynamic item in swTableAnnotations)
                        {
                            TableAnnotation swTableAnnotation = (TableAnnotation)item;

                            // Table is compared to the requested type as an int, so tables of
                            // other kinds in the same view are ignored entirely.
                            if (swTableAnnotation.Type == (int)tableType)
                            {
                                for (int i = 0; i < swTableAnnotation.ColumnCount; i++)
                                {
                                    // More than one column can match; each matching column is
                                    // scanned in full.
                                    if (swTableAnnotation.GetColumnType(i) == (int)colType)
                                    {
                                        for (int j = 0; j < swTableAnnotation.RowCount; j++)
                                        {
                                            string cellText = swTableAnnotation[j, i];
                                            // Header text, blanks and mixed values such as "12a"
                                            // fail the integer parse and are dropped, while "12"
                                            // is kept. The test runs on the raw cell text and the
                                            // trimmed text is what gets stored.
                                            if (int.TryParse(cellText, out _))
                                            {
                                                lst.Add(new Details()
                                                {
                                                    Item = cellText.Trim(),
                                                    ItemName = swTableAnnotation.GetAnnotation().GetName(),
                                                    SheetName = strSheet,
                                                    ViewName = swView.Name
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    swView = (View)swView.GetNextView();
                }
            }
            catch (Exception)
            {
                throw;
            }

            manSheetData.Details = lst.ToArray();
            return manSheetData;
        }

        /// <summary>
        /// Finds BOM balloons in the view chain and returns two lists: unique balloon item numbers,
        /// and balloons whose displayed text is not the item number. Notes that are not BOM
        /// balloons are ignored. Exceptions are rethrown.
        /// </summary>
        public static SheetBalloons GetBalloonsFromSheet(ModelDoc2 swDwg, int sheetIndex)
        {
            // Both inner SheetData holders are created up front, so even the early non-drawing
            // return gives the caller two non-null holders to read.
            SheetBalloons manSheetData = new SheetBalloons() { Balloons = new SheetData() { SheetIndex = sheetIndex },
                    BalloonOverrides = new SheetData() { SheetIndex = sheetIndex } };
            List<Details> lst = new List<Details>();
            List<Details> lstOverrides = new List<Details>();

            if (!SwxMethods.General.ActiveDocIsDwg(swDwg)) { return manSheetData; }

            string strSheet = SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);

            try
            {
                DrawingDoc swDraw = (DrawingDoc)swDwg;
                View swView = (View)swDraw.GetFirstView();

                while (swView != null)
                {
                    object[] notes = swView.GetNotes();
                    if (notes != null)
                    {
                        foreach (Note swNote in notes)
                        {
                            string bomNoteNumber;
                            if (swNote.IsBomBalloon())
                            {
                                // GetBomBalloonText(true) and (false) read the two text fields of
                                // the balloon; the false one is held as bomQtyText and only
                                // becomes the item number when its style is item number.
                                string bomItemNumberText = swNote.GetBomBalloonText(true);
                                string bomQtyText = swNote.GetBomBalloonText(false);
                                bomNoteNumber = bomItemNumberText;

                                bool hasBomOverrides = false;
                                // Style of the upper text, cast to the detailing-note content enum
                                // so it can be compared with the item-number value below.
                                swDetailingNoteTextContent_e bltContent = (swDetailingNoteTextContent_e)swNote.GetBomBalloonTextStyle(true);
                                // When the lower text shows the item number, the lower text is
                                // recorded as the item number, and the upper text is not checked
                                // for overrides.
                                if (swNote.GetBomBalloonTextStyle(false) == (int)swDetailingNoteTextContent_e.swDetailingNoteTextItemNumber)
                                {
                                    bomNoteNumber = bomQtyText;
                                }
                                else if (bltContent != swDetailingNoteTextContent_e.swDetailingNoteTextItemNumber)
                                {
                                    hasBomOverrides = true;
                                }

                                // The first balloon with a given number wins; later balloons with
                                // the same number add nothing, so a part ballooned in three views
                                // appears once.
                                Details duplicate_bal = lst.FirstOrDefault(x => x.Item == bomNoteNumber);
                                // An empty number is never added, but a balloon flagged above is
                                // still listed in the overrides list below.
                                if (bomNoteNumber != "" && duplicate_bal == null)
                                {
                                    lst.Add(new Details
                                    {
                                        Item = bomNoteNumber.Trim(),
                                        ItemName = swNote.GetName(),
                                        SheetName = strSheet,
                                        ViewName = swView.Name
                                    });
                                }
                                if (hasBomOverrides)
                                {
                                    // Override entries carry the note name and its full trimmed
                                    // text, e.g. "Note12 (Text: ABC)", so the user can find the
                                    // balloon; overrides are not deduplicated.
                                    lstOverrides.Add(new Details
                                    {
                                        Item = swNote.GetName() + " (Text: " + swNote.GetText().Trim() + ")",
                                        ItemName = swNote.GetName(),
                                        SheetName = strSheet,
                                        ViewName = swView.Name
                                    });
                                }
                            }
                        }
                    }

                    swView = (View)swView.GetNextView();
                }
            }
            catch (Exception)
            {
                throw;
            }

            manSheetData.Balloons.Details = lst.ToArray();
            manSheetData.BalloonOverrides.Details = lstOverrides.ToArray();

            return manSheetData;
        }

        /// <summary>
        /// Lists every datum tag label in the view chain and, separately, those tags that are
        /// attached to nothing. Exceptions are rethrown.
        /// </summary>
        public static SheetDatums GetDatumsFromSheet(ModelDoc2 swDwg, int sheetIndex)
        {
            SheetDatums manSheetData = new SheetDatums() { Datums = new SheetData() { SheetIndex = sheetIndex }, 
                                                            DanglingDatums = new SheetData() { SheetIndex = sheetIndex } };
            List<Details> lst = new List<Details>();
            List<Details> lstDangling = new List<Details>();

            if (!SwxMethods.General.ActiveDocIsDwg(swDwg)) { return manSheetData; }

            string strSheet = SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);

            try
            {
                DrawingDoc swDraw = (DrawingDoc)swDwg;
                View swView = (View)swDraw.GetFirstView();

                while (swView != null)
                {
                    object[] datumTags = swView.GetDatumTags();
                    string viewName = swView.Name;

                    // As in GetAnnotationsFromSheet, a view named like the sheet is stored with an
                    // empty view name.
                    if (viewName == strSheet) { viewName = ""; }
                    if (datumTags != null)
                    {
                        foreach (DatumTag swDatum in datumTags)
                        {
                            string strVal = swDatum.GetLabel();
                            Annotation swAnn = swDatum.GetAnnotation();
                            // Every tag is added, even one with an empty label or no annotation;
                            // in the latter case ItemName is null.
                            lst.Add(new Details
                            {
                                Item = strVal.Trim(),
                                ItemName = swAnn?.GetName(),
                                SheetName = strSheet,
                                ViewName = viewName
                            });

                            /* Check for dangling datums */
                            if (swAnn != null && strVal != "" && swAnn.GetAttachedEntityCount3() == 0)
                            {
                                // A tag is dangling only when it has an annotation, a non-empty
                                // label and zero attached entities; a tag lacking either of the
                                // first two is never reported as dangling.
                                lstDangling.Add(new Details
                                {
                                    Item = strVal.Trim(),
                                    ItemName = swAnn.GetName(),
                                    SheetName = strSheet,
                                    ViewName = viewName
                                });
                            }
                        }
                    }
                    swView = (View)swView.GetNextView();
                }
            }
            catch (Exception)
            {
                throw;
            }

            manSheetData.Datums.Details = lst.ToArray();
            manSheetData.DanglingDatums.Details = lstDangling.ToArray();
            return manSheetData;
        }

        /// <summary>
        /// Same pattern as GetDatumsFromSheet for datum target symbols, reading the text at index 0
        /// as the label. Here the view name is stored unchanged even when it equals the sheet name.
        /// </summary>
        public static SheetDatumTargets GetDatumTargetsFromSheet(ModelDoc2 swDwg, int sheetIndex)
        {
            SheetDatumTargets manSheetData = new SheetDatumTargets()
            {
                DatumTargets = new SheetData() { SheetIndex = sheetIndex },
                DanglingDatumTargets = new SheetData() { SheetIndex = sheetIndex }
            };
            List<Details> lst = new List<Details>();
            List<Details> lstDangling = new List<Details>();

            if (!SwxMethods.General.ActiveDocIsDwg(swDwg)) { return manSheetData; }

            string strSheet = SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);

            try
            {
                DrawingDoc swDraw = (DrawingDoc)swDwg;
                View swView = (View)swDraw.GetFirstView();

                while (swView != null)
                {
                    object[] datumTargets = swView.GetDatumTargetSyms();
                    if (datumTargets != null)
                    {
                        foreach (DatumTargetSym swDatumTarget in datumTargets)
                        {
                            // Only the first text slot is read; any other text on the symbol does
                            // not enter the result.
                            string strVal = swDatumTarget.GetTextAtIndex(0);
                            Annotation swAnn = swDatumTarget.GetAnnotation();
                            lst.Add(new Details
                            {
                                Item = strVal.Trim(),
                                ItemName = swAnn?.GetName(),
                                SheetName = strSheet,
                                ViewName = swView.Name
                            });

                            /* Check for dangling datum targets */
                            if (swAnn != null && strVal != "" && swAnn.GetAttachedEntityCount3() == 0)
                            {
                                // Dangling uses the same test as datum tags: annotation present,
                                // non-empty label, and GetAttachedEntityCount3 equal to zero.
                                lstDangling.Add(new Details
                                {
                                    Item = strVal.Trim(),
                                    ItemName = swAnn.GetName(),
                                    SheetName = strSheet,
                                    ViewName = swView.Name
                                });
                            }
                        }
                    }
                    swView = (View)swView.GetNextView();
                }
            }
            catch (Exception)
            {
                throw;
            }

            manSheetData.DatumTargets.Details = lst.ToArray();
            manSheetData.DanglingDatumTargets.Details = lstDangling.ToArray();
            return manSheetData;
        }

        /// <summary>
        /// Collects the distinct datum letters referenced by the feature control frames of every
        /// GTol in the view chain. Unlike the other extractors, a non-drawing document yields null
        /// rather than an empty holder, so callers must null-check. Records carry only Item and
        /// ItemName, with no sheet or view name.
        /// </summary>
        public static SheetData GetReferencedDatumsFromSheet(ModelDoc2 swDwg, int sheetIndex)
        {
            SheetData manSheetData = new SheetData() { SheetIndex = sheetIndex };
            List<Details> lst = new List<Details>();

            if (!SwxMethods.General.ActiveDocIsDwg(swDwg)) {  return null; }

            string strSheet = SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);

            try
            {
                DrawingDoc swDraw = (DrawingDoc)swDwg;
                View swView = (View)swDraw.GetFirstView();

                while (swView != null)
                {
                    object[] gTols = swView.GetGTols();

                    if (gTols != null)
                    {
                        foreach (Gtol swGTol in gTols)
                        {
                            Annotation swAnn = (Annotation)swGTol.GetAnnotation();
                            // Frames 1 and 2 are read on each pass of this loop, then collected
                            // together so the same scan runs over both.
                            for (int j = 1; j <= 2; j++)
                            {
                                string[] strFC = swGTol.GetFrameValues(1);
                                string[] strFC2 = swGTol.GetFrameValues(2);
                                List<string[]> list = new List<string[]>();
                                list.Add(strFC);
                                list.Add(strFC2);
                                foreach (string[] item in list)
                                {
                                    // Only entries at indices 2 to 4 of each frame array are read;
                                    // other entries are not treated as datum references.
                                    for (int k = 2; k <= 4; k++)
                                    {
                                        if (item[k] != "")
                                        {
                                            // Compound references are split on hyphens, so "A-B"
                                            // gives "A" and "B". Each piece is then trimmed when
                                            // stored.
                                            string[] strFCD = item[k].Split(new[] { @"-" }, StringSplitOptions.None);
                                            for (int l = 0; l < strFCD.Length; l++)
                                            {
                                                string datumLetter = strFCD[l];
                                                // Deduplication spans all GTols and views in the
                                                // call: a letter already listed is not added again,
                                                // so each stored letter keeps the name of the first
                                                // GTol where it was seen.
                                                Details duplicate = lst.FirstOrDefault(x => x.Item == datumLetter);
                                                if (duplicate == null)
                                                {
                                                    lst.Add(new Details
                                                    {
                                                        Item = datumLetter.Trim(),
                                                        ItemName = swAnn.GetName()
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    swView = (View)swView.GetNextView();
                }
            }
            catch (Exception)
            {
                throw;
            }

            manSheetData.Details = lst.ToArray();
            return manSheetData;
        }

        /// <summary>
        /// Sorts the views of the chain into three groups: views that carry a label, views whose
        /// scale is set apart from both sheet and parent, and hidden views. A single view can land
        /// in more than one group. Exceptions are rethrown.
        /// </summary>
        public static SheetViews GetSheetViews(ModelDoc2 swDwg, int sheetIndex)
        {
            // All three holders are SheetViewData, created before the drawing check so an early
            // return still yields non-null holders.
            SheetViews manSheetData = new SheetViews() { LabelledViews = new SheetViewData() { SheetIndex = sheetIndex },
                                                            HiddenViews = new SheetViewData() { SheetIndex = sheetIndex },
                                                            MismatchScaleViews = new SheetViewData() { SheetIndex = sheetIndex } };
            List<Details> labelledViews = new List<Details>();
            List<Details> mismatchScaleViews = new List<Details>();
            // Runs parallel to mismatchScaleViews: entry n tells whether view n of that list is a
            // flat pattern, so both lists must always be appended together.
            List<bool> mismatchScaleViewFlatPInfo = new List<bool>();
            List<Details> hiddenViews = new List<Details>();

            if (!SwxMethods.General.ActiveDocIsDwg(swDwg)) { return manSheetData; }

            string strSheet = SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);

            try
            {
                DrawingDoc swDraw = (DrawingDoc)swDwg;
                View swView = (View)swDraw.GetFirstView();
                while (swView != null)
                {
                    // A view counts as following a shared scale when it uses either the sheet
                    // scale or its parent's scale; only when both are false is it a scale
                    // candidate.
                    bool useScale = Convert.ToBoolean(swView.UseSheetScale) | swView.UseParentScale;
                    bool flatP = swView.IsFlatPatternView();
                    swDrawingViewTypes_e viewType = (swDrawingViewTypes_e)swView.Type;

                    Details detail = new Details { SheetName = strSheet, ViewName = swView.Name };
                    ProjectionArrow arrow = swView.GetProjectionArrow();
                    // A view counts as labelled when it has a projection arrow or is a detail or
                    // section view. The arrow label takes precedence, then the detail circle, then
                    // the section line.
                    if (arrow != null || viewType == swDrawingViewTypes_e.swDrawingDetailView || viewType == swDrawingViewTypes_e.swDrawingSectionView)
                    {
                        if (arrow != null)
                        {
                            // Item stays null when the label is not returned as a string or the
                            // circle or section is missing, yet the view is still added to the
                            // labelled list.
                            if (arrow.GetLabel() is string label)
                            {
                                detail.Item = label.Trim();
                            }
                        }
                        else if (viewType == swDrawingViewTypes_e.swDrawingDetailView)
                        {
                            DetailCircle detailCircle = swView.GetDetail();
                            if (detailCircle != null)
                            {
                                if (detailCircle.GetLabel() is string label)
                                {
                                    detail.Item = label.Trim();
                                }
                            }
                        }
                        else if (viewType == swDrawingViewTypes_e.swDrawingSectionView)
                        {
                            DrSection section = swView.GetSection();
                            if (section != null)
                            {
                                if (section.GetLabel() is string label)
                                {
                                    detail.Item = label.Trim();
                                }
                            }
                        }
                        labelledViews.Add(detail);
                    }
                    // Detail and section views are left out of the scale check even if they use
                    // their own scale.
                    if (!useScale && viewType != swDrawingViewTypes_e.swDrawingDetailView && viewType != swDrawingViewTypes_e.swDrawingSectionView)
                    {
                        mismatchScaleViewFlatPInfo.Add(flatP);
                        // The same Details instance is stored in labelledViews and here, so
                        // changing one entry later changes both lists.
                        mismatchScaleViews.Add(detail);
                    }
                    if (!swView.GetVisible())
                    {
                        // Hidden views get a new record with no Item, so they are not tied to the
                        // labelled record above.
                        hiddenViews.Add(new Details { SheetName = strSheet, ViewName = swView.Name });
                    }

                    swView = (View)swView.GetNextView();
                }
            }
            catch (Exception)
            {
                throw;
            }

            manSheetData.MismatchScaleViews.Details = mismatchScaleViews.ToArray();
            manSheetData.MismatchScaleViews.FlatPattern = mismatchScaleViewFlatPInfo.ToArray();
            manSheetData.HiddenViews.Details = hiddenViews.ToArray();
            manSheetData.LabelledViews.Details = labelledViews.ToArray();

            return manSheetData;
        }

        /// <summary>
        /// Checks every display dimension and GTol in the view chain and sorts them into dangling,
        /// overridden or value-hidden, and out-of-threshold lists. Values are passed in millimetres
        /// to HelperMethods, which decides the threshold using the tolerance list and fit class.
        /// Exceptions are rethrown.
        /// </summary>
        public static SheetDims GetDimsFromSheet(ModelDoc2 swDwg, int sheetIndex, List<Models.ToleranceModel> tolerances, string fitClass, bool validLicense)
        {
            SheetDims manSheetData = new SheetDims() { DanglingDims = new SheetData() { SheetIndex = sheetIndex },
                                                        OverrideDims = new SheetData() { SheetIndex = sheetIndex },
                                                        TolThresholdDims = new SheetData() { SheetIndex = sheetIndex } };
            List<Details> lstDangling = new List<Details>();
            List<Details> lstOverrides = new List<Details>();
            List<Details> lstThreshold = new List<Details>();

            if (!SwxMethods.General.ActiveDocIsDwg(swDwg)) { return manSheetData; }

            string strSheet = SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);
            try
            {
                DrawingDoc swDraw = (DrawingDoc)swDwg;
                View swView = (View)swDraw.GetFirstView();

                while (swView != null)
                {
                    DisplayDimension swDispDim = (DisplayDimension)swView.GetFirstDisplayDimension();

                    while (swDispDim != null)
                    {
                        Annotation swAnn = (Annotation)swDispDim.GetAnnotation();
                        string dimName = swAnn.GetName();

                        // These defaults belong to each dimension: for types other than diameter,
                        // linear or ordinate, the text stays "0" and the threshold check never
                        // runs.
                        bool outOfTolerance = false;
                        double dimValue = 0;
                        double[] tolVal = new double[2];
                        string outputText = dimValue.ToString();
                        if (swDispDim.Type2 == (int)swDimensionType_e.swDiameterDimension || swDispDim.Type2 == (int)swDimensionType_e.swLinearDimension || swDispDim.Type2 == (int)swDimensionType_e.swOrdinateDimension)
                        {
                            Dimension swDim = (Dimension)swDispDim.GetDimension2(0);
                            if (swDim != null)
                            {
                                // GetSystemValue2 returns the value in metres, so a 0.025 m
                                // dimension becomes 25 for the tolerance helpers.
                                dimValue = swDim.GetSystemValue2("") * 1000;
                                // GetMinMaxTolerance returns three entries, replacing the
                                // two-element default, so reading index 2 below is in range.
                                tolVal = GetMinMaxTolerance(swDispDim);

                                outputText = HelperMethods.GetDimTextWithTolerance(tolVal[0], tolVal[1], dimValue);

                                // The threshold check only runs when the tolerance band is wider
                                // than zero; untoleranced dimensions, whose band is 0, are never
                                // flagged.
                                if (tolVal[2] > 0)
                                {
                                    outOfTolerance = HelperMethods.IsOutOfTolerance(dimValue, tolVal[2], tolerances, fitClass);
                                }
                            }
                        }

                        // Dangling dimensions are listed with the tolerance text built above, not
                        // the displayed text.
                        if (swAnn.IsDangling())
                        {
                            lstDangling.Add(new Details
                            {
                                Item = outputText,
                                ItemName = dimName,
                                SheetName = strSheet,
                                ViewName = swView.Name
                            });
                        }

                        bool overrideFitVal = swDispDim.GetOverride();
                        bool showDimVal = false;
                        // For ordinary dimensions the flag is set when the dimension value is not
                        // shown.
                        if (!swDispDim.IsHoleCallout())
                        {
                            showDimVal = !swDispDim.ShowDimensionValue;
                        }
                        else
                        {
                            // For hole callouts the flag is set unless some callout variable has
                            // Type 1; an empty or null variable list therefore always flags the
                            // callout.
                            bool isValueBlanked = false;
                            object[] calloutVariables = swDispDim.GetHoleCalloutVariables();
                            if (calloutVariables != null)
                            {
                                foreach (CalloutVariable item in calloutVariables)
                                {
                                    if (item != null && item.Type == 1)
                                    {
                                        isValueBlanked = true;
                                    }
                                }
                            }
                            showDimVal = !isValueBlanked;
                        }
                        if (overrideFitVal || showDimVal)
                        {
                            // Once flagged, the displayed text replaces the tolerance text, and
                            // the threshold entry below then also uses this displayed text.
                            outputText = swDispDim.GetText(1);
                            lstOverrides.Add(new Details
                            {
                                Item = outputText,
                                ItemName = dimName,
                                SheetName = strSheet,
                                ViewName = swView.Name
                            });
                        }
                        if (outOfTolerance)
                        {
                            lstThreshold.Add(new Details
                            {
                                Item = outputText,
                                ItemName = dimName,
                                SheetName = strSheet,
                                ViewName = swView.Name
                            });
                        }

                        swDispDim = (DisplayDimension)swDispDim.GetNext();
                    }

                    if (swView.GetGTols() is object[] gTols)
                    {
                        foreach (Gtol swGTol in gTols)
                        {
                            Annotation swAnn = swGTol.GetAnnotation();

                            // Frames are numbered from 1 through GetFrameCount inclusive, hence
                            // the +1 bound.
                            for (short i = 1; i < swGTol.GetFrameCount() + 1; i++)
                            {
                                foreach (object item in (object[])swGTol.GetFrameValues(i))
                                {
                                    // Every value in the frame is tried as a number; symbols and
                                    // datum letters fail the parse and are skipped, so any numeric
                                    // field can be checked.
                                    bool isNum = double.TryParse(item.ToString(), out double currentTol);

                                    if (isNum)
                                    {
                                        bool outOfTolerance = false;
                                        // A positive tolerance is halved before the check, so 0.1
                                        // is tested as 0.05 against the MaxSize of the first entry
                                        // read by AppSettings.ReadTols. Zero or negative values
                                        // are never flagged.
                                        if (currentTol > 0 && HelperMethods.IsOutOfTolerance(AppSettings.ReadTols( validLicense, false)[0].MaxSize, currentTol/2, tolerances, fitClass))
                                        {
                                            outOfTolerance = true;
                                        }
                                        if (outOfTolerance)
                                        {
                                            lstThreshold.Add(new Details
                                            {
                                                Item = currentTol.ToString(),
                                                ItemName = swAnn.GetName(),
                                                SheetName = strSheet,
                                                ViewName = swView.Name
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }

                    swView = (View)swView.GetNextView();
                }
            }
            catch (Exception)
            {
                throw;
            }

            manSheetData.DanglingDims.Details = lstDangling.ToArray();
            manSheetData.OverrideDims.Details = lstOverrides.ToArray();
            manSheetData.TolThresholdDims.Details = lstThreshold.ToArray();

            return manSheetData;
        }

        /// <summary>
        /// Builds the [lower, upper, band] tolerance triple in millimetres for one display
        /// dimension, reading the dimension's tolerance first and letting hole-callout variables
        /// replace it.
        /// </summary>
        private static double[] GetMinMaxTolerance(DisplayDimension swDispDim)
        {
            double[] minMaxTol = new double[3];

            Dimension swDim = (Dimension)swDispDim.GetDimension2(0);
            if (swDim == null) { return minMaxTol; }

            DimensionTolerance swTol = (DimensionTolerance)swDim.Tolerance;
            if (swTol == null) { return minMaxTol;  }

            // Limits come back in metres, the same units as the nominal value, and are converted
            // below.
            swTol.GetMinValue2(out minMaxTol[0]);
            swTol.GetMaxValue2(out minMaxTol[1]);

            // Callout variables only replace a limit when their value is above zero, and later
            // variables overwrite earlier ones. With variables of ToleranceMax 0.0001 and then
            // 0.0002, the upper limit ends at 0.0002.
            if (swDispDim.IsHoleCallout())
            {
                object[] calloutVariables = swDispDim.GetHoleCalloutVariables();
                if (calloutVariables != null)
                {
                    foreach (CalloutVariable item in calloutVariables)
                    {
                        if (item != null)
                        {
                            if (item.ToleranceMin > 0)
                            {
                                minMaxTol[0] = item.ToleranceMin;
                            }
                            if (item.ToleranceMax > 0)
                            {
                                minMaxTol[1] = item.ToleranceMax;
                            }
                        }
                    }
                }
            }

            // A lower limit below the nominal comes negative; its size is kept, as the text and
            // the band width below take it.
            minMaxTol[0] = Math.Abs(minMaxTol[0]) * 1000; //convert to mm
            minMaxTol[1] *= 1000; //convert to mm
            // [2] is the band width, the sum of the two converted limits. With -0.00005 and 0.0001 m
            // the array holds 0.05, 0.1 and 0.15. All three stay 0 when there is no dimension or no
            // tolerance object.
            minMaxTol[2] = minMaxTol[0] + minMaxTol[1];
            return minMaxTol;
        }

        /// <summary>
        /// Lists dimensions with a Visible value of 2 or 3 that belong to views named by
        /// SwxMethods.General.GetSheetViewNames, found by walking the feature tree instead of the
        /// view chain. Unlike the other public methods, it has no drawing check and catches
        /// nothing.
        /// </summary>
        public static SheetData GetHiddenDimensionsFromSheet(ModelDoc2 swDwg, int sheetIndex)
        {
            SheetData manSheetData = new SheetData() { SheetIndex = sheetIndex };
            string strSheet = SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);
            
            List<Details> lst = new List<Details>();
            // Top-level features are walked in order; each one except those named "HistoryFolder"
            // is added, followed by all its nested sub-features.
            Feature featSeek = (Feature)swDwg.FirstFeature();
            List<Feature> procFeats = new List<Feature>();
            while (featSeek != null)
            {
                // A skipped folder's sub-features are not collected either, since
                // CollectAllSubFeatures is only called inside this branch.
                if (featSeek.GetTypeName2() != "HistoryFolder")
                {
                    if (!procFeats.Contains(featSeek))
                    {
                        procFeats.Add(featSeek);
                    }
                    CollectAllSubFeatures(featSeek, ref procFeats);
                }

                featSeek = (Feature)featSeek.GetNextFeature();
            }

            // Display dimensions from every collected feature, each listed once.
            List<DisplayDimension> swDispDims = GetAllDimensions(procFeats);
            List<string> validViews = SwxMethods.General.GetSheetViewNames(swDwg);

            foreach (DisplayDimension swDispDim in swDispDims)
            {
                if (swDispDim != null)
                {
                    Dimension swDim = swDispDim.GetDimension2(0);

                    // A dimension is kept only when its owning feature's name is one of the view
                    // names; a missing dimension or owner produces null, which normally matches
                    // nothing.
                    if (validViews.Contains(swDim?.GetFeatureOwner()?.Name))
                    {
                        Annotation swAnn = (Annotation)swDispDim.GetAnnotation();
                        string dimName = swDim?.Name ?? "<unnamed>";

                        string viewName = swDim?.GetFeatureOwner()?.Name ?? "<unknown>";

                        // Only Visible values 3 and 2 are listed; other values are left out.
                        if (swAnn.Visible == 3 || swAnn.Visible == 2)
                        {
                            lst.Add(new Details
                            {
                                Item = swDispDim.GetText(1),
                                ItemName = dimName,
                                SheetName = strSheet,
                                ViewName = viewName
                            });
                        }
                    }
                }
            }
            manSheetData.Details = lst.ToArray();

            return manSheetData;
        }

        /// <summary>
        /// Depth-first walk that appends every nested sub-feature of parentFeat to procFeats in
        /// tree order, skipping features already in the list. The list is shared with the caller
        /// and grows in place.
        /// </summary>
        private static void CollectAllSubFeatures(Feature parentFeat, ref List<Feature> procFeats)
        {
            Feature subFeat = parentFeat.GetFirstSubFeature();
            while (subFeat != null)
            {
                if (!procFeats.Contains(subFeat))
                {
                    procFeats.Add(subFeat);
                }
                // Recursion into children happens even for a feature already in the list, so the
                // full subtree is always visited.
                CollectAllSubFeatures(subFeat, ref procFeats);
                subFeat = subFeat.GetNextSubFeature();
            }

        }

        /// <summary>
        /// Gathers every display dimension owned by the given features in list order, each added
        /// once even if reached through several features.
        /// </summary>
        private static List<DisplayDimension> GetAllDimensions(List<Feature> feats)
        {
            List<DisplayDimension> swDispDims = new List<DisplayDimension>();
            foreach (Feature swFeat in feats)
            {
                DisplayDimension swDispDim = swFeat.GetFirstDisplayDimension();
                while (swDispDim != null)
                {
                    if (!swDispDims.Contains(swDispDim))
                    {
                        swDispDims.Add(swDispDim);
                    }
                    // The next dimension is asked for relative to the current one on the same
                    // feature, so the loop ends when that feature returns null.
                    swDispDim = swFeat.GetNextDisplayDimension(swDispDim);
                }
            }
            return swDispDims;
        }
    }
}

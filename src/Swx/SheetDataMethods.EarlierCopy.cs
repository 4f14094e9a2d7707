/*
 * Reads one drawing sheet through the SolidWorks API and turns what it finds into SheetData
 * records of Details entries (item text, annotation name, sheet name, view name) for downstream
 * checks. Each public method works on its own: it confirms the document is a drawing, resolves the
 * sheet name from sheetIndex, walks the views returned by GetFirstView and GetNextView, gathers
 * matches into lists and converts them to arrays at the end. Results cover notes and table cells,
 * numbered table items, BOM balloons, datum tags and targets, datum letters cited by GTols,
 * labelled, hidden and scale-mismatched views, and dimension issues. The views walked come from
 * GetFirstView, and sheetIndex is used only to look up the sheet name and to fill SheetIndex. No
 * state is kept between calls, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swdimxpert;
using DimIQ.Models;


namespace DimIQ.Swx
{
    /// <summary>
    /// Stateless collection of static readers. Every public method builds a fresh result object per
    /// call. GetHiddenDimensionsFromSheet is the only one that walks the feature tree rather than
    /// the views.
    /// </summary>
    public class SheetDataMethods
    {

        #region Get Data From Sheet
        /// <summary>
        /// Collects every table cell and every non-empty note in the walked views into one flat
        /// Details array. Table cells come before notes within each view. Exceptions from the API
        /// are swallowed, so a partial result is returned instead of an error.
        /// </summary>
        public static SheetData GetAnnotationsFromSheet (ModelDoc2 swDwg, int sheetIndex)
        {
            SheetData sheetData = new SheetData
            {
                SheetIndex = sheetIndex
            };
            List<Details> itemPairs = new List<Details>();

            // For a non-drawing document the result carries only SheetIndex, and Details is left
            // unassigned rather than set to an empty array.
            if (!DimIQ.SwxMethods.General.ActiveDocIsDwg(swDwg))
            {
                return sheetData;
            }


            // This name serves two purposes: it is copied into each entry's SheetName, and it is
            // used to recognise the sheet's own view below.
            string swCurrSheetName = DimIQ.SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);
            // Unlike the other readers, this catch does not rethrow. Whatever itemPairs holds when
            // a call fails is still written to Details and returned.
            try
            {
                // Iterate views
                var swView = (View)((DrawingDoc)swDwg).GetFirstView();
                while (swView != null)
                {
                    // Both calls return dynamic arrays, which the code treats as null when a view
                    // has nothing of that kind. Hence the null checks before each loop.
                    dynamic swGenAnnsArray = swView.GetAnnotations();

                    dynamic swTableAnnsArray = swView.GetTableAnnotations();
                    string viewName = swView.Name;

                    // Drawing sheet view names are the name of the sheet. To keep consistency with the frontend, these should be 
                    // defaulted to an empty string rather than sharing the sheet name.
                    if (viewName == swCurrSheetName)
                    {
                        viewName = "";
                    }

                    // Iterate view tables
                    if (swTableAnnsArray != null)
                    {
                        // Each element is cast to TableAnnotation by the foreach, so an element of
                        // another type would throw and end the walk through the outer catch.
                        foreach (TableAnnotation swTableAnnotation in swTableAnnsArray)
                        {
                            // The table's annotation is fetched once per table, so every cell
                            // entry from the same table shares the same ItemName.
                            var swAnnotation = swTableAnnotation.GetAnnotation();

                            // Iterate Rows and Columns
                            for (int j = 0; j < swTableAnnotation.ColumnCount; j++)
                            {
                                // Cells are visited column by column. Every cell becomes an entry,
                                // including headings and empty cells: a table with 3 rows and 2
                                // columns adds 6 entries.
                                for (int i = 0; i < swTableAnnotation.RowCount; i++)
                                {

                                    itemPairs.Add(new Details
                                    {
                                        Item = swTableAnnotation[i,j],
                                        ItemName = swAnnotation.GetName(),
                                        ViewName = viewName,
                                        SheetName = swCurrSheetName
                                    });
                                }
                            }
                        }
                    }

                    // Iterate view annotations
                    if (swGenAnnsArray != null)
                    {
                        foreach (var anno in swGenAnnsArray)
                        {
                            Annotation swAnno = (Annotation)anno;
                            // Only note annotations are read here. Dimensions, GTols and other
                            // annotation types in the same array are skipped.
                            if (swAnno.GetType() == (int)swAnnotationType_e.swNote)
                            {
                                Note swNote = null;

                                // If GetSpecificAnnotation cannot be cast to Note, the exception
                                // is discarded and swNote stays null, so that annotation is
                                // skipped instead of aborting the sheet.
                                try
                                {
                                    swNote = (Note)swAnno.GetSpecificAnnotation();
                                }
                                catch (Exception)
                                {
                                }

                                if (swNote != null)
                                {
                                    string noteText = swNote.GetText();

                                    // The emptiness test runs on the untrimmed text, and trimming
                                    // happens only when the entry is stored.
                                    if (noteText != "")
                                    {
                                        itemPairs.Add(new Details
                                        {
                                            Item = noteText.Trim(),
                                            ItemName = swNote.GetName(),
                                            ViewName = viewName,
                                            SheetName = swCurrSheetName
                                        });
                                    }
                                }
                            }
                        }
                    }

                    // The cast is needed because GetNextView returns an object here. Null ends the
                    // loop after the last view.
                    swView = (View)swView.GetNextView();
                }
            }
            catch (Exception)
            {
            }

            // Details is assigned only here and in no other path of this method, except the early
            // return above, which leaves it unset.
            sheetData.Details = itemPairs.ToArray();
            return sheetData;
        }

        /// <summary>
        /// Returns the item-number cells of every table of the given type in the walked views,
        /// keeping only cells that parse as whole numbers. Any failure is rethrown to the caller.
        /// </summary>
        public static SheetData GetTableItemsFromSheet (ModelDoc2 swDwg, int sheetIndex, swTableAnnotationType_e tableType)
        {
            SheetData sheetData = new SheetData
            {
                SheetIndex = sheetIndex
            };
            List<Details> itemPairs = new List<Details>();
            if (!DimIQ.SwxMethods.General.ActiveDocIsDwg(swDwg))
            {
                return sheetData;
            }

            // The BOM item-number column is the default, so table types other than the three
            // tested below are searched for the BOM item-number column type.
            swTableColumnTypes_e columnType = swTableColumnTypes_e.swBomTableColumnType_ItemNumber;

            if (tableType == swTableAnnotationType_e.swTableAnnotation_BillOfMaterials)
            {
                columnType = swTableColumnTypes_e.swBomTableColumnType_ItemNumber;
            }
            else if (tableType == swTableAnnotationType_e.swTableAnnotation_WeldmentCutList)
            {
                // Weldment cut lists and weld tables both use the weld-table item-number column
                // type.
                columnType = swTableColumnTypes_e.swWeldTableColumnType_ItemNumber;
            }
            else if (tableType == swTableAnnotationType_e.swTableAnnotation_WeldTable)
            {
                columnType = swTableColumnTypes_e.swWeldTableColumnType_ItemNumber;
            }

            string curSheetName = DimIQ.SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);
            try
            {
                // Iterate views
                View swView = ((DrawingDoc)swDwg).GetFirstView();
                while (swView != null)
                {
                    dynamic swTableAnnsArray = swView.GetTableAnnotations();

                    if (swTableAnnsArray != null)
                    {
                        foreach (TableAnnotation swTableAnnotation in swTableAnnsArray)
                        {
                            // Type is an int on the table, so the requested enum is cast for the
                            // comparison. Tables of any other type in the same view are ignored.
                            if (swTableAnnotation.Type == (int)tableType)
                            {
                                // Iterate Rows and Columns
                                for (int i = 0; i < swTableAnnotation.ColumnCount; i++)
                                {
                                    // Only columns whose type matches the chosen item-number
                                    // column are scanned, so a table can contribute from more than
                                    // one column if several share that type.
                                    if (swTableAnnotation.GetColumnType(i) == (int)columnType)
                                    {
                                        // Iterate Rows
                                        for (int j = 0; j < swTableAnnotation.RowCount; j++)
                                        {
                                            // The indexer takes row then column. Here i is the
                                            // column and j the row, the reverse of the variable
                                            // roles in GetAnnotationsFromSheet.
                                            string rowText = swTableAnnotation[j, i];

                                            int balloonVal = 0;
                                            // Cells that are not Int32 numbers, such as headings
                                            // or blanks, are dropped. A cell reading 12 is kept
                                            // and stored as "12". balloonVal itself is not used
                                            // afterwards.
                                            if (Int32.TryParse(rowText, out balloonVal))
                                            {

                                                // Unlike the annotation reader, ViewName here is the
                                                // raw view name, so entries from the sheet's own
                                                // view carry the sheet name as their view name.
                                                itemPairs.Add(new Details
                                                {
                                                    Item = rowText.Trim(),
                                                    ItemName = swTableAnnotation.GetAnnotation().GetName(),
                                                    SheetName = curSheetName,
                                                    ViewName = swView.Name
                                                });
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }

                    swView = swView.GetNextView();
                }
            }
            catch
            {
                // Errors propagate unchanged, so callers get an exception and no partial result.
                throw;
            }

            Array.ConvertAll(itemPairs.ToArray(), element => element.ToString());

            // The value that is returned is this fresh array of the collected Details.
            sheetData.Details = itemPairs.ToArray();
            return sheetData;
        }


        /// <summary>
        /// Reads BOM balloons from the notes of each walked view. It returns one distinct entry per
        /// item number, plus a separate list of balloons whose text does not show the item number.
        /// Both result objects are created up front so even a non-drawing returns two empty-indexed
        /// containers.
        /// </summary>
        public static SheetBalloons GetBalloonsFromSheet(ModelDoc2 swDwg, int sheetIndex)
        {
            SheetBalloons sheetBalloons = new SheetBalloons
            {
                Balloons = new SheetData
                {
                    SheetIndex = sheetIndex
                },
                BalloonOverrides = new SheetData
                {
                    SheetIndex = sheetIndex
                }
            };

            List<Details> balloonPairList = new List<Details>();
            List<Details> balloonOverrideList = new List<Details>();
            if (!DimIQ.SwxMethods.General.ActiveDocIsDwg(swDwg))
            {
                return sheetBalloons;
            }

            string curSheetName = DimIQ.SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);
            try
            {
                // Iterate views
                View swView = ((DrawingDoc)swDwg).GetFirstView();
                while (swView != null)
                {
                    // GetNotes returns a plain object array here, and every element is cast to
                    // Note by the foreach.
                    object[] swNotes = (object[])swView.GetNotes();

                    if (swNotes != null)
                    {
                        foreach (Note swNote in swNotes)
                        {
                            bool overridden = false;

                            // Notes that are not BOM balloons are ignored entirely, so neither
                            // list sees them.
                            if (swNote.IsBomBalloon())
                            {
                                // balloonCount starts as the text returned for true and balloonAlt
                                // as the text for false. One of them is chosen below depending on
                                // which text area holds the item number.
                                string balloonCount = swNote.GetBomBalloonText(true);
                                string balloonAlt = swNote.GetBomBalloonText(false);

                                BalloonOptions balloonOpts = swNote.GetBalloonOptions();

                                // If the lower text shows the item number, the lower text is used
                                // as the count and the balloon is not flagged. If instead neither
                                // upper nor lower shows the item number, the balloon is flagged as
                                // overridden and its upper text is still used as the count.
                                if (balloonOpts.LowerTextContent == (int)swBalloonTextContent_e.swBalloonTextItemNumber)
                                {
                                    balloonCount = balloonAlt;
                                }
                                else if (balloonOpts.UpperTextContent != (int)swBalloonTextContent_e.swBalloonTextItemNumber)
                                {
                                    overridden = true;
                                }

                                // Duplicate item numbers are collapsed: a second balloon for item
                                // 3 finds the first entry and adds nothing, so only the first
                                // balloon's name and view are kept.
                                Details foundBalloon = balloonPairList.FirstOrDefault(x => x.Item == balloonCount);

                                // An empty count is never stored in the balloon list, though an
                                // empty-count balloon can still be recorded as overridden below.
                                if (balloonCount != "" && foundBalloon == null)
                                {
                                    balloonPairList.Add(new Details
                                    {
                                        Item = balloonCount.Trim(),
                                        ItemName = swNote.GetName(),
                                        SheetName = curSheetName,
                                        ViewName = swView.Name
                                    });
                                }

                                if (overridden)
                                {
                                    // The Item for an override joins the note name with its
                                    // trimmed text, for example a note named N1 with text ABC
                                    // gives "N1 (Text: ABC)".
                                    balloonOverrideList.Add(new Details
                                    {
                                        Item = swNote.GetName() + " (Text: " + swNote.GetText().Trim() + ")",
                                        ItemName = swNote.GetName(),
                                        SheetName = curSheetName,
                                        ViewName = swView.Name
                                    });
                                }
                            }
                        }
                    }


                    swView = swView.GetNextView();
                }
            }
            catch
            {
                throw;
            }

            sheetBalloons.Balloons.Details = balloonPairList.ToArray();
            sheetBalloons.BalloonOverrides.Details = balloonOverrideList.ToArray();
            return sheetBalloons;
        }


        /// <summary>
        /// Lists every datum tag in the walked views, and separately those with a non-empty label
        /// and no attached entity. Each tag's entries reuse the view name blanking used for notes,
        /// and errors are rethrown.
        /// </summary>
        public static SheetDatums GetDatumsFromSheet(ModelDoc2 swDwg, int sheetIndex)
        {
            SheetDatums sheetDatums = new SheetDatums
            {
                Datums = new SheetData
                {
                    SheetIndex = sheetIndex
                },
                DanglingDatums = new SheetData
                {
                    SheetIndex = sheetIndex
                }
            };

            List<Details> datumPairList = new List<Details>();
            List<Details> danglingDatumPairList = new List<Details>();
            if (!DimIQ.SwxMethods.General.ActiveDocIsDwg(swDwg))
            {
                return sheetDatums;
            }

            string curSheetName = DimIQ.SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);
            try
            {
                // Iterate views
                View swView = ((DrawingDoc)swDwg).GetFirstView();
                while (swView != null)
                {
                    dynamic swDatumTags = swView.GetDatumTags();

                    string viewName = swView.Name;
                    // The sheet's own view is reported with an empty view name, matching
                    // GetAnnotationsFromSheet, so entries from both readers line up.
                    if (viewName == curSheetName)
                    {
                        viewName = "";
                    }
                    if (swDatumTags != null)
                    {
                        // Every tag is added to the main list, even when its label is empty or it
                        // has no annotation, in which case ItemName is null through the
                        // null-conditional call.
                        foreach (DatumTag swDatumTag in swDatumTags)
                        {
                            string datumLabel = swDatumTag.GetLabel();

                            Annotation swAnnotation = swDatumTag.GetAnnotation();
                            datumPairList.Add(new Details
                            {
                                Item = datumLabel.Trim(),
                                ItemName = swAnnotation?.GetName(),
                                SheetName = curSheetName,
                                ViewName = viewName
                            });

                            // A tag is dangling only when its annotation exists, its label is
                            // non-empty and GetAttachedEntityCount3 reports zero. A tag with one
                            // attached entity appears only in the main list.
                            if (swAnnotation != null && datumLabel != "" && swAnnotation.GetAttachedEntityCount3() == 0)
                            {
                                danglingDatumPairList.Add(new Details
                                {
                                    Item = datumLabel.Trim(),
                                    ItemName = swAnnotation.GetName(),
                                    SheetName = curSheetName,
                                    ViewName = viewName
                                });
                            }
                        }
                    }


                    swView = swView.GetNextView();
                }
            }
            catch
            {
                throw;
            }

            sheetDatums.Datums.Details = datumPairList.ToArray();
            sheetDatums.DanglingDatums.Details = danglingDatumPairList.ToArray();
            return sheetDatums;
        }

        /// <summary>
        /// Same pattern as the datum tags, but for datum target symbols and using only the text at
        /// index 0 of each symbol. View names are not blanked here, so the sheet's own view keeps
        /// its raw name.
        /// </summary>
        public static SheetDatumTargets GetDatumTargetsFromSheet(ModelDoc2 swDwg, int sheetIndex)
        {
            SheetDatumTargets sheetDatumTargets = new SheetDatumTargets
            {
                DatumTargets = new SheetData
                {
                    SheetIndex = sheetIndex
                },
                DanglingDatumTargets = new SheetData
                {
                    SheetIndex = sheetIndex
                }
            };

            List<Details> datumTargetList = new List<Details>();
            List<Details> danglingDatumTargetList = new List<Details>();
            if (!DimIQ.SwxMethods.General.ActiveDocIsDwg(swDwg))
            {
                return sheetDatumTargets;
            }

            string curSheetName = DimIQ.SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);
            try
            {
                // Iterate views
                View swView = ((DrawingDoc)swDwg).GetFirstView();
                while (swView != null)
                {
                    dynamic swDtms = swView.GetDatumTargetSyms();

                    if (swDtms != null)
                    {
                        foreach (DatumTargetSym swDtm in swDtms)
                        {
                            // Only the first text slot is read, so any further text on the symbol
                            // plays no part in the label or the dangling test.
                            string text = swDtm.GetTextAtIndex(0);
                            Annotation swAnnotation = swDtm.GetAnnotation();
                            datumTargetList.Add(new Details
                            {
                                Item = text.Trim(),
                                ItemName = swAnnotation?.GetName(),
                                SheetName = curSheetName,
                                ViewName = swView.Name
                            });

                            // Dangling requires an annotation, non-empty text and zero attached
                            // entities. Each dangling target also appears in the main list.
                            if (swAnnotation != null && text != "" && swAnnotation.GetAttachedEntityCount3() == 0)
                            {
                                danglingDatumTargetList.Add(new Details
                                {
                                    Item = text.Trim(),
                                    ItemName = swAnnotation.GetName(),
                                    SheetName = curSheetName,
                                    ViewName = swView.Name
                                });
                            }
                        }
                    }

                    swView = swView.GetNextView();
                }
            }
            catch
            {
                throw;
            }

            sheetDatumTargets.DatumTargets.Details = datumTargetList.ToArray();
            sheetDatumTargets.DanglingDatumTargets.Details = danglingDatumTargetList.ToArray();
            return sheetDatumTargets;
        }

        /// <summary>
        /// Gathers the distinct datum letters cited in the datum fields of GTol frames 1 and 2 in
        /// the walked views. Entries carry only the letter and the first citing GTol's annotation
        /// name, with no sheet or view name.
        /// </summary>
        public static SheetData GetReferencedDatumsFromSheet (ModelDoc2 swDwg, int sheetIndex)
        {
            SheetData sheetData = new SheetData
            {
                SheetIndex = sheetIndex
            };
            List<Details> referencedDatumLetterList = new List<Details>();
            if (!DimIQ.SwxMethods.General.ActiveDocIsDwg(swDwg))
            {
                // Unlike the other readers, a non-drawing yields null here, so callers must check
                // for null rather than an empty Details.
                return null;
            }

            string curSheetName = DimIQ.SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);
            try
            {
                // Iterate views
                View swView = ((DrawingDoc)swDwg).GetFirstView();
                while (swView != null)
                {
                    dynamic swGtols = swView.GetGTols();

                    if (swGtols != null)
                    {
                        foreach (Gtol swGtol in swGtols)
                        {

                            Annotation swAnnotation = (Annotation)swGtol.GetAnnotation();
                            for (int i = 1; i <= 2; i++)
                            {
                                // Values for frames 1 and 2 are always fetched, whatever the
                                // GTol's frame count.
                                string[] fr1Vals = swGtol.GetFrameValues(1);
                                string[] fr2Vals = swGtol.GetFrameValues(2);

                                List<string[]> allVals = new List<string[]>();
                                allVals.Add(fr1Vals);
                                allVals.Add(fr2Vals);

                                foreach (string[] frLevelArr in allVals)
                                {
                                    // Positions 2 through 4 of each frame's value array are
                                    // treated as datum references, and empty positions are
                                    // skipped.
                                    for (int t = 2; t <= 4; t++)
                                    {
                                        if (frLevelArr[t] != "")
                                        {
                                            // A compound reference is split on hyphens: "A-B"
                                            // yields "A" and "B", each handled as its own letter.
                                            var datumLetters = frLevelArr[t].Split(new string[] { "-" }, StringSplitOptions.None);
                                            for (int j = 0; j < datumLetters.Length; j++)
                                            {
                                                string datumLetter = datumLetters[j];

                                                // Duplicate letters are collapsed against the stored
                                                // Item values, so a letter cited by several GTols is
                                                // listed once, under the first GTol that cited it.
                                                Details foundLetter = referencedDatumLetterList.FirstOrDefault(x => x.Item == datumLetter);
                                                if (foundLetter == null)
                                                {
                                                    referencedDatumLetterList.Add(new Details
                                                    {
                                                        Item = datumLetter.Trim(),
                                                        ItemName = swAnnotation.GetName(),
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }


                            }
                        }
                    }

                    swView = swView.GetNextView();
                }
            }
            catch
            {
                throw;
            }

            sheetData.Details = referencedDatumLetterList.ToArray();
            return sheetData;
        }

        /// <summary>
        /// Sorts the walked views into three lists: views carrying a label, views not using the
        /// sheet or parent scale, and hidden views. The scale list also keeps a parallel array
        /// recording whether each of those views is a flat pattern.
        /// </summary>
        public static SheetViews GetSheetViews (ModelDoc2 swDwg, int sheetIndex)
        {
            SheetViews sheetViews = new SheetViews
            {
                LabelledViews = new SheetViewData
                {
                    SheetIndex = sheetIndex
                },
                HiddenViews = new SheetViewData
                {
                    SheetIndex = sheetIndex
                },
                MismatchScaleViews = new SheetViewData
                {
                    SheetIndex = sheetIndex
                }
            };
            List<Details> viewPairs = new List<Details>();
            List<bool> isFlatPattern = new List<bool>();

            List<Details> mismatchViewPairs = new List<Details>();
            List<Details> hiddenViews = new List<Details>();

            if (!DimIQ.SwxMethods.General.ActiveDocIsDwg(swDwg))
            {
                return sheetViews;
            }

            string curSheetName = DimIQ.SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);

            try
            {
                // Iterate views
                View swView = ((DrawingDoc)swDwg).GetFirstView();
                while (swView != null)
                {
                    // The flag is true when the view uses either the sheet scale or its parent's
                    // scale. The result is a bitwise OR of the converted UseSheetScale and
                    // UseParentScale values.
                    bool useOwnScale = System.Convert.ToBoolean(swView.UseSheetScale) | swView.UseParentScale;
                    bool isFlat = swView.IsFlatPatternView();
                    swDrawingViewTypes_e swViewType = ((swDrawingViewTypes_e)swView.Type);

                    // This Details object may be added to both the labelled list and the scale
                    // list, so the same instance can appear in both arrays.
                    Details viewPair = new Details
                    {
                        SheetName = curSheetName,
                        ViewName = swView.Name
                    };

                    ProjectionArrow projArr = swView.GetProjectionArrow();
                    
                    // A view counts as labelled when it has a projection arrow or is a detail or
                    // section view. The arrow label wins when present, otherwise the detail circle
                    // or section label is used.
                    if (projArr != null || swViewType == swDrawingViewTypes_e.swDrawingDetailView || swViewType == swDrawingViewTypes_e.swDrawingSectionView)
                    {
                        if (projArr != null)
                        {
                            string viewName = projArr.GetLabel();

                            if (viewName != null)
                            {
                                viewPair.Item = viewName.Trim();
                            }
                        }
                        else if(swViewType == swDrawingViewTypes_e.swDrawingDetailView)
                        {
                            DetailCircle detail = swView.GetDetail();

                            if (detail != null)
                            {
                                string viewName = detail.GetLabel();

                                if (viewName != null)
                                {
                                    viewPair.Item = viewName.Trim();
                                }
                            }

                        }
                        else if (swViewType == swDrawingViewTypes_e.swDrawingSectionView)
                        {
                            DrSection section = swView.GetSection();

                            if (section != null)
                            {
                                string viewName = section.GetLabel();

                                if (viewName != null)
                                {
                                    viewPair.Item = viewName.Trim();
                                }
                            }

                        }

                        // The view is added even if no label was found, in which case Item stays
                        // unset.
                        viewPairs.Add(viewPair);
                    }

                    // Views with their own scale are listed, except detail and section views. For
                    // each one isFlatPattern gets one entry, so index n of FlatPattern describes
                    // index n of Details.
                    if (!useOwnScale && swViewType != swDrawingViewTypes_e.swDrawingDetailView && swViewType != swDrawingViewTypes_e.swDrawingSectionView)
                    {
                        isFlatPattern.Add(isFlat);
                        mismatchViewPairs.Add(viewPair);
                    }

                    // Hidden views get their own Details with sheet and view name only, and no
                    // Item.
                    if (!swView.GetVisible())
                    {
                        hiddenViews.Add(new Details
                        {
                            SheetName = curSheetName,
                            ViewName = swView.Name
                        });
                    }

                    swView = swView.GetNextView();
                }
            }
            catch
            {
                throw;
            }

            sheetViews.MismatchScaleViews.Details = mismatchViewPairs.ToArray();
            // Both arrays come from lists appended together in one step, so they always have equal
            // length and matching order.
            sheetViews.MismatchScaleViews.FlatPattern = isFlatPattern.ToArray();
            
            sheetViews.HiddenViews.Details = hiddenViews.ToArray();
            sheetViews.LabelledViews.Details = viewPairs.ToArray();

            return sheetViews;
        }

        /// <summary>
        /// Scans each walked view's display dimensions and GTols and fills three lists. Dangling
        /// dimensions, overridden or value-hidden dimensions, and values that IsOutOfTolerance
        /// flags against the tolerance table and fit class. GTol checks also read settings through
        /// AppSettings.ReadTols with validLicense.
        /// </summary>
        public static SheetDims GetDimsFromSheet(ModelDoc2 swDwg, int sheetIndex, List<ToleranceModel> tolerances, string fitClass, bool validLicense)
        {
            SheetDims dims = new SheetDims
            {
                DanglingDims = new SheetData
                {
                    SheetIndex = sheetIndex
                },
                OverrideDims = new SheetData
                {
                    SheetIndex = sheetIndex
                },
                TolThresholdDims = new SheetData
                {
                    SheetIndex = sheetIndex
                }
            };
            List<Details> danglingDims = new List<Details>();
            List<Details> overrideDims = new List<Details>();
            List<Details> tolThreshDims = new List<Details>();

            if (!DimIQ.SwxMethods.General.ActiveDocIsDwg(swDwg))
            {
                return dims;
            }

            string curSheetName = DimIQ.SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);
            try
            {
                // Iterate views
                View swView = ((DrawingDoc)swDwg).GetFirstView();
                while (swView != null)
                {
                    string viewName = swView.Name;

                    DisplayDimension swDispDim = swView.GetFirstDisplayDimension();
                    while (swDispDim != null)
                    {
                        Annotation swAnnotation = (Annotation)swDispDim.GetAnnotation();

                        string annotationName = swAnnotation.GetName();
                        bool fallsOutOfTol = false;
                        double nomValue = 0;
                        double[] tolVals = new double[2];
                        // Text starts as "0" so dimensions of types not handled below are still
                        // reported with a placeholder text.
                        string text = nomValue.ToString();

                        // Only diameter, linear and ordinate dimensions get a nominal value and
                        // tolerance text. Angular, radial and other types keep the "0" text and
                        // are never judged out of tolerance.
                        if ((swDispDim.Type2 == (int)swDimensionType_e.swDiameterDimension) ||
                            (swDispDim.Type2 == (int)swDimensionType_e.swLinearDimension) ||
                            (swDispDim.Type2 == (int)swDimensionType_e.swOrdinateDimension))
                        {
                            Dimension dim = swDispDim.GetDimension2(0);
                            if (dim != null)
                            {
                                // The system value is in metres, and multiplying by 1000 gives
                                // millimetres, the same unit GetMinMaxTolerance returns.
                                nomValue = dim.GetSystemValue2("") * 1000;
                                tolVals = GetMinMaxTolerance(swDispDim);
                                text = HelperMethods.GetDimTextWithTolerance(tolVals[0], tolVals[1], nomValue);
                                // Index 2 holds the total tolerance band. A dimension with no
                                // tolerance has a band of 0 and is not judged against the
                                // tolerance table.
                                if (tolVals[2] > 0)
                                {
                                    fallsOutOfTol = HelperMethods.IsOutOfTolerance(nomValue, tolVals[2], tolerances, fitClass);
                                }
                            }
                        }


                        // Dangling dimensions are reported with the nominal or tolerance text
                        // built above.
                        if (swAnnotation.IsDangling())
                        {
                            danglingDims.Add(new Details
                            {
                                Item = text,
                                ItemName = annotationName,
                                SheetName = curSheetName,
                                ViewName = swView.Name
                            });
                        }

                        bool overridden = swDispDim.GetOverride();

                        bool visibleOverridden = false;
                        if(!swDispDim.IsHoleCallout())
                        {
                            // For ordinary dimensions, a hidden dimension value counts as an
                            // override just like overridden text.
                            visibleOverridden = !swDispDim.ShowDimensionValue;
                        }
                        else
                        {
                            // only check for this setting on hole callouts
                            bool hasDia = false;
                            // A hole callout counts as overridden when none of its callout
                            // variables is the primary dimension text, meaning the diameter value
                            // is not shown.
                            object[] arrOfCalloutVars = (object[])swDispDim.GetHoleCalloutVariables();
                            
                            if(arrOfCalloutVars != null)
                            {
                                for (int i = 0; i < arrOfCalloutVars.Length; i++)
                                {
                                    SolidWorks.Interop.sldworks.CalloutVariable calloutVar = (SolidWorks.Interop.sldworks.CalloutVariable)arrOfCalloutVars[i];
                                    if(calloutVar != null)
                                    {
                                        if(calloutVar.Type == (int)swHoleCallOutType_e.swHoleCalloutDimensionText_Primary)
                                        {
                                            hasDia = true;
                                        }
                                    }
                                }
                            }

                            visibleOverridden = !hasDia;
                        }
                        if (overridden || visibleOverridden)
                        {
                            // Overridden dimensions report their prefix text instead of the
                            // computed value. Because this replaces text, a dimension that is both
                            // overridden and out of tolerance also reports the prefix text in the
                            // threshold list below.
                            text = swDispDim.GetText((int)swDimensionTextParts_e.swDimensionTextPrefix);
                            overrideDims.Add(new Details
                            {
                                Item = text,
                                ItemName = annotationName,
                                SheetName = curSheetName,
                                ViewName = swView.Name
                            });
                        }

                        if (fallsOutOfTol)
                        {
                            tolThreshDims.Add(new Details
                            {
                                Item = text,
                                ItemName = annotationName,
                                SheetName = curSheetName,
                                ViewName = swView.Name
                            });
                        }

                        swDispDim = swDispDim.GetNext();
                    }

                    object[] swGtols = swView.GetGTols() as object[];
                    if (swGtols != null)
                    {
                        foreach (Gtol swGtol in swGtols)
                        {
                            Annotation swAnnotation = swGtol.GetAnnotation();

                            // Frames are numbered from 1, so the loop runs from 1 to the frame
                            // count inclusive.
                            for (short i = 1; i < swGtol.GetFrameCount() + 1; i++)
                            {
                                GtolFrame myFrame = swGtol.GetFrame(i);
                                foreach (var val in (object[])swGtol.GetFrameValues(i))
                                {
                                    // Each value is judged on its own.
                                    bool aboveThresholdFrame = false;
                                    double dVal = 0;
                                    // Each value of the frame is judged separately. Values that do
                                    // not parse as numbers, such as symbols or datum letters, are
                                    // skipped.
                                    if (Double.TryParse(val.ToString(), out dVal))
                                    {
                                        if (dVal > 0)
                                        {
                                            
                                            // The tolerance value is halved before the check, so a
                                            // frame value of 0.05 is tested as 0.025. The size
                                            // checked is the MaxSize of the first row returned by
                                            // AppSettings.ReadTols for the given validLicense and
                                            // false.
                                            if (HelperMethods.IsOutOfTolerance(AppSettings.ReadTols(validLicense, false)[0].MaxSize, (dVal/2), tolerances, fitClass))
                                            {
                                                aboveThresholdFrame = true;
                                            }
                                        }

                                        if (aboveThresholdFrame)
                                        {
                                            // Entries from GTols store the parsed number as Item,
                                            // for example "0.05", and the GTol's annotation name,
                                            // in the same list as dimension entries.
                                            tolThreshDims.Add(new Details
                                            {
                                                Item = dVal.ToString(),
                                                ItemName = swAnnotation.GetName(),
                                                SheetName = curSheetName,
                                                ViewName = swView.Name
                                            });

                                        }
                                    }
                                }
                            }

                        }
                    }

                    swView = swView.GetNextView();
                }
            }
            catch
            {
                // Errors propagate, so a failure in any view discards all three lists.
                throw;
            }

            dims.DanglingDims.Details = danglingDims.ToArray();
            dims.OverrideDims.Details = overrideDims.ToArray();
            dims.TolThresholdDims.Details = tolThreshDims.ToArray();
            return dims;
        }

        /// <summary>
        /// Returns a three-element array in millimetres: lower tolerance size, upper tolerance, and
        /// their sum as the band width. Hole callout variables with positive limits replace the
        /// dimension's own limits.
        /// </summary>
        private static double[] GetMinMaxTolerance(DisplayDimension swDispDim)
        {
            // All three slots start at zero, so a missing dimension or tolerance object returns a
            // band of 0.
            double[] tolVals = new double[3];

            var dim = swDispDim.GetDimension2(0);

            if (dim == null)
            {
                return tolVals;
            }

            var swTol = dim.Tolerance;

            if (swTol == null)
            {
                return tolVals;
            }

            // Both limits are read in system units, and the lower limit may come back negative.
            swTol.GetMinValue2(out tolVals[0]);
            swTol.GetMaxValue2(out tolVals[1]);

            if (swDispDim.IsHoleCallout())
            {
                object[] arrOfCalloutVars = (object[])swDispDim.GetHoleCalloutVariables();
                if (arrOfCalloutVars != null)
                {
                    for (int i = 0; i < arrOfCalloutVars.Length; i++)
                    {
                        SolidWorks.Interop.sldworks.CalloutVariable calloutVar = (SolidWorks.Interop.sldworks.CalloutVariable)arrOfCalloutVars[i];

                        if (calloutVar != null)
                        {
                            // Only positive callout limits override. When several callout
                            // variables carry limits, the last one seen in the array wins.
                            if(calloutVar.ToleranceMin > 0)
                            {
                                tolVals[0] = calloutVar.ToleranceMin;
                            }

                            if (calloutVar.ToleranceMax > 0)
                            {
                                tolVals[1] = calloutVar.ToleranceMax;
                            }
                        }
                    }
                }
            }

            // Scaling happens after the callout override, so callout values must be in the same
            // system units as the dimension tolerance.
            // A lower limit below the nominal comes negative; its size is kept.
            tolVals[0] = Math.Abs(tolVals[0]) * 1000;
            tolVals[1] *= 1000;

            // Example: a lower limit of -0.00005 m and an upper limit of 0.0001 m give 0.05 and
            // 0.1 mm, and a band of 0.15 mm.
            tolVals[2] = tolVals[0] + tolVals[1];
            return tolVals;
        }

        /// <summary>
        /// Finds hidden or half-hidden display dimensions by walking the whole feature tree rather
        /// than the views. It keeps only dimensions whose owning feature's name appears among the
        /// view names from GetSheetViewNames. This method does not check that the document is a
        /// drawing.
        /// </summary>
        public static SheetData GetHiddenDimensionsFromSheet(ModelDoc2 swDwg, int sheetIndex)
        {
            SheetData hiddenDims = new SheetData
            {
                SheetIndex = sheetIndex
            };

            // get the current sheet
            string curSheetName = DimIQ.SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex);

            // populate all features
            List<Details> returnedDims = new List<Details>();
            // Top-level features are walked in order. Each one and all its nested sub-features are
            // gathered into one list without repeats.
            Feature swFeat = swDwg.FirstFeature();
            List<Feature> featList = new List<Feature>();
            while (swFeat != null)
            {
                // Features of type HistoryFolder are skipped together with all their sub-features.
                if (swFeat.GetTypeName2() != "HistoryFolder")
                {
                    if (!featList.Contains(swFeat))
                    {
                        featList.Add(swFeat);
                    }
                    CollectAllSubFeatures(swFeat, ref featList);
                }
                swFeat = swFeat.GetNextFeature();
            }

            // populate the dimensions
            List<DisplayDimension> allDims = GetAllDimensions(featList);

            // go through every dimension, and if it's hidden already, add to collection
            // get the current sheet views
            List<string> curSheetViewNames = DimIQ.SwxMethods.General.GetSheetViewNames(swDwg);

            // The owning feature name of each dimension is matched against the view names. A
            // dimension whose owner name is null is kept only if the name list itself contains
            // null.
            foreach (DisplayDimension swDim in allDims)
            {
                if (swDim != null)
                {
                    Dimension dim = swDim.GetDimension2(0);

                    string parentViewName = dim?.GetFeatureOwner()?.Name;

                    // Check if dimension is in any view on the current sheet
                    if (curSheetViewNames.Contains(parentViewName))
                    {

                        Annotation anno = swDim.GetAnnotation();

                        // The fallbacks supply placeholder names when the dimension or its owner
                        // is missing, so entries always carry a non-null name.
                        string annotationName = dim?.Name ?? "<unnamed>";
                        string parentFeatName = dim?.GetFeatureOwner()?.Name ?? "<unknown>";

                        // Both fully hidden and half-hidden annotations are reported. ViewName
                        // here holds the owning feature's name rather than a view object's name.
                        if (anno.Visible == (int)swAnnotationVisibilityState_e.swAnnotationHidden ||
                            anno.Visible == (int)swAnnotationVisibilityState_e.swAnnotationHalfHidden)
                        {
                            returnedDims.Add(new Details
                            {
                                Item = swDim.GetText((int)swDimensionTextParts_e.swDimensionTextPrefix),
                                ItemName = annotationName,
                                SheetName = curSheetName,
                                ViewName = parentFeatName
                            });
                        }
                    }
                }
            }




            hiddenDims.Details = returnedDims.ToArray();
            return hiddenDims;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Adds every sub-feature of parentFeat, at any depth, to procFeats, skipping ones already
        /// present. The walk is depth-first, so a sub-feature's own children come before its next
        /// sibling.
        /// </summary>
        private static void CollectAllSubFeatures(Feature parentFeat, ref List<Feature> procFeats)
        {
            Feature curSubFeature = parentFeat.GetFirstSubFeature();
            while (curSubFeature != null)
            {
                if (!procFeats.Contains(curSubFeature))
                {
                    procFeats.Add(curSubFeature);
                }
                // The recursion runs even for features already in the list, so their children are
                // still visited.
                CollectAllSubFeatures(curSubFeature, ref procFeats);
                curSubFeature = curSubFeature.GetNextSubFeature();
            }
        }

        /// <summary>
        /// Gathers the display dimensions of each feature in order into one list without repeats,
        /// using the feature's own first and next display dimension calls.
        /// </summary>
        private static List<DisplayDimension> GetAllDimensions(List<Feature> feats)
        {
            List<DisplayDimension> allDims = new List<DisplayDimension>();
            foreach (Feature curFeat in feats)
            {
                DisplayDimension swDispDim = curFeat.GetFirstDisplayDimension();
                while (swDispDim != null)
                {
                    if (!allDims.Contains(swDispDim))
                    {
                        allDims.Add(swDispDim);
                    }

                    // The next dimension is asked of the same feature with the current dimension,
                    // and the loop ends when the feature returns null.
                    swDispDim = curFeat.GetNextDisplayDimension(swDispDim);
                }
            }
            return allDims;
        }
        #endregion
    }
}

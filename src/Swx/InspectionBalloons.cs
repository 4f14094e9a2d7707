using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Windows.Forms;
using DimIQ.SwxMethods;
using Notification.Wpf;
using View = SolidWorks.Interop.sldworks.View;

namespace DimIQ.Swx
{
    internal static class InspectionBalloons
    {
        /// <summary>
        /// Tag written on every balloon note; removal, update and selection find balloons by it.
        /// </summary>
        public const string INSP_TAG_NAME = "DimIQ";
        private const string INSP_LAYER = "DimIQ-Balloons";
        /// <summary>
        /// Number comes from the balloon text and Position from its annotation, in sheet
        /// coordinates.
        /// </summary>
        public struct InspBalloonInfo
        {
            public int Number;
            public double[] Position;
        }

        //Method to add inspections layer if missing
        public static void AddInspLayerIfMissing(ModelDoc2 swDwg)
        {
            var swLayerMgr = swDwg.GetLayerManager();
            if (swLayerMgr == null)
                return;

            if (swLayerMgr.GetLayer(INSP_LAYER) != null)
                return;

            // Add the inspection balloon layer
            swLayerMgr.AddLayer(INSP_LAYER, "Dim IQ Inspection Balloons", 255, 7, 1);
        }

        //Method to add inspection dim balloons
        public static int AddInspectionBalloons(SwAddin swAddin, ModelDoc2 swDwg, bool inspectionDimsOnly, bool omitBasic, bool omitRef, bool resetOrder, bool updatePosOnly)
        {
            List<InspBalloon> newInspectionDimList = new List<InspBalloon>();

            // Reset deletes and re-adds balloons while update only moves existing ones, so asking
            // for both is rejected before anything changes.
            if (resetOrder && updatePosOnly)
            {
                throw new Exception("Invalid parameters: specify either reset order or update position");
            }

            //Get list of current inspection balloons already in drawing
            DrawingData drawingData = ThirdPartyStorage.ReadXMLDrawingData(swDwg, ref swAddin._xmlDrawingData);
            List<InspBalloon> existingInspectionDimList = new List<InspBalloon>();
            if (drawingData.InspectionDims != null)
            {
                existingInspectionDimList = drawingData.InspectionDims.ToList();
            }

            List<InspBalloon> deletedInspDims = new List<InspBalloon>();
            if(drawingData.DeletedInspBalloons != null)
            {
                deletedInspDims = drawingData.DeletedInspBalloons.ToList();
            }
            int nextBalloonNum = GetNextBalloonNum(existingInspectionDimList);
            // Reset and update both renumber from 1 in sheet, view and annotation order. Update
            // mode finds each balloon by its number, so the traversal and filters must match those
            // used when the balloons were added, or a different balloon moves.
            if (resetOrder || updatePosOnly)
            {
                nextBalloonNum = 1;
            }

            if (resetOrder)
            {
                // Passing true keeps the stored balloon list, so the offsets looked up below still
                // come from the balloons being replaced. Only the notes on the sheets are deleted
                // here.
                RemoveAllBalloons(swAddin, swDwg, true);
            }

            DrawingDoc swDwgDoc = (DrawingDoc)swDwg;
            var currentSheetName = ((Sheet)swDwgDoc.GetCurrentSheet()).GetName();
            string[] sheetNames = swDwgDoc.GetSheetNames();
            int startBalloonNum = nextBalloonNum;
            bool currentSheetProcessed = false;
            int index = 1;

            // If Inspection Layer doesn't exist, then add it
            AddInspLayerIfMissing(swDwg);


            //Loop thru sheets in drawing
            foreach (var sheetName in sheetNames)
            {
                // Only the first sheet in the list can skip activation, and only when it is
                // already current. Every other sheet is activated before its views are read.
                if (index == 1 && currentSheetName == sheetName)
                {
                    //Do first sheet outside of loop if first sheet is the current sheet
                    currentSheetProcessed = true;
                }
                if (!currentSheetProcessed)
                {
                    swDwgDoc.ActivateSheet(sheetName);
                }
                // Cleared on each pass so the skip applies to the first sheet at most.
                currentSheetProcessed = false;

                //Loop through all views
                View swView = (View)swDwgDoc.GetFirstView();
                while (swView != null)
                {

                    swDwg.SelectByName(0, swView.Name);

                    #region get balloon positions and list of balloons

                    double[] viewPos = (double[])swView.Position;

                    #endregion

                    #region Add balloons for dimensions

                    //Get first display dimension in view
                    DisplayDimension swDispDim = (DisplayDimension)swView.GetFirstDisplayDimension();
                    while (swDispDim != null)
                    {
                        //Get dimension object from display dimension
                        Dimension dim = (Dimension)swDispDim.GetDimension();
                        if (dim != null)
                        {

                            //Check if dimension is valid
                            if (dim.Value != 0)
                            {
                                //Get annotation object from display dimension
                                Annotation swAnn = (Annotation)swDispDim.GetAnnotation();
                                DisplayData swDispData = (DisplayData)swDispDim.GetDisplayData();

                                //Get text position of dimension
                                double[] dimPos = (double[])swDispData.GetTextPositionAtIndex(0);

                                //Get annotation position of dimension
                                double[] textPos = (double[])swAnn.GetPosition();

                                //Check if item not already in database
                                InspBalloon existingInspDim = existingInspectionDimList.FirstOrDefault(x => x.ItemName == swAnn.GetName() && x.SheetName == sheetName && x.ViewName == swView.Name);
                                // A matching deleted entry blocks re-adding in every mode,
                                // including reset.
                                InspBalloon deletedInspDim = deletedInspDims.FirstOrDefault(x => x.ItemName == swAnn.GetName() && x.SheetName == sheetName && x.ViewName == swView.Name);
                                double[] balloonOffset = null;

                                //Try to use existing balloon offset if exists
                                if (existingInspDim != null && existingInspDim.PosOffset != null)
                                    balloonOffset = existingInspDim.PosOffset;

                                //If new item or no current balloon offset, then create one
                                if (balloonOffset == null)
                                    balloonOffset = CalcInspBalloonOffset(textPos, dimPos, viewPos, dim, (swDimensionType_e)swDispDim.Type2);

                                //Calc actual balloon position
                                double[] balloonPos = new double[2];
                                // Positions are sheet coordinates in metres, e.g. text at (0.100,
                                // 0.200) with offset (0.012, 0.006) gives a balloon at (0.112,
                                // 0.206).
                                balloonPos[0] = textPos[0] + balloonOffset[0];
                                balloonPos[1] = textPos[1] + balloonOffset[1];

                                // Figure out if this dim should be filtered out
                                bool filteredOut = false;
                                // Each filter can only set filteredOut, so an item is dropped if
                                // any enabled filter matches.
                                if (inspectionDimsOnly)
                                {
                                    // we are only supposed to keep inspection dims, and this is not an inspection dim, then we need to filter it out
                                    if (!swDispDim.Inspection)
                                        filteredOut = true;
                                }
                                if (omitBasic)
                                {
                                    // we need to filter out basic dims if this is a basic dim
                                    if (dim.GetToleranceType() == (int)swTolType_e.swTolBASIC)
                                        filteredOut = true;
                                }
                                if (omitRef)
                                {
                                    // we need to filter out ref dims if this is a ref dim. We can check this by looking at ShowParenthesis
                                    if (swDispDim.ShowParenthesis)
                                        filteredOut = true;
                                }
                                
                                //If item not already in database, then add balloon
                                if ((existingInspDim == null || resetOrder || updatePosOnly) && (deletedInspDim == null) && !filteredOut)
                                {
                                    // no adding balloons when updating, because it would create dups.

                                    if (!updatePosOnly)
                                    {
                                        //Add balloon
                                        AddInspBalloon(swDwg, balloonPos, nextBalloonNum.ToString(), INSP_LAYER);
                                    }

                                    if (updatePosOnly)
                                        UpdateBalloonPosition(swDwg, balloonPos, nextBalloonNum);

                                    //Add to balloon list
                                    InspBalloon inspDim = new InspBalloon();
                                    inspDim.BalloonNum = nextBalloonNum;
                                    inspDim.Item = nextBalloonNum.ToString();
                                    inspDim.ItemName = swAnn.GetName();
                                    inspDim.SheetName = sheetName;
                                    inspDim.ViewName = swView.Name;
                                    inspDim.PosOffset = existingInspDim?.PosOffset;
                                    newInspectionDimList.Add(inspDim);

                                    // The number advances in update mode too, so it stays in step
                                    // with the balloon it is meant to find.
                                    nextBalloonNum += 1;

                                }
                            }
                        }

                        swDispDim = swDispDim.GetNext();
                    }

                    //Add balloon for gtols - don't do any filtering for basics/refs/insp since that doesn't exist for gtols
                    object[] gTols = swView.GetGTols() as object[];
                    if (gTols != null)
                    {
                        foreach (Gtol gTolDim in gTols)
                        {
                            //Get annotation
                            Annotation gTolAnn = gTolDim.GetAnnotation();

                            //Get annotation position of dimension
                            double[] gTolPos = (double[])gTolAnn.GetPosition();

                            //Check if dimension is in database
                            InspBalloon existingInspDim = existingInspectionDimList.FirstOrDefault(x => x.ItemName == gTolAnn.GetName() && x.SheetName == sheetName && x.ViewName == swView.Name);
                            InspBalloon deletedInspDim = deletedInspDims.FirstOrDefault(x => x.ItemName == gTolAnn.GetName() && x.SheetName == sheetName && x.ViewName == swView.Name);
                            double[] balloonOffset = null;

                            //Try to use existing balloon offset if exists
                            if (existingInspDim != null && existingInspDim.PosOffset != null)
                                balloonOffset = existingInspDim.PosOffset;

                            //If new item or no current balloon offset, then create one
                            if (balloonOffset == null)
                                balloonOffset = CalcInspBalloonOffset(gTolPos, gTolDim, viewPos);

                            //Calc actual balloon position
                            double[] balloonPos = new double[2];
                            balloonPos[0] = balloonOffset[0] + gTolPos[0];
                            balloonPos[1] = balloonOffset[1] + gTolPos[1];

                            //Check if item not already in database
                            if ((existingInspDim == null || resetOrder || updatePosOnly) && (deletedInspDim == null))
                            {
                                if (!updatePosOnly)
                                {

                                    // no adding balloons when updating, because it would create dups.

                                    //Add balloon
                                    AddInspBalloon(swDwg, balloonPos, nextBalloonNum.ToString(), INSP_LAYER);
                                }
                                if (updatePosOnly)
                                    UpdateBalloonPosition(swDwg, balloonPos, nextBalloonNum);

                                //Add to balloon list
                                InspBalloon inspDim = new InspBalloon();
                                inspDim.BalloonNum = nextBalloonNum;
                                inspDim.Item = nextBalloonNum.ToString();
                                inspDim.ItemName = gTolAnn.GetName();
                                inspDim.SheetName = sheetName;
                                inspDim.ViewName = swView.Name;
                                inspDim.PosOffset = existingInspDim?.PosOffset;
                                newInspectionDimList.Add(inspDim);

                                nextBalloonNum += 1;
                            }
                        }
                    }

                    #endregion

                    //Get next view
                    swView = (View)swView.GetNextView();
                }

                index += 1;

            }

            //Activate original sheet
            if (((Sheet)swDwgDoc.GetCurrentSheet()).GetName() != currentSheetName)
            {
                swDwgDoc.ActivateSheet(currentSheetName);
            }

            //If new inspection dims found then store
            if (newInspectionDimList.Count > 0)
            {
                StoreInspectionDims(swAddin, swDwg, newInspectionDimList);
            }

            // Count of balloons added, or repositioned in update mode; 0 if nothing qualified.
            return nextBalloonNum - startBalloonNum;

        }

        /// <summary>
        /// True only when the layer exists and at least one balloon is stored; the notes on the
        /// sheets are not checked.
        /// </summary>
        public static bool BalloonsAndLayerExist(SwAddin swAddin, ModelDoc2 swDwg)
        {
            var swLayerMgr = swDwg.GetLayerManager();
            if (swLayerMgr == null)
                return false;

            if (swLayerMgr.GetLayer(INSP_LAYER) == null)
                return false;

            DrawingData drawingData = ThirdPartyStorage.ReadXMLDrawingData(swDwg, ref swAddin._xmlDrawingData);
            List<InspBalloon> existingInspectionDimList = new List<InspBalloon>();
            if (drawingData.InspectionDims != null)
            {
                existingInspectionDimList = drawingData.InspectionDims.ToList();
            }

            if (existingInspectionDimList.Count == 0)
                return false;

            return true;
        }

        //Method to determine next balloon number
        private static int GetNextBalloonNum(List<InspBalloon> existingInspectionDimList)
        {
            int nextBalloonNum = 1;
            if (existingInspectionDimList.Count > 0)
            {
                // Numbering continues after the highest stored Item and does not fill gaps, e.g.
                // items "1", "2", "5" give 6. Every Item must parse as a 16-bit integer or Convert
                // throws.
                nextBalloonNum = Convert.ToInt16(existingInspectionDimList.Max(x => Convert.ToInt16(x.Item))) + 1;
            }
            return nextBalloonNum;
        }

        //Method to calc inspection dim position
        private static double[] CalcInspBalloonOffset(double[] dimPos, double[] textPos, double[] viewPos, Dimension swDim, swDimensionType_e dimType)
        {
            double[] res = new double[2];
            double widthMultiplier = 0;
            double heightMultiplier = 0;
            double offset = 0.006; //6 mm offset
            widthMultiplier = System.Math.Abs(dimPos[0] - textPos[0]);
            heightMultiplier = System.Math.Abs(dimPos[1] - textPos[1]);

            //Check for ordinate dims
            if (IsVertical(swDim))
            {
                // Ordinate dimensions get a vertical-only offset: x stays 0, and the 6 mm is added
                // when the dimension is above the view position and subtracted when below.
                if (dimType == swDimensionType_e.swOrdinateDimension || dimType == swDimensionType_e.swHorOrdinateDimension)
                {
                    res[0] = 0;
                    if (dimPos[1] > viewPos[1])
                    {
                        res[1] = System.Math.Abs(dimPos[1] - 1.1 * textPos[1]) + offset;
                    }
                    else
                    {
                        res[1] = System.Math.Abs(dimPos[1] - textPos[1]) - offset;
                    }
                    return res;
                }
            }

            //Check if left or right side of view
            if (dimPos[0] > viewPos[0])
            {
                res[0] = widthMultiplier + offset;
            }
            else
            {
                res[0] = -widthMultiplier - offset;
            }

            //Check top or bottom
            res[1] = heightMultiplier + offset;

            return res;
        }

        //Method to calc inspection dim position
        private static double[] CalcInspBalloonOffset(double[] gTolPos, Gtol gTolDim, double[] viewPos)
        {
            double[] res = new double[2];
            double offset = 0.005; //5 mm offset

            //Retrieve GTol text
            int lineCount = gTolDim.GetFrameCount();
            object[] txt = gTolDim.GetFrameValues(1);
            int charCount = txt.Count(s => !string.IsNullOrEmpty(s.ToString()));
            object[] symbols = gTolDim.GetFrameSymbols3(1);
            int sym = symbols.Count(s => !string.IsNullOrEmpty(s.ToString()));

            //guess width based on 6mm per character at .25" tall text and add symbol count (estimate .4" * .6 = .05 width per symbol)
            double widthMult = (charCount * .006) + (sym * .01);

            //Check if left or right side of view
            if (gTolPos[0] > viewPos[0])
            {
                res[0] = widthMult + offset;
            }
            else
            {
                res[0] = -widthMult - offset;
            }
            //Ignore vert position for GTol
            return res;
        }

        //Method to check if balloon position layout specified
        private static double[] GetSpecifiedBalloonOffset(ModelDoc2 swDwg, InspBalloonInfo inspBalloon, InspBalloon existingInspDim)
        {
            if (existingInspDim == null)
                return null;

            DrawingDoc swDwgDoc = (DrawingDoc)swDwg;

            View swView = (View)swDwgDoc.GetFirstView();
            Note balloon = null;
            double[] res = new double[2];

            //Loop through views
            while (swView != null)
            {

                // Reset per view, so a balloon found in one view never pairs with an item in
                // another.
                double[] balloonPos = null;

                //Check each balloon
                balloon = (Note)swView.GetFirstNote();
                if (balloon != null)
                {
                    while (balloon != null)
                    {
                        Annotation swAnn = (Annotation)balloon.GetAnnotation();

                        if (balloon.TagName == INSP_TAG_NAME)
                        {
                            //Check if balloon number matches
                            Note swNote = (Note)swAnn.GetSpecificAnnotation();
                            if (swNote.GetText() == inspBalloon.Number.ToString())
                            {
                                // If several balloons in a view carry this number, the last one
                                // found is used.
                                balloonPos = (double[])swAnn.GetPosition();
                            }
                        }
                        balloon = (Note)balloon.GetNext();

                    }
                }
                //If balloon found then check matching dim in view
                //Get first display dimension in view
                DisplayDimension swDispDim = (DisplayDimension)swView.GetFirstDisplayDimension();
                while (swDispDim != null)
                {

                    //Get dimension object from display dimension
                    Dimension dim = (Dimension)swDispDim.GetDimension();

                    if (dim != null)
                    {
                        if (dim.Value != 0)
                        {
                            //Get annotation object from display dimension
                            Annotation swAnn = (Annotation)swDispDim.GetAnnotation();

                            //Get annotation position of dimension
                            double[] textPos = (double[])swAnn.GetPosition();

                            //Check if balloon in same view as dimension
                            if (balloonPos != null && swAnn.GetName() == existingInspDim.ItemName && swView.Name == existingInspDim.ViewName)
                            {
                                res[0] = balloonPos[0] - textPos[0];
                                res[1] = balloonPos[1] - textPos[1];
                                return res;
                            }
                        }
                    }
                    //Get next display dimension in view
                    swDispDim = swDispDim.GetNext();
                }

                //Check each gtol
                object[] gTols = swView.GetGTols() as object[];
                if (gTols != null)
                {
                    foreach (Gtol gTolDim in gTols)
                    {
                        //Get annotation
                        Annotation gTolAnn = gTolDim.GetAnnotation();

                        //Get annotation position of dimension
                        double[] gTolPos = (double[])gTolAnn.GetPosition();

                        //Check if balloon in same view as dimension
                        if (balloonPos != null && gTolAnn.GetName() == existingInspDim.ItemName && swView.Name == existingInspDim.ViewName)
                        {
                            res[0] = balloonPos[0] - gTolPos[0];
                            res[1] = balloonPos[1] - gTolPos[1];
                            return res;
                        }
                    }
                }

                //Get next view
                swView = (View)swView.GetNextView();

            }

            return null;

        }

        //Method to check if dimension is horiz vert
        private static bool IsVertical(Dimension swDim)
        {
            if (swDim == null)
                return false;

            // Dimensions with no line direction count as not vertical.
            MathVector direction = (MathVector)swDim.DimensionLineDirection;
            if (direction == null)
                return false;
            
            double[] data = (double[])direction.ArrayData;
            // True when the x component of the dimension line direction rounds to ±1, e.g. (0.98,
            // 0.2) gives true and (0.4, 0.9) gives false.
            return System.Math.Abs(System.Math.Round(data[0], 0)) == 1;
        }

        //Method to add inspection balloons
        private static void AddInspBalloon(ModelDoc2 swDwg, double[] balloonPos, string text, string layerName)
        {
            //Insert balloon
            Note swNote = swDwg.InsertNote(text);
            // Returns without placing a balloon when no note is inserted.
            if (swNote is null) return;
            swNote.SetBalloon((int)swBalloonStyle_e.swBS_Circular, (int)swBalloonFit_e.swBF_2Chars);
            // The tag is how every other method here recognises inspection balloons; notes without
            // it are never touched.
            swNote.TagName = INSP_TAG_NAME;

            //Retrieve balloon annotation
            Annotation swAnno = (Annotation)swNote.GetAnnotation();

            //Position balloon 
            swAnno.SetPosition2(balloonPos[0], balloonPos[1], 0);
            // The layer lets the balloons be shown or hidden together with the inspection layer.
            swAnno.Layer = layerName;
        }

        //Method to retrieve selected inspection balloons
        public static List<InspBalloonInfo> GetSelectedInspBalloonInfo(ModelDoc2 swDwg)
        {
            List<InspBalloonInfo> res = new List<InspBalloonInfo>();

            //Retrieve selected objects
            SelectionMgr swSelMgr = (SelectionMgr)swDwg.SelectionManager;
            int numSelObjects = swSelMgr.GetSelectedObjectCount();
            for (int i = 1; i <= numSelObjects; i++)
            {
                object selObj = null;
                // Selections that fail to resolve are skipped instead of ending the loop.
                try
                {
                    selObj = swSelMgr.GetSelectedObject6(i, -1);
                }
                catch
                {
                }

                if (selObj is not null)
                {
                    Note note = null;

                    try
                    {
                        // Selections that are not notes fail this cast and are skipped.
                        note = (Note)selObj;
                    }
                    catch
                    {
                    }
                    if (note is not null && note.TagName == INSP_TAG_NAME)
                    {
                        InspBalloonInfo balloon = new InspBalloonInfo();
                        // Balloon text must parse as a 16-bit integer or Convert throws.
                        balloon.Number = Convert.ToInt16(note.GetText());
                        Annotation balloonAnno = note.GetAnnotation();
                        balloon.Position = (double[])balloonAnno.GetPosition();
                        res.Add(balloon);

                    }
                }
            }
            return res;
        }

        //Method to remove all inspection balloons
        public static int RemoveAllBalloons(SwAddin swAddin, ModelDoc2 swDwg, bool preserveDimIds = false)
        {
            Note balloon = null;
            Note nextBalloon = null;
            DrawingDoc swDwgDoc = (DrawingDoc)swDwg;
            var currentSheetName = ((Sheet)swDwgDoc.GetCurrentSheet()).GetName();
            string[] sheetNames = swDwgDoc.GetSheetNames();
            int balloonCount = 0;
            bool currentSheetProcessed = false;
            int index = 1;

            //Loop thru sheets in drawing
            foreach (var sheetName in sheetNames)
            {
                if (index == 1 && currentSheetName == sheetName)
                {
                    //Do first sheet outside of loop if first sheet is the current sheet
                    currentSheetProcessed = true;
                }
                if (!currentSheetProcessed)
                {
                    swDwgDoc.ActivateSheet(sheetName);
                }
                currentSheetProcessed = false;

                // A failure on one sheet is swallowed so the remaining sheets are still processed
                // and the original sheet restored.
                try
                {
                    //Loop thru views on sheet
                    View swView = (View)swDwgDoc.GetFirstView();
                    if (swView is not null)
                    {
                        do
                        {
                            //Get first note in view
                            balloon = (Note)swView.GetFirstNote();
                            if (balloon is not null)
                            {
                                //Loop thru notes in view
                                do
                                {
                                    // Cleared on each pass so a note that is kept advances through
                                    // GetNext below.
                                    nextBalloon = null;
                                    if (balloon.TagName is not null)
                                    {
                                        Annotation balloonAnnotation = (Annotation)balloon.GetAnnotation();
                                        if (balloon.TagName == INSP_TAG_NAME)
                                        {
                                            //Delete balloon
                                            balloonAnnotation.Select(false);
                                            // The next note is taken before deleting, so the walk
                                            // continues from a note that still exists.
                                            nextBalloon = (Note)balloon.GetNext();
                                            balloon = null;
                                            swDwg.EditDelete();
                                            balloonCount += 1;
                                        }
                                    }

                                    if (nextBalloon == null)
                                    {
                                        if (balloon != null)
                                        {
                                            balloon = (Note)balloon.GetNext();
                                        }
                                    }
                                    else
                                    {
                                        balloon = nextBalloon;
                                    }

                                } while (balloon is not null);
                            }

                            swView = (View)swView.GetNextView();

                        } while (swView is not null);
                    }

                }
                catch (Exception ex)
                {
                }
                index += 1;
            }

            //Activate original sheet
            if (((Sheet)swDwgDoc.GetCurrentSheet()).GetName() != currentSheetName)
            {
                swDwgDoc.ActivateSheet(currentSheetName);
            }

            // Without preserveDimIds the stored balloon list and the deleted list are emptied as
            // well.
            if (!preserveDimIds)
            {
                //Clear inspection dim data
                StoreInspectionDims(swAddin, swDwg, null);
            }

            return balloonCount;
        }

        public static void SetInspBalloonDeleted(SwAddin swAddin, ModelDoc2 swDwg, int deletedBalloonNum)
        {
            // Waits, pumping UI messages, until no sheet data read or sheet order check is
            // running, then sets the flag for this write.
            do
            {
                Application.DoEvents();
            } while (swAddin.ReadingSheetData || swAddin.CheckingSheetOrder);

            swAddin.ReadingSheetData = true;

            try
            {
                DrawingData drawingData = ThirdPartyStorage.ReadXMLDrawingData(swDwg, ref swAddin._xmlDrawingData);
                List<InspBalloon> existingInspectionDims = drawingData.InspectionDims?.ToList() ?? new List<InspBalloon>();

                List<InspBalloon> deletedInspDims = new List<InspBalloon>();

                foreach (var inspBalloon in existingInspectionDims)
                {
                    if (inspBalloon.BalloonNum == deletedBalloonNum)
                    {
                        deletedInspDims.Add(inspBalloon);
                    }
                }

                // The deleted list is replaced, not appended to, so afterwards only entries with
                // this number are marked as deleted.
                drawingData.DeletedInspBalloons = deletedInspDims.ToArray();

                //Serialize the data and write to storage
                string serializedData = XmlData.SerializeXMLDrawingData(drawingData);
                ThirdPartyStorage.WriteDataToDictionary(swDwg, serializedData, ref swAddin._xmlDrawingData);
            }
            catch (System.Exception ex)
            {
                HelperMethods.ShowToast("Dim IQ Error", ex.Message + Environment.NewLine + ex.InnerException?.Message, NotificationType.Error);
                return;
            }
            finally
            {
                swAddin.ReadingSheetData = false;
            }
        }
        //Method to store inspection dims to drawing doc 
        private static void StoreInspectionDims(SwAddin swAddin, ModelDoc2 swDwg, List<InspBalloon> inspectionDimList)
        {
            // Same wait-then-claim as in SetInspBalloonDeleted, so the two never write together.
            do
            {
                Application.DoEvents();
            } while (swAddin.ReadingSheetData || swAddin.CheckingSheetOrder);

            swAddin.ReadingSheetData = true;

            try
            {
                DrawingData drawingData = ThirdPartyStorage.ReadXMLDrawingData(swDwg, ref swAddin._xmlDrawingData);
                List<InspBalloon> existingInspectionDims = drawingData.InspectionDims?.ToList() ?? new List<InspBalloon>();

                // A null list clears all stored balloons; otherwise the new entries are appended
                // to the stored ones, each replacing a stored entry for the same item, as reset and
                // update renumber the items they list again (the offset comes along).
                if (inspectionDimList != null)
                    drawingData.InspectionDims = existingInspectionDims.Where(x => !inspectionDimList.Any(n => n.ItemName == x.ItemName && n.SheetName == x.SheetName && n.ViewName == x.ViewName)).Concat(inspectionDimList).ToArray();
                else
                {
                    drawingData.InspectionDims = new InspBalloon[0];
                }

                // Every store empties the deleted list. A balloon marked deleted stays suppressed
                // only until the next store, including one made by adding or removing balloons.
                drawingData.DeletedInspBalloons = new InspBalloon[0];

                //Serialize the data and write to storage
                string serializedData = XmlData.SerializeXMLDrawingData(drawingData);
                ThirdPartyStorage.WriteDataToDictionary(swDwg, serializedData, ref swAddin._xmlDrawingData);
            }
            catch (System.Exception ex)
            {
                HelperMethods.ShowToast("Dim IQ Error", ex.Message + Environment.NewLine + ex.InnerException?.Message, NotificationType.Error);
                return;
            }
            finally
            {
                swAddin.ReadingSheetData = false;
            }
        }

        //Method to turn on layer visibility for inspection balloons
        public static void SetLayerVisible(ModelDoc2 swDwg)
        {
            if (swDwg == null) return;

            var swLayerMgr = swDwg.GetLayerManager();
            if (swLayerMgr == null)
                return;

            var layer = swLayerMgr.GetLayer(INSP_LAYER);
            if (layer == null)
                return;

            layer.Visible = true;

        }
        
        //method to turn layer vis off/on
        public static void ToggleLayerVisibility(ModelDoc2 swDwg)
        {
            if (swDwg == null) return;

            var swLayerMgr = swDwg.GetLayerManager();
            if (swLayerMgr == null)
                return;

            var layer = swLayerMgr.GetLayer(INSP_LAYER);
            if (layer == null)
                return;

            layer.Visible = !layer.Visible;
        }

        // Look at the balloon list. For the ones that were specified position, update the PosOffset in the supplied drawingData object.
        // The caller is responsible for writing the drawing data back to SW.
        internal static bool StoreUpdatedBalloonOffsets(SwAddin swAddin, ModelDoc2 swDwg, List<InspBalloonInfo> inspBalloons, ref DrawingData drawingData)
        {
            if (inspBalloons == null)
                return false;
            if (inspBalloons.Count == 0)
                return false;
            // Nothing is stored yet, so there is nothing to update.
            if (drawingData.InspectionDims == null)
                return false;

            List<InspBalloon> existingInspectionDims = new List<InspBalloon>();
            if (drawingData.InspectionDims != null)
            {
                existingInspectionDims = drawingData.InspectionDims.ToList();

            }

            bool foundOne = false;

            //Loop thru selected balloons and respecify offset
            foreach (var inspBalloon in inspBalloons)
            {
                // The first entry with the matching number is used. Entries are objects (compared
                // to null), so setting PosOffset changes them in the list written back below.
                InspBalloon existingInspDim = existingInspectionDims.FirstOrDefault(x => x.BalloonNum == inspBalloon.Number);
                double[] balloonOffsetSpecified = GetSpecifiedBalloonOffset(swDwg, inspBalloon, existingInspDim);
                if (balloonOffsetSpecified != null)
                {
                    if (existingInspDim != null)
                    {
                        foundOne = true;
                        //If specified balloon layout then respecify
                        existingInspDim.PosOffset = balloonOffsetSpecified;
                    }
                }
            }

            //Update database
            drawingData.InspectionDims = existingInspectionDims.ToArray();
            return foundOne;
        }

        // Method to update balloon positions after dims move
        private static void UpdateBalloonPosition(ModelDoc2 swDwg, double[] balloonPos, int number)
        {
            DrawingDoc swDwgDoc = (DrawingDoc)swDwg;

            View swView = (View)swDwgDoc.GetFirstView();
            Note balloon = null;

            //Loop through views
            while (swView != null)
            {

                //Check each balloon
                balloon = (Note)swView.GetFirstNote();
                if (balloon != null)
                {
                    while (balloon != null)
                    {
                        Annotation swAnn = (Annotation)balloon.GetAnnotation();

                        if (balloon.TagName == INSP_TAG_NAME)
                        {
                            //Check if balloon number matches
                            if (balloon.GetText() == number.ToString())
                            {
                                swAnn.SetPosition2(balloonPos[0], balloonPos[1], 0);
                                return;
                            }
                        }

                        //Get next balloon
                        balloon = (Note)balloon.GetNext();

                    }
                }

                //Get next view
                swView = (View)swView.GetNextView();

            }
        }

    }
}

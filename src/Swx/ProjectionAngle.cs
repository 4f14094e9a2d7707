/*
 * Flags drawing views whose orientation does not match the side of their parent view they are
 * placed on. GetInvalidProjectionViews walks the current sheet's views and keeps only aligned
 * views of four types that have a base view. For each one it finds the orientation of both views
 * with GetViewOrientation, which reads the rotation part of the model-to-view transform. It then
 * takes the direction from the two sheet positions and asks GetProjectedOrientation what
 * orientation that direction should give. Mismatches go into a SheetViewData, labelled with the
 * sheet found from sheetIndex.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DimIQ.Swx
{
    internal class ProjectionAngle
    {
        /// <summary>
        /// Value compared with View.GetAlignment; views that return anything else are never
        /// checked.
        /// </summary>
        private const int ProjectedAlignment = 2;

        /// <summary>
        /// Returns a SheetViewData whose Details array is empty, not null, when no view is flagged.
        /// </summary>
        public static SheetViewData GetInvalidProjectionViews(ModelDoc2 swDwg, int sheetIndex)
        {
            var data = new SheetViewData { SheetIndex = sheetIndex };
            var invalidDetails = new List<Details>();

            try
            {
                DrawingDoc swDrawing = (DrawingDoc)swDwg;
                Sheet sheet = swDrawing.GetCurrentSheet();
                // Element 4 of the sheet property array is read as the projection-angle flag,
                // where any nonzero value means first-angle. Every placement branch below passes
                // the opposite direction for first-angle sheets.
                bool firstAngle = Convert.ToBoolean(((double[])sheet.GetProperties())[4]);

                View swView = swDrawing.GetFirstView();

                // Every path through this loop must move swView on with GetNextView before it
                // continues, or the loop never ends.
                while (swView != null)
                {
                    switch (swView.Type)
                    {
                        case (int)swDrawingViewTypes_e.swDrawingProjectedView:
                        case (int)swDrawingViewTypes_e.swDrawingRelativeView:
                        case (int)swDrawingViewTypes_e.swDrawingStandardView:
                        case (int)swDrawingViewTypes_e.swDrawingSectionView:
                            break;
                        // Views of any other type are skipped without being checked.
                        default:
                            swView = swView.GetNextView();
                            continue;
                    }

                    // Views with no base view have nothing to be compared with, so they are never
                    // reported.
                    View baseview = swView.GetBaseView();
                    if (baseview != null)
                    {
                        if (swView.GetAlignment() == ProjectedAlignment)
                        {
                            Orientation_e parentOrientation = GetViewOrientation(baseview);
                            Orientation_e currentOrientation = GetViewOrientation(swView);

                            // A view that does not face along a model axis cannot be checked by
                            // the lookup table, so it is skipped rather than reported.
                            if (parentOrientation == Orientation_e.Unknown || currentOrientation == Orientation_e.Unknown)
                            {
                                swView = swView.GetNextView();
                                continue;
                            }

                            // Only the X and Y sheet coordinates of the two view positions are
                            // used.
                            double[] pt = (double[])swView.Position;
                            double[] ptp = (double[])baseview.Position;
                            double x = pt[0], y = pt[1], px = ptp[0], py = ptp[1];

                            bool isInvalid = false;

                            // The axis with the larger offset decides whether the view counts as
                            // beside or above/below its parent. Example: child at (0.30, 0.12) and
                            // parent at (0.10, 0.10) give |dx| = 0.20 and |dy| = 0.02, so it is
                            // horizontal. With x > px on a third-angle sheet it expects ToRight,
                            // and a Front parent then requires Right.
                            if (Math.Abs(x - px) > Math.Abs(y - py))
                            {
                                if (x > px)
                                {
                                    if (firstAngle)
                                    {
                                        if (currentOrientation != GetProjectedOrientation(parentOrientation, ProjectionDirection_e.ToLeft))
                                            isInvalid = true;
                                    }
                                    else
                                    {
                                        if (currentOrientation != GetProjectedOrientation(parentOrientation, ProjectionDirection_e.ToRight))
                                            isInvalid = true;
                                    }
                                }
                                else if (x < px)
                                {
                                    if (firstAngle)
                                    {
                                        if (currentOrientation != GetProjectedOrientation(parentOrientation, ProjectionDirection_e.ToRight))
                                            isInvalid = true;
                                    }
                                    else
                                    {
                                        if (currentOrientation != GetProjectedOrientation(parentOrientation, ProjectionDirection_e.ToLeft))
                                            isInvalid = true;
                                    }
                                }
                            }
                            else if (Math.Abs(y - py) > 0)
                            {
                                // A larger Y means the view sits higher on the sheet. Third-angle
                                // expects Above, as with a Top view over a Front view, while
                                // first-angle expects Below.
                                if (y > py)
                                {
                                    if (firstAngle)
                                    {
                                        if (currentOrientation != GetProjectedOrientation(parentOrientation, ProjectionDirection_e.Below))
                                            isInvalid = true;
                                    }
                                    else
                                    {
                                        if (currentOrientation != GetProjectedOrientation(parentOrientation, ProjectionDirection_e.Above))
                                            isInvalid = true;
                                    }
                                }
                                else if (y < py)
                                {
                                    if (firstAngle)
                                    {
                                        if (currentOrientation != GetProjectedOrientation(parentOrientation, ProjectionDirection_e.Above))
                                            isInvalid = true;
                                    }
                                    else
                                    {
                                        if (currentOrientation != GetProjectedOrientation(parentOrientation, ProjectionDirection_e.Below))
                                            isInvalid = true;
                                    }
                                }
                            }

                            if (isInvalid)
                            {
                                // The sheet name is looked up from sheetIndex once for every
                                // flagged view.
                                invalidDetails.Add(new Details
                                {
                                    SheetName = DimIQ.SwxMethods.General.GetSheetNameByIndex(swDwg, sheetIndex),
                                    ViewName = swView.Name
                                });
                            }
                        }
                    }

                    swView = swView.GetNextView();
                }
            }
            catch (Exception)
            {
                // Exceptions from the drawing calls reach the caller unchanged.
                throw;
            }

            data.Details = invalidDetails.ToArray();
            return data;
        }

        /// <summary>
        /// Returns Front / Top / Right / etc. using the model->view matrix.
        /// </summary>
        public static Orientation_e GetViewOrientation(View swView)
        {
            double[,] R = GetRotation(swView.ModelToViewTransform);
            // The code reads R[0,2], R[1,2] and R[2,2], which are ArrayData elements 2, 5 and 8,
            // and snaps each one to -1, 0 or 1. Example: (0.0, 0.0, 1.0) becomes (0, 0, 1), which
            // gives Front.
            int[] v = {
              Snap(R[0,2]),
              Snap(R[1,2]),
              Snap(R[2,2])
            };

            if (v[0] == 0 && v[1] == 0 && v[2] == 1) return Orientation_e.Front;
            if (v[0] == 0 && v[1] == 0 && v[2] ==-1) return Orientation_e.Back;
            if (v[0] == 1 && v[1] == 0 && v[2] == 0) return Orientation_e.Right;
            if (v[0] ==-1 && v[1] == 0 && v[2] == 0) return Orientation_e.Left;
            if (v[0] == 0 && v[1] == 1 && v[2] == 0) return Orientation_e.Top;
            if (v[0] == 0 && v[1] ==-1 && v[2] == 0) return Orientation_e.Bottom;
            // Any other pattern gives Unknown, including any component that Snap turned into 99,
            // as in a tilted or isometric view.
            return Orientation_e.Unknown;
        }

        /// <summary>
        /// Lays the first nine ArrayData elements out row by row as a 3x3 matrix. Later elements
        /// are not read.
        /// </summary>
        private static double[,] GetRotation(MathTransform xform)
        {
            double[] T = (double[])xform.ArrayData;
            return new double[,]
            {
        { T[0], T[1], T[2] },
        { T[3], T[4], T[5] },
        { T[6], T[7], T[8] }
            };
        }

        /// <summary>
        /// Values within 0.01 of -1, 0 or 1 snap to that integer. Anything else, such as 0.5,
        /// returns 99, which matches no pattern in GetViewOrientation.
        /// </summary>
        private static int Snap(double v)
        {
            if (v > 0.99) return 1;
            if (v < -0.99) return -1;
            if (Math.Abs(v) < 0.01) return 0;
            return 99;
        }

        /// <summary>
        /// Lookup table of the orientation a view should have when it is projected from parent in
        /// the given sheet direction. Parents Front, Back, Left and Right always give Top above and
        /// Bottom below. Top and Bottom parents give Back or Front vertically and Right or Left
        /// horizontally. An Unknown parent gives Unknown.
        /// </summary>
        private static Orientation_e GetProjectedOrientation(Orientation_e parent, ProjectionDirection_e direction)
        {
            switch (parent)
            {
                case Orientation_e.Front:
                    return direction switch
                    {
                        ProjectionDirection_e.ToRight => Orientation_e.Right,
                        ProjectionDirection_e.ToLeft => Orientation_e.Left,
                        ProjectionDirection_e.Above => Orientation_e.Top,
                        ProjectionDirection_e.Below => Orientation_e.Bottom,
                        _ => Orientation_e.Unknown,
                    };

                case Orientation_e.Back:
                    return direction switch
                    {
                        ProjectionDirection_e.ToRight => Orientation_e.Left,
                        ProjectionDirection_e.ToLeft => Orientation_e.Right,
                        ProjectionDirection_e.Above => Orientation_e.Top,
                        ProjectionDirection_e.Below => Orientation_e.Bottom,
                        _ => Orientation_e.Unknown,
                    };

                case Orientation_e.Left:
                    return direction switch
                    {
                        ProjectionDirection_e.ToRight => Orientation_e.Front,
                        ProjectionDirection_e.ToLeft => Orientation_e.Back,
                        ProjectionDirection_e.Above => Orientation_e.Top,
                        ProjectionDirection_e.Below => Orientation_e.Bottom,
                        _ => Orientation_e.Unknown,
                    };

                case Orientation_e.Right:
                    return direction switch
                    {
                        ProjectionDirection_e.ToRight => Orientation_e.Back,
                        ProjectionDirection_e.ToLeft => Orientation_e.Front,
                        ProjectionDirection_e.Above => Orientation_e.Top,
                        ProjectionDirection_e.Below => Orientation_e.Bottom,
                        _ => Orientation_e.Unknown,
                    };

                case Orientation_e.Top:
                    return direction switch
                    {
                        ProjectionDirection_e.ToRight => Orientation_e.Right,
                        ProjectionDirection_e.ToLeft => Orientation_e.Left,
                        ProjectionDirection_e.Above => Orientation_e.Back,
                        ProjectionDirection_e.Below => Orientation_e.Front,
                        _ => Orientation_e.Unknown,
                    };

                case Orientation_e.Bottom:
                    return direction switch
                    {
                        ProjectionDirection_e.ToRight => Orientation_e.Right,
                        ProjectionDirection_e.ToLeft => Orientation_e.Left,
                        ProjectionDirection_e.Above => Orientation_e.Front,
                        ProjectionDirection_e.Below => Orientation_e.Back,
                        _ => Orientation_e.Unknown,
                    };

                default:
                    return Orientation_e.Unknown;
            }
        }

        /// <summary>
        /// Direction on the sheet from the parent to the projected view, as passed to the lookup
        /// table after the first-angle swap.
        /// </summary>
        public enum ProjectionDirection_e
        {
            Above,
            Below,
            ToRight,
            ToLeft
        }

        /// <summary>
        /// Unknown is the first member, so default(Orientation_e) is Unknown.
        /// </summary>
        public enum Orientation_e
        {
            Unknown,
            Front,
            Back,
            Left,
            Right,
            Top,
            Bottom
        }
    }
}

/*
 * Checks InspectionBalloons against a drawing from TestDrawing.Make. One test reads the number and
 * position of selected balloons; the other adds the DimIQ-Balloons layer and switches its
 * visibility.
 */
using System.Linq;
using DimIQ.Swx;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace DimIQ.Tests
{
    public class InspectionBalloonsTests
    {
        [Fact]
        public void Only_selected_inspection_balloons_are_read_with_their_number_and_position()
        {
            var (_, dwg) = TestDrawing.Make();
            var view = dwg.Sheets[0].AddView(new View { Name = "Drawing View9" });
            var balloon = new Note { Name = "Insp3", Text = "3", TagName = InspectionBalloons.INSP_TAG_NAME };
            var plainNote = new Note { Name = "Note9", Text = "4" };
            view.Add(balloon).Add(plainNote);
            balloon.Annotation.SetPosition2(0.12, 0.08, 0);

            // A tagged balloon, an untagged note and a view are all selected, with the second
            // Select appending to the first. Only the tagged note is returned, and its number is
            // taken from its text.
            balloon.Annotation.Select(false);
            plainNote.Annotation.Select(true);
            dwg.SelectByName(1, "Drawing View1");

            var selected = InspectionBalloons.GetSelectedInspBalloonInfo(dwg);

            Assert.Equal(3, selected.Single().Number);
            Assert.Equal(new[] { 0.12, 0.08, 0 }, selected.Single().Position);
        }

        [Fact]
        public void The_balloon_layer_is_added_once_and_toggled()
        {
            var (_, dwg) = TestDrawing.Make();
            InspectionBalloons.ToggleLayerVisibility(dwg); // no layer yet: nothing happens
            InspectionBalloons.AddInspLayerIfMissing(dwg);
            var layer = dwg.GetLayerManager().GetLayer("DimIQ-Balloons");
            layer.Visible = false;
            // A second call finds the existing layer and keeps the same object rather than making
            // a new one.
            InspectionBalloons.AddInspLayerIfMissing(dwg);
            Assert.Same(layer, dwg.GetLayerManager().GetLayer("DimIQ-Balloons"));

            // Each toggle flips Visible, while SetLayerVisible sets it to true whatever its
            // current state.
            InspectionBalloons.ToggleLayerVisibility(dwg);
            Assert.True(layer.Visible);
            InspectionBalloons.ToggleLayerVisibility(dwg);
            Assert.False(layer.Visible);
            InspectionBalloons.SetLayerVisible(dwg);
            Assert.True(layer.Visible);
        }
    }
}

/*
 * Exercises footprint drawing from the panel and the OSM fetch behind it, all against the Plugin
 * test host. Each drawing test opens the panel, picks the known address and sets the slider to
 * 300. It may untick some layer checkboxes, then clicks Draw Footprints and waits for the status
 * text. Only then does it read objects per layer and the first view's zoom box. The Box and
 * ZoomBox helpers turn both into bounding boxes, so the assertions compare extents rather than
 * individual objects.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Atria.Services;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Atria.Tests
{
    /// <summary>
    /// Tests sharing the "Plugin" collection never run in parallel, which matters because they all
    /// drive one hosted document and panel.
    /// </summary>
    [Collection("Plugin")]
    public class DrawTests
    {
        static void Draw()
        {
            Plugin.Run("click Draw Footprints");
            // Drawing finishes asynchronously, so the helper polls the shown text for the success
            // message; reading layers earlier could see a partial document.
            Plugin.Eventually(() => Plugin.Show().Contains("Successfully drew features."), "the status text");
        }

        /// <summary>
        /// Unions the tight bounding-box corners of every object on the named layer into one box.
        /// </summary>
        static BoundingBox Box(string layer) =>
            new BoundingBox(Plugin.ObjectsByLayer()[layer].SelectMany(o => o.Geometry.GetBoundingBox(true).GetCorners()));

        static BoundingBox ZoomBox => RhinoDoc.ActiveDoc.Views.First().ActiveViewport.ZoomBox;

        [Fact]
        public void DrawingEveryKindPutsEachOnItsLayerInUtmFeetAndZoomsToThem()
        {
            Plugin.OpenPanel();
            Plugin.PickAddress(Plugin.Address);
            Plugin.Run("slide 300");
            Draw();

            var layers = Plugin.ObjectsByLayer();
            // Counts are read in the order of the layer names, so the first number belongs to
            // Parcels and the last to Highways.
            Assert.Equal(new[] { 2, 3, 3, 2, 1 }, new[] { "Parcels", "Buildings_2D", "Buildings_3D", "Roads", "Highways" }.Select(l => layers[l].Count()));
            Assert.All(layers["Buildings_2D"], o => Assert.True(((Curve)o.Geometry).IsClosed));
            var parcels = Box("Parcels");
            // Coordinates in the millions show the geometry was projected out of longitude and
            // latitude before drawing, so only a coarse window is checked.
            Assert.InRange(parcels.Min.X, 2.5e6, 2.6e6);
            Assert.InRange(parcels.Min.Y, 1.08e7, 1.09e7);
            Assert.All(layers["Buildings_3D"], o =>
            {
                var box = o.Geometry.GetBoundingBox(true);
                // Every extruded building must run from Z 0 up to exactly 19.
                Assert.Equal((0.0, 19.0), (box.Min.Z, box.Max.Z));
            });
            var zoom = ZoomBox;
            // The zoom box must strictly enclose both the parcels and the 2D footprints on every
            // side.
            foreach (var drawn in new[] { parcels, Box("Buildings_2D") })
                Assert.True(zoom.Min.X < drawn.Min.X && zoom.Min.Y < drawn.Min.Y && zoom.Max.X > drawn.Max.X && zoom.Max.Y > drawn.Max.Y);
        }

        [Fact]
        public void DrawingOnlyBuildingsZoomsToTheBuildingsPaddedByATenthOfTheirDiagonal()
        {
            Plugin.OpenPanel();
            Plugin.PickAddress(Plugin.Address);
            Plugin.Run("slide 300");
            // With nothing toggled, the first test draws every kind, so checking these three boxes
            // here turns parcels, streets and highways off.
            foreach (var box in new[] { "Include Parcels", "Include Streets", "Include Highways" })
                Plugin.Run("check " + box);
            Draw();

            Assert.Equal(new[] { "Buildings_2D", "Buildings_3D" }, Plugin.ObjectsByLayer().Select(g => g.Key).OrderBy(k => k));
            var expected = Box("Buildings_2D");
            // Inflate grows every side by the same amount; a 30 by 40 footprint box has a diagonal
            // of 50, so its min moves down by 5 and its max up by 5.
            expected.Inflate(expected.Diagonal.Length * 0.1);
            Assert.Equal(expected.Min, ZoomBox.Min);
            Assert.Equal(expected.Max, ZoomBox.Max);
        }

        [Fact]
        public async Task OsmServiceSplitsRoadsDropsShortWaysAndMeasuresBuildingBoxes()
        {
            var service = new OSMService();
            // 1300 Perdido St, 91 m around it.
            var (buildings, streets, highways) = await service.FetchOSMDataAsync(29.9526645, -90.0749209, 91, null, null);
            Assert.Equal(3, buildings.Count);
            Assert.Empty(streets);
            Assert.Empty(highways);

            (_, streets, highways) = await Plugin.UnderCommaCulture(() => service.FetchOSMDataAsync(29.9526645, -90.0749209, 91, true, true));
            // Exactly two streets remain, one residential and one service.
            Assert.Equal(new[] { "residential", "service" }, streets.Select(s => s.Type).OrderBy(t => t));
            Assert.Equal("Poydras St", highways.Single().Name);
            foreach (var building in buildings)
            {
                var box = new BoundingBox(building.Footprint);
                // Length must equal the footprint's X extent and Width its Y extent, to six
                // decimal places.
                Assert.Equal(box.Max.X - box.Min.X, building.Length, 6);
                Assert.Equal(box.Max.Y - box.Min.Y, building.Width, 6);
            }
        }
    }
}

/*
 * Drives the Project screen, from address suggestions to the parcel and zoning details and the
 * project type. Typing goes to the address box, and the geocoder's candidates fill a ListBox
 * asynchronously. Picking one shows the parcel, zoning and site options. Two tests call the
 * geocoding service and a private formatter directly under a comma-decimal culture.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Atria.Services;
using Eto.Forms;
using Xunit;

namespace Atria.Tests
{
    [Collection("Plugin")]
    public class ProjectTests
    {
        [Fact]
        public void AFullAddressListsOnlyItsScore100CandidateAndTwoCharactersHideTheList()
        {
            Plugin.OpenPanel();
            // The geocoder also answers 1310 Perdido St, scoring under 100.
            Plugin.Run("type " + Plugin.Address);
            // Suggestions arrive asynchronously, so the test polls for the first list item.
            Plugin.Eventually(() => Plugin.Show().Contains("ListBox item 0: " + Plugin.Address), "the suggestion");
            // Only the score-100 candidate is listed; a second item would mean the lower-scoring
            // answer got through.
            Assert.DoesNotContain("ListBox item 1", Plugin.Show());

            // Two characters are too few to query, and the list is cleared rather than left
            // showing the previous results.
            Plugin.Run("type 13");
            Assert.DoesNotContain("ListBox item", Plugin.Show());
        }

        [Fact]
        public void TheSuggestionListKeepsOneKeyHandlerAsItRefreshes()
        {
            Plugin.OpenPanel();
            Plugin.Run("type " + Plugin.Address);
            Plugin.Eventually(() => Plugin.Show().Contains("ListBox item 0: " + Plugin.Address), "the suggestion");
            Plugin.Run("type " + Plugin.AddressWithoutParcel);
            Plugin.Eventually(() => Plugin.Show().Contains("ListBox item 0: " + Plugin.AddressWithoutParcel), "the second suggestion");
            var list = Plugin.Host.VisibleControls().OfType<ListBox>().Single();
            // After a second refresh the ListBox's KeyDown invocation list must hold exactly one
            // delegate; re-subscribing on every refresh would make it grow.
            Assert.Single(list.Properties.Get<EventHandler<KeyEventArgs>>(Control.KeyDownEvent).GetInvocationList());
        }

        [Fact]
        public void PickingASuggestionShowsTheParcelAndZoningAndTheSiteOptions()
        {
            Plugin.OpenPanel();
            Assert.DoesNotContain("Site Options", Plugin.Show());
            Plugin.PickAddress(Plugin.Address);
            var shown = Plugin.Show();
            Assert.Contains("Parcel ID: 1-01-01300", shown);
            Assert.Contains("Area: 6,000.00 sq ft", shown);
            Assert.Contains("Dimensions: 50 x 120", shown);
            Assert.Contains("District: CBD-1", shown);
            Assert.Contains("Description: Core Central Business District", shown);
            Assert.Contains("Label: Project Details", shown);
            Assert.Contains("Label: Site Options", shown);
            // The newline after the caption means the Draw Footprints button is shown enabled.
            Assert.Contains("Button: Draw Footprints\n", shown.Replace("\r", ""));
        }

        [Fact]
        public async Task UnderACommaCultureTheLookupSendsItsPointAndTheAreaReadsAsTheServiceWritesIt()
        {
            Plugin.OpenPanel();
            // The lookup takes longitude first, then latitude. Under a comma culture the point
            // must still be sent so that the expected parcel comes back.
            var info = await Plugin.UnderCommaCulture(() => new GeocodingService().GetParcelZoningInfoAsync(-90.0749209, 29.9526645, 100));
            Assert.Contains(info.Parcels, p => p.PARID == "1-01-01300");
            // The private formatter is reached by reflection. The service's dotted "1234.5" is
            // parsed as written, then printed with the current culture's separators, giving
            // "1.234,50 sq ft".
            Assert.Equal("1.234,50 sq ft", Plugin.UnderCommaCulture(() => Plugin.Call(Plugin.Panel, "FormatSquareFeet", "1234.5")));
        }

        [Fact]
        public void AnAddressWithNoParcelSaysSo()
        {
            Plugin.OpenPanel();
            Plugin.PickAddress(Plugin.AddressWithoutParcel);
            Assert.Contains("Label: No parcel information available.", Plugin.Show());
        }

        [Fact]
        public void AProjectTypeIsStoredHidesTheDetailsAndShowsAfterTheNextPick()
        {
            Plugin.OpenPanel();
            Plugin.PickAddress(Plugin.Address);
            Plugin.Run("click Two-Family");
            // Choosing a project type hides the details block, and the next pick of the same
            // address shows the stored value.
            Assert.DoesNotContain("Project Details", Plugin.Show());

            Plugin.PickAddress(Plugin.Address);
            Assert.Contains("Project Type: two_family", Plugin.Show());
        }
    }
}

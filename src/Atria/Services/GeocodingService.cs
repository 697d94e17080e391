/*
 * Wraps two HTTP lookups whose results fill the plain data classes below. One is a geocoding call
 * that turns a free-text address into exact-match coordinates. The other is an identify call
 * against a parcel and zoning map service that returns the parcels and the zoning district around
 * a point. Environment variables can override both endpoints. Errors in either call are caught and
 * printed to the Rhino command line; the geocoder then returns whatever it collected, and the
 * parcel lookup returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Rhino;

namespace Atria.Services
{
    public class GeocodingService
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// These fields are static readonly, so each environment variable is read once when the
        /// class is first used, and changing it later has no effect on the running process.
        /// </summary>
        private static readonly string GeocodeUrl = Environment.GetEnvironmentVariable("ATRIA_GEOCODE_URL") ?? "https://geocode.arcgis.com/arcgis/rest/services/World/GeocodeServer/findAddressCandidates";
        private static readonly string ParcelZoningUrl = Environment.GetEnvironmentVariable("ATRIA_PARCEL_ZONING_URL") ?? "https://gis.nola.gov/arcgis/rest/services/dev/property3/MapServer/identify";

        public GeocodingService()
        {
            _httpClient = new HttpClient();
        }

        public async Task<List<AddressCandidate>> GeocodeAddressAsync(string address, System.Threading.CancellationToken token)
        {
            var candidates = new List<AddressCandidate>();
            var query = $"SingleLine={Uri.EscapeDataString(address)}&f=json&outFields=*&maxLocations=5";
            
            try
            {
                // GetStringAsync throws on a non-success status code, which lands in the catch
                // below and leaves an empty or partial list.
                var response = await _httpClient.GetStringAsync($"{GeocodeUrl}?{query}");
                var responseJson = JObject.Parse(response);

                foreach (var candidate in responseJson["candidates"])
                {
                    // This is an exact equality test, so a 99.8 match is skipped; the score is
                    // then stored as an int, so an accepted 100 stays 100.
                    if (candidate["score"].Value<double>() == 100)
                    {
                        var location = new Coordinates
                        {
                            X = (double)candidate["location"]["x"],
                            Y = (double)candidate["location"]["y"]
                        };
                        candidates.Add(new AddressCandidate
                        {
                            Address = candidate["address"].ToString(),
                            Location = location,
                            Score = candidate["score"].Value<int>()
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error geocoding address: " + ex.Message);
                // The extra hint is printed only when the message text matches this string
                // exactly; any other wording of a network failure gets only the generic line.
                if (ex.Message == "Network is unreachable (geocode.arcgis.com:443)")
                {
                    RhinoApp.WriteLine("Network Error: It seems you aren't connected to the internet.");
                }
            }

            return candidates;
        }

        /// <summary>
        /// Returns the parcels and zoning for the point (lon, lat) in WGS84 degrees, searched
        /// within radiusFeet feet. When the response holds no results, the parcels list is empty
        /// and ZoningInfo is null. The whole result is null when the request or the parsing throws,
        /// so callers must check for null before they read Parcels.
        /// </summary>
        public async Task<ParcelZoningInfo> GetParcelZoningInfoAsync(double lon, double lat, int radiusFeet)
        {
            // Coordinates use the invariant culture so the decimal separator is always a dot. With
            // lon -90.07 and lat 29.95 the geometry becomes {"x":-90.07,"y":29.95}, whereas a
            // comma-decimal culture would write -90,07 and break the JSON. The doubled braces are
            // literal braces in the interpolated string. sr=4326 marks the point as degrees, and
            // distance with esriSRUnit_Foot sets the search radius in feet.
            var query = $"f=json&tolerance=0&returnGeometry=true&returnFieldName=false&returnUnformattedValues=false" +
                        $"&imageDisplay=1549,579,96&geometry={{\"x\":{lon.ToString(CultureInfo.InvariantCulture)},\"y\":{lat.ToString(CultureInfo.InvariantCulture)}}}&geometryType=esriGeometryPoint" +
                        $"&sr=4326&mapExtent={{\"xmin\":-90.1,\"ymin\":29.9,\"xmax\":-90.05,\"ymax\":30.0,\"spatialReference\":{{\"wkid\":4326}}}}" +
                        $"&layers=all:15,8&distance={radiusFeet}&units=esriSRUnit_Foot";

            try
            {
                var response = await _httpClient.GetStringAsync($"{ParcelZoningUrl}?{query}");
                var jsonResponse = JObject.Parse(response);

                var parcelZoningInfo = new ParcelZoningInfo
                {
                    Parcels = new List<ParcelInfo>(),
                    ZoningInfo = null
                };

                // A missing or empty results array is not treated as an error: the empty container
                // comes back, so callers can tell "no data" from a failed request, which returns
                // null.
                if (jsonResponse["results"] == null || !jsonResponse["results"].HasValues)
                {
                    RhinoApp.WriteLine("No results found in the API response.");
                    return parcelZoningInfo;
                }

                foreach (var result in jsonResponse["results"])
                {
                    // Each result is routed by its layer name, and results from any other layer
                    // are ignored.
                    var layerName = result["layerName"].ToString();
                    var attributes = result["attributes"];

                    if (layerName == "Property Information [Parcels]")
                    {
                        // The attribute lookups use ?. so that a missing field becomes null
                        // instead of throwing; City and MailingCity both come from the Mailing
                        // City field.
                        var parcelInfo = new ParcelInfo
                        {
                            ObjectId = attributes["OBJECTID"]?.ToString(),
                            BuildingNumber = attributes["Building Number"]?.ToString(),
                            UnitNumber = attributes["Unit Number"]?.ToString(),
                            City = attributes["Mailing City"]?.ToString(),
                            SiteAddress = attributes["Site Address"]?.ToString(),
                            FirstOwnerName = attributes["First Owner Name"]?.ToString(),
                            SecondOwnerName = attributes["Second Owner Name"]?.ToString(),
                            MailingAddress = attributes["Mailing Address"]?.ToString(),
                            MailingCity = attributes["Mailing City"]?.ToString(),
                            MailingState = attributes["Mailing State"]?.ToString(),
                            MailingZip5 = attributes["Mailing Zip 5"]?.ToString(),
                            MailingZip4 = attributes["Mailing Zip +4"]?.ToString(),
                            UseCode = attributes["Use Code"]?.ToString(),
                            PropertyDescription = attributes["Property Description"]?.ToString(),
                            GeoPIN = attributes["GeoPIN"]?.ToString(),
                            TaxBillId = attributes["Tax Bill ID"]?.ToString(),
                            Lot = attributes["Lot"]?.ToString(),
                            Square = attributes["Square"]?.ToString(),
                            Block = attributes["BLOCK"]?.ToString(),
                            PARID = attributes["PARID"]?.ToString(),
                            ParcelArea = attributes["Parcel Area (sq.ft.)"]?.ToString(),
                            ParcelDimensions = attributes["Parcel Dimensions (ft.)"]?.ToString(),
                            Geometry = result["geometry"].ToObject<GeometryInfo>()
                        };

                        // Every parcel result is kept, so a radius that touches several lots
                        // yields several entries.
                        parcelZoningInfo.Parcels.Add(parcelInfo);
                    }
                    else if (layerName == "Zoning [Zoning]")
                    {
                        // Only one zoning entry is kept: if several zoning results come back, the
                        // last one in the array overwrites the earlier ones.
                        parcelZoningInfo.ZoningInfo = new ZoningInfo
                        {
                            ObjectId = attributes["OBJECTID"]?.ToString(),
                            ZoningDistrict = attributes["Zoning District"]?.ToString(),
                            ZoningDescription = attributes["Zoning Description"]?.ToString(),
                            ZoningCodeLink = attributes["HYPERLINK"]?.ToString(),
                            Geometry = result["geometry"].ToObject<GeometryInfo>()
                        };
                    }
                }

                return parcelZoningInfo;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error fetching parcel and zoning info: " + ex.Message);
                // The stack trace is printed as well, because a missing key or a type mismatch
                // while parsing also ends up here.
                RhinoApp.WriteLine("Stack trace: " + ex.StackTrace);
                return null;
            }
        }
    }

    public class ParcelZoningInfo
    {
        public List<ParcelInfo> Parcels { get; set; }
        public ZoningInfo ZoningInfo { get; set; }
    }

    public class ParcelInfo
    {
        public string ObjectId { get; set; }
        public string BuildingNumber { get; set; }
        public string UnitNumber { get; set; }
        public string City { get; set; }
        public string SiteAddress { get; set; }
        public string FirstOwnerName { get; set; }
        public string SecondOwnerName { get; set; }
        public string MailingAddress { get; set; }
        public string MailingCity { get; set; }
        public string MailingState { get; set; }
        public string MailingZip5 { get; set; }
        public string Acreage { get; set; }
        public string Id { get; set; }
        public string MailingZip4 { get; set; }
        public string UseCode { get; set; }
        public string PropertyDescription { get; set; }
        public string GeoPIN { get; set; }
        public string TaxBillId { get; set; }
        public string Lot { get; set; }
        public string Square { get; set; }
        public string Block { get; set; }
        public string PARID { get; set; }
        public string ParcelArea { get; set; }
        public string ParcelDimensions { get; set; }
        public GeometryInfo Geometry { get; set; }
    }

    public class AddressCandidate
    {
        public string Address { get; set; }
        public Coordinates Location { get; set; }
        public int Score { get; set; }
    }

    public class Coordinates
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class ZoningInfo
    {
        public string ObjectId { get; set; }
        public string ZoningDistrict { get; set; }
        public string ZoningDescription { get; set; }
        public string ZoningCodeLink { get; set; }
        public GeometryInfo Geometry { get; set; }
    }

    public class GeometryInfo
    {
        /// <summary>
        /// Matches the rings array of the service's polygon geometry: each ring is a list of
        /// points, and each point is a list of numbers. Newtonsoft's ToObject maps the JSON key
        /// rings to this property without regard to case.
        /// </summary>
        public List<List<List<double>>> Rings { get; set; }
    }
}

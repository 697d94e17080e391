/*
 * Downloads OpenStreetMap ways around a point from an Overpass endpoint, projects their nodes into
 * planar feet, and sorts them into buildings, minor streets and major highways. A single Overpass
 * query selects building ways and, when requested, the two street groups. Each returned way's
 * geometry is converted from WGS84 to UTM zone 15N and scaled to feet. Buildings also get
 * bounding-box dimensions from CalculateBuildingDimensions, and IsHighway repeats the query's
 * road-class pattern so that each road lands in the group it was queried for.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using Atria.Models;
using System.Linq;

namespace Atria.Services
{
    public class OSMService
    {
        private readonly HttpClient _httpClient;

        public OSMService()
        {
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// The radius is in meters, as Overpass around filters expect; includeStreets and
        /// includeHighways add their query clauses only when they are exactly true, so null behaves
        /// like false.
        /// </summary>
        public async Task<(List<BuildingData> Buildings, List<StreetData> Streets, List<StreetData> Highways)> FetchOSMDataAsync(double lat, double lon, int radius, bool? includeStreets, bool? includeHighways)
        {
            var overpassUrl = Environment.GetEnvironmentVariable("ATRIA_OVERPASS_URL") ?? "http://overpass-api.de/api/interpreter";
            // Invariant formatting keeps the dots in lat and lon: radius 500 at lat 29.95, lon
            // -90.07 gives 500,29.95,-90.07, while a comma-decimal culture would emit extra commas
            // that the query cannot parse.
            var around = FormattableString.Invariant($"{radius},{lat},{lon}");
            // The union is followed by a recurse down to the member nodes, and out geom attaches
            // each way's coordinate list, which the loop below reads from geometry.
            var query = $@"[out:json];
                (
                  way(around:{around})[""building""];
                  {(includeStreets == true ? $@"way(around:{around})[""highway""][""highway""!~""^(motorway|trunk|primary|secondary|tertiary)$""];" : "")}
                  {(includeHighways == true ? $@"way(around:{around})[""highway""][""highway""~""^(motorway|trunk|primary|secondary|tertiary)$""];" : "")}
                );
                (._;>;);
                out geom;";
            var response = await _httpClient.PostAsync(overpassUrl, new StringContent(query));
            var content = await response.Content.ReadAsStringAsync();
            var json = JObject.Parse(content);

            var buildings = new List<BuildingData>();
            var streets = new List<StreetData>();
            var highways = new List<StreetData>();

            // Define the WGS84 and UTM coordinate systems
            var wgs84 = GeographicCoordinateSystem.WGS84;
            var utmZone15 = ProjectedCoordinateSystem.WGS84_UTM(15, true); // Adjust if your area does not fall within UTM Zone 15N

            // Create a transformation
            var transformationFactory = new CoordinateTransformationFactory();
            var transform = transformationFactory.CreateFromCoordinateSystems(wgs84, utmZone15);

            foreach (var element in json["elements"])
            {
                // Recursed node elements have type node and are skipped here; only ways carry the
                // point lists.
                if (element["type"].ToString() == "way" && element["geometry"] != null)
                {
                    var points = new List<Point3d>();
                    foreach (var node in element["geometry"])
                    {
                        double[] wgs84Coordinates = new double[] { (double)node["lon"], (double)node["lat"] };
                        double[] utmCoordinates = transform.MathTransform.Transform(wgs84Coordinates);
                        points.Add(new Point3d(utmCoordinates[0] * 3.28084, utmCoordinates[1] * 3.28084, 0)); // Convert meters to feet
                    }

                    // Ways with fewer than three points are dropped, which includes two-node
                    // street segments as well as degenerate footprints.
                    if (points.Count < 3) continue;

                    if (element["tags"]["building"] != null)
                    {
                        var (length, width) = CalculateBuildingDimensions(points);
                        buildings.Add(new BuildingData
                        {
                            Footprint = points,
                            Length = length,
                            Width = width
                        });
                    }
                    else if (element["tags"]["highway"] != null)
                    {
                        var highwayType = element["tags"]["highway"].ToString();
                        var name = element["tags"]["name"]?.ToString() ?? "";
                        var streetData = new StreetData
                        {
                            Points = points,
                            Type = highwayType,
                            Name = name
                        };

                        // This must stay in step with the regex in the query, or a road type
                        // listed in only one of them would be fetched under one flag yet filed
                        // under the other list.
                        if (IsHighway(highwayType))
                        {
                            highways.Add(streetData);
                        }
                        else
                        {
                            streets.Add(streetData);
                        }
                    }
                }
            }

            return (buildings, streets, highways);
        }

        private bool IsHighway(string highwayType)
        {
            return highwayType == "motorway" ||
                   highwayType == "trunk" ||
                   highwayType == "primary" ||
                   highwayType == "secondary" ||
                   highwayType == "tertiary";
        }

        /// <summary>
        /// Measures the footprint's axis-aligned bounding box in the projected plane: Length is its
        /// X extent and Width is its Y extent, not the longer and the shorter side. A footprint
        /// spanning 40 ft in X and 25 ft in Y gives (40, 25), and a rotated rectangle reports its
        /// larger enclosing box.
        /// </summary>
        private (double Length, double Width) CalculateBuildingDimensions(List<Point3d> points)
        {
            var polyline = new Polyline(points);
            if (!polyline.IsClosed)
            {
                polyline.Add(polyline[0]); // Close the polyline if not already closed
            }

            var bbox = polyline.BoundingBox;
            var length = bbox.Max.DistanceTo(new Point3d(bbox.Min.X, bbox.Max.Y, bbox.Max.Z));
            var width = bbox.Max.DistanceTo(new Point3d(bbox.Max.X, bbox.Min.Y, bbox.Max.Z));

            return (length, width);
        }
    }
}

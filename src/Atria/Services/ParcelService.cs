/*
 * Requests parcel outlines inside a bounding box from a WMS map service as GML and turns each
 * polygon's outer boundary into a Rhino curve. FetchParcelsAsync builds the GetMap request,
 * ParseGMLResponse walks the polygon members, and ParseCoordinates turns each posList into points.
 * Inner rings are not read, and the coordinates stay in the service's degrees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;

namespace Atria.Services
{
    public class ParcelService
    {
        private readonly HttpClient _httpClient;
        private static readonly string WMS_URL = Environment.GetEnvironmentVariable("ATRIA_WMS_URL") ?? "https://gis.nola.gov:443/arcgis/services/LandBase/Parcels/MapServer/WmsServer";

        public ParcelService()
        {
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// The bbox string goes unescaped into the comma-separated BBOX value in EPSG:4326, and in
        /// WMS 1.3.0 that CRS uses latitude-first axis order.
        /// </summary>
        public async Task<List<Curve>> FetchParcelsAsync(string bbox)
        {
            var url = $"{WMS_URL}?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&LAYERS=0&STYLES=&CRS=EPSG:4326&BBOX={bbox}&WIDTH=1024&HEIGHT=1024&FORMAT=application/vnd.ogc.gml";
            var response = await _httpClient.GetStringAsync(url);
            return ParseGMLResponse(response);
        }

        private List<Curve> ParseGMLResponse(string gmlContent)
        {
            List<Curve> curves = new List<Curve>();
            XDocument xDoc = XDocument.Parse(gmlContent);
            XNamespace ns = xDoc.Root.Name.Namespace;

            foreach (var polygonMember in xDoc.Descendants(ns + "polygonMember"))
            {
                var polygon = polygonMember.Descendants(ns + "exterior").FirstOrDefault();
                if (polygon != null)
                {
                    var coordinates = polygon.Descendants(ns + "posList").FirstOrDefault()?.Value;
                    if (!string.IsNullOrEmpty(coordinates))
                    {
                        var points = ParseCoordinates(coordinates);
                        // Fewer than three points cannot outline an area, so such lists are
                        // skipped.
                        if (points.Count > 2)
                        {
                            var polyline = new Polyline(points);
                            curves.Add(polyline.ToNurbsCurve());
                        }
                    }
                }
            }
            return curves;
        }

        private List<Point3d> ParseCoordinates(string coordinates)
        {
            List<Point3d> points = new List<Point3d>();
            // A null separator splits on any whitespace, and the values are read in pairs; an odd
            // trailing value or an unparsable pair is dropped, so "29.95 -90.07 29.96" yields one
            // point.
            string[] coords = coordinates.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + 1 < coords.Length; i += 2)
            {
                if (double.TryParse(coords[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                    && double.TryParse(coords[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                {
                    // The first value of each pair becomes Y and the second becomes X, so with
                    // latitude-first pairs X holds the longitude.
                    points.Add(new Point3d(y, x, 0));
                }
            }
            return points;
        }
    }
}

// Stand-in for the six web services the Atria panel calls (none can be reached from here): an
// HttpListener on 127.0.0.1 that answers at the paths of the real URLs, computing each answer from
// the request and from sites.json, a few New Orleans sites. The geocoder matches addresses, the
// identify service finds parcels near a point and the zoning district holding it, the Overpass
// interpreter finds ways near a point, the WMS answers parcel outlines as GML, the licence service
// always refuses, and the AI chat service is a plain stand-in of a language model that answers in
// markdown built from the request it got.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebServices
{
    public class Server : IDisposable
    {
        const double EarthRadiusMetres = 6371008.8;
        const double MetresPerFoot = 0.3048;

        readonly HttpListener _listener = new HttpListener();
        readonly JObject _data;

        public Server(int port)
        {
            Port = port;
            using (var stream = typeof(Server).Assembly.GetManifestResourceStream("sites.json"))
            using (var reader = new StreamReader(stream))
                _data = JObject.Parse(reader.ReadToEnd());
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _listener.BeginGetContext(Serve, null);
        }

        public int Port { get; }

        /// <summary>The settings that point the plug-in at this server, by variable name.</summary>
        public IDictionary<string, string> Urls
        {
            get
            {
                var root = $"http://127.0.0.1:{Port}";
                return new Dictionary<string, string>
                {
                    ["ATRIA_GEOCODE_URL"] = root + "/arcgis/rest/services/World/GeocodeServer/findAddressCandidates",
                    ["ATRIA_PARCEL_ZONING_URL"] = root + "/arcgis/rest/services/dev/property3/MapServer/identify",
                    ["ATRIA_OVERPASS_URL"] = root + "/api/interpreter",
                    ["ATRIA_WMS_URL"] = root + "/arcgis/services/LandBase/Parcels/MapServer/WmsServer",
                    ["ATRIA_GUMROAD_URL"] = root + "/v2/licenses/verify",
                    ["ATRIA_CHAT_URL"] = root + "/chat/completions",
                };
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: WebServices.exe PORT");
                return 2;
            }
            using (var server = new Server(port))
            {
                foreach (var url in server.Urls)
                    Console.WriteLine($"{url.Key}={url.Value}");
                Console.Out.Flush();
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            return 0;
        }

        public void Dispose() => _listener.Close();

        void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(Serve, null);
            }
            catch (Exception)
            {
                return; // closed
            }
            var response = context.Response;
            try
            {
                var request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                var path = request.Url.AbsolutePath;
                int status = 200;
                string type = "application/json";
                string answer;
                if (path.EndsWith("/findAddressCandidates"))
                    answer = Geocode(query);
                else if (path.EndsWith("/MapServer/identify"))
                    answer = Identify(query);
                else if (path.EndsWith("/api/interpreter"))
                    answer = Overpass(body);
                else if (path.EndsWith("/WmsServer"))
                {
                    answer = GetMap(query);
                    type = "application/vnd.ogc.gml";
                }
                else if (path.EndsWith("/licenses/verify"))
                {
                    // The real licence service answers success for a key it sold; this one refuses
                    // every key with the same 404 reply.
                    status = 404;
                    answer = "{\"success\":false,\"message\":\"That license does not exist for the provided product.\"}";
                }
                else if (path.EndsWith("/chat/completions"))
                    answer = Chat(body);
                else
                {
                    status = 404;
                    answer = "{\"error\":\"not found\"}";
                }
                Send(response, status, type, answer);
            }
            catch (Exception ex)
            {
                Send(response, 400, "application/json", JsonConvert.SerializeObject(new { error = ex.Message }));
            }
        }

        static void Send(HttpListenerResponse response, int status, string type, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = type + "; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        static string[] Words(string text) =>
            Regex.Split(text.ToLowerInvariant(), "[^a-z0-9]+").Where(w => w.Length > 0).ToArray();

        /// <summary>
        /// House number and street exact, and every other part given found in the city, state or
        /// zip, scores 100; otherwise the share of the address's words the query names, under 100;
        /// an address none of whose words the query starts is not returned.
        /// </summary>
        string Geocode(NameValueCollection query)
        {
            var text = query["SingleLine"] ?? "";
            // Only SingleLine and maxLocations are read, so other parameters such as outSR or f
            // have no effect, and the reply is always JSON in WGS 84. The real world geocoder
            // searches far more addresses than the few in sites.json.
            int max = int.TryParse(query["maxLocations"], out int m) ? m : 5;
            var parts = text.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            var words = Words(text);
            var candidates = new List<JObject>();
            foreach (JObject address in _data["addresses"])
            {
                string street = $"{address["number"]} {address["street"]}";
                string full = $"{street}, {address["city"]}, {address["region"]} {address["postal"]}";
                var addressWords = Words(full);
                if (!words.Any(w => addressWords.Any(a => a.StartsWith(w))))
                    continue;
                var placeWords = Words($"{address["city"]} {address["region"]} {address["postal"]}");
                bool exact = parts.Count > 0 && Words(parts[0]).SequenceEqual(Words(street))
                    && parts.Skip(1).SelectMany(Words).All(placeWords.Contains);
                int score = exact ? 100 : Math.Min(99, (int)Math.Round(100.0 * addressWords.Count(words.Contains) / addressWords.Length));
                candidates.Add(new JObject
                {
                    ["address"] = full,
                    ["location"] = new JObject { ["x"] = address["x"], ["y"] = address["y"] },
                    ["score"] = score,
                    ["attributes"] = new JObject { ["Match_addr"] = full, ["Addr_type"] = "PointAddress" },
                });
            }
            var best = candidates.OrderByDescending(c => (int)c["score"]).Take(max);
            return new JObject { ["spatialReference"] = new JObject { ["wkid"] = 4326 }, ["candidates"] = new JArray(best) }.ToString();
        }

        /// <summary>Parcels within distance feet of the point, then the zoning district holding it.</summary>
        string Identify(NameValueCollection query)
        {
            var point = JObject.Parse(query["geometry"]);
            double lon = (double)point["x"], lat = (double)point["y"];
            // Only geometry and distance are read. Layers, tolerance, mapExtent and the rest,
            // which the real identify service uses to choose its layers and search range, are
            // ignored, so parcels and zoning always both answer.
            double feet = double.Parse(query["distance"] ?? "0", CultureInfo.InvariantCulture);
            var results = new JArray();
            foreach (JObject parcel in _data["parcels"])
                if (DistanceFeet(lon, lat, parcel["rings"][0]) <= feet)
                    results.Add(Result(15, "Property Information [Parcels]", parcel));
            foreach (JObject district in _data["zoning"])
                if (DistanceFeet(lon, lat, district["rings"][0]) == 0)
                    results.Add(Result(8, "Zoning [Zoning]", district));
            return new JObject { ["results"] = results }.ToString();
        }

        static JObject Result(int layerId, string layerName, JObject feature) => new JObject
        {
            ["layerId"] = layerId,
            ["layerName"] = layerName,
            ["attributes"] = feature["attributes"],
            ["geometryType"] = "esriGeometryPolygon",
            ["geometry"] = new JObject { ["rings"] = feature["rings"], ["spatialReference"] = new JObject { ["wkid"] = 4326 } },
        };

        /// <summary>Feet from the point to a ring of [lon, lat] pairs: 0 inside it, else to its nearest edge.</summary>
        static double DistanceFeet(double lon, double lat, JToken ring)
        {
            var points = ring.Select(p => Local(lon, lat, (double)p[1], (double)p[0])).ToList();
            bool inside = false;
            double nearest = double.MaxValue;
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                var (ax, ay) = points[i];
                var (bx, by) = points[j];
                if ((ay > 0) != (by > 0) && 0 < (bx - ax) * (0 - ay) / (by - ay) + ax)
                    inside = !inside;
                double dx = bx - ax, dy = by - ay, length2 = dx * dx + dy * dy;
                double t = length2 == 0 ? 0 : Math.Max(0, Math.Min(1, -(ax * dx + ay * dy) / length2));
                nearest = Math.Min(nearest, Math.Sqrt(Math.Pow(ax + t * dx, 2) + Math.Pow(ay + t * dy, 2)));
            }
            return inside ? 0 : nearest / MetresPerFoot;
        }

        /// <summary>Metres east and north of the origin (equirectangular, fine over a few miles).</summary>
        static (double X, double Y) Local(double originLon, double originLat, double lat, double lon)
        {
            double radians = Math.PI / 180;
            return ((lon - originLon) * radians * EarthRadiusMetres * Math.Cos(originLat * radians),
                    (lat - originLat) * radians * EarthRadiusMetres);
        }

        /// <summary>
        /// Ways with a node within the around: radius, for each filter the query holds: buildings,
        /// and highways whose type does or does not match the query's pattern.
        /// </summary>
        string Overpass(string body)
        {
            // The real interpreter runs any Overpass QL query. This one reads only the first
            // around: filter and the building and highway filters by pattern, and it always
            // answers ways with their node geometry, whatever output the query asks for.
            var query = HttpUtility.UrlDecode(body.StartsWith("data=") ? body.Substring(5) : body);
            var around = Regex.Match(query, @"around:([\d.]+),(-?[\d.]+),(-?[\d.]+)");
            if (!around.Success)
                throw new ArgumentException("the query has no around: filter");
            double radius = double.Parse(around.Groups[1].Value, CultureInfo.InvariantCulture);
            double lat = double.Parse(around.Groups[2].Value, CultureInfo.InvariantCulture);
            double lon = double.Parse(around.Groups[3].Value, CultureInfo.InvariantCulture);
            bool buildings = query.Contains("[\"building\"]");
            var excluded = Regex.Match(query, "\\[\"highway\"!~\"([^\"]*)\"\\]");
            var included = Regex.Match(query, "\\[\"highway\"~\"([^\"]*)\"\\]");
            var elements = new JArray();
            foreach (JObject way in _data["ways"])
            {
                var tags = (JObject)way["tags"];
                string highway = (string)tags["highway"];
                bool wanted = (buildings && tags["building"] != null)
                    || (highway != null && excluded.Success && !Regex.IsMatch(highway, excluded.Groups[1].Value))
                    || (highway != null && included.Success && Regex.IsMatch(highway, included.Groups[1].Value));
                var nodes = way["nodes"].Select(n => ((double)n[0], (double)n[1])).ToList();
                if (!wanted || !nodes.Any(n => Near(lon, lat, n.Item1, n.Item2, radius)))
                    continue;
                elements.Add(new JObject
                {
                    ["type"] = "way",
                    ["id"] = way["id"],
                    ["geometry"] = new JArray(nodes.Select(n => new JObject { ["lat"] = n.Item1, ["lon"] = n.Item2 })),
                    ["tags"] = tags,
                });
            }
            return new JObject { ["version"] = 0.6, ["elements"] = elements }.ToString();
        }

        static bool Near(double lon, double lat, double nodeLat, double nodeLon, double metres)
        {
            var (x, y) = Local(lon, lat, nodeLat, nodeLon);
            return Math.Sqrt(x * x + y * y) <= metres;
        }

        /// <summary>The parcels whose outline meets BBOX (minLat,minLon,maxLat,maxLon), as GML, latitude first.</summary>
        string GetMap(NameValueCollection query)
        {
            // A real WMS GetMap answers an image in the FORMAT asked. This one reads no parameter
            // but BBOX and always answers parcel outlines as GML.
            var box = (query["BBOX"] ?? "").Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            if (box.Length != 4)
                throw new ArgumentException("BBOX takes minLat,minLon,maxLat,maxLon");
            var gml = new StringBuilder("<gml:MultiPolygon xmlns:gml=\"http://www.opengis.net/gml\">");
            foreach (JObject parcel in _data["parcels"])
            {
                var ring = parcel["rings"][0];
                var lats = ring.Select(p => (double)p[1]).ToList();
                var lons = ring.Select(p => (double)p[0]).ToList();
                if (lats.Max() < box[0] || lons.Max() < box[1] || lats.Min() > box[2] || lons.Min() > box[3])
                    continue;
                var posList = string.Join(" ", ring.Select(p => string.Format(CultureInfo.InvariantCulture, "{0} {1}", (double)p[1], (double)p[0])));
                gml.Append("<gml:polygonMember><gml:Polygon><gml:exterior><gml:LinearRing><gml:posList>")
                   .Append(posList)
                   .Append("</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></gml:polygonMember>");
            }
            return gml.Append("</gml:MultiPolygon>").ToString();
        }

        /// <summary>
        /// A markdown reply: a heading, then the last user message, the parcel lines of the system
        /// message and the number of messages received, each behind a bold label.
        /// </summary>
        static string Chat(string body)
        {
            // No model is called: the reply only echoes parts of the request, and the answer
            // leaves out fields a real chat completion carries, such as id, model and usage.
            var messages = (JArray)JObject.Parse(body)["messages"];
            string system = (string)messages.FirstOrDefault(m => (string)m["role"] == "system")?["content"] ?? "";
            string question = (string)messages.LastOrDefault(m => (string)m["role"] == "user")?["content"] ?? "";
            var parcelLines = system.Split('\n').Select(l => l.Trim())
                .SkipWhile(l => l != "Parcel Data:").Skip(1)
                .TakeWhile(l => Regex.IsMatch(l, "^[A-Za-z ]+: ")).ToList();
            var reply = new StringBuilder("## Atria's answer\n\n");
            reply.Append("**Your question:** ").Append(question).Append("\n\n");
            reply.Append("**Parcel data:** ").Append(parcelLines.Count == 0 ? "none given" : "").Append('\n');
            foreach (var line in parcelLines)
                reply.Append("- ").Append(line).Append('\n');
            reply.Append("\n**Messages received:** ").Append(messages.Count).Append('\n');
            var answer = new JObject
            {
                ["object"] = "chat.completion",
                ["choices"] = new JArray(new JObject
                {
                    ["index"] = 0,
                    ["message"] = new JObject { ["role"] = "assistant", ["content"] = reply.ToString() },
                    ["finish_reason"] = "stop",
                }),
            };
            return answer.ToString();
        }
    }
}

/*
 * Looks up an address with a single-line geocoding request and returns only the matches with an
 * exact score as AddressCandidate objects. The request, the filtering and the error handling match
 * GeocodingService.GeocodeAddressAsync, so a change to one should be mirrored in the other.
 * Failures are logged to the Rhino command line instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Rhino;
using System.Threading;

namespace Atria.Services
{
    public class GeoJSON
    {
        private readonly HttpClient _httpClient;
        private static readonly string GeocodeUrl = Environment.GetEnvironmentVariable("ATRIA_GEOCODE_URL") ?? "https://geocode.arcgis.com/arcgis/rest/services/World/GeocodeServer/findAddressCandidates";

        public GeoJSON()
        {
            _httpClient = new HttpClient();
        }

        public async Task<List<AddressCandidate>> GeocodeAddressAsync(string address, System.Threading.CancellationToken token)
        {
            var candidates = new List<AddressCandidate>();
            // The address is URL-escaped so that spaces, commas and ampersands stay inside the
            // SingleLine value, and the service is asked for at most five locations.
            var query = $"SingleLine={Uri.EscapeDataString(address)}&f=json&outFields=*&maxLocations=5";
            
            try
            {
                var response = await _httpClient.GetStringAsync($"{GeocodeUrl}?{query}");
                var responseJson = JObject.Parse(response);

                foreach (var candidate in responseJson["candidates"])
                {
                    // Only a score of exactly 100 passes, so a close but imperfect match such as
                    // 99.5 is dropped and the returned list may be empty.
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
                if (ex.Message == "Network is unreachable (geocode.arcgis.com:443)")
                {
                    RhinoApp.WriteLine("Network Error: It seems you aren't connected to the internet.");
                }
            }

            return candidates;
        }
    }
}

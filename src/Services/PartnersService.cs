/*
 * Fetches a company's partners from the server, converts the reply's id-to-name map into Partner
 * objects, and caches them in preferences through PreferencesService. A non-success HTTP status
 * throws. A reply without status 1 or without a partner map gives an empty list.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace Tempores.Services
{
    public class PartnersService
    {
        private readonly HttpClient _httpClient;
        private readonly PreferencesService _preferences;

        public PartnersService(PreferencesService preferences, HttpClient client = null)
        {
            this._httpClient = client ?? new HttpClient();
            this._preferences = preferences;
        }

        public async Task<List<Partner>> GetPartnersAsync(string company_id)
        {

            var url = "https://timesheet.example/api/get_partners.php";
            var payload = new { company = company_id };
            var jsonPayload = JsonConvert.SerializeObject(payload);

            var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = content
            };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var responseString = await response.Content.ReadAsStringAsync();
            var apiResponse = JsonConvert.DeserializeObject<PartnersApiResponse>(responseString);

            // Returns before caching, so the partners stored from an earlier call stay in
            // preferences.
            if (apiResponse == null || apiResponse.Status != 1 || apiResponse.Partners == null)
            {
                return new List<Partner>();
            }

            var partners = new List<Partner>();
            foreach (var kv in apiResponse.Partners)
            {
                partners.Add(new Partner
                {
                    Id = kv.Key,
                    Name = kv.Value
                });
            }
            // Overwrites the cache on every successful reply, including an empty map, which stores
            // an empty list.
            _preferences.SetPartners(partners);
            return partners;
        }
    }
}

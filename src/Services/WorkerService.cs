/*
 * Looks up a worker's details by oib from a remote API. GetWorkerAsync posts the oib as JSON and
 * checks both the HTTP status and the response's own status field. It then copies the reply into
 * WorkerData. Failures surface as exceptions rather than null results.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Tempores.Services
{
    public class WorkerService
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Accepts a shared HttpClient, for example from tests or a factory; without one, each
        /// WorkerService creates its own.
        /// </summary>
        public WorkerService(HttpClient? client = null)
        {
            _httpClient = client ?? new HttpClient();
        }

        public class WorkerData
        {
            public string Name { get; set; }
            public string Surename { get; set; }
            public string Address { get; set; }
            public string City { get; set; }
            public string Country { get; set; }
            public string Company_id { get; set; }
            public string CompanyName { get; set; }
        }

        public async Task<WorkerData> GetWorkerAsync(string? oib)
        {
            const string url = "https://worktime-api.example/api/get_employee.php";

            // Serializes as {"oib": value}, and a null oib is sent as JSON null.
            var jsonContent = new
            {
                oib
            };

            var content = new StringContent(
                JsonConvert.SerializeObject(jsonContent),
                Encoding.UTF8,
                "application/json");

            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = content
            };

            request.Headers.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _httpClient.SendAsync(request);
            // Throws HttpRequestException for any non-success status code before the body is read.
            response.EnsureSuccessStatusCode();

            var responseBody = await response.Content.ReadAsStringAsync();

            var result = JsonConvert.DeserializeObject<WorkerApiResponse>(responseBody);

            if (result == null)
                throw new Exception("Nepoznat odgovor sa servera.");

            // The server signals success with status 1. Any other value fails with the server's
            // message when present, or otherwise with the same fixed text as above.
            if (result.Status != 1)
                throw new Exception(result.Message ?? "Nepoznat odgovor sa servera.");

            // Company_id is filled from the response's Client field, the only field whose name
            // differs between the two types.
            return new WorkerData
            {
                Name = result.Name,
                Surename = result.Surename,
                Address = result.Address,
                City = result.City,
                Country = result.Country,
                Company_id = result.Client,
                CompanyName = result.CompanyName
            };
        }
    }
}

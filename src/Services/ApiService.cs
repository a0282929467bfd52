/*
 * Calls the timesheet server's PHP endpoints and an external face recognition service, and maps
 * the JSON replies onto the response classes declared here. Every call goes through one static
 * HttpClient with a five-minute timeout, shared by all ApiService instances. Most methods POST a
 * JSON body built from an anonymous object, whose property names become the server's field names,
 * and return null on a non-success status instead of throwing. The clock-in, clock-out and pause
 * calls all go through SendWorkRequestAsync. Project lookups go through GetProjectsAsync, which
 * reads the company id from preferences, while GetWidgetHoursAsync writes the month's total hours
 * back into preferences.
 */
using Microsoft.Maui.Storage;
using Newtonsoft.Json;

namespace Tempores.Services
{
    /// <summary>
    /// Maps the employee lookup reply from get_employee.php; JSON names such as "surename" and
    /// "endtime" must match the server exactly or the fields stay null.
    /// </summary>
    public class WorkerApiResponse
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("msg")]
        public string Message { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("surename")]
        public string Surename { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("country")]
        public string Country { get; set; }

        [JsonProperty("client")]
        public string Client { get; set; }

        [JsonProperty("company_name")]
        public string CompanyName { get; set; }

        [JsonProperty("starttime")]
        public string StartTime { get; set; }

        [JsonProperty("endtime")]
        public string EndTime { get; set; }

        [JsonProperty("pause")]
        public string Pause { get; set; }
    }

    /// <summary>
    /// Reply of the partners lookup. "partners" is a JSON object mapping each partner id to its
    /// name, which PartnersService turns into Partner objects. The empty default survives only when
    /// the key is absent, because an explicit JSON null replaces it with null.
    /// </summary>
    public class PartnersApiResponse
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("msg")]
        public string Msg { get; set; }

        [JsonProperty("partners")]
        public Dictionary<string, string> Partners { get; set; } = new();
    }

    /// <summary>
    /// Has the same fields as the nested ApiService.WorkResponse but maps them through JsonProperty
    /// attributes. The Register methods return the nested type, not this one.
    /// </summary>
    public class WorkResponse
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("msg")]
        public string Msg { get; set; }

        [JsonProperty("starttime")]
        public string StartTime { get; set; }

        [JsonProperty("endtime")]
        public string EndTime { get; set; }

        [JsonProperty("pause")]
        public string Pause { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }
    }

    public class ApiService
    {
        /// <summary>
        /// Root for the endpoints built from it. GetWidgetHoursAsync, GetProjectsAsync and the
        /// recognition image URL spell the same host out in full, so a host change must touch those
        /// too.
        /// </summary>
        private const string BaseUrl = "https://timesheet.example/api/";

        public async Task<WorkerApiResponse> GetWorkerAsync(string oib)
        {
            string url = $"{BaseUrl}get_employee.php";
            // The server reads the oib from the "employee" field, because the anonymous property
            // name becomes the JSON key.
            var payload = new { employee = oib };
            string jsonPayload = JsonConvert.SerializeObject(payload);

            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json")
            };
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _httpClient.SendAsync(request);

            // A non-success status yields null, but network failures and malformed JSON are not
            // caught and reach the caller as exceptions.
            if (!response.IsSuccessStatusCode)
                return null;

            string jsonString = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<WorkerApiResponse>(jsonString);
        }

        public async Task<string> UploadImageAsync(byte[] imageBytes, string fileName)
        {
            string url = $"{BaseUrl}upload_image.php";

            using var content = new MultipartFormDataContent();
            var byteContent = new ByteArrayContent(imageBytes);
            // The part is always labelled image/jpeg whatever the bytes are, and it goes under
            // form field "file" with the caller's file name.
            byteContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");

            content.Add(byteContent, "file", fileName);

            using var response = await _httpClient.PostAsync(url, content);

            if (!response.IsSuccessStatusCode)
                return null;

            // The raw body is returned unparsed, so interpreting the server's reply is left to the
            // caller.
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> RecognizeFaceAsync(string oib)
        {
            // GET with everything in the query string. It passes the image's URL, a .jpg named
            // after the oib under the server's temporary image path, and a uid formed from the
            // oib.
            string url = $"https://api.skybiometry.com/fc/faces/recognize.json?" +
                     $"api_key=XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX&" +
                     $"api_secret=YYYYYYYYYYYYYYYYYYYYYYYYYYYYYYYYY&" +
                     $"urls=https://timesheet.example/api/images/tmp/{oib}.jpg&" +
                     $"uids={oib}@NAMESPACE";

            using var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
                return null;

            string jsonString = await response.Content.ReadAsStringAsync();
            // Returns the service's JSON as a string without parsing it; null comes back only for
            // a non-success status.
            return jsonString;
        }

        public async Task<WorkResponse> RegisterStartWorkAsync(
            string oib,
            string company,
            string partnerId,
            string token,
            string latitude,
            string longitude,
            string address, string project_id)
        {
            // Start and end send identical fields and differ only in the endpoint, so the server
            // tells them apart by URL alone.
            return await SendWorkRequestAsync("set_start.php", new
            {
                employee = oib,
                company = company,
                partner_id = partnerId,
                token = token,
                latitude = latitude,
                longitude = longitude,
                address = address,
                project_id = project_id
            });
        }

        public async Task<WorkResponse> RegisterEndWorkAsync(
            string oib,
            string company,
            string partnerId,
            string token,
            string latitude,
            string longitude,
            string address, string project_id)
        {
            return await SendWorkRequestAsync("set_end.php", new
            {
                employee = oib,
                company = company,
                partner_id = partnerId,
                token = token,
                latitude = latitude,
                longitude = longitude,
                address = address,
                project_id= project_id
            });
        }

        public async Task<WorkResponse> RegisterPauseAsync(
            string oib,
            string token,
            string pause)
        {
            // Pause carries only employee, token and the pause value as a string, with no location
            // or project.
            return await SendWorkRequestAsync("set_pause.php", new
            {
                employee = oib,
                token = token,
                pause = pause
            });
        }

        public async Task<string> GetWidgetHoursAsync(string oib)
        {
            var url = $"https://timesheet.example/api/get_hours_widget.php";

                // This default is returned when the hours can't be read: a non-success status, an
                // empty body, unparsable JSON, or a status other than 1.
                var widgethours = "0:00";
          
                    var now = DateTime.Now;
                    // Month bounds come from the device's local clock. AddMonths(1).AddDays(-1)
                    // lands on the last day whatever the month's length: a 30-day month gives day
                    // 1 to day 30, and a leap-year February gives day 1 to day 29. Both dates are
                    // sent as yyyy-MM-dd.
                    var startOfMonth = new DateTime(now.Year, now.Month, 1);
                    var endOfMonth = startOfMonth.AddMonths(1).AddDays(-1);

                    var payload = new
                    {
                        employee = oib,
                        startDate = startOfMonth.ToString("yyyy-MM-dd"),
                        endDate = endOfMonth.ToString("yyyy-MM-dd")
                    };

                    var request = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(
                            Newtonsoft.Json.JsonConvert.SerializeObject(payload),
                            System.Text.Encoding.UTF8,
                            "application/json")
                    };
                    request.Headers.Add("Accept", "application/json");
                    // Cache-Control: no-cache asks for a fresh total rather than a cached reply.
                    request.Headers.Add("Cache-Control", "no-cache");
                    // Transport errors and timeouts from SendAsync occur outside the try below, so
                    // they propagate to the caller instead of producing "0:00".
                    using var response = await _httpClient.SendAsync(request);
                    var responseBody = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(responseBody))
                    {
                        try
                        {
                            var successResult = Newtonsoft.Json.JsonConvert.DeserializeObject<WidgetResponse>(responseBody);

                            // Only status 1 counts as success. The null-conditional covers a
                            // "null" body, which deserializes to null.
                            if (successResult?.status == 1)
                            {
                                widgethours = successResult.total_hours;
                                // Cached under "hours", the key PreferencesService.Hours reads, so
                                // the last good total stays stored after a later failed fetch.
                                Preferences.Default.Set("hours", widgethours);
                            }
                        }
                        catch
                        {
                        }
                    }

                return widgethours;
          
        }

        /// <summary>
        /// This nested WorkResponse is distinct from the namespace-level one: inside ApiService the
        /// name resolves to this nested type, so SendWorkRequestAsync and the Register methods use
        /// it.
        /// </summary>
        public class WorkResponse
        {
            public int status { get; set; }
            public string msg { get; set; }
            public string starttime { get; set; }
            public string endtime { get; set; }
            public string pause { get; set; }
            public string address { get; set; }
        }

          /// <summary>
          /// Deserialized by property name, so total_hours must match the server key, including the
          /// underscore.
          /// </summary>
          public class WidgetResponse
        {
            public int status { get; set; }
            public string total_hours { get; set; }
        }

        /// <summary>
        /// One project row from the projects endpoint. active and partner_id are ints, and
        /// GetActiveProjectsAsync and GetProjectsByPartnerAsync filter on them; coordinates are
        /// held as strings.
        /// </summary>
        public class Project
        {
            public int id { get; set; }
            public string project_name { get; set; }
            public string address { get; set; }
            public string city { get; set; }
            public string country { get; set; }
            public string longitude { get; set; }
            public string latitude { get; set; }
            public string workgroup { get; set; }
            public string company { get; set; }
            public int active { get; set; }
            public int partner_id { get; set; }
            public int company_id { get; set; }

            public override string ToString()
            {
                // Gives a compact form showing only id, name and active flag.
                return $"Project[ID={id}, Name={project_name}, Active={active}]";
            }
        }

        public class ProjectsApiResponse
        {
            public int status { get; set; }
            public string msg { get; set; }
            public List<Project> projects { get; set; }
        }

        /// <summary>
        /// Static, so every ApiService instance reuses one client and its connections. The
        /// five-minute Timeout applies to each request, and when it is hit it surfaces as
        /// TaskCanceledException.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };

        public async Task<ProjectsApiResponse> GetProjectsAsync()
        {
            var url = "https://timesheet.example/api/get_projects.php";
            
            // This is the same "company_id" key that PreferencesService.Company_Id writes. Without
            // it no request is sent and null is returned.
            var companyId = Preferences.Default.Get("company_id", string.Empty);
            
            if (string.IsNullOrEmpty(companyId))
            {
                return null;
            }

            var payload = new { company = companyId };
            var jsonPayload = JsonConvert.SerializeObject(payload);
            
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json")
            };
            
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Add("Cache-Control", "no-cache");

            // From the send onward, every failure becomes null: a non-success status, an empty
            // body, JSON that deserializes to null or fails to parse, network errors, cancellation
            // including the five-minute timeout, and any other exception.
            try
            {
                // Send request
                using var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                    
                // Read and parse response
                var jsonString = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrEmpty(jsonString))
                {
                    return null;
                }

                try
                {
                    var result = JsonConvert.DeserializeObject<ProjectsApiResponse>(jsonString);
                    if (result == null)
                    {
                        return null;
                    }

                    // The reply's status field is not checked here. GetActiveProjectsAsync and
                    // GetProjectsByPartnerAsync require status 1 themselves.
                    return result;
                }
                catch (JsonException ex)
                {
                    return null;
                }
            }
            catch (HttpRequestException ex)
            {
                return null;
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public async Task<List<Project>> GetActiveProjectsAsync()
        {
            // Each call fetches the full list afresh and keeps the rows with active == 1. A failed
            // fetch, a status other than 1, or a missing list all give an empty list, which looks
            // the same as a company with no active projects.
            var response = await GetProjectsAsync();
            if (response?.status == 1 && response.projects != null)
            {
                return response.projects.Where(p => p.active == 1).ToList();
            }
            return new List<Project>();
        }

        // Helper method for filtering projects by partner
        public async Task<List<Project>> GetProjectsByPartnerAsync(int partnerId)
        {
            // Uses the same fetch and fallback as GetActiveProjectsAsync but filters on partner_id
            // alone, so that partner's inactive projects are included.
            var response = await GetProjectsAsync();
            if (response?.status == 1 && response.projects != null)
            {
                return response.projects.Where(p => p.partner_id == partnerId).ToList();
            }
            return new List<Project>();
        }

        /// <summary>
        /// Shared by the three Register methods. It posts the payload as JSON to BaseUrl plus the
        /// endpoint name, such as "set_pause.php", and maps the reply onto the nested WorkResponse.
        /// </summary>
        private async Task<WorkResponse> SendWorkRequestAsync(string endpoint, object payloadObj)
        {
            string url = BaseUrl + endpoint;
            string jsonPayload = JsonConvert.SerializeObject(payloadObj);

            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json")
            };
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _httpClient.SendAsync(request);
            // Returns null on a non-success status. Network failures and malformed JSON propagate
            // as exceptions to the Register callers.
            if (!response.IsSuccessStatusCode)
                return null;

            string jsonString = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<WorkResponse>(jsonString);
        }
    }
}

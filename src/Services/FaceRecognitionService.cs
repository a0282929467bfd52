/*
 * Uploads a worker's photo to the timesheet server, then asks an external face recognition service
 * to match it. Progress is reported on one shared 0–100 scale with localized messages.
 * UploadImageAsync covers 10 to 70, and its byte stream is wrapped in ProgressableStreamContent so
 * the 15–60 band advances as chunks are written; RecognizeFaceAsync continues at 75 and 90. Unlike
 * ApiService, both methods throw on a non-success status through EnsureSuccessStatusCode and
 * accept a cancellation token. The HttpClient can be injected; otherwise each instance creates its
 * own with a five-minute timeout.
 */
using System.Net;
using Tempores.Resources.Strings;

namespace Tempores.Services
{
    public class FaceRecognitionService
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        /// An injected client keeps its own timeout and handlers; only the fallback client gets the
        /// five-minute timeout.
        /// </summary>
        public FaceRecognitionService(HttpClient client = null)
        {
            _httpClient = client ?? new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(5)
            };
        }

        public async Task<string> UploadImageAsync(
            byte[] imageBytes,
            string oib,
            IProgress<UploadProgress> progress = null,
            CancellationToken cancellationToken = default)
        {
            // This check also keeps totalBytes above zero for the percentage division in
            // ProgressableStreamContent.
            if (imageBytes == null || imageBytes.Length == 0)
                throw new ArgumentException("Image bytes cannot be null or empty");

            var url = "https://timesheet.example/api/upload_image.php";

            using var content = new MultipartFormDataContent();

            var imageContent = new ByteArrayContent(imageBytes);
            imageContent.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");

            progress?.Report(new UploadProgress
            {
                Percentage = 10,
                Message = Lang.ObradaSlike
            });

            // The wrapper, not imageContent, is added to the form, so the bytes flow through its
            // SerializeToStreamAsync and drive the 15–60 reports.
            var progressableContent = new ProgressableStreamContent(
                imageContent,
                progress,
                imageBytes.Length);

            // The image goes under form field "file" as {oib}.jpg, the same file name that
            // RecognizeFaceAsync puts in its image URL.
            content.Add(progressableContent, "file", oib + ".jpg");

            progress?.Report(new UploadProgress
            {
                Percentage = 15,
                Message = Lang.SlanjeSlike
            });

            var response = await _httpClient.PostAsync(url, content, cancellationToken);
            // Throws HttpRequestException on a non-success status, so no later progress is
            // reported. Cancellation surfaces as OperationCanceledException.
            response.EnsureSuccessStatusCode();

            // 60 is reported once the response arrives, which is the top of the band the upload
            // stream fills.
            progress?.Report(new UploadProgress
            {
                Percentage = 60,
                Message = Lang.Autentifikacijautoku
            });

            var result = await response.Content.ReadAsStringAsync(cancellationToken);

            progress?.Report(new UploadProgress
            {
                Percentage = 70,
                Message = Lang.Autentifikacijautoku
            });

            return result;
        }

        public async Task<string> RecognizeFaceAsync(
            string oib,
            IProgress<UploadProgress> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Continues the scale from UploadImageAsync's final 70.
            progress?.Report(new UploadProgress
            {
                Percentage = 75,
                Message = Lang.Autentifikacijautoku
            });

            // Same query as ApiService.RecognizeFaceAsync: the image URL points at {oib}.jpg under
            // the server's temporary image path, and the uid is formed from the oib.
            var url = $"https://api.skybiometry.com/fc/faces/recognize.json?" +
                     $"api_key=XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX&" +
                     $"api_secret=YYYYYYYYYYYYYYYYYYYYYYYYYYYYYYYYY&" +
                     $"urls=https://timesheet.example/api/images/tmp/{oib}.jpg&" +
                     $"uids={oib}@NAMESPACE";

            var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            progress?.Report(new UploadProgress
            {
                Percentage = 90,
                Message = Lang.ProvjeravamOdgovor
            });

            var result = await response.Content.ReadAsStringAsync(cancellationToken);

            return result;
        }
    }

    /// <summary>
    /// Percentage is on the 0–100 scale used by both service methods, and Message starts as an
    /// empty string rather than null.
    /// </summary>
    public class UploadProgress
    {
        public double Percentage { get; set; }
        public string Message { get; set; } = "";
    }

    public class ProgressableStreamContent : HttpContent
    {
        /// <summary>
        /// The chunk size sets how often a percentage can be recomputed during the upload.
        /// </summary>
        private const int defaultBufferSize = 4096;
        private readonly HttpContent content;
        private readonly IProgress<UploadProgress> progress;
        private readonly long totalBytes;

        public ProgressableStreamContent(HttpContent content, IProgress<UploadProgress> progress, long totalBytes)
        {
            this.content = content ?? throw new ArgumentNullException(nameof(content));
            this.progress = progress;
            this.totalBytes = totalBytes;

            // Copies the wrapped part's headers, such as Content-Type image/jpeg, onto the
            // wrapper, because the multipart form writes the headers of the content it was given.
            foreach (var header in content.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context = null)
        {
            var buffer = new byte[defaultBufferSize];
            long uploaded = 0;
            // Starts at 15, matching the last report before sending, so the first chunk report
            // comes only once the band rises above it.
            var lastReport = 15;

            using var contentStream = await content.ReadAsStreamAsync();
            int read;

            while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await stream.WriteAsync(buffer, 0, read);
                uploaded += read;

                // Maps bytes sent onto 15–60. With 100000 total bytes, the first 4096-byte chunk
                // gives 15 + (int)(0.04096 × 45) = 16, half the bytes give 15 + 22 = 37, and all
                // of them give 60.
                var percentage = 15 + (int)((double)uploaded / totalBytes * 45);
                // Reports only when the whole percentage rises, so several chunks landing on the
                // same value produce one report.
                if (percentage > lastReport)
                {
                    lastReport = percentage;
                    progress?.Report(new UploadProgress
                    {
                        Percentage = percentage,
                        Message = Lang.SlanjeSlike + " " + percentage.ToString() +" %"
                    });
                }
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // Passes on the wrapped content's length when it is known, so HttpClient can send a
            // Content-Length; returning false leaves the length unknown.
            if (content.Headers.ContentLength.HasValue)
            {
                length = content.Headers.ContentLength.Value;
                return true;
            }

            length = -1;
            return false;
        }
    }
}

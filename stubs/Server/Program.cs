// Stand-in for the app's servers (timesheet.example, worktime-api.example, worktime.example) and
// for the face service (api.skybiometry.com), which can't be had here: a small working backend
// over seed.json and the work registered while it runs, answering requests exactly as the app
// sends and reads them. HTTPS on 127.0.0.1:443 with the certificate that stubs/setup.sh makes.
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using SkiaSharp;
using Tempores.Server;

var builder = WebApplication.CreateBuilder(args);
var certs = builder.Configuration["certs"] ?? Path.Combine(AppContext.BaseDirectory, "../../../../.certs");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls("https://127.0.0.1:443");
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
    https.ServerCertificate = X509Certificate2.CreateFromPemFile(Path.Combine(certs, "server.crt"), Path.Combine(certs, "server.key"))));
var app = builder.Build();
var store = new Store(JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!);
var web = new HttpClient();

static async Task<JsonNode> Body(HttpRequest request) => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) ?? new JsonObject();

static object Refused(string msg) => new { status = 0, msg };

// The worker: timesheet.example sends {"employee"}, worktime-api.example {"oib"}.
app.MapPost("/api/get_employee.php", async (HttpRequest request) =>
{
    var body = await Body(request);
    var worker = store.Worker((string?)(body["employee"] ?? body["oib"]));
    if (worker == null)
        return Refused("Radnik nije pronađen.");
    var company = store.Company((string?)worker["client"]);
    return new
    {
        status = 1,
        name = (string?)worker["name"],
        surename = (string?)worker["surename"],
        address = (string?)worker["address"],
        city = (string?)worker["city"],
        country = (string?)worker["country"],
        client = (string?)worker["client"],
        company_name = (string?)company?["name"],
    };
});

app.MapPost("/api/get_partners.php", async (HttpRequest request) =>
    store.Company((string?)(await Body(request))["company"]) is { } company
        ? new { status = 1, partners = company["partners"] }
        : Refused("Tvrtka nije pronađena."));

app.MapPost("/api/get_projects.php", async (HttpRequest request) =>
{
    if (store.Company((string?)(await Body(request))["company"]) is not { } company)
        return Refused("Tvrtka nije pronađena.");
    var projects = company["projects"]!.AsArray().Select(p =>
    {
        var project = p!.DeepClone().AsObject();
        project["company"] = company["name"]!.DeepClone();
        project["company_id"] = int.Parse((string)company["id"]!);
        return project;
    });
    return new { status = 1, projects };
});

app.MapPost("/api/set_start.php", async (HttpRequest request) =>
{
    var body = await Body(request);
    string? oib = (string?)body["employee"];
    if (store.Worker(oib) == null)
        return Refused("Radnik nije pronađen.");
    if (!int.TryParse((string?)body["project_id"], out int project) || !store.HasProject(project))
        return Refused("Projekt nije pronađen.");
    return new { status = 1, starttime = store.Start(oib!, project).ToString("HH:mm") };
});

app.MapPost("/api/set_end.php", async (HttpRequest request) =>
{
    string? oib = (string?)(await Body(request))["employee"];
    return store.End(oib) is { } end
        ? new { status = 1, endtime = end.ToString("HH:mm") }
        : Refused("Nema otvorenog početka rada.");
});

app.MapPost("/api/set_pause.php", async (HttpRequest request) =>
{
    var body = await Body(request);
    string? oib = (string?)body["employee"];
    if (store.Worker(oib) == null)
        return Refused("Radnik nije pronađen.");
    if (!double.TryParse((string?)body["pause"], NumberStyles.Float, CultureInfo.InvariantCulture, out double hours))
        return Refused("Pauza nije broj.");
    store.AddPause(oib!, hours);
    return new { status = 1, pause = hours.ToString(CultureInfo.InvariantCulture) };
});

app.MapPost("/api/get_hours_widget.php", async (HttpRequest request) =>
{
    var body = await Body(request);
    var from = DateOnly.Parse((string)body["startDate"]!, CultureInfo.InvariantCulture);
    var to = DateOnly.Parse((string)body["endDate"]!, CultureInfo.InvariantCulture);
    var worked = TimeSpan.FromSeconds(store.Days((string?)body["employee"]).Where(d => d.Date >= from && d.Date <= to).Sum(d => d.Seconds));
    return new { status = 1, total_hours = $"{(int)worked.TotalHours}:{worked.Minutes:00}" };
});

app.MapGet("/api/get_hours_employee.php", (string? oib) => store.Days(oib).Select(d => new
{
    date = d.Date.ToString("dd.MM.yy", CultureInfo.InvariantCulture),
    start = d.Start.ToString("HH:mm"),
    end = d.End.ToString("HH:mm"),
    pause = d.Pause == 0 ? "" : d.Pause.ToString(CultureInfo.InvariantCulture),
    seconds = d.Seconds,
    paid = d.Paid ? "1" : "0",
}));

app.MapPost("/registration/worktime/php/pause_get.php", async (HttpRequest request) =>
{
    double pause = store.Pause((string?)(await Body(request))["oib"], DateOnly.FromDateTime(DateTime.Now));
    return new { pause = pause == 0 ? "" : pause.ToString(CultureInfo.InvariantCulture) };
});

app.MapPost("/api/upload_image.php", async (HttpRequest request) =>
{
    var file = (await request.ReadFormAsync()).Files["file"];
    if (file == null)
        return Refused("Nema datoteke.");
    using var bytes = new MemoryStream();
    await file.CopyToAsync(bytes);
    store.Uploads[Path.GetFileName(file.FileName)] = bytes.ToArray();
    return new { status = 1, msg = "Slika je spremljena." };
});

app.MapGet("/api/images/tmp/{name}", (string name) =>
    store.Uploads.TryGetValue(name, out var bytes) ? Results.File(bytes, "image/jpeg") : Results.NotFound());

// The face service: loads the photo at `urls` and compares it with the enrolled photo of the uid.
app.MapGet("/fc/faces/recognize.json", async (string urls, string uids) =>
{
    SKBitmap? photo = null;
    try
    {
        using var response = await web.GetAsync(urls);
        if (response.IsSuccessStatusCode)
            photo = SKBitmap.Decode(await response.Content.ReadAsByteArrayAsync());
    }
    catch (Exception)
    {
    }
    if (photo == null)
        return new { status = "success", photos = Array.Empty<object>() };
    var face = (string?)store.Worker(uids.Split('@')[0])?["face"];
    object[] matches = face == null
        ? []
        : [new { uid = uids, confidence = Faces.Confidence(photo, SKBitmap.Decode(Path.Combine(AppContext.BaseDirectory, face))) }];
    return new { status = "success", photos = new object[] { new { tags = new[] { new { uids = matches } } } } };
});

app.Run();

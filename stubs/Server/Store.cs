// Part of the server stand-in: its data, seeded from seed.json, and the work registered while it runs.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace Tempores.Server;

public record Day(DateOnly Date, TimeOnly Start, TimeOnly End, double Pause, int Seconds, bool Paid);

public class Store
{
    readonly JsonNode _seed;
    readonly List<(string Oib, DateOnly Date, TimeOnly Start, TimeOnly? End, bool Paid)> _spans = new();
    readonly Dictionary<(string, DateOnly), double> _pauses = new();

    public Store(JsonNode seed)
    {
        _seed = seed;
        foreach (var day in seed["days"]!.AsArray())
        {
            var date = DateOnly.FromDateTime(DateTime.Today.AddDays(-(int)day!["daysAgo"]!));
            string oib = (string)day["oib"]!;
            _spans.Add((oib, date, TimeOnly.Parse((string)day["start"]!), TimeOnly.Parse((string)day["end"]!), (string?)day["paid"] == "1"));
            if (double.TryParse((string?)day["pause"], CultureInfo.InvariantCulture, out double pause))
                _pauses[(oib, date)] = pause;
        }
    }

    public ConcurrentDictionary<string, byte[]> Uploads { get; } = new();

    public JsonNode? Worker(string? oib) => _seed["workers"]!.AsArray().FirstOrDefault(w => (string?)w!["oib"] == oib);

    public JsonNode? Company(string? id) => _seed["companies"]!.AsArray().FirstOrDefault(c => (string?)c!["id"] == id);

    public bool HasProject(int id) => _seed["companies"]!.AsArray().Any(c => c!["projects"]!.AsArray().Any(p => (int)p!["id"]! == id));

    /// <summary>Opens a span now; a start that is still open is replaced.</summary>
    public TimeOnly Start(string oib, int project)
    {
        lock (_spans)
        {
            _spans.RemoveAll(s => s.Oib == oib && s.End == null);
            var now = TimeOnly.FromDateTime(DateTime.Now);
            _spans.Add((oib, DateOnly.FromDateTime(DateTime.Now), now, null, false));
            return now;
        }
    }

    /// <summary>Closes the worker's open span now; null when none is open.</summary>
    public TimeOnly? End(string? oib)
    {
        lock (_spans)
        {
            int open = _spans.FindIndex(s => s.Oib == oib && s.End == null);
            if (open < 0)
                return null;
            var now = TimeOnly.FromDateTime(DateTime.Now);
            _spans[open] = _spans[open] with { End = now };
            return now;
        }
    }

    public void AddPause(string oib, double hours)
    {
        lock (_spans)
            _pauses[(oib, DateOnly.FromDateTime(DateTime.Now))] = Pause(oib, DateOnly.FromDateTime(DateTime.Now)) + hours;
    }

    public double Pause(string? oib, DateOnly date)
    {
        lock (_spans)
            return _pauses.GetValueOrDefault((oib ?? "", date));
    }

    /// <summary>The worker's days with closed spans, newest first: worked seconds less the pause.</summary>
    public List<Day> Days(string? oib)
    {
        lock (_spans)
            return _spans.Where(s => s.Oib == oib && s.End != null).GroupBy(s => s.Date).OrderByDescending(g => g.Key).Select(g =>
            {
                double pause = Pause(oib, g.Key);
                double worked = g.Sum(s => (s.End!.Value - s.Start).TotalSeconds) - pause * 3600;
                return new Day(g.Key, g.Min(s => s.Start), g.Max(s => s.End!.Value), pause, (int)Math.Max(0, worked), g.All(s => s.Paid));
            }).ToList();
    }
}

/// <summary>Part of the server stand-in: no recognizer can be had, so faces are compared as small grayscale thumbnails.</summary>
public static class Faces
{
    const int Side = 16;

    /// <summary>100 for the same picture, falling with the mean difference of the thumbnails' grey levels.</summary>
    public static int Confidence(SKBitmap photo, SKBitmap enrolled)
    {
        var a = Thumbnail(photo);
        var b = Thumbnail(enrolled);
        double difference = a.Zip(b, (x, y) => Math.Abs(x - y)).Average();
        return (int)Math.Clamp(Math.Round(100 - difference * 100 / 64), 0, 100);
    }

    static double[] Thumbnail(SKBitmap bitmap)
    {
        using var small = bitmap.Resize(new SKImageInfo(Side, Side), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        return small.Pixels.Select(p => 0.299 * p.Red + 0.587 * p.Green + 0.114 * p.Blue).ToArray();
    }
}

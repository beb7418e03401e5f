// Stand-in for the analysis server that Recorder TelreTro sends its calls to. No speech recognizer
// or coaching model is to be had here, so it finds the spans of speech in each track by their
// loudness, labels each as unrecognized speech, and draws its coaching from the talk times alone.
// Start: dotnet run --project stubs/AnalysisServer -- --urls http://127.0.0.1:8765 --Token=<jeton>
using System.Buffers.Binary;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
// The window sends up to 512 MiB of audio plus the 4-byte prefix.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = 512L * 1024 * 1024 + 4);
var app = builder.Build();
string token = app.Configuration["Token"] is { Length: > 0 } configured
    ? configured
    : throw new InvalidOperationException("Démarre le serveur avec --Token=<jeton>.");

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != "Bearer " + token)
    {
        await Results.Json(new { error = "Jeton du serveur d’analyse manquant ou invalide." }, statusCode: 401).ExecuteAsync(context);
        return;
    }
    await next(context);
});

app.MapGet("/health", () => Results.Json(new { status = "ok" }));

app.MapPost("/v1/transcribe", async (HttpRequest request, string? format, int? closer, int? client) =>
{
    if (format != "wav")
    {
        return Failure("Format audio non pris en charge.");
    }
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    byte[] body = buffer.ToArray();
    // The prefix gives the closer track's length; the client track runs to the end of the body.
    if (body.Length < 4 || BinaryPrimitives.ReadUInt32BigEndian(body) is var closerLength && closerLength > body.Length - 4)
    {
        return Failure("Corps de la requête invalide.");
    }
    int split = 4 + (int)closerLength;
    var closerSpans = Speech.Spans(body.AsSpan(4, split - 4));
    var clientSpans = Speech.Spans(body.AsSpan(split));
    if (closerSpans is null || clientSpans is null)
    {
        return Failure("Piste audio illisible : WAV PCM 16 bits mono attendu.");
    }
    var segments = closerSpans.Select(span => Speech.Segment("closer", span, closer ?? 0))
        .Concat(clientSpans.Select(span => Speech.Segment("client", span, client ?? 0)))
        .OrderBy(segment => (double)segment["start"]!);
    return Results.Json(new JsonObject { ["segments"] = new JsonArray([.. segments]) });
});

app.MapPost("/v1/coach", (JsonObject transcript) =>
{
    if (transcript["segments"] is not JsonArray { Count: > 0 } segments)
    {
        return Failure("Transcription vide.");
    }
    var spans = segments.Select(segment => (
        Speaker: segment?["speaker"]?.ToString(),
        Length: (double?)segment?["end"] - (double?)segment?["start"] ?? 0)).ToList();
    double closerTalk = spans.Where(span => span.Speaker == "closer").Sum(span => span.Length);
    double clientTalk = spans.Where(span => span.Speaker == "client").Sum(span => span.Length);
    double total = Math.Max(closerTalk + clientTalk, 0.001);
    // A turn begins each time the speaker changes.
    int turns = spans.Where((span, index) => index == 0 || span.Speaker != spans[index - 1].Speaker).Count();
    double clientLongest = spans.Where(span => span.Speaker == "client").Select(span => span.Length).DefaultIfEmpty(0).Max();
    List<string> advice = [];
    if (closerTalk / total > 0.65)
        advice.Add("Tu parles plus des deux tiers du temps : laisse davantage parler le client.");
    if (clientTalk / total > 0.65)
        advice.Add("Le client parle presque seul : reprends la main pour guider l’appel.");
    if (turns < 6)
        advice.Add("Peu d’échanges : pose davantage de questions ouvertes.");
    if (clientLongest < 5)
        advice.Add("Le client ne s’exprime jamais longtemps : relance-le pour qu’il développe.");
    if (advice.Count == 0)
        advice.Add("Bon équilibre de parole : continue ainsi.");
    return Results.Json(new JsonObject
    {
        ["Temps de parole closer (s)"] = Math.Round(closerTalk, 1),
        ["Temps de parole client (s)"] = Math.Round(clientTalk, 1),
        ["Part de parole closer"] = $"{closerTalk / total:P0}",
        ["Part de parole client"] = $"{clientTalk / total:P0}",
        ["Tours de parole"] = turns,
        ["Plus longue intervention client (s)"] = Math.Round(clientLongest, 1),
        ["Conseils"] = new JsonArray([.. advice.Select(line => (JsonNode)line)])
    });
});

app.Run();

static IResult Failure(string error) => Results.Json(new { error }, statusCode: 400);

static class Speech
{
    // 20 ms frames; a frame is speech when its RMS reaches Threshold. Gaps under 300 ms are
    // merged and spans under 200 ms dropped.
    const int FrameMs = 20, GapMs = 300, ShortestMs = 200;
    const double Threshold = 500;

    /// <summary>
    /// The spans of speech in a 16-bit mono PCM WAV, in ms from its start; an empty track has
    /// none, and a track that isn't such a WAV gives null.
    /// </summary>
    internal static List<(int Start, int End)>? Spans(ReadOnlySpan<byte> wave)
    {
        List<(int Start, int End)> spans = [];
        if (wave.Length == 0)
            return spans;
        if (wave.Length < 12 || !wave[..4].SequenceEqual("RIFF"u8) || !wave[8..12].SequenceEqual("WAVE"u8))
            return null;
        int rate = 0, position = 12;
        while (position + 8 <= wave.Length)
        {
            var id = wave.Slice(position, 4);
            int size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(wave[(position + 4)..]), (uint)(wave.Length - position - 8));
            var chunk = wave.Slice(position + 8, size);
            if (id.SequenceEqual("fmt "u8) && size >= 16)
            {
                // Format tag 1 (PCM), one channel, 16 bits per sample.
                if (BinaryPrimitives.ReadInt16LittleEndian(chunk) != 1 || BinaryPrimitives.ReadInt16LittleEndian(chunk[2..]) != 1 || BinaryPrimitives.ReadInt16LittleEndian(chunk[14..]) != 16)
                    return null;
                rate = BinaryPrimitives.ReadInt32LittleEndian(chunk[4..]);
            }
            else if (id.SequenceEqual("data"u8) && rate > 0)
            {
                int frame = rate * FrameMs / 1000;
                for (int start = 0; start + frame * 2 <= chunk.Length; start += frame * 2)
                {
                    double energy = 0;
                    for (int index = 0; index < frame; index++)
                    {
                        double sample = BinaryPrimitives.ReadInt16LittleEndian(chunk[(start + index * 2)..]);
                        energy += sample * sample;
                    }
                    if (Math.Sqrt(energy / frame) < Threshold)
                        continue;
                    int at = (int)(start / 2 * 1000L / rate);
                    if (spans.Count > 0 && at - spans[^1].End <= GapMs)
                        spans[^1] = (spans[^1].Start, at + FrameMs);
                    else
                        spans.Add((at, at + FrameMs));
                }
                return spans.Where(span => span.End - span.Start >= ShortestMs).ToList();
            }
            // Chunks are padded to an even size.
            position += 8 + size + (size & 1);
        }
        return null;
    }

    internal static JsonObject Segment(string speaker, (int Start, int End) span, int offset) => new()
    {
        ["speaker"] = speaker,
        ["start"] = (span.Start + offset) / 1000.0,
        ["end"] = (span.End + offset) / 1000.0,
        ["text"] = $"[Parole non reconnue · {(span.End - span.Start) / 1000.0:0.0} s]"
    };
}

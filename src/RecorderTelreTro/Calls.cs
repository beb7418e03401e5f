/*
 * Sends recorded calls to a remote analysis server and keeps them on disk. AnalysisBackend uploads
 * a call's two WAV tracks, packed by Tracks into one body, for transcription, then posts the
 * transcript for coaching, all through Send. CallStore keeps one folder per call under local
 * application data, plus server.json with the ServerConfig that Send validates on each request.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace RecorderTelreTro;

internal sealed class AnalysisBackend
{
    private ServerConfig config;
    /// <summary>
    /// The client is shared by every instance and does not follow redirects, so a 3xx answer
    /// reaches Send as a non-success status and raises an error. The 45-minute limit covers long
    /// uploads, while Check passes its own shorter token.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(45)
    };

    public AnalysisBackend(ServerConfig config) => this.config = config;

    internal async Task Check()
    {
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(12));
        await Send(HttpMethod.Get, "/health", null, timeout.Token);
    }

    internal Task<JsonObject> Transcribe(Call call, CallStore store)
    {
        // Offsets missing from the dictionary become 0, so a call with only closer=1200 yields
        // closer=1200&client=0.
        var query = "/v1/transcribe?format=wav&closer=" + call.Offsets.GetValueOrDefault("closer") +
            "&client=" + call.Offsets.GetValueOrDefault("client");
        return Send(HttpMethod.Post, query, new Tracks(store.Track(call.Id, "closer"), store.Track(call.Id, "client")));
    }

    internal Task<JsonObject> Coach(JsonObject transcript) => Send(
        HttpMethod.Post,
        "/v1/coach",
        new StringContent(transcript.ToJsonString(), Encoding.UTF8, "application/json"));

    private async Task<JsonObject> Send(HttpMethod method, string path, HttpContent content, CancellationToken cancellation = default)
    {
        using HttpContent body = content;
        if (string.IsNullOrWhiteSpace(config.Token))
        {
            throw new InvalidOperationException("Renseigne le jeton du serveur d’analyse dans Réglages.");
        }
        using HttpRequestMessage request = new(method, new Uri(config.Address(), path)) { Content = body };
        request.Headers.Authorization = new("Bearer", config.Token);
        using var response = await Client.SendAsync(request, cancellation);
        var text = await response.Content.ReadAsStringAsync(cancellation);
        JsonObject? parsed;
        // The body is parsed before the status check so that an error answer can supply its own
        // message; a body that is not a JSON object becomes null.
        try { parsed = JsonNode.Parse(text) as JsonObject; }
        catch (System.Text.Json.JsonException) { parsed = null; }
        if (!response.IsSuccessStatusCode)
        {
            // Without an error field, a 502 answer gives "Erreur du serveur (502).".
            throw new InvalidOperationException(parsed?["error"]?.ToString() ?? $"Erreur du serveur ({(int)response.StatusCode}).");
        }
        return parsed ?? throw new InvalidOperationException("Réponse du serveur illisible.");
    }

    /// <summary>
    /// Body layout: a 4-byte big-endian length of the closer track, then the closer bytes, then the
    /// client bytes. With a closer of 1000 bytes and a client of 3000, the header holds 1000 and
    /// the total is 4004 bytes.
    /// </summary>
    private sealed class Tracks : HttpContent
    {
        private readonly string[] paths;
        private readonly long[] lengths;

        internal Tracks(string closer, string client)
        {
            paths = [closer, client];
            // Files that HasFile rejects count as length 0, so they add nothing to the sum and are
            // skipped when writing.
            lengths = paths.Select(path => CallStore.HasFile(path) ? new FileInfo(path).Length : 0).ToArray();
            if (lengths.Sum() == 0)
            {
                throw new InvalidOperationException("Aucune piste audio disponible.");
            }
            // The 512 MiB cap includes the header and also keeps lengths[0] within the uint
            // written below.
            if (lengths.Sum() + 4 > 512L * 1024 * 1024)
            {
                throw new InvalidOperationException("L’audio dépasse la taille acceptée par le serveur.");
            }
            Headers.ContentType = new("application/octet-stream");
        }

        protected override bool TryComputeLength(out long length)
        {
            length = 4 + lengths.Sum();
            return true;
        }

        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken cancellationToken)
        {
            byte[] header = new byte[4];
            // A missing closer track gives a header of 0, so every byte after the header belongs
            // to the client track.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(header, (uint)lengths[0]);
            await stream.WriteAsync(header, cancellationToken);
            for (int index = 0; index < paths.Length; index++)
            {
                if (lengths[index] == 0)
                {
                    continue;
                }
                await using FileStream track = File.OpenRead(paths[index]);
                await track.CopyToAsync(stream, cancellationToken);
            }
        }
    }
}

/// <summary>
/// Saved state of one recording. Id names its folder in CallStore, and Load drops any appel.json
/// whose Id disagrees with that folder name.
/// </summary>
internal sealed class Call
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Platform { get; init; }
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.Now;
    public string Contact { get; set; } = "";
    public string Phase { get; set; } = "recording";
    public int DurationMs { get; set; }
    public Dictionary<string, int> Offsets { get; set; } = [];
    public string? Warning { get; set; }
    public string? Error { get; set; }
    public JsonObject? Transcript { get; set; }
    public JsonObject? Insights { get; set; }
}

/// <summary>
/// Kept in server.json. The default points at a local port with an empty token, and Send refuses to
/// send with that token.
/// </summary>
internal sealed record ServerConfig(string Endpoint = "http://127.0.0.1:8765", string Token = "")
{
    public Uri Address()
    {
        if (Uri.TryCreate(Endpoint, UriKind.Absolute, out var address) &&
            address.Host.Length > 0 &&
            address.UserInfo.Length == 0 &&
            address.AbsolutePath == "/" &&
            address.Query.Length == 0 &&
            address.Fragment.Length == 0 &&
            (address.Scheme == Uri.UriSchemeHttps ||
                (address.Scheme == Uri.UriSchemeHttp && address.Host == "127.0.0.1")))
        {
            return address;
        }
        throw new InvalidOperationException("Utilise une adresse HTTPS ou http://127.0.0.1 avec son port.");
    }
}

internal sealed class CallStore
{
    internal static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);
    internal string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Recorder TelreTro");

    internal CallStore() => Directory.CreateDirectory(Root);

    internal string Folder(Guid id) => Path.Combine(Root, id.ToString());
    internal string Track(Guid id, string side) => Path.Combine(Folder(id), side + ".wav");
    internal string Movie(Guid id) => Path.Combine(Folder(id), "visio.mp4");

    /// <summary>
    /// Skips folders whose names are not GUIDs and folders whose appel.json is missing, unreadable
    /// or carries another Id. Returns the calls newest first.
    /// </summary>
    internal List<Call> Load()
    {
        List<Call> calls = [];
        foreach (var folder in Directory.EnumerateDirectories(Root))
        {
            if (!Guid.TryParse(Path.GetFileName(folder), out var id))
            {
                continue;
            }
            var call = Read<Call>(Path.Combine(folder, "appel.json"));
            if (call?.Id == id)
            {
                calls.Add(call);
            }
        }
        return [.. calls.OrderByDescending(call => call.StartedAt)];
    }

    internal void Save(Call call)
    {
        string folder = Folder(call.Id);
        Directory.CreateDirectory(folder);
        Write(Path.Combine(folder, "appel.json"), call);
    }

    internal ServerConfig LoadConfig() =>
        Read<ServerConfig>(Path.Combine(Root, "server.json")) ?? new ServerConfig();

    internal void SaveConfig(ServerConfig config)
    {
        // Called only to validate the endpoint: an invalid one throws here, and nothing is
        // written.
        config.Address();
        Write(Path.Combine(Root, "server.json"), config);
    }

    /// <summary>
    /// The whole folder, audio and video included, goes to the Recycle Bin, with dialogs shown only
    /// on errors.
    /// </summary>
    internal void Trash(Guid id) => Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
        Folder(id),
        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);

    internal static bool HasFile(string path)
    {
        var file = new FileInfo(path);
        // Files of 44 bytes or fewer, the size of a bare WAV header, count as having no audio.
        return file is { Exists: true, Length: > 44 };
    }

    private static T? Read<T>(string path)
    {
        try { return System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json); }
        catch (IOException) { return default; }
        catch (System.Text.Json.JsonException) { return default; }
    }

    private static void Write<T>(string path, T value)
    {
        // Writes to a uniquely named sibling first, then moves it over the target, so the target
        // path never holds a half-written file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(value, Json));
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}

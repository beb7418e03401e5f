using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using RecorderTelreTro;

namespace RecorderTelreTro.Tests;

public sealed class AnalysisBackendTests : IsolatedHome
{
    /// <summary>
    /// Plays the analysis server on 127.0.0.1: answers every request with one status and body and
    /// keeps what it received.
    /// </summary>
    private sealed class Listener : IDisposable
    {
        private readonly HttpListener http = new();
        internal readonly List<(string Method, string Path, string? Authorization, byte[] Body)> Received = [];
        internal string Endpoint { get; }

        internal Listener(HttpStatusCode status, string body)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Endpoint = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            http.Prefixes.Add(Endpoint + "/");
            http.Start();
            _ = Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    var context = await http.GetContextAsync();
                    using var content = new MemoryStream();
                    await context.Request.InputStream.CopyToAsync(content);
                    lock (Received)
                    {
                        Received.Add((context.Request.HttpMethod, context.Request.Url!.PathAndQuery, context.Request.Headers["Authorization"], content.ToArray()));
                    }
                    context.Response.StatusCode = (int)status;
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => http.Close();
    }

    private readonly CallStore store = new();

    private Call Recorded(byte[]? closer, byte[]? client)
    {
        var call = new Call { Platform = "WhatsApp", Offsets = { ["closer"] = 120, ["client"] = 40 } };
        store.Save(call);
        if (closer is not null) File.WriteAllBytes(store.Track(call.Id, "closer"), closer);
        if (client is not null) File.WriteAllBytes(store.Track(call.Id, "client"), client);
        return call;
    }

    private static byte[] Wave(byte fill, int length) => Enumerable.Repeat(fill, length).ToArray();

    [Fact]
    public async Task Transcribe_and_Coach_send_the_call_and_give_back_the_answer()
    {
        using var server = new Listener(HttpStatusCode.OK, "{\"segments\":[{\"speaker\":\"client\",\"text\":\"Allô\"}]}");
        var backend = new AnalysisBackend(new ServerConfig(server.Endpoint, "jeton"));
        byte[] closer = Wave(1, 100), client = Wave(2, 60);
        var call = Recorded(closer, client);

        var transcript = await backend.Transcribe(call, store);
        var insights = await backend.Coach(transcript);

        Assert.Equal("Allô", transcript["segments"]![0]!["text"]!.ToString());
        Assert.NotNull(insights["segments"]);
        var (method, path, authorization, body) = server.Received[0];
        Assert.Equal(("POST", "/v1/transcribe?format=wav&closer=120&client=40", "Bearer jeton"), (method, path, authorization));
        Assert.Equal(100u, BinaryPrimitives.ReadUInt32BigEndian(body));
        Assert.Equal([.. closer, .. client], body[4..]);
        Assert.Equal(("POST", "/v1/coach"), (server.Received[1].Method, server.Received[1].Path));
        Assert.Equal(transcript.ToJsonString(), JsonNode.Parse(server.Received[1].Body)!.ToJsonString());
    }

    [Fact]
    public async Task A_bare_closer_track_is_sent_as_length_zero()
    {
        using var server = new Listener(HttpStatusCode.OK, "{\"segments\":[]}");
        byte[] client = Wave(2, 60);

        await new AnalysisBackend(new ServerConfig(server.Endpoint, "jeton")).Transcribe(Recorded(Wave(0, 44), client), store);

        Assert.Equal([0, 0, 0, 0, .. client], server.Received[0].Body);
    }

    [Fact]
    public async Task Nothing_is_sent_without_audio_or_token()
    {
        using var server = new Listener(HttpStatusCode.OK, "{}");
        var call = Recorded(null, Wave(0, 44));

        var noAudio = await Assert.ThrowsAsync<InvalidOperationException>(() => new AnalysisBackend(new ServerConfig(server.Endpoint, "jeton")).Transcribe(call, store));
        var noToken = await Assert.ThrowsAsync<InvalidOperationException>(() => new AnalysisBackend(new ServerConfig(server.Endpoint, " ")).Coach(new JsonObject()));

        Assert.Equal("Aucune piste audio disponible.", noAudio.Message);
        Assert.Contains("jeton", noToken.Message);
        Assert.Empty(server.Received);
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "{\"error\":\"Jeton refusé.\"}", "Jeton refusé.")]
    [InlineData(HttpStatusCode.BadGateway, "<html>panne</html>", "Erreur du serveur (502).")]
    [InlineData(HttpStatusCode.OK, "[1, 2]", "Réponse du serveur illisible.")]
    public async Task Server_failures_reach_the_caller(HttpStatusCode status, string body, string message)
    {
        using var server = new Listener(status, body);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new AnalysisBackend(new ServerConfig(server.Endpoint, "jeton")).Check());

        Assert.Equal(message, error.Message);
        Assert.Equal(("GET", "/health"), (server.Received[0].Method, server.Received[0].Path));
    }
}

using System.Text.Json.Nodes;
using RecorderTelreTro;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecorderTelreTro.Tests;

/// <summary>
/// Points the local app data at a fresh folder for each test, so no test touches the real one.
/// </summary>
public abstract class IsolatedHome : IDisposable
{
    private readonly DirectoryInfo home = Directory.CreateTempSubdirectory("recorder-tests-");

    protected IsolatedHome() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", home.FullName);

    public void Dispose() => home.Delete(true);
}

public sealed class CallStoreTests : IsolatedHome
{
    [Fact]
    public void Load_gives_back_saved_calls_newest_first()
    {
        var store = new CallStore();
        var older = new Call { Platform = "WhatsApp", StartedAt = DateTimeOffset.Now.AddHours(-2), Contact = "Léa", DurationMs = 61_000, Offsets = { ["closer"] = 120, ["client"] = 0 } };
        var newer = new Call { Platform = "Teams", Transcript = new JsonObject { ["segments"] = new JsonArray() } };
        store.Save(older);
        store.Save(newer);

        var calls = new CallStore().Load();

        Assert.Equal([newer.Id, older.Id], calls.Select(call => call.Id));
        var loaded = calls[1];
        Assert.Equal(("WhatsApp", "Léa", 61_000, 120), (loaded.Platform, loaded.Contact, loaded.DurationMs, loaded.Offsets["closer"]));
        Assert.Equal(older.StartedAt, loaded.StartedAt);
        Assert.NotNull(calls[0].Transcript?["segments"]);
    }

    [Fact]
    public void Load_skips_copied_folders_and_malformed_files()
    {
        var store = new CallStore();
        var kept = new Call { Platform = "WhatsApp" };
        var copied = new Call { Platform = "WhatsApp" };
        store.Save(kept);
        store.Save(copied);
        // A copy of a call under another folder name keeps the Id of the original.
        var copy = store.Folder(Guid.NewGuid());
        Directory.CreateDirectory(copy);
        File.Copy(Path.Combine(store.Folder(copied.Id), "appel.json"), Path.Combine(copy, "appel.json"));
        Directory.Delete(store.Folder(copied.Id), true);
        var broken = store.Folder(Guid.NewGuid());
        Directory.CreateDirectory(broken);
        File.WriteAllText(Path.Combine(broken, "appel.json"), "{\"id\": ");

        Assert.Equal([kept.Id], store.Load().Select(call => call.Id));
    }

    [Fact]
    public void HasFile_counts_a_bare_wav_header_as_absent()
    {
        var store = new CallStore();
        string path = Path.Combine(store.Root, "piste.wav");
        Assert.False(CallStore.HasFile(path));
        File.WriteAllBytes(path, new byte[44]);
        Assert.False(CallStore.HasFile(path));
        File.WriteAllBytes(path, new byte[46]);
        Assert.True(CallStore.HasFile(path));
    }

    [Fact]
    public void SaveConfig_keeps_endpoint_and_token()
    {
        new CallStore().SaveConfig(new ServerConfig("https://analyse.example:8443", "secret"));

        Assert.Equal(new ServerConfig("https://analyse.example:8443", "secret"), new CallStore().LoadConfig());
    }

    [Fact]
    public void SaveConfig_refuses_a_bad_address_and_writes_nothing()
    {
        var store = new CallStore();

        Assert.Throws<InvalidOperationException>(() => store.SaveConfig(new ServerConfig("http://analyse.example", "secret")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(store.Root));
        Assert.Equal(new ServerConfig(), store.LoadConfig());
    }

    [Theory]
    [InlineData("https://analyse.example", true)]
    [InlineData("http://127.0.0.1:8765", true)]
    [InlineData("http://analyse.example:8765", false)]
    [InlineData("http://localhost:8765", false)]
    [InlineData("https://analyse.example/v1", false)]
    [InlineData("https://analyse.example/?jeton=1", false)]
    [InlineData("https://moi:secret@analyse.example", false)]
    [InlineData("analyse.example", false)]
    public void Address_takes_https_or_local_http_only(string endpoint, bool accepted)
    {
        var config = new ServerConfig(endpoint);
        if (accepted)
        {
            Assert.Equal(new Uri(endpoint), config.Address());
        }
        else
        {
            Assert.Throws<InvalidOperationException>(() => config.Address());
        }
    }
}

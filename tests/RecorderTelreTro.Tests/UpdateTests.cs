using System.IO;
using System.Security.Cryptography;
using RecorderTelreTro;
using Velopack;
using Velopack.Logging;

namespace RecorderTelreTro.Tests;

public sealed class UpdateTests : IDisposable
{
    private readonly DirectoryInfo packages = Directory.CreateTempSubdirectory("recorder-packages-");
    private readonly byte[] package = RandomNumberGenerator.GetBytes(4096);
    private readonly string key = Convert.ToBase64String(ECDsa.Create().ExportSubjectPublicKeyInfo());

    public void Dispose() => packages.Delete(true);

    private VelopackAsset Asset(string name = "RecorderTelreTro-1.2.0-full.nupkg", long? size = null, string? hash = null)
    {
        File.WriteAllBytes(Path.Combine(packages.FullName, "RecorderTelreTro-1.2.0-full.nupkg"), package);
        return new VelopackAsset
        {
            PackageId = "RecorderTelreTro",
            FileName = name,
            Size = size ?? package.Length,
            SHA256 = hash ?? Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(),
            Type = VelopackAssetType.Full
        };
    }

    [Fact]
    public void VerifyLocal_accepts_only_the_declared_package()
    {
        Assert.True(SignedUpdateSource.VerifyLocal(Asset(), packages.FullName));
        Assert.False(SignedUpdateSource.VerifyLocal(Asset(hash: new string('0', 64)), packages.FullName));
        Assert.False(SignedUpdateSource.VerifyLocal(Asset(size: package.Length + 1), packages.FullName));
        Assert.False(SignedUpdateSource.VerifyLocal(Asset(name: "RecorderTelreTro-x/../../RecorderTelreTro-1.2.0-full.nupkg"), Path.Combine(packages.FullName, "sous")));
        Assert.False(SignedUpdateSource.VerifyLocal(Asset(), null!));
    }

    [Fact]
    public void UpdateConfig_is_read_from_updates_json_beside_the_program()
    {
        string file = Path.Combine(AppContext.BaseDirectory, "updates.json");
        Assert.Null(UpdateConfig.Load());
        File.WriteAllText(file, "{ \"baseUrl\": \"https://mises-a-jour.example/recorder\", \"publicKey\": \"Y2xl\" }");
        try
        {
            Assert.Equal(new UpdateConfig("https://mises-a-jour.example/recorder", "Y2xl"), UpdateConfig.Load());
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Theory]
    [InlineData("http://mises-a-jour.example/recorder")]
    [InlineData("https://moi:secret@mises-a-jour.example/recorder")]
    public void Feed_address_must_be_plain_https(string address)
    {
        Assert.Throws<InvalidDataException>(() => new SignedUpdateSource(new UpdateConfig(address, key)));
    }

    [Fact]
    public async Task GetReleaseFeed_refuses_another_channel()
    {
        var source = new SignedUpdateSource(new UpdateConfig("https://mises-a-jour.example/recorder", key));

        await Assert.ThrowsAsync<InvalidDataException>(() => source.GetReleaseFeed(NullVelopackLogger.Instance, "RecorderTelreTro", "win"));
    }
}

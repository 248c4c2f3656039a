using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using DesktopDataLink.Core.Update;
using DesktopDataLink.Host;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Velopack;
using Velopack.Locators;

namespace DesktopDataLink.Tests;

public class VelopackUpdateChannelTests
{
    [Fact]
    public async Task Finds_downloads_and_refuses_a_release_not_signed_by_the_embedded_key()
    {
        const string id = "DataLinkTest", name = id + "-2.0.0-full.nupkg";
        var dir = Directory.CreateTempSubdirectory().FullName;
        var packages = Directory.CreateDirectory(Path.Combine(dir, "packages")).FullName;
        var nupkg = Path.Combine(dir, name);
        using (var zip = ZipFile.Open(nupkg, ZipArchiveMode.Create))
        using (var nuspec = new StreamWriter(zip.CreateEntry(id + ".nuspec").Open()))
            nuspec.Write($"<?xml version=\"1.0\"?><package><metadata><id>{id}</id><version>2.0.0</version></metadata></package>");
        var bytes = File.ReadAllBytes(nupkg);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var files = new Dictionary<string, byte[]>
        {
            [name] = bytes,
            [name + ".sig"] = Encoding.UTF8.GetBytes(UpdateTests.Sign(key, nupkg, id, "2.0.0")),
            ["releases.test.json"] = Encoding.UTF8.GetBytes($$"""
                {"Assets":[{"PackageId":"{{id}}","Version":"2.0.0","Type":"Full","FileName":"{{name}}",
                "SHA1":"{{Convert.ToHexString(SHA1.HashData(bytes))}}","SHA256":"{{Convert.ToHexString(SHA256.HashData(bytes))}}","Size":{{bytes.Length}}}]}
                """),
        };

        var builder = WebApplication.CreateSlimBuilder();
        await using var feed = builder.Build();
        feed.Urls.Add("http://127.0.0.1:0");
        feed.MapGet("/{file}", (string file) => files.TryGetValue(file, out var f) ? Results.Bytes(f) : Results.NotFound());
        await feed.StartAsync();

        // DataLinkUpdateManager takes no locator, so Velopack falls back to its process-wide one.
        VelopackApp.Build().SetArgs([]).SetAutoApplyOnStartup(false)
            .SetLocator(new TestVelopackLocator(id, "1.0.0", packages)).Run();
        var channel = new VelopackUpdateChannel(
            new UpdatePlanner(new ConnectorUpdateOptions { Enabled = true, FeedUrl = feed.Urls.First(), Channel = "test" }),
            NullLogger<VelopackUpdateChannel>.Instance);

        var update = await channel.CheckForUpdatesAsync(default);
        Assert.Equal(new ConnectorUpdate("2.0.0"), update);
        var refused = await Assert.ThrowsAsync<UpdateSignatureException>(() => channel.StageAsync(update!, default));
        Assert.Contains("not signed by a trusted", refused.Message);
        Assert.False(File.Exists(Path.Combine(packages, name)));
        Directory.Delete(dir, true);
    }
}

/*
 * Tests UpdateFeed.DownloadAsync against a Loopback server that serves 200,000 random bytes and
 * honours a Range header by starting at the requested offset. One test downloads into a folder
 * that does not exist yet and then resumes from a 50,000-byte ".part" file. Both times it checks
 * that only the finished file remains. The other test gives a digest that does not match and
 * expects an InvalidDataException with nothing left in the folder.
 */
using System.Net;
using System.Security.Cryptography;
using Selvedor.Licensing;

namespace Selvedor.Tests;

public class DownloadTests : Fresh
{
    private static readonly byte[] Bytes = RandomNumberGenerator.GetBytes(200_000);

    // Serves Bytes, from the offset a Range header asks for.
    private static readonly Action<HttpListenerContext> Serve = context =>
    {
        // A header of "bytes=50000-" loses its six-character "bytes=" prefix and its trailing
        // dash, leaving "50000". A request with no header gets the whole array.
        var from = context.Request.Headers["Range"] is { } range ? int.Parse(range[6..^1]) : 0;
        if (from > 0) context.Response.StatusCode = (int)HttpStatusCode.PartialContent;
        context.Response.OutputStream.Write(Bytes, from, Bytes.Length - from);
    };

    [Fact]
    public async Task DownloadsIntoANewFolderAndResumesAPart()
    {
        using var server = new Loopback(Serve);
        // The expected digest is the lowercase hex SHA-256 of Bytes, and the size is the full
        // array length.
        var file = new FeedFile(server.Url + "windows/Selvedor-1.2.0.zip", Convert.ToHexStringLower(SHA256.HashData(Bytes)), Bytes.Length);

        var folder = Path.Combine(SupportDir, "downloads");
        var path = await UpdateFeed.DownloadAsync(file, folder);
        Assert.Equal(Path.Combine(folder, "Selvedor-1.2.0.zip"), path);
        Assert.Equal(Bytes, File.ReadAllBytes(path));
        Assert.Equal(new[] { path }, Directory.GetFiles(folder));

        folder = Directory.CreateDirectory(Path.Combine(SupportDir, "resumed")).FullName;
        // This partial file makes DownloadAsync ask for the rest from offset 50,000, which the
        // next assertion reads from the last request.
        File.WriteAllBytes(Path.Combine(folder, "Selvedor-1.2.0.zip.part"), Bytes[..50_000]);
        path = await UpdateFeed.DownloadAsync(file, folder);
        Assert.Equal("bytes=50000-", server.Requests[^1].Headers["Range"]);
        Assert.Equal(Bytes, File.ReadAllBytes(path));
        Assert.Equal(new[] { path }, Directory.GetFiles(folder));
    }

    [Fact]
    public async Task AWrongDigestThrowsAndLeavesNoFile()
    {
        using var server = new Loopback(Serve);
        var file = new FeedFile(server.Url + "Selvedor.zip", new string('0', 64), Bytes.Length);
        var folder = Path.Combine(SupportDir, "downloads");

        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateFeed.DownloadAsync(file, folder));
        // Directory.GetFiles throws on a missing folder, so this also requires the download to
        // have created the folder before the check failed.
        Assert.Empty(Directory.GetFiles(folder));
    }
}

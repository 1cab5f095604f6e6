/*
 * Runs the built client end to end under Mono against a local HTTP stub of the maps service, then
 * checks what it printed, its exit code and the files it saved. StandIn is an xUnit class fixture:
 * one stub process on a free loopback port is shared by every test in ProgramTests and killed on
 * dispose. Run gives each call a fresh temporary working folder and sets http_proxy to the chosen
 * port, so the client's requests reach the stub. The failure test passes a port from FreePort that
 * nothing listens on.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace BingRestClient.Tests;

// Starts the stand-in for the Bing Maps REST service on a free loopback port, and stops it after.
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// Four levels up from the test binaries, e.g. from tests/bin/Debug/net10.0 to the folder
    /// holding stubs and src.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public readonly int Port = FreePort();
    readonly Process process;

    public StandIn()
    {
        process = Process.Start("dotnet", $"\"{Root}/stubs/bin/Debug/net10.0/BingMapsStub.dll\" --urls http://127.0.0.1:{Port}");
        // Polls until the stub accepts a connection, sleeping 100 ms between tries. When tries
        // reaches 200 the filter is false, so the next SocketException escapes the constructor.
        for (var tries = 0; ; tries++)
        {
            try { using var client = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (tries < 200) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Port 0 lets the OS pick an unused port; stopping the listener leaves nothing bound there.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}

public class ProgramTests(StandIn standIn) : IClassFixture<StandIn>
{
    // Runs BingRestClient.exe under Mono in a new working folder, with http_proxy at the port given;
    // returns what it printed, its exit code, and the files it left in that folder.
    static (string Output, int ExitCode, Dictionary<string, byte[]> Files) Run(int proxyPort)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo("mono", $"\"{StandIn.Root}/src/bin/Debug/net48/BingRestClient.exe\"")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
        };
        start.Environment["http_proxy"] = $"http://127.0.0.1:{proxyPort}";
        using var process = Process.Start(start)!;
        // Reading all output before WaitForExit keeps a full pipe from stalling the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        var files = Directory.GetFiles(folder).ToDictionary(file => Path.GetFileName(file), File.ReadAllBytes);
        Directory.Delete(folder, true);
        return (output, process.ExitCode, files);
    }

    [Fact]
    public void LocationLookupPrintsEachManchesterWithItsPoint()
    {
        var (output, _, _) = Run(standIn.Port);

        Assert.Equal(
            "Manchester, Greater Manchester, United Kingdom\n\t53.4808, -2.2426\t\n" +
            "Manchester, NH, United States\n\t42.9956, -71.4548\t\n" +
            "Manchester, CT, United States\n\t41.7759, -72.5215\t\n",
            output);
    }

    [Fact]
    public void RouteMapIsSavedAsOne800By600Png()
    {
        var (_, _, files) = Run(standIn.Port);

        var (name, png) = Assert.Single(files);
        Assert.True(Guid.TryParse(Path.GetFileNameWithoutExtension(name), out _), name);
        Assert.EndsWith(".png", name);
        // Checks the 8-byte PNG signature, then the first chunk type at offset 12; bytes 8 to 11
        // hold its length.
        Assert.Equal("\x89PNG\r\n\x1a\nIHDR", string.Concat(png.Take(8).Concat(png.Skip(12).Take(4)).Select(b => (char)b)));
        // IHDR data begins at 16, with width and height as big-endian ints at 16 and 20.
        Assert.Equal(800, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(600, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    [Fact]
    public void UnreachableServicePrintsAnErrorForEachCallAndSavesNothing()
    {
        var (output, exitCode, files) = Run(StandIn.FreePort());

        // One line for each of the two failed calls.
        Assert.Equal(2, output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Equal(0, exitCode);
        Assert.Empty(files);
    }
}

/*
 * Runs YouTubeUploader against a local YouTubeServer from the YouTubeStandIn namespace, which
 * checks credentials and records uploaded videos. Stand builds the server and a MediaSettings with
 * matching credentials and the server's API address. The tests cover the browser sign-in flow, the
 * upload itself, title and tag limits, and the error messages thrown.
 */
using WpfDash;
using Xunit;
using YouTubeStandIn;

namespace Dash.Tests;

public class YouTubeTests
{
    private static (YouTubeServer, MediaSettings) Stand()
    {
        var yt = new YouTubeServer("cid", "secret", "refresh");
        return (yt, new MediaSettings { YtClientId = "cid", YtClientSecret = "secret", YtRefreshToken = "refresh", YtApiUrl = yt.ApiUrl });
    }

    /// <summary>
    /// Writes the bytes to a randomly named file inside the temp HOME.
    /// </summary>
    private static string TempFile(byte[] data)
    {
        var path = Path.Combine(TestEnv.Home, Path.GetRandomFileName());
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public async Task ConnectAsync_SignsInThroughTheBrowser_AndTheNewRefreshTokenUploads()
    {
        var (yt, s) = Stand();
        using var _ = yt;
        // the browser: the shell opens addresses with xdg-open, so one of our own on PATH follows the consent redirect
        var bin = Directory.CreateDirectory(Path.Combine(TestEnv.Home, "bin-" + Guid.NewGuid().ToString("N"))).FullName;
        var browser = Path.Combine(bin, "xdg-open");
        // The script appends each address it is given to "<script>.log". For loopback addresses it
        // also fetches the address with curl, following redirects, which completes the sign-in.
        File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" >> \"$0.log\"\ncase \"$1\" in http://127.0.0.1:*) curl -sL \"$1\" >/dev/null;; esac\n");
        // Sets rwxr-xr-x so the shell can run the script.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(browser, (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the folder first on PATH makes this script the one that runs, and PATH is
        // restored in finally.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            // An empty Client ID returns an instruction message instead of starting sign-in.
            s.YtClientId = "";
            Assert.StartsWith("enter your Google OAuth Client ID", await YouTubeUploader.ConnectAsync(s));
            (s.YtClientId, s.YtRefreshToken) = ("cid", "");
            // ConnectAsync returns null on success. WaitAsync stops the test hanging if the
            // redirect never arrives.
            Assert.Null(await YouTubeUploader.ConnectAsync(s).WaitAsync(TimeSpan.FromSeconds(30)));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.Single(File.ReadAllLines(browser + ".log"));   // the empty Client ID opened nothing
        // The refresh token was blanked, so this upload only works if ConnectAsync stored the new
        // token in the settings.
        await YouTubeUploader.UploadAsync(s, TempFile([1, 2, 3]), "t", "", [], _ => { });
        Assert.Single(yt.Videos);
    }

    [Fact]
    public async Task UploadAsync_SendsTheFileAsPrivateVideo_AndReturnsItsAddress()
    {
        var (yt, s) = Stand();
        using var _ = yt;
        var data = new byte[300_000];
        // A fixed seed gives the same 300,000 bytes on every run.
        new Random(1).NextBytes(data);
        int last = -1;
        string url = await YouTubeUploader.UploadAsync(s, TempFile(data), "Spa stint", "d", ["iracing"], p => last = p);
        var v = Assert.Single(yt.Videos);
        Assert.Equal("https://youtu.be/" + v.Id, url);
        Assert.Equal(data, v.Data);
        Assert.Equal(("Spa stint", "private"), (v.Title, v.Privacy));
        // The progress callback finishes at 100.
        Assert.Equal(100, last);
    }

    [Fact]
    public async Task UploadAsync_FitsTitleAndTagsIntoYouTubesLimits()
    {
        var (yt, s) = Stand();
        using var _ = yt;
        string[] tags = [new string('a', 300), new string('b', 200), "c"];
        await YouTubeUploader.UploadAsync(s, TempFile([1, 2, 3]), "<Lap> " + new string('x', 150), "", tags, _ => { });
        var v = Assert.Single(yt.Videos);
        // Angle brackets become parentheses and the title is cut to 100 characters: 6 for "(Lap) "
        // plus 94 x's.
        Assert.Equal("(Lap) " + new string('x', 94), v.Title);
        Assert.Equal([tags[0]], v.Tags);   // the first tag past the budget ends the list
    }

    [Fact]
    public async Task UploadAsync_ErrorPaths_ThrowWithTheReason()
    {
        var (yt, s) = Stand();
        using var _ = yt;
        var file = TempFile([1]);
        // A token the server does not accept makes the refresh fail before any upload starts.
        s.YtRefreshToken = "revoked";
        var refused = await Assert.ThrowsAsync<Exception>(() => YouTubeUploader.UploadAsync(s, file, "t", "", [], _ => { }));
        Assert.StartsWith("access token refresh failed", refused.Message);
        s.YtRefreshToken = "refresh";
        // An empty title makes the server reject the upload at init, and no video is stored.
        var init = await Assert.ThrowsAsync<Exception>(() => YouTubeUploader.UploadAsync(s, file, "", "", [], _ => { }));
        Assert.StartsWith("upload init failed (HTTP 400)", init.Message);
        Assert.Empty(yt.Videos);
    }
}

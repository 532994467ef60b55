/*
 * Runs ObsWebSocketClient against a local ObsServer on 127.0.0.1. The tests cover the password
 * handshake, matching replies to requests that run at the same time, event delivery, and
 * disconnection when the server closes. The Disconnected and ObsEvent handlers are attached before
 * connecting so no notice is missed.
 */
using System.Text.Json;
using ObsStudio;
using WpfDash;
using Xunit;

namespace Dash.Tests;

/// <summary>ObsWebSocketClient against the OBS stand-in on 127.0.0.1.</summary>
public class ObsTests
{
    /// <summary>
    /// Fails with a TimeoutException after 10 s instead of letting a missing reply hang the test.
    /// </summary>
    private static async Task<T> Within<T>(Task<T> t) => await t.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task Connects_only_with_the_right_password()
    {
        using var obs = new ObsServer("s3cret");
        using var c = new ObsWebSocketClient();
        var reasons = new List<string>();
        // Each failed connect below reports its reason through Disconnected, so the last entry
        // names the latest failure.
        c.Disconnected += reasons.Add;
        Assert.True(await c.ConnectAsync("127.0.0.1", obs.Port, "s3cret"));
        Assert.True(c.IsConnected);

        Assert.False(await c.ConnectAsync("127.0.0.1", obs.Port, "wrong"));
        Assert.False(c.IsConnected);
        Assert.Contains("wrong password", reasons.Last());

        Assert.False(await c.ConnectAsync("127.0.0.1", obs.Port, ""));
        Assert.Contains("requires a password", reasons.Last());
        // A client that is not connected gets null back instead of an exception.
        Assert.Null(await c.RequestAsync("GetSceneList"));
    }

    [Fact]
    public async Task Each_request_gets_its_own_reply()
    {
        using var obs = new ObsServer();
        using var c = new ObsWebSocketClient();
        Assert.True(await c.ConnectAsync("127.0.0.1", obs.Port, ""));
        var types = new[] { "GetSceneList", "GetRecordStatus", "GetStudioModeEnabled", "GetProfileList", "NoSuchRequest" };
        // All five requests are in flight at once. Each reply still carries its own requestType,
        // and even the unknown type gets an answer with a false result.
        var replies = await Task.WhenAll(types.Select(t => c.RequestAsync(t)));
        for (int i = 0; i < types.Length; i++)
            Assert.Equal(types[i], replies[i]!.Value.GetProperty("requestType").GetString());
        Assert.False(replies[^1]!.Value.GetProperty("requestStatus").GetProperty("result").GetBoolean());
    }

    [Fact]
    public async Task A_state_change_reaches_ObsEvent_and_a_closing_server_disconnects()
    {
        var obs = new ObsServer();
        using var c = new ObsWebSocketClient();
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // the client's events.
        var ev = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var gone = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        c.ObsEvent += (type, data) => { if (type == "CurrentProgramSceneChanged") ev.TrySetResult(data); };
        c.Disconnected += r => gone.TrySetResult(r);
        Assert.True(await c.ConnectAsync("127.0.0.1", obs.Port, ""));
        await c.RequestAsync("SetCurrentProgramScene", new { sceneName = "Race" });
        Assert.Equal("Race", (await Within(ev.Task)).GetProperty("sceneName").GetString());

        // obs is not in a using block so it can be closed partway through, which makes the client
        // raise Disconnected.
        obs.Dispose();
        await Within(gone.Task);
        Assert.False(c.IsConnected);
    }
}

/*
 * Exercises primary-to-backup sync over real loopback TCP. A PromptSyncHost listens on a free
 * port, a PromptSyncClient connects, and events are turned into tasks to await. The tests check
 * that a broadcast arrives field for field, that a late backup gets only the newest snapshot, and
 * that reconnecting keeps the new link. They also check that 40 concurrent large broadcasts all
 * arrive without dropping the backup, and that stopping the host disconnects the client. Each wait
 * is capped by TestPorts.Within, so a lost message fails a test instead of hanging it.
 */
using LorneRia.App.Models;
using LorneRia.App.Services;

namespace LorneRia.App.Tests;

public class SyncTests
{
    private static PrompterSnapshot Snapshot(long revision) => new()
    {
        SourceMachine = "PRIMARY",
        Revision = revision,
        ScriptText = "One.\n\nTwo.",
        CurrentSegmentIndex = 1,
        CurrentSegmentWordIndex = 2,
        RunState = PrompterRunState.Running,
        PromptSpeedWordsPerMinute = 170,
        MirrorOutput = true,
        Branding = new BrandingSettings { AppName = "Studio B" }
    };

    private static TaskCompletionSource<PrompterSnapshot> ReceiveNext(PromptSyncClient client)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // the event.
        var received = new TaskCompletionSource<PrompterSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps only the first snapshot and ignores later ones.
        client.SnapshotReceived += (_, snapshot) => received.TrySetResult(snapshot);
        return received;
    }

    /// <summary>
    /// Takes a subscribe delegate because an event cannot be passed as a value. Only a status
    /// starting with the prefix completes the task.
    /// </summary>
    private static Task<string> NextStatus(Action<EventHandler<string>> subscribe, string prefix)
    {
        var seen = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe((_, status) =>
        {
            if (status.StartsWith(prefix))
            {
                seen.TrySetResult(status);
            }
        });
        return seen.Task;
    }

    [Fact]
    public async Task Broadcast_ReachesAConnectedBackupWithItsFields()
    {
        var port = TestPorts.FreeLoopbackPort();
        using var host = new PromptSyncHost();
        using var client = new PromptSyncClient();
        // Subscribed before StartAsync so the connect status cannot be missed.
        var connected = NextStatus(handler => host.StatusChanged += handler, "Backup connected");
        var received = ReceiveNext(client);

        await host.StartAsync(port);
        await client.ConnectAsync("127.0.0.1", port);
        // Waiting until the host reports the backup ensures the broadcast below has a recipient.
        await TestPorts.Within(connected);
        await host.BroadcastAsync(Snapshot(7));
        var snapshot = await TestPorts.Within(received.Task);

        Assert.Equal(7, snapshot.Revision);
        Assert.Equal("One.\n\nTwo.", snapshot.ScriptText);
        Assert.Equal(1, snapshot.CurrentSegmentIndex);
        Assert.Equal(2, snapshot.CurrentSegmentWordIndex);
        Assert.Equal(PrompterRunState.Running, snapshot.RunState);
        Assert.Equal(170, snapshot.PromptSpeedWordsPerMinute);
        Assert.True(snapshot.MirrorOutput);
        Assert.Equal("Studio B", snapshot.Branding.AppName);
    }

    [Fact]
    public async Task ABackupJoiningLate_ReceivesTheLatestSnapshot()
    {
        var port = TestPorts.FreeLoopbackPort();
        using var host = new PromptSyncHost();
        using var client = new PromptSyncClient();
        var received = ReceiveNext(client);

        await host.StartAsync(port);
        // Revision 2 replaces 1 before any backup exists, so the first snapshot the new client
        // receives is 2.
        await host.BroadcastAsync(Snapshot(1));
        await host.BroadcastAsync(Snapshot(2));
        await client.ConnectAsync("127.0.0.1", port);

        Assert.Equal(2, (await TestPorts.Within(received.Task)).Revision);
    }

    [Fact]
    public async Task ABackupThatConnectsAgain_KeepsItsNewConnection()
    {
        var port = TestPorts.FreeLoopbackPort();
        using var host = new PromptSyncHost();
        using var client = new PromptSyncClient();

        await host.StartAsync(port);
        await client.ConnectAsync("127.0.0.1", port);
        // The pauses give the host time to register each connection before the next step.
        await Task.Delay(200);
        await client.ConnectAsync("127.0.0.1", port);
        await Task.Delay(200);
        // Subscribed after reconnecting, so only a snapshot sent over the current connection
        // counts.
        var received = ReceiveNext(client);
        await host.BroadcastAsync(Snapshot(3));

        Assert.Equal(3, (await TestPorts.Within(received.Task)).Revision);
        Assert.True(client.IsConnected);
    }

    [Fact]
    public async Task BroadcastsFromSeveralThreads_KeepTheBackupAndReachIt()
    {
        var port = TestPorts.FreeLoopbackPort();
        using var host = new PromptSyncHost();
        using var client = new PromptSyncClient();
        var connected = NextStatus(handler => host.StatusChanged += handler, "Backup connected");
        // Completes on a disconnect status, which serves as an early failure signal.
        var dropped = NextStatus(handler => host.StatusChanged += handler, "Backup disconnected");
        var count = 0;
        var all = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.SnapshotReceived += (_, _) =>
        {
            if (Interlocked.Increment(ref count) == 40)
            {
                all.TrySetResult();
            }
        };

        await host.StartAsync(port);
        await client.ConnectAsync("127.0.0.1", port);
        await TestPorts.Within(connected);
        // Forty broadcasts, each with a 100,000-character script, start on pool threads at once,
        // so their sends overlap on the same connection.
        await Task.WhenAll(Enumerable.Range(1, 40).Select(revision => Task.Run(() => host.BroadcastAsync(new PrompterSnapshot { Revision = revision, ScriptText = new string('x', 100_000) }))));
        // Ends on whichever comes first: all 40 received, or a disconnect.
        await TestPorts.Within(Task.WhenAny(all.Task, dropped));

        Assert.False(dropped.IsCompleted);
        Assert.Equal(40, count);
    }

    [Fact]
    public async Task WhenThePrimaryStops_TheBackupDisconnects()
    {
        var port = TestPorts.FreeLoopbackPort();
        using var host = new PromptSyncHost();
        using var client = new PromptSyncClient();
        var disconnected = NextStatus(handler => client.StatusChanged += handler, "Disconnected");

        await host.StartAsync(port);
        await client.ConnectAsync("127.0.0.1", port);
        // Lets the connection settle before the host stops.
        await Task.Delay(200);
        host.Stop();

        Assert.Equal("Disconnected from primary.", await TestPorts.Within(disconnected));
        Assert.False(client.IsConnected);
    }
}

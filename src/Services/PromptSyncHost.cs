/*
 * Publishes prompter snapshots to backups over TCP. StartAsync opens a listener and starts an
 * accept loop that registers each backup's writer under a new Guid. BroadcastAsync sends each
 * snapshot as one JSON line to every registered backup, which matches the line-by-line reading in
 * PromptSyncClient. The last snapshot is kept so that a backup connecting later gets the current
 * state at once. Stop cancels the accept loop, closes the listener and removes every backup.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LorneRia.App.Models;

namespace LorneRia.App.Services;

public sealed class PromptSyncHost : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ConcurrentDictionary<Guid, ConnectedClient> _clients = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private TcpListener? _listener;
    private CancellationTokenSource? _cancellation;
    private PrompterSnapshot? _latestSnapshot;

    public event EventHandler<string>? StatusChanged;

    public bool IsRunning { get; private set; }

    public Task StartAsync(int port, CancellationToken cancellationToken = default)
    {
        Stop();

        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // IPAddress.Any accepts backups on every local network interface.
        _listener = new TcpListener(IPAddress.Any, port);
        _listener.Start();
        IsRunning = true;
        StatusChanged?.Invoke(this, $"Primary sync host listening on port {port}.");
        _ = Task.Run(() => AcceptLoopAsync(_cancellation.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task BroadcastAsync(PrompterSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        // The snapshot is stored even while stopped and Stop never clears it, so after a restart
        // the first backup to connect gets the last snapshot sent.
        _latestSnapshot = snapshot;
        if (!IsRunning)
        {
            return;
        }

        var payload = JsonSerializer.Serialize(snapshot, JsonOptions);
        // Broadcasting to a copy of the client list lets RemoveClient and new accepts change the
        // dictionary during the loop.
        var clients = _clients.ToArray();
        // A backup's writer takes one write at a time, so broadcasts from several threads and
        // from the accept loop wait their turn.
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            foreach (var client in clients)
            {
                try
                {
                    await client.Value.Writer.WriteLineAsync(payload.AsMemory(), cancellationToken);
                    await client.Value.Writer.FlushAsync(cancellationToken);
                }
                catch
                {
                    // A failed write drops only that backup, and the broadcast goes on to the
                    // rest.
                    RemoveClient(client.Key);
                }
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public void Stop()
    {
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _cancellation = null;
        try
        {
            _listener?.Stop();
        }
        catch
        {
        }

        _listener = null;

        // Removing entries while enumerating the Keys of a ConcurrentDictionary does not throw.
        foreach (var id in _clients.Keys)
        {
            RemoveClient(id);
        }

        // The status is only raised when the host was running, so the Stop call at the start of
        // StartAsync stays silent on a first start.
        if (IsRunning)
        {
            StatusChanged?.Invoke(this, "Primary sync host stopped.");
        }

        IsRunning = false;
    }

    public void Dispose()
    {
        Stop();
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _listener is not null)
        {
            try
            {
                // Stop cancels the token, which makes this accept throw OperationCanceledException
                // and end the loop.
                var accepted = await _listener.AcceptTcpClientAsync(cancellationToken);
                var clientId = Guid.NewGuid();
                var stream = accepted.GetStream();
                var writer = new StreamWriter(stream)
                {
                    AutoFlush = true
                };

                _clients[clientId] = new ConnectedClient(accepted, writer);
                StatusChanged?.Invoke(this, $"Backup connected. Active backups: {_clients.Count}.");

                if (_latestSnapshot is not null)
                {
                    // The stored snapshot goes to every connected backup, the new one included,
                    // not only to the newcomer.
                    await BroadcastAsync(_latestSnapshot, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke(this, $"Sync host error: {ex.Message}");
                // The pause keeps repeated accept errors from spinning. It ignores cancellation,
                // so after Stop the loop exits on its next condition check.
                await Task.Delay(500, CancellationToken.None);
            }
        }
    }

    private void RemoveClient(Guid clientId)
    {
        if (_clients.TryRemove(clientId, out var client))
        {
            try
            {
                client.Writer.Dispose();
                client.TcpClient.Dispose();
            }
            catch
            {
            }

            // The count is read after the removal, so it already excludes this backup.
            StatusChanged?.Invoke(this, $"Backup disconnected. Active backups: {_clients.Count}.");
        }
    }

    private sealed record ConnectedClient(TcpClient TcpClient, StreamWriter Writer);
}

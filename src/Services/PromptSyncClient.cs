using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using LorneRia.App.Models;

namespace LorneRia.App.Services;

/// <summary>
/// Backup side. It reads newline-delimited JSON snapshots from the primary and raises one event per
/// snapshot.
/// </summary>
public sealed class PromptSyncClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private TcpClient? _client;
    private CancellationTokenSource? _cancellation;
    private readonly object _gate = new();

    public event EventHandler<PrompterSnapshot>? SnapshotReceived;
    public event EventHandler<string>? StatusChanged;

    public bool IsConnected => _client?.Connected == true;

    public async Task ConnectAsync(string host, int port, CancellationToken cancellationToken = default)
    {
        // Any earlier connection is torn down before a new one is opened.
        Disconnect();

        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _client = new TcpClient();
        await _client.ConnectAsync(host, port, _cancellation.Token);
        StatusChanged?.Invoke(this, $"Connected to primary at {host}:{port}.");
        _ = Task.Run(() => ReceiveLoopAsync(_client!, _cancellation.Token), CancellationToken.None);
    }

    /// <summary>
    /// The connection is taken under a lock, so when the user and an ending receive loop disconnect
    /// at once, only one of them cancels and closes it. A receive loop passes its own client and
    /// leaves a newer connection open.
    /// </summary>
    public void Disconnect(TcpClient? onlyClient = null)
    {
        CancellationTokenSource? cancellation;
        TcpClient? client;
        lock (_gate)
        {
            if (onlyClient is not null && !ReferenceEquals(_client, onlyClient))
            {
                return;
            }

            cancellation = _cancellation;
            client = _client;
            _cancellation = null;
            _client = null;
        }

        cancellation?.Cancel();
        cancellation?.Dispose();

        try
        {
            client?.Close();
            client?.Dispose();
        }
        catch
        {
        }

        if (client is not null)
        {
            StatusChanged?.Invoke(this, "Disconnected from primary.");
        }
    }

    public void Dispose()
    {
        Disconnect();
    }

    private async Task ReceiveLoopAsync(TcpClient client, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = client.GetStream();
            using var reader = new StreamReader(stream);
            while (!cancellationToken.IsCancellationRequested)
            {
                // A null line means the primary closed the stream.
                var line = await reader.ReadLineAsync(cancellationToken);
                if (line is null)
                {
                    break;
                }

                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Uses the same Web defaults as the host. Malformed JSON throws and ends the loop
                // through the general catch.
                var snapshot = JsonSerializer.Deserialize<PrompterSnapshot>(line, JsonOptions);
                if (snapshot is not null)
                {
                    SnapshotReceived?.Invoke(this, snapshot);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, $"Backup sync error: {ex.Message}");
        }
        finally
        {
            // Every exit from the loop, including an error or the primary closing, ends the
            // connection and reports it, unless a newer connection has already replaced it.
            Disconnect(client);
        }
    }
}

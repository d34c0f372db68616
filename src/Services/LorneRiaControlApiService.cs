using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace LorneRia.App.Services;

/// <summary>
/// Local HTTP control API on localhost: GET /api/state gives the app state, and POST /api/command
/// takes {"action", "text", "wpm", "steps"} and hands it to the app. Requests are served one at a
/// time, in the order they arrive.
/// </summary>
public sealed class LorneRiaControlApiService : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly Func<object> _stateProvider;
    private readonly Func<ControlApiCommand, ControlApiResult> _commandHandler;

    public LorneRiaControlApiService(
        int port,
        Func<object> stateProvider,
        Func<ControlApiCommand, ControlApiResult> commandHandler)
    {
        Endpoint = $"http://localhost:{port}/";
        _stateProvider = stateProvider;
        _commandHandler = commandHandler;
        _listener.Prefixes.Add(Endpoint);
    }

    public event EventHandler<string>? StatusChanged;

    public string Endpoint { get; }

    /// <summary>
    /// A port that cannot be taken is reported, not thrown, so the app runs on without the API.
    /// </summary>
    public void Start()
    {
        try
        {
            _listener.Start();
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, $"Local API unavailable on {Endpoint}: {ex.Message}");
            return;
        }

        _ = Task.Run(ServeAsync);
        StatusChanged?.Invoke(this, $"Local API listening on {Endpoint}");
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                // Dispose closed the listener.
                return;
            }

            await HandleAsync(context);
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        int status;
        ControlApiResult result;
        try
        {
            (status, result) = (context.Request.HttpMethod, context.Request.Url?.AbsolutePath) switch
            {
                ("GET", "/api/state") => (200, new ControlApiResult(true, null, _stateProvider())),
                ("POST", "/api/command") => ExecuteCommand(await ReadBodyAsync(context.Request)),
                _ => (404, new ControlApiResult(false, "Not found.", null))
            };
        }
        catch (Exception ex)
        {
            (status, result) = (500, new ControlApiResult(false, ex.Message, null));
        }

        try
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(result, JsonOptions);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
        catch (Exception)
        {
            // The caller went away before the answer was written.
        }
    }

    /// <summary>
    /// A body that is not JSON, or names no action, is refused before the app sees it. The app's
    /// own refusals come back as 400 with its error and state.
    /// </summary>
    private (int Status, ControlApiResult Result) ExecuteCommand(string body)
    {
        ControlApiCommand? command;
        try
        {
            command = JsonSerializer.Deserialize<ControlApiCommand>(body, JsonOptions);
        }
        catch (JsonException ex)
        {
            return (400, new ControlApiResult(false, "The body is not a JSON command: " + ex.Message, null));
        }

        if (command is null || string.IsNullOrWhiteSpace(command.Action))
        {
            return (400, new ControlApiResult(false, "action is required.", null));
        }

        var result = _commandHandler(command);
        return (result.Ok ? 200 : 400, result);
    }

    private static async Task<string> ReadBodyAsync(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }
}

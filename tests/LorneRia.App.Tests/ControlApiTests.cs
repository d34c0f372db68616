/*
 * Runs the local control API on a free loopback port against a fake app. The state provider
 * returns a fixed object, and the command handler records every command and accepts only "next".
 * Each test calls the service over HttpClient and parses the JSON reply, checking its ok, state
 * and error fields and the status code for accepted, refused, malformed and unrouted requests.
 * Another case checks that a second service on a taken port reports the clash as a status. xUnit
 * creates a new instance per test, so each test gets its own service and port.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using LorneRia.App.Services;

namespace LorneRia.App.Tests;

public sealed class ControlApiTests : IDisposable
{
    private readonly List<ControlApiCommand> _handled = new();
    private readonly LorneRiaControlApiService _service;
    private readonly HttpClient _http = new();

    public ControlApiTests()
    {
        _service = new LorneRiaControlApiService(
            TestPorts.FreeLoopbackPort(),
            () => new { runState = "Idle", segmentCount = 3 },
            command =>
            {
                _handled.Add(command);
                // Any action other than next is refused, which the service returns as a 400
                // carrying the handler's message.
                return command.Action == "next"
                    ? new ControlApiResult(true, null, new { currentSegmentIndex = 2 })
                    : new ControlApiResult(false, "Unknown action.", null);
            });
        _service.Start();
        // The relative paths used below resolve against the service's Endpoint.
        _http.BaseAddress = new Uri(_service.Endpoint);
    }

    public void Dispose()
    {
        _http.Dispose();
        _service.Dispose();
    }

    private Task<HttpResponseMessage> PostCommand(string body) =>
        _http.PostAsync("api/command", new StringContent(body, Encoding.UTF8, "application/json"));

    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task GetState_ReturnsTheProvidersState()
    {
        var response = await _http.GetAsync("api/state");
        var json = await Json(response);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.Equal("Idle", json.GetProperty("state").GetProperty("runState").GetString());
        Assert.Equal(3, json.GetProperty("state").GetProperty("segmentCount").GetInt32());
    }

    [Fact]
    public async Task PostCommand_HandsTheWireFieldsToTheAppAndReturnsItsResult()
    {
        var accepted = await PostCommand("""{"action":"next","steps":2,"wpm":150,"text":"Hello."}""");
        var refused = await PostCommand("""{"action":"jump"}""");

        Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
        Assert.Equal(2, (await Json(accepted)).GetProperty("state").GetProperty("currentSegmentIndex").GetInt32());
        // The wire fields action, text, wpm and steps arrive as the command's fields in that
        // order, compared by record equality.
        Assert.Equal(new ControlApiCommand("next", "Hello.", 150, 2), _handled[0]);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("Unknown action.", (await Json(refused)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task PostCommand_RefusesABodyThatIsNotACommand_WithoutCallingTheApp()
    {
        // Text that is not JSON, and JSON without an action, are both refused before the handler
        // runs.
        var malformed = await PostCommand("next please");
        var withoutAction = await PostCommand("""{"steps":2}""");

        Assert.Equal(HttpStatusCode.BadRequest, malformed.StatusCode);
        Assert.False((await Json(malformed)).GetProperty("ok").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, withoutAction.StatusCode);
        Assert.Empty(_handled);
    }

    [Fact]
    public async Task OtherPathsAndMethods_AreNotFound()
    {
        // A GET on the command path and an unknown path both give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("api/command")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("index.html")).StatusCode);
    }

    [Fact]
    public void Start_OnAPortInUse_ReportsItInsteadOfThrowing()
    {
        // Reuses the port of the first service, which is still listening, to force the clash.
        var port = new Uri(_service.Endpoint).Port;
        using var second = new LorneRiaControlApiService(port, () => new { }, _ => new ControlApiResult(true, null, null));
        var statuses = new List<string>();
        second.StatusChanged += (_, status) => statuses.Add(status);

        second.Start();

        // Assert.Single also proves that exactly one status was raised.
        Assert.StartsWith($"Local API unavailable on {second.Endpoint}", Assert.Single(statuses));
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorneRia.App.Services;

/// <summary>
/// Result returned by the app control callback.
/// </summary>
/// <param name="Ok">Whether the app accepted the control command.</param>
/// <param name="Error">Optional app error message.</param>
/// <param name="State">Optional app state payload returned to the control plane.</param>
public sealed record ControlApiResult(bool Ok, string? Error, object? State);

/// <summary>
/// Control API command sent to the app.
/// </summary>
/// <param name="Action">Control action name.</param>
/// <param name="ScriptText">Optional script text.</param>
/// <param name="SpeedWordsPerMinute">Optional speed value in words per minute.</param>
/// <param name="Steps">Optional step count.</param>
public sealed record ControlApiCommand(
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("text")] string? ScriptText,
    [property: JsonPropertyName("wpm")] double? SpeedWordsPerMinute,
    [property: JsonPropertyName("steps")] int? Steps);

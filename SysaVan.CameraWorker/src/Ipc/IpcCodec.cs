/*
 * Turns IpcMessage records into UTF-8 JSON and turns one received text line back into the concrete
 * record named by its "type" property. Encode writes with web defaults (camelCase names) and drops
 * null properties. Decode parses the line once into a JsonDocument, reads the discriminator, looks
 * it up in the table of wire names, then deserialises that same root element into the mapped
 * record type. Outcomes come back as IpcDecodeResult, so a caller branches on Status rather than
 * catching JSON exceptions, and both directions share one options instance, so written and read
 * property names agree.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysaVan.CameraWorker.Ipc;

/// <summary>
/// Encodes outbound messages and decodes inbound lines. Decoding never throws on bad input: a line
/// with an unrecognised type and a line that doesn't parse are both reported as results.
/// </summary>
public static class IpcCodec
{
    // The JsonPropertyOrder attributes on IpcMessage are what put "type" first in every encoded message.
    private static readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Commands and events share this one table, so either end can decode with it. Lookup is
    /// ordinal and case-sensitive: "Hello" comes back as UnknownType. A new message type needs an
    /// entry here, or its lines decode as UnknownType.
    /// </summary>
    private static readonly Dictionary<string, Type> _messageTypes = new(StringComparer.Ordinal)
    {
        ["hello"] = typeof(HelloCommand),
        ["listCameras"] = typeof(ListCamerasCommand),
        ["connect"] = typeof(ConnectCommand),
        ["disconnect"] = typeof(DisconnectCommand),
        ["startLiveView"] = typeof(StartLiveViewCommand),
        ["stopLiveView"] = typeof(StopLiveViewCommand),
        ["focus"] = typeof(FocusCommand),
        ["capture"] = typeof(CaptureCommand),
        ["burst"] = typeof(BurstCommand),
        ["getProperties"] = typeof(GetPropertiesCommand),
        ["setProperty"] = typeof(SetPropertyCommand),
        ["ping"] = typeof(PingCommand),
        ["getEvfCaps"] = typeof(GetEvfCapsCommand),
        ["setEvfZoom"] = typeof(SetEvfZoomCommand),
        ["setEvfZoomPosition"] = typeof(SetEvfZoomPositionCommand),
        ["getEvfState"] = typeof(GetEvfStateCommand),

        ["helloAck"] = typeof(HelloAckEvent),
        ["cameraList"] = typeof(CameraListEvent),
        ["connected"] = typeof(ConnectedEvent),
        ["disconnected"] = typeof(DisconnectedEvent),
        ["liveViewStarted"] = typeof(LiveViewStartedEvent),
        ["captureComplete"] = typeof(CaptureCompleteEvent),
        ["captureFailed"] = typeof(CaptureFailedEvent),
        ["burstComplete"] = typeof(BurstCompleteEvent),
        ["properties"] = typeof(PropertiesEvent),
        ["warning"] = typeof(WarningEvent),
        ["error"] = typeof(ErrorEvent),
        ["pong"] = typeof(PongEvent),
        ["evfCaps"] = typeof(EvfCapsEvent),
        ["evfState"] = typeof(EvfStateEvent),
        ["shutterPressed"] = typeof(ShutterPressedEvent),

        ["prepareMovie"] = typeof(PrepareMovieCommand),
        ["record"] = typeof(RecordCommand),
        ["stopRecord"] = typeof(StopRecordCommand),
        ["endMovie"] = typeof(EndMovieCommand),

        ["movieState"] = typeof(MovieStateEvent),
        ["movieReady"] = typeof(MovieReadyEvent),
        ["recordStarted"] = typeof(RecordStartedEvent),
        ["clipReady"] = typeof(ClipReadyEvent),
        ["recordFailed"] = typeof(RecordFailedEvent),
    };

    /// <summary>
    /// The result has no trailing newline; IpcLineWriter appends it and enforces the line limit.
    /// </summary>
    public static byte[] Encode(IpcMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Serialised as the runtime type, not the declared base - otherwise only the base record's
        // properties would be written.
        return JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), _options);
    }

    /// <summary>
    /// Takes one line without its terminator, as IpcLineReader hands it out.
    /// </summary>
    public static IpcDecodeResult Decode(string line)
    {
        ArgumentNullException.ThrowIfNull(line);

        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;

            // Arrays, scalars, objects without "type", and a non-string type such as {"type":5}
            // all end up here.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("type", out var discriminator)
                || discriminator.ValueKind != JsonValueKind.String)
            {
                return IpcDecodeResult.Malformed("no type");
            }

            // The fallback only satisfies the nullable annotation, because the kind was checked to
            // be String above.
            var typeName = discriminator.GetString() ?? string.Empty;

            if (!_messageTypes.TryGetValue(typeName, out var declaredType))
                return IpcDecodeResult.Unknown(typeName);

            // A payload property of the wrong JSON kind, e.g. a string where a number is expected,
            // throws JsonException and is reported by the catch below, not here.
            if (JsonSerializer.Deserialize(root, declaredType, _options) is not IpcMessage message)
                return IpcDecodeResult.Malformed($"empty {typeName}");

            return IpcDecodeResult.Decoded(message);
        }
        catch (JsonException ex)
        {
            // Covers truncated JSON and trailing text as well as conversion failures; the
            // exception text becomes Error and TypeName stays null.
            return IpcDecodeResult.Malformed(ex.Message);
        }
    }
}

// Stand-in for the licence server: it ALWAYS REFUSES. Every activation, validation, run
// validation and trial request is answered with a refusal in the JSON form that
// src/Helpers/ActivationApi.cs reads; nothing is ever activated or allowed.
// Usage: dotnet run --project stubs/LicenseServer [port]   (default port 5080, loopback only)
using System.Net;
using System.Text.Json;

int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
var prefix = $"http://127.0.0.1:{port}/";

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Licence server stand-in (refuses everything) listening on {prefix}");

while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        Handle(context);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath}: {ex.Message}");
        context.Response.Abort();
    }
}

static void Handle(HttpListenerContext context)
{
    var request = context.Request;
    var path = request.Url?.AbsolutePath ?? "";

    var (status, reply) = Refusal(path);
    Console.WriteLine($"{request.HttpMethod} {path} -> {status}");

    var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

// The field names are those of ActivationApiResponse, ValidateApiResponse,
// RunLicenseValidationApiResponse and TrialApiResponse. 403 with ok=false is a definite refusal:
// a 429 or 5xx would read as "server unavailable" instead.
static (int Status, Dictionary<string, object> Reply) Refusal(string path)
{
    var now = DateTime.UtcNow;

    return path switch
    {
        "/api/license/activate" => (403, new()
        {
            ["ok"] = false,
            ["action"] = "refused",
            ["error"] = "activation_refused",
            ["message"] = "Activation refused: this licence server is a stand-in that refuses every request.",
            ["serverTimeUtc"] = now
        }),
        "/api/license/validate" => (403, new()
        {
            ["ok"] = false,
            ["isValid"] = false,
            ["reason"] = "refused",
            ["serverTimeUtc"] = now
        }),
        "/api/license/run-validate" => (403, new()
        {
            ["ok"] = false,
            ["isValid"] = false,
            ["reason"] = "refused",
            ["message"] = "License validation refused: this licence server is a stand-in that refuses every request.",
            ["serverTimeUtc"] = now
        }),
        "/api/trial/start" => (403, new()
        {
            ["ok"] = false,
            ["isAllowed"] = false,
            ["action"] = "refused",
            ["reason"] = "blocked",
            ["serverTimeUtc"] = now
        }),
        "/api/trial/validate" => (403, new()
        {
            ["ok"] = false,
            ["isValid"] = false,
            ["action"] = "refused",
            ["reason"] = "blocked",
            ["serverTimeUtc"] = now
        }),
        _ => (403, new() { ["ok"] = false, ["error"] = "refused", ["serverTimeUtc"] = now })
    };
}

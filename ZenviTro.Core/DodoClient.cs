/*
 * Sends license activation, deactivation and validation requests as JSON POSTs to paths under a
 * base URI, all through one private Post helper. Post links the caller's cancellation token to a
 * 20-second timeout and throws LicenseRequestException on a non-success status. It then parses the
 * body into a JsonDocument, which each caller disposes. Activate reads two ids from the reply,
 * Validate reads one flag, and Deactivate ignores the body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZenviTro.Core;

public sealed record ActivationReply(string Id, string ProductId);

public sealed class LicenseRequestException : Exception
{
    public LicenseRequestException(HttpStatusCode status)
    {
        Status = status;
    }

    public HttpStatusCode Status { get; }
}

public sealed class DodoClient : ILicenseClient
{
    /// <summary>
    /// Web defaults write property names in camelCase, so LicenseKey is sent as licenseKey.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public DodoClient(HttpClient http, Uri api)
    {
        this.http = http;
        this.api = api;
    }

    public async Task<ActivationReply> Activate(
        string key,
        string device,
        CancellationToken cancellation)
    {
        using var root = await Post(
            "ag$RNtRZ9_9paymentsINtCs99_1yiktcjJ185_INtNtCs99_7mreplay8dodoappE4MainE27activate_with_zenvitro_key0EBI_",
            new { LicenseKey = key, DeviceId = device },
            cancellation);

        var element = root.RootElement;

        // GetProperty throws KeyNotFoundException when a field is absent, before the blank check
        // below is reached.
        var id = element.GetProperty("id").GetString();

        var product = element
            .GetProperty("product")
            .GetProperty("id")
            .GetString();

        // This catches fields that are present but null, empty or whitespace.
        if (string.IsNullOrWhiteSpace(id)
            || string.IsNullOrWhiteSpace(product))
        {
            throw new InvalidDataException(
                "dodo response missed activation fields");
        }

        return new ActivationReply(id, product);
    }

    public async Task Deactivate(
        string key,
        string instance,
        CancellationToken cancellation)
    {
        using var document = await Post(
            "ag$RNtRZ9_9paymentsINtCs99_1yiktcjJ185_INtNtCs99_7mreplay8dodoappE4MainE29deactivate_with_zenvitro_key0EBH_",
            new { LicenseKey = key, LicenseKeyInstanceId = instance },
            cancellation);
    }

    public async Task<bool> Validate(
        string key,
        string instance,
        CancellationToken cancellation)
    {
        using var root = await Post(
            "ag$RNtRZ9_9paymentsINtCs99_1yiktcjJ185_INtNtCs99_7mreplay8dodoappE4MainE26validate_zenvitro_key_with0EBG_",
            new { LicenseKey = key, LicenseKeyInstanceId = instance },
            cancellation);

        // Only a JSON true counts, so a missing field, the string "true" or the number 1 all give
        // false.
        return root.RootElement
                    .TryGetProperty("valid", out var v)
            && v.ValueKind == JsonValueKind.True;
    }

    async Task<JsonDocument> Post(
        string endpoint,
        object payload,
        CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource
            .CreateLinkedTokenSource(cancellation);
        // The timeout covers both the send and the body read, and either token firing cancels the
        // request.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));

        using var response = await http.PostAsJsonAsync(
            new Uri(api, endpoint),
            payload,
            JsonOptions,
            timeout.Token);

        if (!response.IsSuccessStatusCode)
        {
            throw new LicenseRequestException(response.StatusCode);
        }

        var body = await response
            .Content.ReadAsByteArrayAsync(timeout.Token);

        // The whole body is already read at this point, so this limit bounds parsing rather than
        // the download.
        if (body.Length > 256 * 1024)
        {
            throw new InvalidDataException("dodo response exceeds 256 KiB");
        }

        // An empty body parses as an empty object, so Deactivate succeeds and Validate returns
        // false.
        return JsonDocument.Parse(body.Length == 0 ? "{}"u8.ToArray() : body);
    }

    HttpClient http;
    Uri api;
}

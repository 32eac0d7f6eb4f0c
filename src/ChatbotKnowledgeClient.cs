/*
 * Wraps the ChatBot knowledge-file integration endpoints in typed async calls that act on behalf
 * of an end user. Every public method builds its request through CreateRequest, sends it with the
 * injected HttpClient, and passes the response to EnsureSuccessAsync, which turns any non-success
 * status into an HttpRequestException. It then deserializes the body with the shared JsonOptions.
 * Lookups by id check for 404 first and return null instead of throwing. Upload, retry, resolve
 * and batch calls throw InvalidOperationException when the body deserializes to null, while the
 * two list calls return an empty list instead.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using MiriMex.Chatbot.Contracts;

namespace MiriMex.Chatbot.Client;

/// <summary>
/// Calls ChatBot <c>/api/integration/knowledge-files</c> with the end-user JWT and <c>UnitId</c> header.
/// </summary>
public class ChatbotKnowledgeClient : IChatbotKnowledgeClient
{
    /// <summary>
    /// Serializes request bodies with camelCase property names and reads responses
    /// case-insensitively, so a response is matched whether the server sends "fileId" or "FileId".
    /// </summary>
    internal static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Shared by every call. The constructor may overwrite its BaseAddress, and all request URLs
    /// below are relative to it.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ChatbotClientOptions _options;

    public ChatbotKnowledgeClient(HttpClient httpClient, Microsoft.Extensions.Options.IOptions<ChatbotClientOptions> options)
    {
        _httpClient = httpClient;
        _options = options.Value;
        // A blank ChatbotApiUrl leaves the client's existing BaseAddress untouched. The trailing
        // slash keeps the configured path when relative URLs are resolved against it.
        if (!string.IsNullOrWhiteSpace(_options.ChatbotApiUrl))
            _httpClient.BaseAddress = new Uri(EnsureTrailingSlash(_options.ChatbotApiUrl));
    }

    /// <summary>
    /// Sends the file as multipart form data under the field name "file", plus optional
    /// "sourceModule" and "externalDocumentId" text fields. The stream is read from its current
    /// position when the request is sent, so it must stay readable until this call completes.
    /// </summary>
    public async Task<KnowledgeFileResponse> UploadAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        Stream fileStream,
        string fileName,
        UploadKnowledgeFileOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        using var content = new MultipartFormDataContent();
        var fileContent = new StreamContent(fileStream);
        // Without a MimeType, the file part is sent with no Content-Type header of its own.
        if (!string.IsNullOrWhiteSpace(options?.MimeType))
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(options.MimeType);
        content.Add(fileContent, "file", fileName);

        if (!string.IsNullOrWhiteSpace(options?.SourceModule))
            content.Add(new StringContent(options.SourceModule), "sourceModule");
        if (!string.IsNullOrWhiteSpace(options?.ExternalDocumentId))
            content.Add(new StringContent(options.ExternalDocumentId), "externalDocumentId");

        // The unit id travels twice: in the query string and in the UnitId header added by
        // CreateRequest.
        using var request = CreateRequest(HttpMethod.Post, $"api/integration/knowledge-files?unitId={unitId}&chatbotId={chatbotId}", userBearerToken, unitId);
        request.Content = content;
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<KnowledgeFileResponse>(JsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("Empty response from ChatBot upload API.");
    }

    public async Task<IReadOnlyList<KnowledgeFileResponse>> ListAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        CancellationToken cancellationToken = default)
    {
        // The resulting list is filtered to one unit and one chatbot through the query string.
        using var request = CreateRequest(HttpMethod.Get, $"api/integration/knowledge-files?unitId={unitId}&chatbotId={chatbotId}", userBearerToken, unitId);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<KnowledgeFileResponse>>(JsonOptions, cancellationToken)
               ?? new List<KnowledgeFileResponse>();
    }

    public async Task<IntegrationJobStatusResponse> UploadBatchAsync(
        string userBearerToken,
        BatchUploadKnowledgeFilesRequest requestBody,
        CancellationToken cancellationToken = default)
    {
        // The unit comes from the request body, which is also serialized as JSON with JsonOptions.
        using var request = CreateRequest(HttpMethod.Post, "api/integration/knowledge-files/batch", userBearerToken, requestBody.UnitId);
        request.Content = JsonContent.Create(requestBody, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<IntegrationJobStatusResponse>(JsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("Empty response from ChatBot batch upload API.");
    }

    /// <summary>
    /// Returns null for a 404. Any other failure throws, and a body that deserializes to null also
    /// yields null.
    /// </summary>
    public async Task<KnowledgeFileResponse?> GetStatusAsync(
        string userBearerToken,
        int unitId,
        long fileId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/integration/knowledge-files/{fileId}?unitId={unitId}", userBearerToken, unitId);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // Checked before EnsureSuccessAsync, so a missing file is not treated as an error.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<KnowledgeFileResponse>(JsonOptions, cancellationToken);
    }

    public async Task<KnowledgeFileResponse> RetrySyncAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        long fileId,
        CancellationToken cancellationToken = default)
    {
        // Sends a POST to the file's sync sub-resource with no body. Only the path and query
        // identify what to retry.
        using var request = CreateRequest(HttpMethod.Post, $"api/integration/knowledge-files/{fileId}/sync?unitId={unitId}&chatbotId={chatbotId}", userBearerToken, unitId);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<KnowledgeFileResponse>(JsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("Empty response from ChatBot retry-sync API.");
    }

    public async Task<IntegrationJobStatusResponse?> GetJobStatusAsync(
        string userBearerToken,
        int unitId,
        Guid jobId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/integration/knowledge-files/jobs/{jobId}?unitId={unitId}", userBearerToken, unitId);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // A 404 means the job is unknown and yields null. Other failures throw.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<IntegrationJobStatusResponse>(JsonOptions, cancellationToken);
    }

    public async Task DeleteByFileIdAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        long fileId,
        string? sourceModule = null,
        CancellationToken cancellationToken = default)
    {
        // The optional filter is trimmed and URL-escaped before it is appended. For example, " hr
        // docs " becomes "&sourceModule=hr%20docs", and a blank value adds nothing to the query.
        var q = string.IsNullOrWhiteSpace(sourceModule)
            ? string.Empty
            : "&sourceModule=" + Uri.EscapeDataString(sourceModule.Trim());
        using var request =
            CreateRequest(HttpMethod.Delete, $"api/integration/knowledge-files/{fileId}?unitId={unitId}&chatbotId={chatbotId}{q}", userBearerToken, unitId);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DeleteByExternalRefAsync(
        string userBearerToken,
        DeleteKnowledgeFileRequest body,
        CancellationToken cancellationToken = default)
    {
        // Sends a DELETE with a JSON body, because the file is identified by the fields of
        // DeleteKnowledgeFileRequest rather than by a path id.
        using var request = CreateRequest(HttpMethod.Delete, "api/integration/knowledge-files", userBearerToken, body.UnitId);
        request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<UnitChatbotResponse> ResolveChatbotForUnitAsync(
        string userBearerToken,
        int unitId,
        CancellationToken cancellationToken = default)
    {
        // Returns a single chatbot for the unit and throws if the response deserializes to null.
        using var request = CreateRequest(
            HttpMethod.Get,
            $"api/integration/knowledge-files/chatbot?unitId={unitId}",
            userBearerToken,
            unitId);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<UnitChatbotResponse>(JsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("Empty response from ChatBot resolve-chatbot API.");
    }

    public async Task<IReadOnlyList<UnitChatbotResponse>> ListChatbotsForUnitAsync(
        string userBearerToken,
        int unitId,
        bool activeOnly = false,
        CancellationToken cancellationToken = default)
    {
        // When activeOnly is false, the parameter is left out entirely instead of being sent as
        // "false".
        var q = activeOnly ? "&activeOnly=true" : string.Empty;
        using var request = CreateRequest(
            HttpMethod.Get,
            $"api/integration/knowledge-files/chatbots?unitId={unitId}{q}",
            userBearerToken,
            unitId);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<UnitChatbotResponse>>(JsonOptions, cancellationToken)
               ?? new List<UnitChatbotResponse>();
    }

    public async Task<UnitChatbotResponse?> GetChatbotByIdAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(
            HttpMethod.Get,
            $"api/integration/knowledge-files/chatbot/{chatbotId}?unitId={unitId}",
            userBearerToken,
            unitId);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // Only 404 maps to null. Other error statuses still reach EnsureSuccessAsync and throw.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<UnitChatbotResponse>(JsonOptions, cancellationToken);
    }

    /// <summary>
    /// Attaches the normalized bearer token and a UnitId header. TryAddWithoutValidation adds the
    /// custom header without HttpClient's header-format checks.
    /// </summary>
    internal static HttpRequestMessage CreateRequest(HttpMethod method, string relativeUrl, string userBearerToken, int unitId)
    {
        var req = new HttpRequestMessage(method, relativeUrl);
        var token = NormalizeBearerToken(userBearerToken);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.TryAddWithoutValidation("UnitId", unitId.ToString());
        return req;
    }

    /// <summary>
    /// Accepts a token with or without a leading "Bearer " in any case and trims whitespace. For
    /// example, "bearer abc " becomes "abc" and " abc" becomes "abc". A null or blank input throws
    /// ArgumentException before any request is sent.
    /// </summary>
    private static string NormalizeBearerToken(string userBearerToken)
    {
        if (string.IsNullOrWhiteSpace(userBearerToken))
            throw new ArgumentException("Bearer token is required.", nameof(userBearerToken));

        const string prefix = "Bearer ";
        return userBearerToken.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? userBearerToken[prefix.Length..].Trim()
            : userBearerToken.Trim();
    }

    /// <summary>
    /// On failure, prefers the JSON "message" field as the exception text and otherwise falls back
    /// to the raw body. Only when both are blank does it build a status line, such as "ChatBot API
    /// returned 500 Internal Server Error.". The status code is kept on the exception so callers
    /// can branch on it.
    /// </summary>
    internal static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // If the body is {"message":""}, the extracted message is null, so the whole raw JSON text
        // becomes the detail.
        var detail = TryExtractApiMessage(body) ?? body;
        throw new HttpRequestException(
            string.IsNullOrWhiteSpace(detail)
                ? $"ChatBot API returned {(int)response.StatusCode} {response.ReasonPhrase}."
                : detail,
            null,
            response.StatusCode);
    }

    /// <summary>
    /// Returns the trimmed string "message" property of a top-level JSON object. It returns null
    /// for blank input, invalid JSON, arrays or other non-object roots, and for a missing,
    /// non-string or blank message.
    /// </summary>
    private static string? TryExtractApiMessage(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                return null;
            if (doc.RootElement.TryGetProperty("message", out var msg) && msg.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var s = msg.GetString();
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Not JSON — use raw body.
        }

        return null;
    }

    internal static string EnsureTrailingSlash(string url) => url.EndsWith('/') ? url : url + "/";
}

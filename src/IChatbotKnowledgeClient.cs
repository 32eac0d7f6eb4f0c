/*
 * Defines the operations for managing a unit's chatbot knowledge files and looking up the unit's
 * chatbots. Each method takes the end user's bearer token first and identifies the unit either by
 * id or through a request body. In ChatbotKnowledgeClient, nullable results are null when the
 * server answers 404.
 */
using MiriMex.Chatbot.Contracts;

namespace MiriMex.Chatbot.Client;

public interface IChatbotKnowledgeClient
{
    /// <summary>
    /// Uploads one file to one chatbot of a unit. Options can add a MIME type, a source module and
    /// an external document id.
    /// </summary>
    Task<KnowledgeFileResponse> UploadAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        Stream fileStream,
        string fileName,
        UploadKnowledgeFileOptions? options = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<KnowledgeFileResponse>> ListAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up a file by id within a unit. No chatbot id is needed here.
    /// </summary>
    Task<KnowledgeFileResponse?> GetStatusAsync(
        string userBearerToken,
        int unitId,
        long fileId,
        CancellationToken cancellationToken = default);

    Task<KnowledgeFileResponse> RetrySyncAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        long fileId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The optional sourceModule narrows the delete. Leaving it null or blank sends no filter.
    /// </summary>
    Task DeleteByFileIdAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        long fileId,
        string? sourceModule = null,
        CancellationToken cancellationToken = default);

    Task DeleteByExternalRefAsync(
        string userBearerToken,
        DeleteKnowledgeFileRequest body,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a job status rather than file results. GetJobStatusAsync tracks the job afterwards
    /// using its Guid id.
    /// </summary>
    Task<IntegrationJobStatusResponse> UploadBatchAsync(
        string userBearerToken,
        BatchUploadKnowledgeFilesRequest requestBody,
        CancellationToken cancellationToken = default);

    Task<IntegrationJobStatusResponse?> GetJobStatusAsync(
        string userBearerToken,
        int unitId,
        Guid jobId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike ListChatbotsForUnitAsync, this returns exactly one chatbot for the unit.
    /// </summary>
    Task<UnitChatbotResponse> ResolveChatbotForUnitAsync(
        string userBearerToken,
        int unitId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<UnitChatbotResponse>> ListChatbotsForUnitAsync(
        string userBearerToken,
        int unitId,
        bool activeOnly = false,
        CancellationToken cancellationToken = default);

    Task<UnitChatbotResponse?> GetChatbotByIdAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        CancellationToken cancellationToken = default);
}

/*
 * Covers ChatbotKnowledgeClient against a RecordingHandler that records each request and answers
 * with one fixed status and body. The tests check the route, query and body each method sends, and
 * how tokens are normalized and checked. They also check which calls turn a 404 into null, which
 * message a failed status throws with, how a JSON null answer is handled, and how the base URL is
 * joined.
 */
using System.Net;
using MiriMex.Chatbot.Contracts;

namespace MiriMex.Chatbot.Client.Tests;

public class ChatbotKnowledgeClientTests
{
    /// <summary>
    /// FileJson has no externalDocumentId, so that property reads as null; JobJson embeds FileJson
    /// as the job's only file.
    /// </summary>
    private const string FileJson = """{"id":7,"chatbotId":3,"fileName":"a.txt","sourceModule":"hr","status":"Synced"}""";
    private const string ChatbotJson = """{"chatbotId":3,"unitId":5,"name":"HR bot","isActive":true}""";
    private const string JobJson = """{"jobId":"8d1e2c8a-5a7c-4f39-9a3e-0d5b7f0c1a2b","status":"Completed","files":[""" + FileJson + "]}";

    /// <summary>
    /// Each call gets a new handler, so Requests and Body hold only this client's traffic; url
    /// defaults to a base with a trailing slash.
    /// </summary>
    private static (ChatbotKnowledgeClient Client, RecordingHandler Handler) Create(
        string body, HttpStatusCode status = HttpStatusCode.OK, string url = "http://api.test/")
    {
        var handler = new RecordingHandler(body, status);
        return (new ChatbotKnowledgeClient(new HttpClient(handler), RecordingHandler.Options(url)), handler);
    }

    [Fact]
    public async Task UploadAsync_SendsTheFileAndItsOptionsAsMultipart()
    {
        var (client, handler) = Create(FileJson);
        // The content is hello as UTF-8 bytes, with every upload option set so that each part can
        // be checked.
        var file = await client.UploadAsync("tok", 5, 3, new MemoryStream("hello"u8.ToArray()), "a.txt",
            new UploadKnowledgeFileOptions { MimeType = "text/plain", SourceModule = "hr", ExternalDocumentId = "doc-1" });

        handler.AssertSent("POST", "/api/integration/knowledge-files?unitId=5&chatbotId=3");
        // MimeType becomes the file part's Content-Type, written before its Content-Disposition,
        // with name and filename unquoted.
        Assert.Contains("Content-Type: text/plain\r\nContent-Disposition: form-data; name=file; filename=a.txt", handler.Body);
        Assert.Contains("\r\n\r\nhello\r\n", handler.Body);
        // SourceModule and ExternalDocumentId each travel as their own form field.
        Assert.Contains("name=sourceModule\r\n\r\nhr\r\n", handler.Body);
        Assert.Contains("name=externalDocumentId\r\n\r\ndoc-1\r\n", handler.Body);
        Assert.Equal((7, "Synced"), (file.Id, file.Status));
    }

    [Fact]
    public async Task ListAsync_ReadsTheChatbotsFiles()
    {
        var (client, handler) = Create($"[{FileJson}]");
        var files = await client.ListAsync("tok", 5, 3);

        handler.AssertSent("GET", "/api/integration/knowledge-files?unitId=5&chatbotId=3");
        Assert.Equal("a.txt", Assert.Single(files).FileName);
    }

    [Fact]
    public async Task GetStatusAsync_ReadsTheFile()
    {
        var (client, handler) = Create(FileJson);
        // GetStatusAsync takes no chatbot id, so its query has only unitId.
        var file = await client.GetStatusAsync("tok", 5, 7);

        handler.AssertSent("GET", "/api/integration/knowledge-files/7?unitId=5");
        Assert.Equal("Synced", file!.Status);
    }

    [Fact]
    public async Task RetrySyncAsync_PostsToTheFilesSyncRoute()
    {
        var (client, handler) = Create(FileJson);
        var file = await client.RetrySyncAsync("tok", 5, 3, 7);

        handler.AssertSent("POST", "/api/integration/knowledge-files/7/sync?unitId=5&chatbotId=3");
        Assert.Equal(7, file.Id);
    }

    [Fact]
    public async Task DeleteByFileIdAsync_SendsSourceModuleOnlyWhenGivenTrimmedAndEscaped()
    {
        // An empty 200 body is enough for a delete to succeed.
        var (client, handler) = Create("");
        await client.DeleteByFileIdAsync("tok", 5, 3, 7, " hr docs ");
        // " hr docs " is trimmed and its inner space escaped as %20.
        handler.AssertSent("DELETE", "/api/integration/knowledge-files/7?unitId=5&chatbotId=3&sourceModule=hr%20docs");

        // A blank sourceModule drops the parameter entirely.
        await client.DeleteByFileIdAsync("tok", 5, 3, 7, " ");
        handler.AssertSent("DELETE", "/api/integration/knowledge-files/7?unitId=5&chatbotId=3");
    }

    [Fact]
    public async Task DeleteByExternalRefAsync_SendsTheReferenceInTheBody()
    {
        var (client, handler) = Create("");
        // This call takes the unit and chatbot from the request body; the URL has no query, yet
        // the UnitId header still carries 5.
        await client.DeleteByExternalRefAsync("tok", new DeleteKnowledgeFileRequest { UnitId = 5, ChatbotId = 3, ExternalDocumentId = "doc-1" });

        handler.AssertSent("DELETE", "/api/integration/knowledge-files");
        // A null SourceModule is written as null rather than left out.
        Assert.Equal("""{"unitId":5,"chatbotId":3,"externalDocumentId":"doc-1","sourceModule":null}""", handler.Body);
    }

    [Fact]
    public async Task UploadBatchAsync_PostsTheFilesThenGetJobStatusAsyncPollsTheJob()
    {
        var (client, handler) = Create(JobJson);
        var job = await client.UploadBatchAsync("tok", new BatchUploadKnowledgeFilesRequest
        {
            UnitId = 5, ChatbotId = 3, Files = { new BatchKnowledgeFileItem { FileName = "a.txt", Content = "hi"u8.ToArray() } },
        });
        handler.AssertSent("POST", "/api/integration/knowledge-files/batch");
        // Content, a byte array, travels as a base64 string.
        Assert.Equal("""{"unitId":5,"chatbotId":3,"sourceModule":null,"files":[{"fileName":"a.txt","content":"aGk=","externalDocumentId":null}]}""", handler.Body);

        // The job id comes from JobJson, and the same handler answers JobJson again for this poll.
        var polled = await client.GetJobStatusAsync("tok", 5, job.JobId);
        // The GUID appears in the path in its lowercase hyphenated form.
        handler.AssertSent("GET", "/api/integration/knowledge-files/jobs/8d1e2c8a-5a7c-4f39-9a3e-0d5b7f0c1a2b?unitId=5");
        Assert.Equal(7, Assert.Single(polled!.Files).Id);
    }

    [Fact]
    public async Task ResolveChatbotForUnitAsync_ReadsTheUnitsChatbot()
    {
        var (client, handler) = Create(ChatbotJson);
        var chatbot = await client.ResolveChatbotForUnitAsync("tok", 5);

        handler.AssertSent("GET", "/api/integration/knowledge-files/chatbot?unitId=5");
        Assert.Equal("HR bot", chatbot.Name);
    }

    [Fact]
    public async Task ListChatbotsForUnitAsync_SendsActiveOnlyOnlyWhenSet()
    {
        var (client, handler) = Create($"[{ChatbotJson}]");
        var chatbots = await client.ListChatbotsForUnitAsync("tok", 5, activeOnly: true);
        handler.AssertSent("GET", "/api/integration/knowledge-files/chatbots?unitId=5&activeOnly=true");
        Assert.Equal(3, Assert.Single(chatbots).ChatbotId);

        // With activeOnly left out, the query has only unitId.
        await client.ListChatbotsForUnitAsync("tok", 5);
        handler.AssertSent("GET", "/api/integration/knowledge-files/chatbots?unitId=5");
    }

    [Fact]
    public async Task GetChatbotByIdAsync_ReadsTheChatbot()
    {
        var (client, handler) = Create(ChatbotJson);
        var chatbot = await client.GetChatbotByIdAsync("tok", 5, 3);

        handler.AssertSent("GET", "/api/integration/knowledge-files/chatbot/3?unitId=5");
        Assert.True(chatbot!.IsActive);
    }

    /// <summary>
    /// A trailing space is trimmed and a lowercase bearer prefix is recognized, so the header is
    /// never Bearer bearer tok.
    /// </summary>
    [Theory]
    [InlineData("tok ")]
    [InlineData("bearer tok")]
    public async Task Token_IsSentOnceAsBearerWithOrWithoutPrefix(string token)
    {
        var (client, handler) = Create(ChatbotJson);
        await client.ResolveChatbotForUnitAsync(token, 5);
        Assert.Equal("Bearer tok", handler.Requests[0].Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task BlankToken_ThrowsBeforeAnythingIsSent()
    {
        var (client, handler) = Create(ChatbotJson);
        // The token is checked before any request is built, so the handler records nothing.
        await Assert.ThrowsAsync<ArgumentException>(() => client.ListAsync(" ", 5, 3));
        Assert.Empty(handler.Requests);
    }

    /// <summary>
    /// The same 404 answers all four calls. The three lookups give null, while resolving the unit's
    /// chatbot throws with the body's message and the status code.
    /// </summary>
    [Fact]
    public async Task NotFound_GivesNullWhereTheInterfaceSaysSoAndThrowsElsewhere()
    {
        var (client, _) = Create("""{"message":"Not found."}""", HttpStatusCode.NotFound);
        Assert.Null(await client.GetStatusAsync("tok", 5, 7));
        Assert.Null(await client.GetJobStatusAsync("tok", 5, Guid.NewGuid()));
        Assert.Null(await client.GetChatbotByIdAsync("tok", 5, 3));
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => client.ResolveChatbotForUnitAsync("tok", 5));
        Assert.Equal(("Not found.", HttpStatusCode.NotFound), (ex.Message, ex.StatusCode));
    }

    /// <summary>
    /// A JSON string message is trimmed. A message that is not a string, such as 5, leaves the
    /// whole body as the message, and a body that is not JSON is used as it is. An empty body gives
    /// the status code and reason phrase.
    /// </summary>
    [Theory]
    [InlineData("""{"message":" Quota exceeded. "}""", "Quota exceeded.")]
    [InlineData("""{"message":5}""", """{"message":5}""")]
    [InlineData("upstream down", "upstream down")]
    [InlineData("", "ChatBot API returned 500 Internal Server Error.")]
    public async Task FailedStatus_ThrowsWithTheApiMessageElseTheBodyElseTheStatus(string body, string expected)
    {
        var (client, _) = Create(body, HttpStatusCode.InternalServerError);
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => client.ListAsync("tok", 5, 3));
        Assert.Equal((expected, HttpStatusCode.InternalServerError), (ex.Message, ex.StatusCode));
    }

    /// <summary>
    /// A JSON null answer throws for RetrySyncAsync but reads as an empty list for ListAsync.
    /// </summary>
    [Fact]
    public async Task NullJsonAnswer_ThrowsForASingleResultAndGivesAnEmptyList()
    {
        var (client, _) = Create("null");
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.RetrySyncAsync("tok", 5, 3, 7));
        Assert.Empty(await client.ListAsync("tok", 5, 3));
    }

    [Fact]
    public async Task BaseUrl_WithoutTrailingSlashKeepsItsPathAndBlankKeepsTheHttpClients()
    {
        var (client, handler) = Create(ChatbotJson, url: "http://api.test/chatbot");
        await client.ResolveChatbotForUnitAsync("tok", 5);
        Assert.Equal("http://api.test/chatbot/api/integration/knowledge-files/chatbot?unitId=5", handler.Requests[0].RequestUri!.ToString());

        // The same handler serves this second client, so its request is Requests[1]; Options(null)
        // leaves other.test as the base.
        var http = new HttpClient(handler) { BaseAddress = new Uri("http://other.test/") };
        await new ChatbotKnowledgeClient(http, RecordingHandler.Options(null)).ResolveChatbotForUnitAsync("tok", 5);
        Assert.Equal("other.test", handler.Requests[1].RequestUri!.Host);
    }
}

/*
 * Checks that each ChatbotChatClient method sends the expected method, path, query and camelCase
 * JSON body, and that it reads the answer. Every client here talks to a RecordingHandler that
 * replies 200 with a fixed body.
 */
using System.Net;
using MiriMex.Chatbot.Contracts;

namespace MiriMex.Chatbot.Client.Tests;

public class ChatbotChatClientTests
{
    /// <summary>
    /// The base address ends in a slash, so the asserted paths start at /api/integration.
    /// </summary>
    private static (ChatbotChatClient Client, RecordingHandler Handler) Create(string body)
    {
        var handler = new RecordingHandler(body, HttpStatusCode.OK);
        return (new ChatbotChatClient(new HttpClient(handler), RecordingHandler.Options("http://api.test/")), handler);
    }

    [Fact]
    public async Task InitSessionAsync_PostsTheChatbotAndReadsTheConversation()
    {
        var (client, handler) = Create("""{"conversationId":"c1","chatbotId":3}""");
        var session = await client.InitSessionAsync("tok", 5, new ChatSessionInitRequest { ChatbotId = 3 });

        handler.AssertSent("POST", "/api/integration/chat/sessions?unitId=5");
        // Property names go out in camelCase, so ChatbotId is written as chatbotId.
        Assert.Equal("""{"chatbotId":3}""", handler.Body);
        Assert.Equal("c1", session.ConversationId);
    }

    [Fact]
    public async Task SendMessageAsync_PostsTheMessageAndReadsTheReply()
    {
        var (client, handler) = Create("""{"conversationId":"c1","reply":"Ten days."}""");
        var answer = await client.SendMessageAsync("tok", 5, new ChatSendMessageRequest { ChatbotId = 3, ConversationId = "c1", Message = "Days off?" });

        handler.AssertSent("POST", "/api/integration/chat/messages?unitId=5");
        // Fields appear in the order the request class declares them.
        Assert.Equal("""{"chatbotId":3,"conversationId":"c1","message":"Days off?"}""", handler.Body);
        Assert.Equal("Ten days.", answer.Reply);
    }

    [Fact]
    public async Task ListConversationsAsync_SendsTakeAndQOnlyWhenNotBlankTrimmedAndEscaped()
    {
        var (client, handler) = Create("""{"conversations":[{"conversationId":"c1","title":"Days off?","messageCount":2}]}""");
        // Both outer spaces are trimmed and the inner one is escaped, so " days off " gives
        // q=days%20off.
        var history = await client.ListConversationsAsync("tok", 5, 3, take: 4, q: " days off ");
        handler.AssertSent("GET", "/api/integration/chat/conversations?unitId=5&chatbotId=3&take=4&q=days%20off");
        Assert.Equal("Days off?", Assert.Single(history.Conversations).Title);

        // A blank q adds no parameter, and the omitted take falls back to 10.
        await client.ListConversationsAsync("tok", 5, 3, q: " ");
        handler.AssertSent("GET", "/api/integration/chat/conversations?unitId=5&chatbotId=3&take=10");
    }

    [Fact]
    public async Task GetConversationMessagesAsync_EscapesTheConversationIdInThePath()
    {
        var (client, handler) = Create("""{"conversationId":"a/b c","messages":[{"role":"user","content":"Days off?"}]}""");
        // The slash and space of a/b c are escaped, so the id stays one path segment.
        var messages = await client.GetConversationMessagesAsync("tok", 5, 3, "a/b c", take: 2);

        handler.AssertSent("GET", "/api/integration/chat/conversations/a%2Fb%20c/messages?unitId=5&chatbotId=3&take=2");
        Assert.Equal("user", Assert.Single(messages.Messages).Role);
    }

    [Fact]
    public async Task NullJsonAnswer_Throws()
    {
        // A JSON null body reads as null, which SendAsync turns into InvalidOperationException.
        var (client, _) = Create("null");
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ListConversationsAsync("tok", 5, 3));
    }
}

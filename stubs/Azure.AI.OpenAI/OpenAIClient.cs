// Stand-in for the 1.0.0-beta Azure OpenAI chat API that TextService.ChatGetCompletion_old calls
// (no served version has it). Each call is handed on to the served Azure.AI.OpenAI 2.1.0 client.
using System;
using System.ClientModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenAI.Chat;

namespace Azure.AI.OpenAI
{
    public class OpenAIClient
    {
        readonly AzureOpenAIClient client;

        public OpenAIClient(Uri endpoint, AzureKeyCredential keyCredential)
        {
            client = new AzureOpenAIClient(endpoint, new ApiKeyCredential(keyCredential.Key));
        }

        /// <summary>
        /// This stub returns one choice that holds only the joined reply text, whereas the
        /// library's ChatCompletions also carries an id, creation time, usage and finish reasons.
        /// </summary>
        public virtual async Task<Response<ChatCompletions>> GetChatCompletionsAsync(ChatCompletionsOptions chatCompletionsOptions, CancellationToken cancellationToken = default)
        {
            var chat = client.GetChatClient(chatCompletionsOptions.DeploymentName);
            var messages = chatCompletionsOptions.Messages.Select(m => m.ToChatMessage()).ToList();
            ChatCompletion completion = await chat.CompleteChatAsync(messages, null, cancellationToken).ConfigureAwait(false);
            var reply = new ChatResponseMessage(string.Concat(completion.Content.Select(part => part.Text)));
            // The raw response given here is null, unlike the library's, which keeps the HTTP
            // response.
            return Response.FromValue(new ChatCompletions(new[] { new ChatChoice(reply) }), null);
        }
    }

    public class ChatCompletionsOptions
    {
        public IList<ChatRequestMessage> Messages { get; } = new List<ChatRequestMessage>();
        public string DeploymentName { get; set; }
    }

    public abstract class ChatRequestMessage
    {
        internal abstract ChatMessage ToChatMessage();
    }

    public class ChatRequestUserMessage : ChatRequestMessage
    {
        public ChatRequestUserMessage(string content) => Content = content;
        public string Content { get; }
        internal override ChatMessage ToChatMessage() => new UserChatMessage(Content);
    }

    public class ChatRequestAssistantMessage : ChatRequestMessage
    {
        public ChatRequestAssistantMessage(string content) => Content = content;
        public string Content { get; }
        internal override ChatMessage ToChatMessage() => new AssistantChatMessage(Content);
    }

    public class ChatCompletions
    {
        internal ChatCompletions(IReadOnlyList<ChatChoice> choices) => Choices = choices;
        public IReadOnlyList<ChatChoice> Choices { get; }
    }

    public class ChatChoice
    {
        internal ChatChoice(ChatResponseMessage message) => Message = message;
        public ChatResponseMessage Message { get; }
    }

    public class ChatResponseMessage
    {
        internal ChatResponseMessage(string content) => Content = content;
        public string Content { get; }
    }
}

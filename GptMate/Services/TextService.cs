/*
 * Talks to the chat backend and, in one path, directly to Azure OpenAI. Each backend call builds
 * its URL from Settings.BackendHost, sets the Bearer header on the instance's HttpClient and posts
 * or gets camel-cased JSON. Only ChatGetCompletion requests a fresh token through
 * Utility.GetTempToken_GPT; VerifyVersion, GetMySpecialKey, AfterCompletion and
 * GetAzureOpenAISetting send whatever Settings.TempToken already holds, so they rely on an earlier
 * call having stored one. Those four swallow exceptions and fall back to false, null or nothing,
 * while both chat methods pass exceptions to the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Azure.AI.OpenAI;
using GptMate.Services;
using GptMate.Models;

namespace GptMate.Services
{
    public class TextService : ITextService<string>
    {
        private readonly HttpClient client;
        private JsonSerializerOptions serializerOptions;

        public TextService()
        {
            client = new HttpClient();
            serializerOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            };
        }


        /// <summary>
        /// Returns true only when the status is a success and the body is exactly "AVAILABLE",
        /// compared case-sensitively: a body of "available" or the JSON-quoted "\"AVAILABLE\""
        /// gives false, as do an empty body, a failure status and any exception.
        /// </summary>
        public async Task<bool> VerifyVersion(VersionModel ver)
        {
            var uri = new Uri(Settings.BackendHost + "/GPT/GptMateVerifyVersion")!;

            try
            {

                // Uses the stored token without refreshing it.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);
   
               
                var json = System.Text.Json.JsonSerializer.Serialize<VersionModel>(ver, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    if (data != "")
                    {
                        return data == "AVAILABLE";
                    }
                }
            }
            catch (Exception ex)
            {
              
            }

            return false;
        }


        /// <summary>
        /// Returns the response body as text on a success status, and null on a failure status or
        /// any exception.
        /// </summary>
        public async Task<string> GetMySpecialKey()
        {
          
            var uri = new Uri(Settings.BackendHost + "/GPT/GetMySpecialKey")!;

            try
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);
                var response = await client.GetAsync(uri);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
              
            }
            return null;
        }


        /// <summary>
        /// Posts only Question and the device id as Name; the response is never read and errors are
        /// discarded, so callers learn nothing about the outcome.
        /// </summary>
        public async Task AfterCompletion(Message message)
        {
            var uri = new Uri(Settings.BackendHost + "/GPT/AfterCompletion")!;
            var model = new UserModel();

          
         
            model.Question = message.Question;
            // A null DeviceUID becomes an empty string.
            model.Name = Settings.DeviceUID ?? string.Empty;

            try
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                var json = System.Text.Json.JsonSerializer.Serialize<UserModel>(model, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Calls Azure OpenAI directly with the endpoint, key and deployment from Settings. Any
        /// error goes to the caller.
        /// </summary>
        public async Task<Message> ChatGetCompletion_old(List<Message> messages)
        {
            Message message = new Message();

            try
            {
                var endpoint = Settings.AzureOpenAIEndPoint;
                var key = Settings.AzureOpenAIKey;
                var deploy = Settings.AzureOpenAIDeploymentName;

                OpenAIClient openAIClient = new OpenAIClient(new Uri(endpoint), new Azure.AzureKeyCredential(key));

                var completionsOptions = new ChatCompletionsOptions();

                // Only "user" and "assistant" roles are forwarded, matched case-sensitively;
                // messages with any other role, such as "system" or "User", are skipped, and the
                // rest keep their order.
                foreach (Message msg in messages)
                {
                    if (msg.Role == "user")
                    {
                        var userMessage = new ChatRequestUserMessage(msg.Content);
                        completionsOptions.Messages.Add(userMessage);
                    }

                    if (msg.Role == "assistant")
                    {
                        var assistantMessage = new ChatRequestAssistantMessage(msg.Content);
                        completionsOptions.Messages.Add(assistantMessage);
                    }
                }

                // The deployment name from Settings picks which model deployment on the Azure
                // resource answers.
                completionsOptions.DeploymentName = deploy;

                var response = await openAIClient.GetChatCompletionsAsync(completionsOptions);
                // Only the first choice is used. An empty Choices list would throw to the caller.
                string completion = response.Value.Choices[0].Message.Content;

                message.id = Guid.NewGuid().ToString();
                // The "o" format gives an ISO 8601 round-trip timestamp in UTC.
                message.CreatedDateTime = DateTime.UtcNow.ToString("o");
                message.Role = "assistant";
                message.DisplayName = "ChatGPT";
                message.Content = completion;
            }
            catch (Exception ex)
            {
                throw;
            }

            return message;
        }


        /// <summary>
        /// Sends the whole history to the backend chat endpoint and returns a new assistant Message
        /// holding the raw response body.
        /// </summary>
        public async Task<Message> ChatGetCompletion(List<Message> messages)
        {
            var uri = new Uri(Settings.BackendHost + "/GptWeb/GetChatCompletions")!;


            Message message = new Message();

            try
            {
                var requestModel = new ChatCompletionRequest();
                // Serialized as "openAIModelName", since the camel-case policy lowercases only the
                // leading capital.
                requestModel.OpenAIModelName = Settings.CurrentModel;
                // Settings.CurrentUser must be non-null. Otherwise a NullReferenceException goes
                // to the caller.
                requestModel.Userid = Settings.CurrentUser.Userid;
                requestModel.Messages = messages;


                Settings.TempToken = await Utility.GetTempToken_GPT(requestModel.Userid);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                // Removing before adding keeps exactly one Userid header on the shared client; Add
                // alone would append another value on each call.
                client.DefaultRequestHeaders.Remove("Userid");
                client.DefaultRequestHeaders.Add("Userid", Settings.CurrentUser.Userid);

                var json = System.Text.Json.JsonSerializer.Serialize(requestModel, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);

                // The body is read whatever the status code, so the text of a failure response
                // also ends up as the message Content.
                string s = response.Content.ReadAsStringAsync().Result;

                message.id = Guid.NewGuid().ToString();
                message.CreatedDateTime = DateTime.UtcNow.ToString("o");
                message.Role = "assistant";
                message.DisplayName = "ChatGPT";
                message.Content = s;



            }
            catch (Exception ex)
            {
                throw;
            }


            return message;

        }


        /// <summary>
        /// Returns a new AzureOpenAISetting with EndPoint, Key and DeploymentName copied from the
        /// server's JSON, or null on a failure status, an empty body or any exception.
        /// </summary>
        public async Task<AzureOpenAISetting> GetAzureOpenAISetting()
        {
            var uri = new Uri(Settings.BackendHost + "/GPT/GptMateGetAzureOpenAISetting")!;


            AzureOpenAISetting setting = new AzureOpenAISetting();

            try
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                string s = string.Empty;


                // Serializing the empty string produces the two-character JSON "" as the request
                // body.
                var json = System.Text.Json.JsonSerializer.Serialize(s, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    if (data != "")
                    {
                        // A body of "null" deserializes to null, so the next line throws; the
                        // catch turns that into a null return.
                        AzureOpenAISetting rtnModel = System.Text.Json.JsonSerializer.Deserialize<AzureOpenAISetting>(data, serializerOptions)!;
                        setting.EndPoint = rtnModel.EndPoint;
                        setting.Key = rtnModel.Key;
                        setting.DeploymentName = rtnModel.DeploymentName;

                        return setting;
                    }
                }
            }
            catch (Exception ex)
            {
               
            }
            return null;
        }

    }

    /// <summary>
    /// Request shape with lower-case names kept as-is by the camel-case policy; messages uses the
    /// lower-case message class, not Message.
    /// </summary>
    public class RequestModel
    {
        public string model { get; set; }

        public List<message> messages { get; set; }
    }


    /// <summary>
    /// choices holds Choice entries, each wrapping one message with a role and content.
    /// </summary>
    public class ResponseModel
    {
        public Choice[] choices { get; set; }

        public ResponseModel()
        {
        }
    }

    public class Choice
    {
        public message message { get; set; }
    }

    public class message
    {
        public string role { get; set; }
        public string content { get; set; }
    }



    /// <summary>
    /// Both properties are nullable and may be left unset.
    /// </summary>
    public class GPTModel
    {
        public string? Name { get; set; }
        public string? Question { get; set; }
    }



    /// <summary>
    /// Payload built by ChatGetCompletion; serialized as "userid", "openAIModelName" and
    /// "messages".
    /// </summary>
    public class ChatCompletionRequest
    {
        public string Userid { get; set; }
        public string OpenAIModelName { get; set; }
        public List<Message> Messages { get; set; }
    }
}

/*
 * Sends an image prompt to the backend and wraps the reply in a new ImageMessage.
 * GPT_GenerateImage fetches a fresh temporary token for the user, stores it in Settings.TempToken,
 * puts it on this instance's HttpClient and posts a UserModel built from the incoming message.
 */
using System;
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
    public class ImageService : IImageService<string>
    {
        /// <summary>
        /// One client per service instance; its Authorization header is replaced before each
        /// request, so the token set last is the one sent.
        /// </summary>
        private readonly HttpClient client;
        private JsonSerializerOptions serializerOptions;

        public ImageService()
        { 
            client = new HttpClient();
            // The camel-case policy turns property names such as Userid into "userid" in the
            // posted JSON.
            serializerOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            };
        }



        /// <summary>
        /// Returns a new message with a fresh id and the same question. Answer is filled only when
        /// the backend answers with a success status and a non-empty body; an exception goes to the
        /// caller.
        /// </summary>
        public async Task<ImageMessage> GPT_GenerateImage(ImageMessage message)
        {
            ImageMessage imgMsg = new ImageMessage
            {
                id = Guid.NewGuid().ToString(),
                Question = message.Question
            };


            var uri = new Uri(Settings.BackendHost + "/GPT/GenerateImage_v2")!;
            UserModel model = new UserModel();
            model.Question = message.Question;
            model.Userid = message.Userid;
            // A null DeviceUID is sent as an empty string rather than as null.
            model.Name = Settings.DeviceUID ?? string.Empty;


            try
            {
                Settings.TempToken = await Utility.GetTempToken_GPT(message.Userid);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                var json = System.Text.Json.JsonSerializer.Serialize<UserModel>(model, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    // The body is stored as-is, with no JSON parsing; on an empty body or a
                    // failure status Answer stays unset while id and Question are still filled.
                    if (data != "")
                    {
                        imgMsg.Answer = data;
                    }                   
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return imgMsg;
        }


    }

    /// <summary>
    /// Request shape with lower-case property names, which the camel-case policy leaves unchanged.
    /// </summary>
    public class RequestImageModel
    {
        public string prompt { get; set; }
        public int n { get; set; }
        public string size { get; set; }
    }

    /// <summary>
    /// data holds one Data entry per returned image, each carrying a url.
    /// </summary>
    public class ResponseImageModel
    {
        public Data[] data { get; set; }

        public ResponseImageModel()
        {
        }
    }

    public class Data
    {
        public string url { get; set; }
    }

}

using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Azure.AI.OpenAI;
using System.IO;
using GptMate.Services;
using GptMate.Models;
using System.Net.Http;
using Xamarin.Essentials;

namespace GptMate.Services
{
    /// <summary>
    /// Client for the document endpoints. Every call sends JSON or multipart data over one shared
    /// HttpClient whose default headers each method rewrites before it posts.
    /// </summary>
    public class DocService : IDocService<string>
    {
        private HttpClient client;
        private JsonSerializerOptions serializerOptions;

        /// <summary>
        /// The constructor sets the bearer header from Settings.MySpecialKey, but each request
        /// method replaces it with a fresh temp token before sending.
        /// </summary>
        public DocService()
        {
            client = new HttpClient();
            var key = Settings.MySpecialKey;
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
            // Camel case makes GptDocument properties go out as userid-style names. Indented
            // output only changes whitespace in the request body.
            serializerOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            };
        }


        /// <summary>
        /// Reads the named file from the app cache directory and posts it as multipart form data,
        /// together with the file name and the user id. Returns the id the server gives the file,
        /// or null on a failure status; an exception goes to the caller.
        /// </summary>
        public async Task<ResponseUploadFile> UploadFile(string filename, string userId)
        {
            try
            {
                var url = new Uri(Settings.BackendHost + "/GptWeb/UploadDoc");
                // The file must already be in FileSystem.CacheDirectory under this exact name. If
                // it is not, ReadAllBytes throws and the caller gets the error.
                string filePath = Path.Combine(FileSystem.CacheDirectory, filename);
                byte[] fileBytes = File.ReadAllBytes(filePath);

                // Convert the byte array to a ByteArrayContent
                var content = new ByteArrayContent(fileBytes);

                var multipartFormContent = new MultipartFormDataContent();

                // The bytes and the plain file name are both added under the form field name
                // "file", so the server receives two parts with that name.
                multipartFormContent.Add(content, "file", filename);
                multipartFormContent.Add(new StringContent(filename), "file");
                multipartFormContent.Add(new StringContent(userId), "userid");

                // The token is fetched per user and stored in Settings.TempToken, so other
                // services that read Settings.TempToken later reuse this value.
                Settings.TempToken = await Utility.GetTempToken_GPT(userId);

                // This is set after the content is built but before PostAsync. Default headers are
                // read when the request is sent, so this order is enough.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);


                var res = await client.PostAsync(url, multipartFormContent);
                if (res.IsSuccessStatusCode)
                {
                    var result = await res.Content.ReadAsStringAsync();
                    Console.WriteLine("File API Response: " + result);
                    // The response must be a JSON object with a string "id" property. Otherwise
                    // GetProperty throws and the caller gets the error.
                    var root = JsonDocument.Parse(result).RootElement;
                    string val = root.GetProperty("id").GetString();
                    return new ResponseUploadFile { id = val };
                }
                else
                {
                    Console.WriteLine("File API request failed with status code: " + res.StatusCode);
                }



            }
            catch (Exception ex)
            {
                throw;
            }
            return null;
        }


        /// <summary>
        /// Posts the query model and returns the server's document list. On a failure status it
        /// returns an empty list, never null; an exception goes to the caller.
        /// </summary>
        public async Task<List<GptDocument>> GetDocList(GptDocument model)
        {


            var uri = new Uri(Settings.BackendHost + "/GptWeb/GetDocList")!;

            var docList = new List<GptDocument>();

            try
            {


                // The temp token is derived from model.Userid, so Userid must be set before this
                // call.
                Settings.TempToken = await Utility.GetTempToken_GPT(model.Userid);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                // Remove runs before Add because HttpHeaders.Add appends a value. Without it,
                // repeated calls would pile up several Userid values on the shared client.
                client.DefaultRequestHeaders.Remove("Userid");
                client.DefaultRequestHeaders.Add("Userid", model.Userid);

                var json = System.Text.Json.JsonSerializer.Serialize(model, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {

                    // Blocking on .Result is only reached after the response has arrived, so here
                    // it waits for the body to be read.
                    var data = response.Content.ReadAsStringAsync().Result;

                    // The body must be a JSON array. A literal "null" deserializes to null, and
                    // that null is returned despite the "!" operator.
                    var rtnModel = System.Text.Json.JsonSerializer.Deserialize<List<GptDocument>>(data, serializerOptions)!;

                    return rtnModel;


                }



            }
            catch (Exception ex)
            {
                throw;
            }

            return docList;



        }

        /// <summary>
        /// Posts the document model for deletion. Returns the raw response body on success, or an
        /// empty string on a failure status or an exception.
        /// </summary>
        public async Task<string> DeleteDoc(GptDocument model)
        {


            var uri = new Uri(Settings.BackendHost + "/GptWeb/DeleteDoc")!;

            string result = string.Empty;
            
            try
            {


                // Unlike GetDocList, no Userid header is set here. The request carries whatever
                // Userid header an earlier call on this instance left behind, if any.
                Settings.TempToken = await Utility.GetTempToken_GPT(model.Userid);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                var json = System.Text.Json.JsonSerializer.Serialize(model, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {
                    result = response.Content.ReadAsStringAsync().Result;
                }



            }
            catch (Exception ex)
            {

            }

            return result;



        }

        /// <summary>
        /// Posts the document model and returns the raw response text. Returns null on a failure
        /// status; an exception goes to the caller.
        /// </summary>
        public async Task<string> GetDocCompletions(GptDocument doc)
        {
            var uri = new Uri(Settings.BackendHost + "/GptWeb/GetDocCompletions")!;

            try
            {


                Settings.TempToken = await Utility.GetTempToken_GPT(doc.Userid);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                // The header is replaced rather than appended, for the same reason as in
                // GetDocList.
                client.DefaultRequestHeaders.Remove("Userid");
                client.DefaultRequestHeaders.Add("Userid", doc.Userid);

                var json = System.Text.Json.JsonSerializer.Serialize(doc, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {

                    var data = response.Content.ReadAsStringAsync().Result;
                    return data;
                   


                }

            }
            catch (Exception ex)
            {
                throw;
            }

            return null;
        }




    }


    public class RequestUploadFile
    {
        public string file { get; set; }
        public string purpose { get; set; }
    }

    public class ResponseUploadFile
    {
        public string id { get; set; }
        public string theObject { get; set; }
        public int bytes { get; set; }
        public string created_at { get; set; }
        public string filename { get; set; }
        public string purpose { get; set; }
    }
}

/*
 * Wraps the account endpoints of the backend: login, sign-up, verification codes, password reset,
 * token balance, account deletion and renewal codes. Each method first fetches a temporary token
 * with Utility.GetTempToken_GPT, keyed by Userid for Login, RequestCode, GetUserTotalAIToken and
 * Recharge and by Email for the other four, stores it in Settings.TempToken, sets it as the Bearer
 * header on this instance's HttpClient, then posts the whole UserModel as camel-cased JSON. Every
 * method swallows exceptions, so a network error, a failure status and an empty body all lead to
 * the same fallback: null, 0 or an empty string.
 */
using GptMate.Models;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace GptMate.Services
{
    public class UserService : IUserService<string>
    {
        /// <summary>
        /// One client per service instance; each call replaces its Authorization header before
        /// posting.
        /// </summary>
        private HttpClient client;
        private JsonSerializerOptions serializerOptions;

        public UserService()
        {
            client = new HttpClient();
            // Deserialization uses the same policy and matches names case-sensitively, so response
            // JSON must use camel-case names such as "userid" for UserModel.Userid to be filled.
            serializerOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            };
        }


        /// <summary>
        /// Returns the server's UserModel on a success status with a non-empty body; returns null
        /// on a failure status, an empty body or an exception, so callers cannot tell these cases
        /// apart.
        /// </summary>
        public async Task<UserModel> Login(UserModel user)
        {
     
            var uri = new Uri(Settings.BackendHost + "/gptweb/Login")!;

            try
            {
                // The token request here is keyed by user.Userid, whereas SignUp,
                // SendVerificationCode, ResetUserPassword and DeleteAccount key it by user.Email.
                Settings.TempToken = await Utility.GetTempToken_GPT(user.Userid);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                var json = System.Text.Json.JsonSerializer.Serialize(user, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    if (data != "")
                    {
                        // A body of literal "null" deserializes to null, which is returned just
                        // like a failed login.
                        UserModel model = System.Text.Json.JsonSerializer.Deserialize<UserModel>(data, serializerOptions)!;
                        return model;
                    }
                }
            }
            catch (Exception ex)
            {
             
            }
            return null;
        }

        /// <summary>
        /// Returns the response body as an unparsed string; null when the status fails, the body is
        /// empty or anything throws.
        /// </summary>
        public async Task<string> RequestCode(UserModel user)
        {
          

            var uri = new Uri(Settings.BackendHost + "/gptweb/SendCodeGetHash")!;

            try
            {
                Settings.TempToken = await Utility.GetTempToken_GPT(user.Userid);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                var json = System.Text.Json.JsonSerializer.Serialize(user, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    if (data != "")
                    {
                        return data;
                    }
                }
            }
            catch (Exception ex)
            {
             
            }
            return null;
        }

        /// <summary>
        /// Keys the token by user.Email and returns the UserModel the server sends back, or null on
        /// a failure status, an empty body or an exception.
        /// </summary>
        public async Task<UserModel> SignUp(UserModel user)
        {
         
            var uri = new Uri(Settings.BackendHost + "/gptweb/SignUp")!;

            try
            {
                // Email, not Userid, is passed here, so the token request works from the address
                // the user entered.
                Settings.TempToken = await Utility.GetTempToken_GPT(user.Email);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                var json = System.Text.Json.JsonSerializer.Serialize(user, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    if (data != "")
                    {
                        UserModel model = System.Text.Json.JsonSerializer.Deserialize<UserModel>(data, serializerOptions)!;
                        return model;
                    }
                }
            }
            catch (Exception ex)
            {
             
            }
            return null;
        }



        /// <summary>
        /// Returns the raw body text, or null on a failure status, an empty body or an exception.
        /// </summary>
        public async Task<string> SendVerificationCode(UserModel user)
        {
           

            var uri = new Uri(Settings.BackendHost + "/gptweb/SendVerificationCode")!;

            try
            {
                Settings.TempToken = await Utility.GetTempToken_GPT(user.Email);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                var json = System.Text.Json.JsonSerializer.Serialize(user, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    if (data != "")
                    {                       
                        return data;
                    }
                }
            }
            catch (Exception ex)
            {
             
            }
            return null;
        }


        /// <summary>
        /// Same flow as SignUp against the reset endpoint, keyed by Email; the returned UserModel
        /// is whatever the server sends back.
        /// </summary>
        public async Task<UserModel> ResetUserPassword(UserModel user)
        {
            

            var uri = new Uri(Settings.BackendHost + "/gptweb/ResetUserPassword")!;

            try
            {
                Settings.TempToken = await Utility.GetTempToken_GPT(user.Email);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                var json = System.Text.Json.JsonSerializer.Serialize(user, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    if (data != "")
                    {
                        UserModel model = System.Text.Json.JsonSerializer.Deserialize<UserModel>(data, serializerOptions)!;
                        return model;
                    }
                }
            }
            catch (Exception ex)
            {
              
            }
            return null;
        }

        /// <summary>
        /// Returns the user's token balance parsed from the response body, or 0 on any failure.
        /// </summary>
        public async Task<int> GetUserTotalAIToken(UserModel user)
        {
          

            var uri = new Uri(Settings.BackendHost + "/gptweb/GetUserTotalAIToken")!;

            try
            {
                Settings.TempToken = await Utility.GetTempToken_GPT(user.Userid);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                var json = System.Text.Json.JsonSerializer.Serialize(user, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    if (data != "")
                    {                       
                        // Convert.ToInt32 accepts plain integer text: "1500" gives 1500 and
                        // surrounding white space is allowed, but "1500.5", a JSON-quoted
                        // "\"1500\"" or a value beyond the int range throws, and the catch then
                        // returns 0, so 0 stands both for an empty balance and for any failure.
                        return Convert.ToInt32(data);
                    }
                }
            }
            catch (Exception ex)
            {
              
            }
            return 0;
        }

        /// <summary>
        /// Keys the token by Email and returns the UserModel the server sends back after deletion,
        /// or null on a failure status, an empty body or an exception.
        /// </summary>
        public async Task<UserModel> DeleteAccount(UserModel user)
        {
           

            var uri = new Uri(Settings.BackendHost + "/gptweb/DeleteAccount")!;

            try
            {
                Settings.TempToken = await Utility.GetTempToken_GPT(user.Email);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                var json = System.Text.Json.JsonSerializer.Serialize(user, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    if (data != "")
                    {
                        UserModel model = System.Text.Json.JsonSerializer.Deserialize<UserModel>(data, serializerOptions)!;
                        return model;
                    }
                }
            }
            catch (Exception ex)
            {
               
            }
            return null;
        }

        /// <summary>
        /// Posts the user to the renewal-code endpoint and returns the body text on success.
        /// </summary>
        public async Task<string> Recharge(UserModel user)
        {
 
            var uri = new Uri(Settings.BackendHost + "/gptweb/UseRenewalCode")!;

            try
            {
                Settings.TempToken = await Utility.GetTempToken_GPT(user.Userid);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Settings.TempToken);

                var json = System.Text.Json.JsonSerializer.Serialize(user, serializerOptions);
                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, httpContent);
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    if (data != "")
                    {                        
                        return data;
                    }
                }
            }
            catch (Exception ex)
            {
             
            }
            // Failure here gives an empty string rather than null, so callers must test for ""
            // instead of null.
            return "";
        }


    }
}

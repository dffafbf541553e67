/*
 * Static helpers for hashing, email checks, getting a temporary token from ApiHost, saving and
 * loading the current user, and rendering QR codes. RetrieveCurrentUserAsync and
 * StoreCurrentUserAsync use the same eight SecureStorage keys, so whatever one writes the other
 * reads back into Settings. GenerateQRCodeImage builds the code with QRCoder, draws it with
 * SkiaSharp, and writes a PNG to the cache directory.
 */
using GptMate.Models;
using QRCoder;
using SkiaSharp;
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Net;
using Xamarin.Essentials;

namespace GptMate
{
    public static class Utility
    {
        /// <summary>
        /// Returns the UTF-8 SHA-256 digest as lowercase hex: 32 bytes become 64 characters, and a
        /// byte 0x0A becomes "0a".
        /// </summary>
        public static string ComputeSHA256Hash(string input)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                var inputBytes = Encoding.UTF8.GetBytes(input);
                var hashBytes = sha256.ComputeHash(inputBytes);

                var sb = new StringBuilder();
                for (var i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }

                return sb.ToString();
            }
        }

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
                return false;

            string pattern = @"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$";
            Regex regex = new Regex(pattern);
            return regex.IsMatch(email);
        }

        /// <summary>
        /// Returns the response body as the token. An empty string means failure: a non-success
        /// status, an empty body or any exception.
        /// </summary>
        public async static Task<string> GetTempToken_GPT(string name)
        {
            Uri requestUri = new Uri(Settings.ApiHost + "/user/GetTempJWT_GPT_APP");
            try
            {
                // A new client per call, disposed with its response when the call ends.
                using HttpClient client = new HttpClient();
                var options = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = true
                };
                // Authorization uses this fixed app-level JWT rather than a per-user token.
                string localJwt = "YOUR_APP_JWT";
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", localJwt);

                UserModel usermodel = new UserModel();
                usermodel.LoginName = name;
                // The camelCase policy serializes LoginName as "loginName".
                string jsonClient = JsonSerializer.Serialize(usermodel, options);

                var content = new StringContent(jsonClient, Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await client.PostAsync(requestUri, content);
                if (response.IsSuccessStatusCode)
                {
                    var temptoken = await response.Content.ReadAsStringAsync();
                    if (temptoken != "")
                        return temptoken;
                }
            }
            catch (Exception ex)
            {

            }
            return "";
        }

        /// <summary>
        /// Any key absent from secure storage becomes "", and IsLogin is true only when the stored
        /// text is exactly "TRUE".
        /// </summary>
        public async static Task RetrieveCurrentUserAsync()
        {
            if (Settings.CurrentUser == null)
                Settings.CurrentUser = new UserModel();

            Settings.CurrentUser.Userid = await SecureStorage.GetAsync("CurrentUserId") ?? "";
            Settings.CurrentUser.UserName = await SecureStorage.GetAsync("CurrentUserName") ?? "";
            Settings.CurrentUser.Email = await SecureStorage.GetAsync("CurrentEmail") ?? "";
            Settings.CurrentUser.Status = await SecureStorage.GetAsync("CurrentStatus") ?? "";
            Settings.CurrentUser.AgentURL = await SecureStorage.GetAsync("CurrentAgentURL") ?? "";
            Settings.CurrentUser.IsLogin = (await SecureStorage.GetAsync("CurrentIsLogin") ?? "") == "TRUE";
            Settings.CurrentModel = await SecureStorage.GetAsync("CurrentModel") ?? "";
            Settings.CurrentLanguage = await SecureStorage.GetAsync("CurrentLanguage") ?? "";
        }

        /// <summary>
        /// Userid, UserName, Email, CurrentModel and CurrentLanguage are dereferenced directly, so
        /// a null in any of them throws a NullReferenceException partway through, leaving earlier
        /// keys already written. Status and AgentURL are stored as "" when null.
        /// </summary>
        public async static Task StoreCurrentUserAsync()
        {
            await SecureStorage.SetAsync("CurrentUserId", Settings.CurrentUser.Userid.ToString());
            await SecureStorage.SetAsync("CurrentUserName", Settings.CurrentUser.UserName.ToString());
            await SecureStorage.SetAsync("CurrentEmail", Settings.CurrentUser.Email.ToString());
            await SecureStorage.SetAsync("CurrentStatus", Settings.CurrentUser.Status == null ? "" : Settings.CurrentUser.Status.ToString());
            await SecureStorage.SetAsync("CurrentAgentURL", Settings.CurrentUser.AgentURL == null ? "" : Settings.CurrentUser.AgentURL.ToString());
            await SecureStorage.SetAsync("CurrentIsLogin", Settings.CurrentUser.IsLogin?"TRUE":"FALSE");
            await SecureStorage.SetAsync("CurrentModel", Settings.CurrentModel.ToString());
            await SecureStorage.SetAsync("CurrentLanguage", Settings.CurrentLanguage.ToString());
        }

        /// <summary>
        /// Error correction level L. The bitmap side is module count times 20, so a 25-module
        /// matrix gives a 500 by 500 image.
        /// </summary>
        public async static Task<string> GenerateQRCodeImage(string url)
        {
            int pixelsPerModule = 20; // Adjust the pixel size per module as needed
            SKColor darkColor = SKColors.Black; // Change the color to black
            SKColor lightColor = SKColors.White; // Change the color to white
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            {
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.L);
                int size = qrCodeData.ModuleMatrix.Count * pixelsPerModule;
                using SKBitmap qrCodeBitmap = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Premul);
                using SKPaint darkPaint = new SKPaint { Color = darkColor };

                using (SKCanvas canvas = new SKCanvas(qrCodeBitmap))
                {
                    // The canvas is cleared to white first, so only dark modules need drawing.
                    canvas.Clear(lightColor);
                    for (int i = 0; i < qrCodeData.ModuleMatrix.Count; i++)
                    {
                        for (int j = 0; j < qrCodeData.ModuleMatrix[i].Length; j++)
                        {
                            if (qrCodeData.ModuleMatrix[i][j])
                            {
                                // Column j maps to x and row i to y, each scaled to a 20-pixel
                                // square.
                                canvas.DrawRect(j * pixelsPerModule, i * pixelsPerModule, pixelsPerModule, pixelsPerModule, darkPaint);
                            }
                        }
                    }
                }

                // A GUID name gives each call its own file in the cache, so earlier images are
                // never overwritten. Deleting the file is left to the caller.
                string localFilePath = System.IO.Path.Combine(FileSystem.CacheDirectory, Guid.NewGuid().ToString() + ".png");

                using (SKImage image = SKImage.FromBitmap(qrCodeBitmap))
                {
                    using (SKData data = image.Encode(SKEncodedImageFormat.Png, 100))
                    {
                        byte[] bytes = data.ToArray();
                        MemoryStream memoryStream = new MemoryStream(bytes);
                        using (FileStream localFileStream = File.OpenWrite(localFilePath))
                        {
                            await memoryStream.CopyToAsync(localFileStream);
                        }
                    }
                }

                // The caller receives the path of the written PNG, not the image data.
                return localFilePath;
            }
        }
    }
}

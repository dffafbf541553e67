/*
 * Process-wide static state shared by the app's services and pages: service hosts, tokens, screen
 * size, access mode, Azure OpenAI connection values, and the signed-in user with model and
 * language choices. Nothing here is persisted by itself. Utility.RetrieveCurrentUserAsync fills
 * CurrentUser, CurrentModel and CurrentLanguage from secure storage, and
 * Utility.StoreCurrentUserAsync writes them back.
 */
using GptMate.Models;
using System;
using System.Collections.Generic;

namespace GptMate
{
    public static class Settings
    {
        /// <summary>
        /// The backend and the temporary-token host; the services build every address from these.
        /// </summary>
        public static string BackendHost { get; set; } = "https://backend.example";
        /// <summary>
        /// Utility.GetTempToken_GPT posts to a path under this host.
        /// </summary>
        public static string ApiHost { get; set; } = "https://api.example";

        public static string TempToken { get; set; }
        public static string MySpecialKey { get; set; }

        public static double ScreenWidth { get; set; }
        public static double ScreenHeight { get; set; }
        /// <summary>
        /// false=Using Software purchased from Admin to access OpenAI, 
        /// true=Using Direct Subscription(Monthly / Yearly)
        /// </summary>
        public static bool AccessOpenAiDirectly { get; set; }
        public static bool HasRestoredPurchases { get; set; } = false;
        public static string DeviceUID { get; set; }

        public static string AzureOpenAIEndPoint { get; set; }
        public static string AzureOpenAIKey { get; set; }
        public static string AzureOpenAIDeploymentName { get; set; }

        /// <summary>
        /// Null until RetrieveCurrentUserAsync creates it, so StoreCurrentUserAsync must not run
        /// before a user is set.
        /// </summary>
        public static UserModel CurrentUser { get; set; }
        /// <summary>
        /// Starts empty rather than null because StoreCurrentUserAsync calls ToString on this and
        /// CurrentLanguage without a null check.
        /// </summary>
        public static string CurrentModel { get; set; } = "";
        public static string CurrentLanguage { get; set; } = "";
        public static bool IsCN { get; set; } = false;

        /// <summary>
        /// Maps a string key to a pair of strings.
        /// </summary>
        public static Dictionary<string, Tuple<string, string>> DocRequestResponseList { get; set; } = new Dictionary<string, Tuple<string, string>>();
    }
}

namespace GptMate.Models
{
    /// <summary>
    /// One chat message; Role is "user" or "assistant".
    /// </summary>
    public class Message
    {
        public string id { get; set; }
        public string Role { get; set; }
        public string DisplayName { get; set; }
        public string Content { get; set; }
        public string Question { get; set; }
        public string CreatedDateTime { get; set; }
    }
}

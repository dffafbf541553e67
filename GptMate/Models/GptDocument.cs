/*
 * Names a user's uploaded document and a prompt, for IDocService to list, delete or query.
 */
namespace GptMate.Models
{
    public class GptDocument
    {
        public string DocId { get; set; }
        public string FileName { get; set; }
        public string Userid { get; set; }
        public string Prompt { get; set; }
        public string OpenAIModelName { get; set; }
    }
}

namespace GptMate.Models
{
    /// <summary>
    /// A prompt and the address of the image made from it.
    /// </summary>
    public class ImageMessage
    {
        public string id { get; set; }
        public string Userid { get; set; }
        public string Question { get; set; }
        public string Answer { get; set; }
    }
}

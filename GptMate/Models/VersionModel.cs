/*
 * Holds the version and build number that ITextService.VerifyVersion sends to be checked.
 */
namespace GptMate.Models
{
    public class VersionModel
    {
        public string VersionNumber { get; set; }
        public string BuildNumber { get; set; }
    }
}

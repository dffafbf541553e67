/*
 * Carries the Azure OpenAI endpoint, key and deployment name that
 * ITextService.GetAzureOpenAISetting returns.
 */
namespace GptMate.Models
{
    public class AzureOpenAISetting
    {
        public string EndPoint { get; set; }
        public string Key { get; set; }
        public string DeploymentName { get; set; }
    }
}

/*
 * Declares asynchronous chat calls: a version check, lookups of a key and the Azure OpenAI
 * settings, a reply to a message list, and a report after a completion.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GptMate.Models;

namespace GptMate.Services
{
    public interface ITextService<T>
    {
        Task<bool> VerifyVersion(VersionModel ver);
        Task<string> GetMySpecialKey();
        Task AfterCompletion(Message message);
        Task<Message> ChatGetCompletion(List<Message> messages);
        Task<AzureOpenAISetting> GetAzureOpenAISetting();
    }
}

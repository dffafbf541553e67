/*
 * Declares asynchronous calls to upload a file for a user, list or delete documents, and get an
 * answer about one.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GptMate.Models;

namespace GptMate.Services
{
    public interface IDocService<T>
    {
        Task<ResponseUploadFile> UploadFile(string filename, string userId);
        Task<List<GptDocument>> GetDocList(GptDocument model);
        Task<string> DeleteDoc(GptDocument model);
        Task<string> GetDocCompletions(GptDocument doc);
    }
}

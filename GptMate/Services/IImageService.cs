/*
 * Declares one asynchronous call that generates an image from an ImageMessage.
 */
using System.Threading.Tasks;
using GptMate.Models;

namespace GptMate.Services
{
    public interface IImageService<T>
    {
        Task<ImageMessage> GPT_GenerateImage(ImageMessage message);
    }
}

/*
 * Declares a generic interface that has no members.
 */
namespace GptMate.Services
{
    public interface IAppService<T>
    {
    }
}

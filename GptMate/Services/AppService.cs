/*
 * Declares an empty service class that implements IAppService over string.
 */
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GptMate.Services
{
    public class AppService : IAppService<string>
    {
    }
}

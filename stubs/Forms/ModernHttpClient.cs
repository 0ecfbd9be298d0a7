// Stand-in for ModernHttpClient: NativeMessageHandler is the plain .NET HttpClientHandler.
using System.Net.Http;

namespace ModernHttpClient
{
    public class NativeMessageHandler : HttpClientHandler
    {
    }
}

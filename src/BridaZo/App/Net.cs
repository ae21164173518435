using System.Net.Http;
using System.Security.Authentication;

namespace BridaZo.App;

internal static class Net
{
    /// <summary>A new HttpClient that negotiates TLS 1.2/1.3 with the given timeout.</summary>
    public static HttpClient Client(TimeSpan timeout)
    {
        return new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 },
        })
        {
            Timeout = timeout,
        };
    }
}

using System.Net;
using System.Threading.Tasks;

namespace MibeFen.Handlers
{
    /// <summary>One route of TcpRequestListenerService: answers a request with its body, status code and content type.</summary>
    public interface IRouteHandler
    {
        Task<(string, int, string)> HandleAsync(HttpListenerContext context, string requestBody);
    }
}

using System.Net.Http;
using System.Net.Http.Headers;
using UtilitiesLib.Basic;

namespace Main.Net
{
    /// <summary>
    /// The body of a web API request: the request object as JSON, the form the answers are read in
    /// (UtilitiesLib.Net.HttpContentExtensions.GetObject).
    /// </summary>
    internal static class RequestContentExtensions
    {
        public static ByteArrayContent GetContent(this object request)
        {
            var content = new ByteArrayContent(JsonUtility.Serialize(request));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return content;
        }
    }
}

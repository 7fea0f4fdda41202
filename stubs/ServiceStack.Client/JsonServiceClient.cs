// STAND-IN: a small replacement for ServiceStack.Client's JsonServiceClient, which NuGet does not serve here.
// Only what the library calls: a base URL, request headers, Get<T> (a real HTTP GET whose JSON reply is read
// with ServiceStack.Text) and Dispose.
using System;
using System.IO;
using System.Net;
using ServiceStack.Text;

namespace ServiceStack
{
    public interface IJsonServiceClient : IDisposable
    {
        TResponse Get<TResponse>(string relativeOrAbsoluteUrl);
    }

    public class JsonServiceClient : IJsonServiceClient
    {
        public string BaseUri { get; }

        public WebHeaderCollection Headers { get; } = new WebHeaderCollection();

        public JsonServiceClient(string baseUri)
        {
            BaseUri = baseUri.TrimEnd('/');
        }

        public TResponse Get<TResponse>(string relativeOrAbsoluteUrl)
        {
            string url = relativeOrAbsoluteUrl.StartsWith("http") ? relativeOrAbsoluteUrl : BaseUri + "/" + relativeOrAbsoluteUrl.TrimStart('/');
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Accept = "application/json";
            request.Headers.Add(Headers);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return JsonSerializer.DeserializeFromString<TResponse>(reader.ReadToEnd());
            }
        }

        public void Dispose()
        {
        }
    }
}

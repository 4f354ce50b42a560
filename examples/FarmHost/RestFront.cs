// What IIS does for the REST proxy's PATCH and DELETE requests, done by the host in front of Mono's WCF: Mono's HTTP
// channel drops a PATCH request unanswered and reads no body for a DELETE. The web application's port takes the
// requests under _vti_bin and hands each on to the proxy hosts on the internal port, a PATCH or DELETE as a POST that
// names its method in the header X-HTTP-Method (ProxyHostBehavior selects the operation by it); the answer comes
// back as it is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace FarmHost
{
    internal sealed class RestFront
    {
        public const string MethodHeader = "X-HTTP-Method";

        private static readonly string[] NotHandedOn = { "Host", "Connection", "Keep-Alive", "Content-Length", "Expect", "Transfer-Encoding" };
        private readonly HttpListener listener = new HttpListener();
        private readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Uri internalBase;

        /// <summary>Listens on the prefixes (under the web application's URL) and hands on to the same paths under internalBase.</summary>
        public RestFront(IEnumerable<Uri> prefixes, Uri internalBase)
        {
            this.internalBase = internalBase;
            foreach (var prefix in prefixes)
                listener.Prefixes.Add(prefix.ToString());
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }

                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            HandOn(context);
                        }
                        catch (Exception ex)
                        {
                            // e.g. a request that Mono's listener answered itself (411 Length Required)
                            Console.WriteLine("REST front: " + context.Request.Url + ": " + ex.GetBaseException().Message);
                        }
                    });
                }
            }) { IsBackground = true, Name = "REST front" }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void HandOn(HttpListenerContext context)
        {
            var method = context.Request.HttpMethod;
            var tunneled = method == "PATCH" || method == "DELETE";
            var request = new HttpRequestMessage(tunneled ? HttpMethod.Post : new HttpMethod(method), new Uri(internalBase, context.Request.Url.PathAndQuery));
            if (method != "GET")
            {
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                request.Content = new ByteArrayContent(body.ToArray());
            }

            foreach (var name in context.Request.Headers.AllKeys.Except(NotHandedOn, StringComparer.OrdinalIgnoreCase))
                if (!request.Headers.TryAddWithoutValidation(name, context.Request.Headers[name]))
                    request.Content?.Headers.TryAddWithoutValidation(name, context.Request.Headers[name]);
            if (tunneled)
                request.Headers.Add(MethodHeader, method);
            // Mono's channel fails on a body without a content type (and ends the process).
            if (request.Content != null && request.Content.Headers.ContentType == null)
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            var response = context.Response;
            using (var answer = client.SendAsync(request).Result)
            {
                response.StatusCode = (int)answer.StatusCode;
                response.ContentType = answer.Content.Headers.ContentType?.ToString();
                if (answer.Headers.WwwAuthenticate.Any())
                    response.Headers[HttpResponseHeader.WwwAuthenticate] = string.Join(", ", answer.Headers.WwwAuthenticate);
                if (answer.Content.Headers.ContentDisposition != null)
                    response.AddHeader("Content-Disposition", answer.Content.Headers.ContentDisposition.ToString());
                if (answer.Headers.TryGetValues("X-Content-Type-Options", out var options))
                    response.AddHeader("X-Content-Type-Options", string.Join(", ", options));
                answer.Content.CopyToAsync(response.OutputStream).Wait();
            }

            response.Close();
        }
    }
}

// Stand-in for OWIN, its HttpListener self-host (Microsoft.Owin.Hosting) and Web API's OWIN adapter,
// which the registry does not serve. WebApp.Start listens at the url with an HttpListener and hands
// each request to the first handler mapped for its path, in the order Startup maps them.
using Microsoft.Owin.Hosting;

using Owin;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Owin
{
    /// <summary>
    /// OWIN's real IAppBuilder has no Map member; Map is an extension in Microsoft.Owin that takes
    /// an Action&lt;IAppBuilder&gt; branch configuration, whereas this stub takes a message handler
    /// directly.
    /// </summary>
    public interface IAppBuilder
    {
        /// <summary>
        /// Hands the requests whose path lies under pathBase to handler.
        /// </summary>
        IAppBuilder Map(string pathBase, HttpMessageHandler handler);
    }

    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// Every path that no earlier mapping takes goes to Web API's own HttpServer.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            // Web API's real OWIN adapter is middleware that passes a request matching no route on
            // to the next middleware; here HttpServer is a catch-all mapping, so a route miss ends
            // in Web API's own reply.
            return app.Map("/", new HttpServer(configuration));
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var host = new ListenerHost(url);
            startup(host);
            host.Start();
            return host;
        }

        private sealed class ListenerHost : IAppBuilder, IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly List<KeyValuePair<string, HttpMessageInvoker>> handlers = new List<KeyValuePair<string, HttpMessageInvoker>>();

            public ListenerHost(string url)
            {
                listener.Prefixes.Add(url);
            }

            public IAppBuilder Map(string pathBase, HttpMessageHandler handler)
            {
                handlers.Add(new KeyValuePair<string, HttpMessageInvoker>(pathBase.TrimEnd('/') + "/", new HttpMessageInvoker(handler)));
                return this;
            }

            public void Start()
            {
                listener.Start();
                Task.Run(Listen);
            }

            public void Dispose()
            {
                listener.Close();
            }

            private async Task Listen()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }
                    _ = Task.Run(() => Serve(context));
                }
            }

            private async Task Serve(HttpListenerContext context)
            {
                var response = context.Response;
                try
                {
                    var path = context.Request.Url.AbsolutePath.TrimEnd('/') + "/";
                    var invoker = handlers.FirstOrDefault(h => path.StartsWith(h.Key, StringComparison.OrdinalIgnoreCase)).Value;
                    if (invoker == null)
                    {
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                        return;
                    }
                    using (var request = ToRequestMessage(context.Request))
                    using (var reply = await invoker.SendAsync(request, CancellationToken.None))
                    {
                        response.StatusCode = (int)reply.StatusCode;
                        foreach (var header in reply.Headers)
                        {
                            response.AddHeader(header.Key, string.Join(", ", header.Value));
                        }
                        if (reply.Content != null)
                        {
                            var body = await reply.Content.ReadAsByteArrayAsync();
                            foreach (var header in reply.Content.Headers.Where(h => h.Key != "Content-Length"))
                            {
                                response.AddHeader(header.Key, string.Join(", ", header.Value));
                            }
                            response.ContentLength64 = body.Length;
                            await response.OutputStream.WriteAsync(body, 0, body.Length);
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError($"{context.Request.Url}: {e}");
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
                finally
                {
                    response.Close();
                }
            }

            private static HttpRequestMessage ToRequestMessage(HttpListenerRequest request)
            {
                var message = new HttpRequestMessage(new HttpMethod(request.HttpMethod), request.Url);
                if (request.HasEntityBody)
                {
                    message.Content = new StreamContent(request.InputStream);
                }
                foreach (string name in request.Headers)
                {
                    var values = request.Headers.GetValues(name);
                    if (!message.Headers.TryAddWithoutValidation(name, values))
                    {
                        message.Content?.Headers.TryAddWithoutValidation(name, values);
                    }
                }
                return message;
            }
        }
    }
}

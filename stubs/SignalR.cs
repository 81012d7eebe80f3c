// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core and its OWIN host), which the
// registry does not serve. It is plain: MapSignalR serves POST {path}/{hub}/{method} with a JSON array
// of arguments, creates the hub through the registered IHubActivator and replies with the JSON of
// the method's return value. There are no connections, groups or client callbacks.
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.AspNet.SignalR
{
    public static class GlobalHost
    {
        public static HostConfiguration Configuration { get; } = new HostConfiguration();

        public static DefaultDependencyResolver DependencyResolver { get; } = new DefaultDependencyResolver();
    }

    public class HostConfiguration
    {
        /// <summary>
        /// Larger request bodies are refused with 413. Null sets no limit.
        /// </summary>
        public int? MaxIncomingWebSocketMessageSize { get; set; }
    }

    public class DefaultDependencyResolver
    {
        private readonly ConcurrentDictionary<Type, Func<object>> activators = new ConcurrentDictionary<Type, Func<object>>();

        public void Register(Type serviceType, Func<object> activator)
        {
            activators[serviceType] = activator;
        }

        public object GetService(Type serviceType)
        {
            return activators.TryGetValue(serviceType, out var activator) ? activator() : null;
        }
    }

    public class HubConfiguration
    {
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    public interface IHub
    {
    }

    public interface IHubActivator
    {
        IHub Create(HubDescriptor descriptor);
    }

    public class HubDescriptor
    {
        public Type HubType { get; set; }
    }

    internal sealed class HubDispatcher : HttpMessageHandler
    {
        private readonly string path;

        public HubDispatcher(string path)
        {
            this.path = path.TrimEnd('/');
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content == null ? new byte[0] : await request.Content.ReadAsByteArrayAsync();
            var limit = GlobalHost.Configuration.MaxIncomingWebSocketMessageSize;
            if (limit.HasValue && body.Length > limit.Value)
            {
                return new HttpResponseMessage(HttpStatusCode.RequestEntityTooLarge);
            }

            // {hub}/{method}, the part of the path after the mapped one
            var names = request.RequestUri.AbsolutePath.Substring(path.Length).Trim('/').Split('/');
            var hubType = names.Length != 2 ? null : AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(LoadableTypes)
                .FirstOrDefault(t => typeof(IHub).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract
                    && string.Equals(t.Name, names[0], StringComparison.OrdinalIgnoreCase));
            var method = hubType?.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => string.Equals(m.Name, names[1], StringComparison.OrdinalIgnoreCase));
            if (method == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            var activator = (IHubActivator)GlobalHost.DependencyResolver.GetService(typeof(IHubActivator));
            var hub = activator.Create(new HubDescriptor { HubType = hubType });
            var arguments = body.Length == 0 ? new JArray() : JArray.Parse(Encoding.UTF8.GetString(body));
            var values = method.GetParameters().Select((p, i) => arguments[i].ToObject(p.ParameterType)).ToArray();
            var result = method.Invoke(hub, values);
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(JsonConvert.SerializeObject(result), Encoding.UTF8, "application/json")
            };
        }

        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
        }
    }
}

namespace Owin
{
    public static class SignalRAppBuilderExtensions
    {
        /// <summary>
        /// Maps the hubs under path. Map it ahead of Web API, as the first mapping for a path wins.
        /// </summary>
        public static IAppBuilder MapSignalR(this IAppBuilder app, string path, HubConfiguration configuration)
        {
            return app.Map(path, new HubDispatcher(path));
        }
    }
}

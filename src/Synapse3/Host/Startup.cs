using Common.IxtelinCentral.Accounts;

using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

using Owin;

using SimpleInjector;
using SimpleInjector.Integration.WebApi;

using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

using WebApiContrib.Formatting;

namespace Synapse3.Host
{
    //final step of start-up. Where we add in our web interface to the SignalR and WepAPI endpoints
    public class SimpleInjectorHubActivator : IHubActivator
    {
        /// <summary>
        /// The container is shared with Web API. Hubs are resolved from it on every hub invocation.
        /// </summary>
        private readonly Container _container;

        public SimpleInjectorHubActivator(Container container)
        {
            _container = container;
        }

        /// <summary>
        /// SignalR creates a new hub per call. The container's registration therefore decides the
        /// hub lifetime, and an unregistered hub type yields null here.
        /// </summary>
        public IHub Create(HubDescriptor descriptor)
        {
            //retrieve the hub from our Simple Injector object container
            //if we didnt' do this SimpleInjector wouldn't function as the dependency injection controller
            return _container.GetInstance(descriptor.HubType) as IHub;
        }
    }

    public class Startup
    {
        /// <summary>
        /// OWIN entry point. SignalR is mapped before Web API, so the SignalR route is matched
        /// first in the pipeline.
        /// </summary>
        public void Configuration(IAppBuilder app)
        {
            Trace.TraceInformation("****************************Web Config Start****************************");
            ConfigureSignalR(app);
            ConfigureWebApi(app);
            Trace.TraceInformation("****************************Web Config End****************************");
        }

        private void ConfigureSignalR(IAppBuilder app)
        {
            //Grab SignalR routing settings from config
            string signalrRouteParams = ConfigurationManager.AppSettings["signalr_route"];
            // The route comes from the "signalr_route" app setting. It must not overlap the "api/"
            // prefix used by Web API.
            Trace.TraceInformation(@"Routing SignalR to {0}", signalrRouteParams);

            //see definition of SimpleInjectorHubActivator
            //This allows us to have SimpleInjector act as the dependency injection controller
            SimpleInjectorHubActivator hubActivator = new SimpleInjectorHubActivator(BootStrapper.Instance.Container);

            //This allows the client to send large JSON packets to the SignalR hub. Needed for sending large lists of users between the overlay and service
            GlobalHost.Configuration.MaxIncomingWebSocketMessageSize = 128*1024; // 128 KB

            // Set the dependency resolver to be our Simple Injector implementation
            GlobalHost.DependencyResolver.Register(typeof(IHubActivator), () => hubActivator);

            //configures the hubs and instantiates an event loop thread to handle their operations asynchronously
            app.MapSignalR(signalrRouteParams, new HubConfiguration());

            // The 128 KB limit applies only to incoming WebSocket messages. Larger frames from a
            // client are rejected by SignalR.
            Trace.TraceInformation(@"***SignalR Done***");
        }

        private void ConfigureWebApi(IAppBuilder app)
        {
            // Configure Web API for self-host. 
            var config = new HttpConfiguration();

            #region Web API Route Mapping

            //Routing params, set them to ../api/../../ << format
            string webapiApiName = "DefaultApi";
            // The id segment is optional, so two-segment paths such as api/controller/action also
            // match.
            string webapiApiTemplate = @"api/{controller}/{action}/{id}";
            Trace.TraceInformation(@"Routing WebApi to {0} - name {1} - template", webapiApiName, webapiApiTemplate);

            // Allow routing to map to different endpoints and configure the optional parameter "id" in the url to be //// acceptable for UCs with only two segments in the "path" ////

            // This literally maps a call to any endpoint that goes /api/controllername/actionname/Id
            config.Routes.MapHttpRoute(
                name: webapiApiName,
                routeTemplate: webapiApiTemplate,
                defaults: new { id = RouteParameter.Optional }
            );

            #endregion Web API Route Mapping

            //register our WebAPI listener as the dependency injection controller
            config.DependencyResolver = new SimpleInjectorWebApiDependencyResolver(BootStrapper.Instance.Container);

            //formatter that serializes objects to protobuf for transport
            config.Formatters.Add(new ProtoBufFormatter());

            // Register handler which filters for valid api token on each request.
            config.Filters.Add(new RzAuthenticationFilter(BootStrapper.Instance.Container.GetInstance<IAccounts>()));

            //configures this instance of the owin host for WebAPI, no more definitions beyond this past
            //this last call to load the WebAPI config as we don't have functions that need to be called for config (DataServices.WebAPI vs OverlayServices.SignalR)
            app.UseWebApi(config);
            // Every action passes through RzAuthenticationFilter, because it is added as a global
            // filter rather than applied by attribute.
            Trace.TraceInformation(@"***WebApi Done***");
        }
    }

    #region Filters

    /// <summary>
    /// Only allows the execution of actions that:
    /// - are annotated as being available only to Ixtelin users
    /// - the request comes from a prior logged in user
    /// - the request has a valid authentication token in the Authorization header
    /// Decorate controller or method with:
    /// [RzAuthentication]
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class RzAuthenticationFilter : AuthorizationFilterAttribute
    {
        /// <summary>
        /// Null is tolerated, and a null account then rejects every request.
        /// </summary>
        private readonly IAccounts _account;

        public RzAuthenticationFilter(IAccounts account)
        {
            _account = account;
        }

        /// <summary>
        /// Two checks run in order. First a user must be signed in, then the bearer parameter must
        /// equal that user's token exactly. Either failure returns 401 without running the action.
        /// </summary>
        public override void OnAuthorization(HttpActionContext filterContext)
        {
            // The check is made afresh on each request, so signing out revokes access right away.
            var isLoggedInUser = _account?.IsLoggedInUser(false) ?? false;
            if (!isLoggedInUser)
            {
                Trace.TraceError($"Web API Authentication failed, Please log in to Ixtelin Central: {filterContext.Request?.RequestUri}");
                ChallengeAuthRequest(filterContext);
                return;
            }

            // GetIxtelinUser() is dereferenced with no null check after the account passes the
            // sign-in check.
            var validToken = _account?.GetIxtelinUser().Token ?? string.Empty;
            // Only the parameter part of the Authorization header is compared. The scheme, for
            // example "Bearer" or "Basic", is ignored.
            var authToken = filterContext?.Request?.Headers?.Authorization?.Parameter ?? string.Empty;


            // The comparison is ordinal and case-sensitive. An empty header fails it unless the
            // user's token is also empty.
            if (!authToken.Equals(validToken))
            {
                Trace.TraceError($"Web API Authentication failed, Invalid token: {filterContext.Request?.RequestUri}");
                ChallengeAuthRequest(filterContext);
                return;
            }

            base.OnAuthorization(filterContext);
        }

        /// <summary>
        /// Setting Response short-circuits the pipeline. The WWW-Authenticate header names the host
        /// the request used as the Basic realm.
        /// </summary>
        private static void ChallengeAuthRequest(HttpActionContext filterContext)
        {
            string host = filterContext.Request.RequestUri.DnsSafeHost;
            filterContext.Response = filterContext.Request.CreateResponse(HttpStatusCode.Unauthorized);
            filterContext.Response.Headers.Add("WWW-Authenticate", $@"Basic realm=""{host}""");
        }
    }
    #endregion Filters
}

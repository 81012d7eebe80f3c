/*
 * Runs the host end to end over HTTP at the host_url setting. One test drives Service's own start
 * and stop and checks the order of the relayed status events. The others start the web app
 * directly to check the bearer-token filter, protobuf content negotiation, and hub creation
 * through the container. The constructor writes the token file that the accounts stub reads as the
 * signed-in user's token, and Dispose deletes it. Tests run one at a time, as they all listen at
 * one url and share that file.
 */
using Common.Host;

using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin.Hosting;

using ProtoBuf;

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Synapse3.Host.Tests
{
    /// <summary>
    /// The field numbers 1 and 2 are the protobuf contract the protobuf test decodes with; the JSON
    /// test expects the properties in this order.
    /// </summary>
    [ProtoContract]
    public class TestReply
    {
        [ProtoMember(1)]
        public string Text { get; set; }

        [ProtoMember(2)]
        public int Number { get; set; }
    }

    /// <summary>
    /// Found by Web API in the test assembly; the tests reach it at api/test/echo/abc, giving id
    /// "abc".
    /// </summary>
    public class TestController : ApiController
    {
        [HttpGet]
        public TestReply Echo(string id)
        {
            return new TestReply { Text = id, Number = 42 };
        }
    }

    /// <summary>
    /// Its only constructor needs ISystemEvents, so the hub can be built only by an activator that
    /// resolves it, and Describe reports the type it was given.
    /// </summary>
    public class TestHub : IHub
    {
        private readonly ISystemEvents systemEvents;

        public TestHub(ISystemEvents systemEvents)
        {
            this.systemEvents = systemEvents;
        }

        public string Describe(string text, List<int> numbers)
        {
            return $"{text} {numbers.Count} {systemEvents.GetType().Name}";
        }
    }

    public class HostTests : IDisposable
    {
        internal static readonly string HostUrl = ConfigurationManager.AppSettings["host_url"];

        private static readonly string TokenFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ConfigurationManager.AppSettings["ixtelin_token_file"]);

        private readonly HttpClient client = new HttpClient();

        public HostTests()
        {
            Directory.CreateDirectory(ProgramTests.RuntimeFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(TokenFile));
            // Matches the token that the passing requests send.
            File.WriteAllText(TokenFile, "right-token");
        }

        public void Dispose()
        {
            File.Delete(TokenFile);
            client.Dispose();
        }

        /// <summary>
        /// Every request carries a Bearer header; Accept is added only when asked for.
        /// </summary>
        private Task<HttpResponseMessage> Get(string path, string token, string accept = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, HostUrl + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (accept != null)
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
            }
            return client.SendAsync(request);
        }

        [Fact]
        public async Task StartServesModulesAndStopRelaysTheStop()
        {
            var service = new Service();
            var serviceStatus = BootStrapper.Instance.Container.GetInstance<IServiceStatus>();
            var relayed = new List<string>();
            OnServiceStatusChanged statusChanged = status => relayed.Add(status.ToString());
            OnStopService stopService = () => relayed.Add("StopService");
            // Subscribed on the container's singleton, so they are removed in the finally to keep
            // later tests from seeing them.
            serviceStatus.OnServiceStatusChangedEvent += statusChanged;
            serviceStatus.OnStopServiceEvent += stopService;
            try
            {
                // OnStart is protected, so it is called by reflection without a Service Control
                // Manager; notification registration then logs its failures and the start goes on.
                typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(service, new object[] { new string[0] });
                try
                {
                    var response = await Get("api/test/echo/abc", "right-token");
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    Assert.Equal("{\"Text\":\"abc\",\"Number\":42}", await response.Content.ReadAsStringAsync());
                }
                finally
                {
                    // ServiceBase.Stop runs OnStop, which raises the last two relayed events.
                    service.Stop();
                }
                Assert.Equal(new[] { "Started", "StopService", "Stopped" }, relayed);
                // The listener is closed after Stop, so the request fails at the connection rather
                // than with a status code.
                await Assert.ThrowsAnyAsync<Exception>(() => Get("api/test/echo/abc", "right-token"));
            }
            finally
            {
                serviceStatus.OnServiceStatusChangedEvent -= statusChanged;
                serviceStatus.OnStopServiceEvent -= stopService;
            }
        }

        [Fact]
        public async Task TokenFilterAnswersOnlyTheSignedInUsersToken()
        {
            // The web app is started without Service, so no status events are raised here.
            using (WebApp.Start(HostUrl, new Startup().Configuration))
            {
                var wrongToken = await Get("api/test/echo/abc", "wrong-token");
                Assert.Equal(HttpStatusCode.Unauthorized, wrongToken.StatusCode);
                Assert.Equal("Basic realm=\"localhost\"", wrongToken.Headers.WwwAuthenticate.ToString());

                Assert.Equal(HttpStatusCode.OK, (await Get("api/test/echo/abc", "right-token")).StatusCode);

                // The accounts stub reads the file afresh on each call, so deleting it signs the
                // user out for the next request.
                File.Delete(TokenFile);
                var signedOut = await Get("api/test/echo/abc", "right-token");
                Assert.Equal(HttpStatusCode.Unauthorized, signedOut.StatusCode);
                Assert.Equal("Basic realm=\"localhost\"", signedOut.Headers.WwwAuthenticate.ToString());
            }
        }

        [Fact]
        public async Task ActionRepliesInProtobufWhenAsked()
        {
            using (WebApp.Start(HostUrl, new Startup().Configuration))
            {
                // Asking for application/x-protobuf makes Web API pick the protobuf formatter
                // instead of JSON.
                var response = await Get("api/test/echo/abc", "right-token", "application/x-protobuf");
                Assert.Equal("application/x-protobuf", response.Content.Headers.ContentType.MediaType);
                var reply = Serializer.Deserialize<TestReply>(await response.Content.ReadAsStreamAsync());
                Assert.Equal("abc", reply.Text);
                Assert.Equal(42, reply.Number);
            }
        }

        [Fact]
        public async Task HubIsBuiltByTheContainerAndTakesALargeArgumentList()
        {
            using (WebApp.Start(HostUrl, new Startup().Configuration))
            {
                // About 100 KB of arguments, under the 128 KB that Startup allows
                var arguments = "[\"hub\", [" + string.Join(",", Enumerable.Repeat("123456789", 10000)) + "]]";
                // The hub and method names match TestHub.Describe case-insensitively; the JSON
                // array gives its two arguments in order.
                var response = await client.PostAsync(HostUrl + "signalr/testhub/describe", new StringContent(arguments, Encoding.UTF8));
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // 10000 is the list's count, and SystemEventsHandler is the type BootStrapper
                // registers as ISystemEvents.
                Assert.Equal("\"hub 10000 SystemEventsHandler\"", await response.Content.ReadAsStringAsync());
            }
        }
    }
}

/*
 * Runs ServiceToolApiClient against ServiceToolApiService inside one test process. StartService
 * adds a CommandReceived handler that logs each command in _received, marks it Successful, fills
 * outputs by command type and sends it back with Reply. Connect makes a client for the same
 * service name in this process, and its completion callback logs "result message" in _finished.
 * Both logs are then read by position, so each index follows the order of calls. Every test uses
 * its own service name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Obtanix.ServiceToolApi;
using Obtanix.ServiceToolApi.Commands;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A client and a service in this process, over a real pipe. The service answers from the
    /// request: each output is made from the request's own fields.
    /// </summary>
    public class ServiceToolApiTests
    {
        /// <summary>
        /// WaitAsync throws a TimeoutException after this long, so a lost reply fails the test
        /// instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly List<CommandBase> _received = new List<CommandBase>();
        /// <summary>
        /// Each entry joins result and message with a space; an empty or null message leaves a
        /// trailing space, as in "Successful ".
        /// </summary>
        private readonly List<string> _finished = new List<string>();

        private ServiceToolApiService StartService(string name)
        {
            var service = new ServiceToolApiService(name, new SynchronizationContext());
            service.CommandReceived += command =>
            {
                // Locked because the service, not the test, calls this handler; the test later
                // reads the list by index.
                lock (_received) _received.Add(command);
                // Set before the switch, so any command type not handled below is answered as a
                // success with no outputs.
                command.Result = ResultCode.Successful;
                switch (command)
                {
                    case Initialize initialize:
                        initialize.IsApiVersionSupported = initialize.RequestedApiVersion == ServiceToolApiService.CurrentApiVersion;
                        break;
                    case IsConnectedToTcpIp isConnected:
                        // Only this address counts as connected, which gives IsConnectedToTcpIP
                        // both a true and a false case.
                        isConnected.IsConnected = isConnected.IpAddress == "127.0.0.1";
                        break;
                    case GetContainerNames names:
                        // The answer echoes Parent, so the test can see the parent reached the
                        // service: "Pumps" comes back as "Pumps/Container 1".
                        names.Names = new[] { names.Parent + "/Container 1" };
                        break;
                    case GetTrendChartNames names:
                        names.ChartNames = new[] { names.Parent + "/Trend Chart 1" };
                        break;
                    case AddToContainer add:
                        // AddToContainer always fails here. It is the one failure in the command
                        // test, and its message carries the name that was asked for.
                        command.Result = ResultCode.CommandFailed;
                        command.ErrorMessage = "There is no container named " + add.ContainerName;
                        break;
                }

                service.Reply(command);
            };
            service.Start();
            return service;
        }

        private ServiceToolApiClient Connect(string name)
        {
            // The fifth argument is the context the client delivers on; it is null here, and the
            // unasked-message test passes a RecordingContext in the same slot.
            return ServiceToolApiClient.Create(Process.GetCurrentProcess(), name, Environment.ProcessId, 5000, null,
                (result, message) => { lock (_finished) _finished.Add(result + " " + message); });
        }

        [Fact]
        public async Task EveryCommandIsAnsweredWithItsOutputs()
        {
            using ServiceToolApiService service = StartService("ApiTestCommands");
            using ServiceToolApiClient client = Connect("ApiTestCommands");
            var names = new[] { "Pump.Gain", "Pump.Mode" };

            // True because the handler reports the requested API version as supported.
            Assert.True(await client.InitializeAsync().WaitAsync(Wait));
            Assert.True(await client.ConnectToTcpIp("127.0.0.1", "user", "secret", "ab:cd", "pump.sid").WaitAsync(Wait));
            Assert.True(await client.IsConnectedToTcpIP("127.0.0.1").WaitAsync(Wait));
            Assert.False(await client.IsConnectedToTcpIP("127.0.0.2").WaitAsync(Wait));
            Assert.Equal(new[] { "Pumps/Container 1" }, await client.GetContainerNamesAsync("Pumps").WaitAsync(Wait));
            Assert.Equal(new[] { "Pumps/Trend Chart 1" }, await client.GetTrendChartNamesAsync("Pumps").WaitAsync(Wait));
            // The test checks nothing these calls return; it reads their results from _finished
            // and their fields from _received below.
            await client.AddToNewContainerAsync(names, "Pumps").WaitAsync(Wait);
            await client.AddToContainerAsync(names, "Missing").WaitAsync(Wait);
            await client.AddToNewTrendChartAsync(names, "Pumps").WaitAsync(Wait);
            await client.AddToTrendChartAsync(names, "Trend Chart 1").WaitAsync(Wait);
            await client.ReadSettingsAsync().WaitAsync(Wait);
            await client.LoadSettingsAsync().WaitAsync(Wait);
            await client.ShowServiceToolAsync().WaitAsync(Wait);

            // Thirteen calls above give thirteen entries in call order: 0 Initialize, 1
            // ConnectToTcpIp, 2 and 3 IsConnectedToTcpIP, 4 and 5 the name lists, 6 to 9 the four
            // adds, and 10 to 12 ReadSettings, LoadSettings and ShowServiceTool. Index 7 is
            // therefore AddToContainer with "Missing".
            Assert.Equal(13, _finished.Count);
            Assert.Equal("CommandFailed There is no container named Missing", _finished[7]);
            // Every other entry must be a plain success; FindAll drops index 7 by comparing text.
            Assert.All(_finished.FindAll(result => result != _finished[7]), result => Assert.Equal("Successful ", result));
            var connect = (ConnectToTcpIp)_received[1];
            // Every ConnectToTcpIp input, password and fingerprint included, must arrive unchanged
            // at the service.
            Assert.Equal(new[] { "127.0.0.1", "user", "secret", "ab:cd", "pump.sid" }, new[] { connect.IpAddress, connect.UserName, connect.Password, connect.Fingerprint, connect.SidFilePath });
            Assert.Equal(names, ((AddToNewContainer)_received[6]).ParameterNames);
            Assert.Equal("Pumps", ((AddToNewTrendChart)_received[8]).Parent);
            Assert.Equal("Trend Chart 1", ((AddToTrendChart)_received[9]).TrendChartName);
            // The last three requests are checked only by type, which shows the service side tells
            // each kind apart.
            Assert.Equal(new[] { typeof(ReadSettings), typeof(LoadSettings), typeof(ShowServiceTool) }, _received.GetRange(10, 3).ConvertAll(command => command.GetType()));
        }

        [Fact]
        public async Task ASecondClientIsServedAfterTheFirstDisposes()
        {
            using ServiceToolApiService service = StartService("ApiTestSecond");
            // The first client is disposed at the end of this block, before the second is created
            // under the same name.
            using (ServiceToolApiClient first = Connect("ApiTestSecond"))
            {
                Assert.True(await first.InitializeAsync().WaitAsync(Wait));
            }

            using ServiceToolApiClient second = Connect("ApiTestSecond");
            Assert.NotNull(second);
            // The same service must answer a new client once the first has gone.
            Assert.True(await second.InitializeAsync().WaitAsync(Wait));
        }

        [Fact]
        public async Task ClosedIsRaisedWhenTheServiceGoesAway()
        {
            // Not in a using statement, because the test disposes the service itself partway
            // through.
            ServiceToolApiService service = StartService("ApiTestClosed");
            using ServiceToolApiClient client = Connect("ApiTestClosed");
            Assert.True(await client.InitializeAsync().WaitAsync(Wait));
            var closed = new TaskCompletionSource();
            // TrySetResult makes a second raise of Closed harmless.
            client.Closed += () => closed.TrySetResult();

            service.Dispose();

            await closed.Task.WaitAsync(Wait);
        }

        [Fact]
        public async Task ARequestThatIsNeverAnsweredReturnsAfterItsTimeout()
        {
            using ServiceToolApiService service = new ServiceToolApiService("ApiTestSilent", new SynchronizationContext());
            // Started with no CommandReceived handler, so no request is ever answered.
            service.Start();
            using ServiceToolApiClient client = Connect("ApiTestSilent");

            // A request that gets no answer ends as false rather than throwing, and it does so
            // before Wait runs out.
            Assert.False(await client.InitializeAsync().WaitAsync(Wait));
        }

        /// <summary>
        /// Runs each posted reply at once and keeps what it throws, as a UI thread would show it.
        /// </summary>
        private class RecordingContext : SynchronizationContext
        {
            public readonly List<Exception> Errors = new List<Exception>();
            /// <summary>
            /// Released once per post, whether or not the callback threw, so a test can wait for a
            /// given number of posts.
            /// </summary>
            public readonly SemaphoreSlim Posted = new SemaphoreSlim(0);

            public override void Post(SendOrPostCallback callback, object state)
            {
                try
                {
                    callback(state);
                }
                catch (Exception error)
                {
                    Errors.Add(error);
                }

                // Released after the catch, so a callback that throws still counts as a post.
                Posted.Release();
            }
        }

        [Fact]
        public async Task AMessageWithNoRequestPendingIsDroppedOnTheClientsContext()
        {
            using ServiceToolApiService service = StartService("ApiTestUnasked");
            var context = new RecordingContext();
            using ServiceToolApiClient client = ServiceToolApiClient.Create(Process.GetCurrentProcess(), "ApiTestUnasked", Environment.ProcessId, 5000, context, null);
            Assert.True(await client.InitializeAsync().WaitAsync(Wait));

            // A command the client never sent, so no request on the client is waiting for it.
            service.Reply(new ShowServiceTool(null));

            // The Initialize reply has already been posted once. The second post is the unasked
            // command, and an empty Errors list shows that dropping it threw nothing on the
            // context.
            Assert.True(await context.Posted.WaitAsync(Wait) && await context.Posted.WaitAsync(Wait));
            Assert.Empty(context.Errors);
        }

        [Fact]
        public async Task CreateClientExistingAsyncFreesThePipeOfAToolItDoesNotReturn()
        {
            using ServiceToolApiService service = StartService("ApiTestExisting");
            // Looks for a running tool by this test process's own name, with no install path.
            var factory = new ServiceToolApiClientFactory("ApiTestExisting", Process.GetCurrentProcess().ProcessName, null);

            Assert.Null(await factory.CreateClientExistingAsync("127.0.0.2", 200, null, null).WaitAsync(Wait));
            using ServiceToolApiClient client = await factory.CreateClientExistingAsync("127.0.0.1", 200, null, null).WaitAsync(Wait);
            Assert.NotNull(client);
        }

        [Fact]
        public async Task CreateClientNewAsyncAsksToInstallAMissingTool()
        {
            // The path points nowhere, so a new tool cannot be started and the factory throws a
            // plain Exception that asks for an install.
            var factory = new ServiceToolApiClientFactory("ServiceTool", "ServiceTool", "/no/such/ServiceTool");
            Exception error = await Assert.ThrowsAsync<Exception>(() => factory.CreateClientNewAsync(null, 1000, 1000, null, null));
            Assert.Contains("Please install ServiceTool.", error.Message);
        }
    }
}

/*
 * Connect starts Run on a background thread and waits until Run has opened the pipe or given up.
 * Each public call builds a command whose Finished handler is CommandFinished and waits in
 * SendCommand. Run turns each reply line into a command through CommandFactory and passes it to
 * the current request's ProcessResponse, which copies the outputs and fires CommandFinished. That
 * clears the request, ends the wait and raises requestFinished; the caller then reads the outputs
 * off its own command object.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obtanix.ServiceToolApi.Commands;

namespace Obtanix.ServiceToolApi {
    /// <summary>
    /// Client end of the named pipe to one running service tool process. Only one request is in
    /// flight at a time: each public call stores it in _currentRequest and polls until the reply
    /// clears it or the request times out.
    /// </summary>
    public class ServiceToolApiClient : IDisposable {
        /// <summary>
        ///     State of Connection
        /// </summary>
        private enum ConnectionState {
            /// <summary>
            /// Connect sets this before starting Run and waits while it holds; Run leaves it by
            /// setting Connected, or through Disconnect when the pipe cannot be opened.
            /// </summary>
            Connecting,
            Connected,
            Disconnected,
        }

        /// <summary>
        /// Run loops while this is set; Disconnect clears it, and since Run calls Disconnect when
        /// its connection ends or fails, a client connects at most once and does not reconnect.
        /// </summary>
        private Thread _serviceThread;

        /// <summary>
        /// Built as "name-pid", the same format ServiceToolApiService uses with its own process id,
        /// so both ends agree; name Tool and process 4242 give Tool-4242.
        /// </summary>
        private readonly string _pipeName;
        /// <summary>
        /// Milliseconds handed to NamedPipeClientStream.Connect, which throws TimeoutException if
        /// the pipe does not accept in time.
        /// </summary>
        private readonly int _connectionTimeout;
        private readonly SynchronizationContext _synchronizationContext;

        private readonly Process _process;
        private NamedPipeClientStream _clientStream;
        private StreamReader _streamReader;
        private StreamWriter _streamWriter;
        private readonly CommandFactory _commandFactory = new CommandFactory();

        /// <summary>
        /// The one pending request, shared between the caller that sets and polls it and the reply
        /// processing that reads and clears it; null means nothing is pending.
        /// </summary>
        private CommandBase _currentRequest;
        /// <summary>
        /// Raised with the reply's result code and error message when a reply finishes a request;
        /// not raised for a request that times out.
        /// </summary>
        private Action<ResultCode, string> _requestFinished;
        private ConnectionState _connectionState = ConnectionState.Disconnected;
        /// <summary>
        /// Raised by every Disconnect, so it can fire more than once, for example when Run has
        /// disconnected and Dispose then disconnects again.
        /// </summary>
        public event Action Closed;

        public ServiceToolApiClient( Process process, string serviceToolApplicationName, int processId, int connectionTimout, SynchronizationContext synchronizationContext, Action<ResultCode, string> requestFinished ) {
            _pipeName             = string.Format( "{0}-{1}", serviceToolApplicationName, processId );
            _connectionTimeout    = connectionTimout;
            _synchronizationContext = synchronizationContext;
            _requestFinished        = requestFinished;
            _process                = process;
            _process.Exited         += ProcessExited;
        }

        /// <summary>
        ///     Attempt to create a connection to an ongoing process
        /// </summary>
        public static ServiceToolApiClient Create( Process process, string serviceToolApplicationName, int processId, int connectionTimeout, SynchronizationContext synchronizationContext, Action<ResultCode, string> requestFinished ) {
            ServiceToolApiClient client = new ServiceToolApiClient( process, serviceToolApplicationName, processId, connectionTimeout, synchronizationContext, requestFinished );
            // Blocks the calling thread until Run has connected or given up, which can take about
            // the connection timeout.
            client.Connect();

            if ( client.IsConnected )
                return client;

            client.Dispose();
            return null;
        }

        public void Dispose() {
            Disconnect();
            _process.Exited -= ProcessExited;
        }

        public async Task<bool> IsConnectedToTcpIP( string ipAddress ) {
            // The reply's IsConnected is copied onto this object in ProcessResponse; if the
            // request times out it stays false.
            IsConnectedToTcpIp isConnectedCommand= new IsConnectedToTcpIp( ipAddress, CommandFinished );

            _currentRequest = isConnectedCommand;
            await SendCommand( isConnectedCommand );
            return isConnectedCommand.IsConnected;
        }

        public async Task<bool> ConnectToTcpIp( string ipAddress, string userName = null, string password = null, string fingerprint = null, string sidFilePath = null) {
            // Optional values are sent as null when not given. DidSucceed is true only for a
            // Successful result, so a timeout, which leaves NoResult, yields false.
            ConnectToTcpIp connectCommand = new ConnectToTcpIp( ipAddress, userName, password, fingerprint, sidFilePath, CommandFinished );

            _currentRequest = connectCommand;
            await SendCommand( connectCommand );
            return connectCommand.DidSucceed;
        }

        public async Task<string[]> GetContainerNamesAsync( string parentContainer ) {
            // Names comes from the reply; after a timeout it is null rather than an empty array.
            GetContainerNames getContainerNamesCommand = new GetContainerNames( parentContainer, CommandFinished );

            _currentRequest = getContainerNamesCommand;
            await SendCommand( getContainerNamesCommand );
            return getContainerNamesCommand.Names;
        }

        public async Task<string[]> GetTrendChartNamesAsync( string parentContainer ) {
            GetTrendChartNames getTrendChartNamesCommand = new GetTrendChartNames( parentContainer, CommandFinished );

            _currentRequest = getTrendChartNamesCommand;
            await SendCommand( getTrendChartNamesCommand );
            return getTrendChartNamesCommand.ChartNames;
        }

        public async Task AddToContainerAsync( string[] parameterNames, string containerName ) {
            // No output is returned; success or failure reaches the caller only through
            // requestFinished, and not at all on timeout.
            AddToContainer addParameterCommand = new AddToContainer( parameterNames, containerName, CommandFinished );

            _currentRequest = addParameterCommand;
            await SendCommand( addParameterCommand );
        }

        /// <summary>
        ///     Create a new container under the containerName specified and add each parameter
        ///     to the new container.
        /// </summary>
        public async Task AddToNewContainerAsync( string[] parameterNames, string parentContainer ) {
            AddToNewContainer addToNewContainerCommand = new AddToNewContainer( parameterNames, parentContainer, CommandFinished );

            _currentRequest = addToNewContainerCommand;
            await SendCommand( addToNewContainerCommand );
        }

        public async Task AddToTrendChartAsync( string[] parameterNames, string trendChartName) {
            AddToTrendChart addToTrendChartCommand = new AddToTrendChart( parameterNames, trendChartName, CommandFinished );

            _currentRequest = addToTrendChartCommand;
            await SendCommand( addToTrendChartCommand );
        }

        public async Task AddToNewTrendChartAsync( string[] parameterNames, string parentContainer ) {
            AddToNewTrendChart addToNewTrendChartCommand = new AddToNewTrendChart( parameterNames, parentContainer, CommandFinished );

            _currentRequest = addToNewTrendChartCommand;
            await SendCommand( addToNewTrendChartCommand );
        }

        public async Task ReadSettingsAsync() {
            ReadSettings readSettingsCommand = new ReadSettings( CommandFinished );

            _currentRequest = readSettingsCommand;
            await SendCommand( readSettingsCommand );
        }

        public async Task LoadSettingsAsync() {
            LoadSettings loadSettingsCommand = new LoadSettings( CommandFinished );

            _currentRequest = loadSettingsCommand;
            await SendCommand( loadSettingsCommand );
        }

        public async Task ShowServiceToolAsync() {
            ShowServiceTool showServiceToolCommand = new ShowServiceTool( CommandFinished );

            _currentRequest = showServiceToolCommand;
            await SendCommand( showServiceToolCommand );
        }

        /// <summary>
        ///     Call at start of connection and at regular periodic intervals to make sure connection is alives
        /// </summary>
        public async Task<bool> InitializeAsync() {
            // Sends CurrentApiVersion from ServiceToolApiService; false comes back both when the
            // tool rejects that version and when it does not reply in time.
            Initialize initialize = new Initialize( ServiceToolApiService.CurrentApiVersion, CommandFinished );

            _currentRequest = initialize;
            await SendCommand( initialize );
            return initialize.IsApiVersionSupported;
        }

        private bool Connect() {
            // Tears down any earlier pipe first; Disconnect clears _serviceThread, so it must run
            // before the new thread is assigned.
            Disconnect();
            // Set before Start so the wait below cannot see a stale Disconnected and return at
            // once.
            _connectionState = ConnectionState.Connecting;

            _serviceThread              = new Thread( Run );
            _serviceThread.Name         = "NamedPipeService Run";
            _serviceThread.IsBackground = true;
            _serviceThread.Start();

            // Checked every 100 ms, so Connect returns up to about 100 ms after Run sets the final
            // state; a failed attempt lasts roughly the connection timeout.
            while ( _connectionState == ConnectionState.Connecting )
                Thread.Sleep( 100 );

            return IsConnected;
        }

        private void Disconnect() {
            // On Windows, drain before closing so bytes already written reach the tool.
            if ( _clientStream != null && _clientStream.IsConnected ) {
                if ( OperatingSystem.IsWindows() ) _clientStream?.WaitForPipeDrain();
                _clientStream?.Close();
            }

            _clientStream?.Dispose();
            _clientStream = null;
            // Clearing this ends Run's outer loop once its current pass finishes.
            _serviceThread = null;

            _connectionState = ConnectionState.Disconnected;
            Closed?.Invoke();
        }

        /// <summary>
        /// Completes when CommandFinished clears _currentRequest, or when the command times out
        /// with no reply; the caller then returns what the command holds.
        /// </summary>
        private async Task SendCommand( CommandBase command ) {
            // SendAsync traces and swallows a write error and aborts the command, so this call
            // does not throw; the wait below then runs until the timeout.
            await command.SendAsync( _streamWriter );

            // ReplyRecieved looks at _currentRequest, not at this command. A reply 250 ms after
            // sending is seen at the check near 300 ms; with none, the loop stops once IsTimedout
            // turns true 3000 ms after the write.
            while ( !ReplyRecieved && !command.IsTimedout )
                await Task.Delay( 100 );
        }

        private void CommandFinished( CommandBase command ) {
            // Clearing the request is what lets SendCommand's loop end; it happens before
            // requestFinished runs, so the callback sees no request pending.
            _currentRequest = null;
            _requestFinished?.Invoke( command.Result, command.ErrorMessage );
        }

        private bool ReplyRecieved {
            get {
                return _currentRequest == null;
            }
        }

        private bool IsConnected {
            get {
                return _connectionState == ConnectionState.Connected;
            }
        }

        private void ProcessExited( object sender, EventArgs e ) {
            Dispose();
        }
        
        private async void Run( ) {
            while ( _serviceThread != null ) {
                try {
                    _clientStream = new NamedPipeClientStream( ".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous );
                    // Blocks up to _connectionTimeout ms; a TimeoutException skips to its handler
                    // below, then to Disconnect.
                    _clientStream.Connect( _connectionTimeout );
                    _streamReader = new StreamReader( _clientStream, Encoding.UTF8 );
                    _streamWriter = new StreamWriter( _clientStream, Encoding.UTF8 );
                    // Set only after reader and writer exist, since this releases Connect's wait
                    // and callers may send right away.
                    _connectionState = ConnectionState.Connected;

                    // loop and read/write from pipe
                    while ( _clientStream.IsConnected ) {
                        string json;

                        try {
                            json = await _streamReader.ReadLineAsync();

                            // A null line means end of stream; the loop ends, and Disconnect
                            // raises Closed.
                            if ( json == null )
                                break;

                            // Malformed JSON or an unknown command id throws here; the inner
                            // handler traces it and the line is skipped while the pipe stays open.
                            CommandBase command = _commandFactory.CreateCommand( json );

                            Trace.WriteLine( "Received command: " + command );

                            // With a context, the reply is processed on that context's thread, and
                            // so is requestFinished; without one, both run on this pipe thread. A
                            // message that finds no request pending is dropped.
                            if ( _synchronizationContext != null ) {
                                // _currentRequest is read when the posted delegate runs, not when
                                // the line arrived; command is captured for it.
                                _synchronizationContext.Post( delegate {
                                    _currentRequest?.ProcessResponse( command );
                                }, null );
                            } else
                                _currentRequest?.ProcessResponse( command );
                        } catch ( Exception ex ) {
                            Trace.WriteLine( string.Format( "Error in {0} named pipe: {1}", "ServiceToolApi", ex ) );
                        }                        
                    }
                } catch ( TimeoutException te ) {
                    Trace.WriteLine( string.Format( "Timeout in {0} named pipe: {1}", "ServiceToolApi", te ) );
                } catch ( Exception ex ) {
                    Trace.WriteLine( string.Format( "Error in {0} named pipe: {1}", "ServiceToolApi", ex ) );
                }

                // Stops the loop by clearing _serviceThread and sets Disconnected, which also ends
                // Connect's wait when connecting failed.
                Disconnect();
            }
        }
    }
}

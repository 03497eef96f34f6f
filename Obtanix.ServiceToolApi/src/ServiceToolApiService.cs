/*
 * Server end of the same pipe, run inside the service tool. Start launches Run on a background
 * thread, which listens on a pipe named from the application name and this process's id, reads one
 * JSON command per line and posts each to the synchronization context as CommandReceived. Reply
 * writes a command back to the connected client as one line. When a client leaves, Run tears its
 * stream down and listens again on a stream made in advance, until Dispose clears _serviceThread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Obtanix.ServiceToolApi.Commands;

namespace Obtanix.ServiceToolApi {
    public class ServiceToolApiService : IDisposable {
        public const int CurrentApiVersion = 1;

        private CommandFactory _commandFactory = new CommandFactory();
        private Thread _serviceThread;

        private NamedPipeServerStream _serverStream;

        private readonly SynchronizationContext _synchronizationContext;
        private readonly string _pipeName;
        private StreamReader _streamReader;
        private StreamWriter _streamWriter;

        public event Action<CommandBase> CommandReceived;

        public ServiceToolApiService( string serviceToolApplicationName, SynchronizationContext synchronizationContext ) {
            // Same "name-pid" format the client builds from the tool's process id, here taken from
            // the current process.
            _pipeName               = string.Format( "{0}-{1}", serviceToolApplicationName, Process.GetCurrentProcess().Id );
            _synchronizationContext = synchronizationContext;
        }

        public void Dispose() {
            // Cleared first so Run's loop and its finally block see the stop and make no further
            // stream.
            _serviceThread = null;
            DisconnectAndDisposeStreams();
        }
       
        public void Start() {
            _serviceThread = new Thread( Run );

            _serviceThread.Name = "NamedPipeService Run";
            _serviceThread.IsBackground = true;
            _serviceThread.Start();
        }

        public async void Reply( CommandBase command ) {
            // A reply is written only while a client is connected and is otherwise dropped. A
            // received command can be sent back because its private send time is not deserialized;
            // sending one object twice throws in SendAsync, which is caught and traced here.
            if ( _serverStream != null && _serverStream.IsConnected ) {
                try {
                    await command.SendAsync( _streamWriter );
                } catch ( Exception ex ) {
                    Trace.WriteLine( string.Format( "Error in {0} named pipe: {1}", "ServiceToolApi", ex ) );
                }
            }
        }

        private async void Run( ) {
            NamedPipeServerStream nextStream = null;
            while ( _serviceThread != null ) {
                try {
                    // create new pipe for new ServiceToolApiClients to connect to; byte mode, since
                    // each command is one JSON line
                    _serverStream = nextStream ?? CreateServerStream();
                    // Dispose may have run since the loop's check; then this stream is torn down too.
                    if ( _serviceThread == null ) break;
                    // Waits, with no timeout, until a client connects.
                    await _serverStream.WaitForConnectionAsync();
                    _streamReader = new StreamReader( _serverStream, Encoding.UTF8 );
                    _streamWriter = new StreamWriter( _serverStream, Encoding.UTF8 );

                    // loop and read/write from pipe
                    string json;

                    while ( _serverStream != null && _serverStream.IsConnected ) {
                        json = await _streamReader.ReadLineAsync();

                        // A null line means the client has gone; end its connection.
                        if ( json == null ) break;

                        if ( json != null ) {
                            // Malformed JSON or an unknown id throws out of this loop, so the
                            // catch and finally end this client's connection; unlike the client,
                            // one bad line is not skipped.
                            CommandBase command = _commandFactory.CreateCommand( json );

                            // Post needs a non-null context here; handlers run on that context's
                            // thread, not on this one.
                            _synchronizationContext.Post( delegate {
                                CommandReceived?.Invoke( command );
                            }, null );
                        }
                    }
                } catch ( Exception ex ) {
                    Trace.WriteLine( string.Format( "Error in {0} named pipe: {1}", "ServiceToolApi", ex ) );
                } finally {
                    // The next server stream is made before this one is torn down: off Windows, a
                    // client that connects in between waits on the listening socket, which closes
                    // with the last stream of its name.
                    nextStream = _serviceThread != null ? CreateServerStream() : null;
                    DisconnectAndDisposeStreams();
                }
            }

            // Covers a stream made in the finally just before Dispose cleared _serviceThread.
            nextStream?.Dispose();
        }
       
        private NamedPipeServerStream CreateServerStream() {
            // -1 is the library's MaxAllowedServerInstances, so the next stream can coexist with
            // the current one of the same name.
            return new NamedPipeServerStream( _pipeName, PipeDirection.InOut, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous );
        }

        private void DisconnectAndDisposeStreams() {
            // Any error while tearing down is ignored so Dispose and the finally block in Run do
            // not throw.
            try {
                if ( _serverStream != null ) {
                    if ( _serverStream.IsConnected )
                        _serverStream.Disconnect();

                    _serverStream.Dispose();
                    _serverStream = null;
                }

                _streamReader?.Dispose();
                _streamReader = null;
                _streamWriter?.Dispose();
                _streamWriter = null;
            } catch {
            }
        }
    }
}

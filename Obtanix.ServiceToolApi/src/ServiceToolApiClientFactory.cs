using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Obtanix.ServiceToolApi {
    /// <summary>
    /// Finds or launches the service tool process and returns a client that has passed the API
    /// version check.
    /// </summary>
    public class ServiceToolApiClientFactory {
        private readonly string _serverApplicationName;
        private readonly string _serverProcessName;
        private readonly string _serverApplicationPath;

        public ServiceToolApiClientFactory( string serverApplicationName, string serverProcessName, string serverApplicationPath ) {
            _serverApplicationName = serverApplicationName;
            _serverProcessName = serverProcessName;
            _serverApplicationPath = serverApplicationPath;
        }

        /// <summary>
        ///   If the server application exists over the API and is already
        ///   connected to the ipAdress then use that client.  Otherwise return null
        ///   and a new instance of the server application will be created using the CreateClientNew call.
        ///   
        ///   When creating a client, "requestFinished" is supported for when a request finishes and
        ///   "synchronizationContext" is used to determine what thread requestFinished is called in.  If ScynchronizationContext is null
        ///   the threads is called in the named pipe background thread.  
        ///         
        ///   I.E. pass a winforms sync context and requestFinished will be called in the UI thread, pass null and it will be called
        ///   from the named pipe background thread.
        ///   
        ///   PLEASE NOTE that leaving SynchronizationContext null can cause threading issues!
        /// </summary>
        /// <param name="ipAddress">Address to connect to</param>
        /// <param name="connectionTimout">In Milliseconds... how long to wait to connecto to the process</param>
        /// <param name="synchronizationContext">ServiceUI synchronization context</param>
        /// <param name="requestFinished">Delegate called when a call over the API has finished</param>
        public async Task<ServiceToolApiClient> CreateClientExistingAsync( string ipAddress, int connectionTimout, SynchronizationContext synchronizationContext, Action<ResultCode, string> requestFinished ) {
            try {
                ServiceToolApiClient serviceToolClient = null;
                // Tries every process with the configured name in turn and returns the first one
                // that is already connected to the given address. A client that is not returned is
                // disposed, so it does not keep that tool's only pipe.
                List<Process> processes = new List<Process>( Process.GetProcessesByName( _serverProcessName ) );

                foreach ( Process process in processes ) {
                    serviceToolClient = ServiceToolApiClient.Create( process, _serverApplicationName, process.Id, connectionTimout, synchronizationContext, requestFinished );
                    if ( serviceToolClient != null && await serviceToolClient.InitializeAsync() )
                        if (await serviceToolClient.IsConnectedToTcpIP(ipAddress))
                        {
                            return serviceToolClient;
                        }
                    serviceToolClient?.Dispose();
                }
            } catch ( Exception ex ) {
                // Every failure, including a launch failure, is rethrown as one exception that
                // carries only the message of the original.
                throw new Exception( "There was a problem launching the " + _serverApplicationName + ":\n\n" + ex.Message );
            }

            return null;
        }

        /// <summary>
        ///   Always creates a new instance of the server application.
        ///   When creating a client, "requestFinished" is supported for when a request finishes and
        ///   "synchronizationContext" is used to determine what thread requestFinished is called in.  If ScynchronizationContext is null
        ///   the threads is called in the named pipe background thread.  
        ///         
        ///   I.E. pass a winforms sync context and requestFinished will be called in the UI thread, pass null and it will be called
        ///   from the named pipe background thread.
        ///   
        ///   PLEASE NOTE that leaving SynchronizationContext null can cause threading issues!
        /// </summary>
        /// <param name="ipAddress">Address to connect to</param>
        /// <param name="processStartTimeout">In Milliseconds... how long to wait to start the process</param>
        /// <param name="connectionTimout">In Milliseconds... how long to wait to connecto to the process</param>
        /// <param name="synchronizationContext">ServiceUI synchronization context</param>
        /// <param name="requestFinished">Delegate called when a call over the API has finished</param>
        public async Task<ServiceToolApiClient> CreateClientNewAsync( string ipAddress, int processStartTimeout, int connectionTimout, SynchronizationContext synchronizationContext, Action<ResultCode, string> requestFinished, string userName = null, string password = null, string fingerprint = null, string sidFilePath = null) {
            try {
                // Fails early with an install hint when the executable is not at the configured
                // path.
                if ( !File.Exists( _serverApplicationPath ) )
                    throw new Exception( "Please install " + _serverApplicationName + "." );

                // create process
                Process process = Process.Start( _serverApplicationPath );

                // On Windows, WaitForInputIdle and the window-title wait below each get the full
                // processStartTimeout, so the total start wait can be up to twice that value.
                // Elsewhere there is no main window, and the client's connection timeout waits
                // for the pipe.
                if ( OperatingSystem.IsWindows() && !process.WaitForInputIdle( processStartTimeout ) )
                    throw new Exception( "Timed out waiting for " + _serverApplicationName + " to start." );

                // wait for main window to appear
                // NOTE: It seems the process may sometimes time out eventhough a window has appeared
                DateTime timeoutTime = DateTime.Now.AddMilliseconds( processStartTimeout );

                // The pipe is only tried once the main window has a title; Refresh is needed
                // because MainWindowTitle is cached.
                while ( OperatingSystem.IsWindows() && string.IsNullOrEmpty( process.MainWindowTitle ) ) {
                    if ( timeoutTime < DateTime.Now )
                        throw new Exception( "Timed out waiting for " + _serverApplicationName + " to start." );

                    await Task.Delay( 100 );
                    process.Refresh();
                }

                // connect to that process                
                ServiceToolApiClient serviceToolClient = ServiceToolApiClient.Create( process, _serverApplicationName, process.Id, connectionTimout, synchronizationContext, requestFinished );

                if ( serviceToolClient == null )
                    throw new Exception( "The version of " + _serverApplicationName + " installed on the machine does not support the requested API" );

                if ( !await serviceToolClient.InitializeAsync() )
                    throw new Exception( "The version of " + _serverApplicationName + " installed on the machine does not support the requested API version" );
                // A null address returns the client without connecting to any device.
                if (ipAddress == null)
                {
                    return serviceToolClient;
                }
                else if (await serviceToolClient.ConnectToTcpIp( ipAddress, userName, password, fingerprint, sidFilePath))
                    return serviceToolClient;
            } catch ( Exception ex ) {
                throw new Exception( "There was a problem launching the " + _serverApplicationName + ":\n\n" + ex.Message );
            }

            // Reached only when ConnectToTcpIp reports failure.
            return null;
        }
    }
}

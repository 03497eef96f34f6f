/*
 * API version handshake: the request carries the client's version and the reply says whether the
 * tool supports it.
 */
using System;
using Newtonsoft.Json;

namespace Obtanix.ServiceToolApi.Commands {
    public class Initialize : CommandBase {
        [ JsonConstructor ]
        public Initialize() : base( CommandId.Initialize, null ) { }

        public Initialize( int requestedApiVersion, Action<CommandBase> finished ) : base( CommandId.Initialize, finished ) {
            RequestedApiVersion = requestedApiVersion;
        }

        public bool IsApiVersionSupported { get; set; }
        public int RequestedApiVersion { get; set; }

        /// <summary>
        /// Copies both the verdict and the version the reply carries, then calls the base so they
        /// are set before Finished fires.
        /// </summary>
        public override void ProcessResponse( CommandBase command ) {
            Initialize thisCommand = command as Initialize;
            IsApiVersionSupported = thisCommand.IsApiVersionSupported;
            RequestedApiVersion = thisCommand.RequestedApiVersion;
            base.ProcessResponse( command );
        }
    }
}

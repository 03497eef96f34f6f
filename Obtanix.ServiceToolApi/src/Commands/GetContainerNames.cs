/*
 * Request for the container names under Parent; the reply carries them in Names.
 */
using System;
using Newtonsoft.Json;
using Obtanix.ServiceToolApi.Commands;

namespace Obtanix.ServiceToolApi.Commands {
    public class GetContainerNames : CommandBase {
        [ JsonConstructor ]
        public GetContainerNames() : base( CommandId.GetContainerNames, null ) { }

        public GetContainerNames( string parent, Action<CommandBase> finished ) : base( CommandId.GetContainerNames, finished ) {
            Parent = parent;
        }

        public string Parent { get; set; }
        /// <summary>
        ///   Output names of Containers already existing in "Parent"
        /// </summary>
        public string[] Names { get; set; }

        /// <summary>
        /// The reply is cast to this type and its Names copied first, because base.ProcessResponse
        /// raises Finished, which ends the caller's wait and lets it read Names.
        /// </summary>
        public override void ProcessResponse( CommandBase command ) {
            GetContainerNames thisCommand = command as GetContainerNames;
            Names = thisCommand.Names;
            base.ProcessResponse( command );
        }
    }
}

/*
 * Request naming parameters and a target container; the reply adds nothing beyond the shared
 * result code and error message.
 */
using System;
using Newtonsoft.Json;

namespace Obtanix.ServiceToolApi.Commands {
    public class AddToContainer : CommandBase {
        /// <summary>
        /// Deserialization constructor; it attaches no Finished handler.
        /// </summary>
        [ JsonConstructor ]
        public AddToContainer() : base( CommandId.AddToContainer, null ) { }

        public AddToContainer( string[] parameterNames, string containerName, Action<CommandBase> finished ) : base( CommandId.AddToContainer, finished ) {
            ParameterNames = parameterNames;
            ContainerName = containerName;
        }

        public string[] ParameterNames { get; set; }
        public string ContainerName { get; set; }
    }
}

/*
 * Request naming parameters and a Parent; only the shared result code and error message come back.
 */
using System;
using Newtonsoft.Json;

namespace Obtanix.ServiceToolApi.Commands {
    public class AddToNewContainer : CommandBase {
        [ JsonConstructor ]
        public AddToNewContainer() : base( CommandId.AddToNewContainer, null ) { }

        /// <summary>
        /// The client passes its parentContainer argument in as parent.
        /// </summary>
        public AddToNewContainer( string[] parameterNames, string parent, Action<CommandBase> finished ) : base( CommandId.AddToNewContainer, finished ) {
            ParameterNames = parameterNames;
            Parent = parent;
        }

        public string[] ParameterNames { get; set; }
        public string Parent { get; set; }
    }
}

/*
 * Asks whether the tool is connected to IpAddress; the reply fills IsConnected.
 */
using System;
using Newtonsoft.Json;

namespace Obtanix.ServiceToolApi.Commands {
    public class IsConnectedToTcpIp : CommandBase {
        [ JsonConstructor ]
        public IsConnectedToTcpIp() : base( CommandId.IsConnectedToTcpIp, null ) { }

        public IsConnectedToTcpIp( string ipAddress, Action<CommandBase> finished ) : base( CommandId.IsConnectedToTcpIp, finished ) {
            IpAddress = ipAddress;
        }

        public string IpAddress { get; set; }
        public bool IsConnected { get; set; }

        /// <summary>
        /// Assumes the reply is this same type; IsConnected is copied before the base raises
        /// Finished so the waiting caller sees it.
        /// </summary>
        public override void ProcessResponse( CommandBase command ) {
            IsConnectedToTcpIp thisCommand = command as IsConnectedToTcpIp;
            IsConnected = thisCommand.IsConnected;
            base.ProcessResponse( command );
        }
    }
}

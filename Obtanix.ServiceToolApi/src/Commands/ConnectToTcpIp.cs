/*
 * Request to connect the tool to IpAddress, with optional credential, fingerprint and SID file
 * values.
 */
using System;
using Newtonsoft.Json;

namespace Obtanix.ServiceToolApi.Commands {
    public class ConnectToTcpIp : CommandBase {
        [ JsonConstructor ]
        public ConnectToTcpIp() : base( CommandId.ConnectToTcpIp, null ) { }

        /// <summary>
        /// All five values, Password included, go into the JSON line as set; null ones are written
        /// as JSON nulls.
        /// </summary>
        public ConnectToTcpIp(string ipAddress, string userName, string password, string fingerprint, string sidFilePath, Action<CommandBase> finished) : base(CommandId.ConnectToTcpIp, finished) {
            IpAddress       = ipAddress;
            UserName        = userName;
            Password        = password;
            Fingerprint     = fingerprint;
            SidFilePath     = sidFilePath;
        }

        public string IpAddress { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Fingerprint { get; set; }
        public string SidFilePath { get; set; } // path to Service Tool SID file
    }
}

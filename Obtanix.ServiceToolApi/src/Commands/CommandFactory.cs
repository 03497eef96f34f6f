/*
 * Turns one received JSON line back into the matching command subclass: the identifier field
 * selects a type from the map, and a reflected generic call deserializes into that type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obtanix.ServiceToolApi.Commands;

namespace Obtanix.ServiceToolApi.Commands {
    internal class CommandFactory {
        private IDictionary<CommandBase.CommandId, Type> _commandMap = new Dictionary<CommandBase.CommandId, Type>();

        /// <summary>
        /// Each id is added once; a second Add of the same id would throw. An id left out of the
        /// map makes CreateCommand throw KeyNotFoundException.
        /// </summary>
        public CommandFactory() {
            _commandMap.Add( CommandBase.CommandId.Initialize, typeof( Initialize ) );
            _commandMap.Add( CommandBase.CommandId.IsConnectedToTcpIp, typeof( IsConnectedToTcpIp ) );
            _commandMap.Add( CommandBase.CommandId.ConnectToTcpIp, typeof( ConnectToTcpIp ) );
            _commandMap.Add( CommandBase.CommandId.GetContainerNames, typeof( GetContainerNames ) );
            _commandMap.Add( CommandBase.CommandId.GetTrendChartNames, typeof( GetTrendChartNames ) );
            _commandMap.Add( CommandBase.CommandId.AddToContainer, typeof(AddToContainer) );
            _commandMap.Add( CommandBase.CommandId.AddToNewContainer, typeof(AddToNewContainer) );
            _commandMap.Add( CommandBase.CommandId.AddToTrendChart, typeof(AddToTrendChart) );
            _commandMap.Add( CommandBase.CommandId.AddToNewTrendChart, typeof(AddToNewTrendChart) );
            _commandMap.Add( CommandBase.CommandId.ShowServiceTool, typeof(ShowServiceTool) );
            _commandMap.Add( CommandBase.CommandId.ReadSettings, typeof(ReadSettings) );
            _commandMap.Add( CommandBase.CommandId.LoadSettings, typeof(LoadSettings) );
        }

        public CommandBase CreateCommand( string json ) {
            // determine which command type
            JObject jsonOb = JObject.Parse( json );
            // CommandIdentifier travels as the enum's number, and the enum has no explicit values,
            // so member order sets the wire value: 1 selects IsConnectedToTcpIp. Reordering the
            // enum changes those values for both ends at once.
            var identifier = (CommandBase.CommandId) (int) jsonOb[ "CommandIdentifier" ];
            var type = _commandMap[ identifier ];
            return (CommandBase) CallGenericMethod( type, json );            
        }

        private static T DeserializeCommand<T>( string json ) {
            return JsonConvert.DeserializeObject<T>( json );
        }


        public object CallGenericMethod( Type type, string input ) {
            // Builds DeserializeCommand<T> for the runtime type and invokes it, so Newtonsoft uses
            // that type's parameterless constructor and setters; the get-only CommandIdentifier
            // comes from that constructor.
            var method = typeof( CommandFactory ).GetMethod( "DeserializeCommand", BindingFlags.NonPublic | BindingFlags.Static ).MakeGenericMethod( type );
            object[] parameters = { input };
            return method.Invoke( null, parameters );
        }
    }
}

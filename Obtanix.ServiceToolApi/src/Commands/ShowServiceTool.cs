/*
 * Data-free request; success shows only in the shared result code.
 */
using System;
using Newtonsoft.Json;

namespace Obtanix.ServiceToolApi.Commands {
    public class ShowServiceTool : CommandBase {
        [JsonConstructor]
        public ShowServiceTool() : base(CommandId.ShowServiceTool, null) { }

        public ShowServiceTool(Action<CommandBase> finished) : base(CommandId.ShowServiceTool, finished) { }
    }
}

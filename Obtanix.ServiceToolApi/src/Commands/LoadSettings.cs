/*
 * Request with no data of its own; only the shared result code comes back.
 */
using System;
using Newtonsoft.Json;

namespace Obtanix.ServiceToolApi.Commands {
    public class LoadSettings : CommandBase {
        [ JsonConstructor ]
        public LoadSettings() : base( CommandId.LoadSettings, null) { }

        public LoadSettings(Action<CommandBase> finished) : base(CommandId.LoadSettings, finished) { }
    }
}

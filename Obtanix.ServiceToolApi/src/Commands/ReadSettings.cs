/*
 * Carries nothing but its identifier; the reply sets only Result and ErrorMessage.
 */
using System;
using Newtonsoft.Json;

namespace Obtanix.ServiceToolApi.Commands {
    public class ReadSettings : CommandBase {
        [ JsonConstructor ]
        public ReadSettings() : base( CommandId.ReadSettings, null) { }

        public ReadSettings(Action<CommandBase> finished) : base(CommandId.ReadSettings, finished) { }
    }
}

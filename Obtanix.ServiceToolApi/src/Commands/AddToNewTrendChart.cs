/*
 * Request naming parameters and a Parent for a new trend chart; no outputs besides the shared
 * result code.
 */
using System;
using Newtonsoft.Json;

namespace Obtanix.ServiceToolApi.Commands {
    public class AddToNewTrendChart : CommandBase {
        /// <summary>
        /// Deserialization constructor, with no Finished handler.
        /// </summary>
        [JsonConstructor]
        public AddToNewTrendChart() : base(CommandId.AddToNewTrendChart, null) { }

        public AddToNewTrendChart(string[] parameterNames, string parent, Action<CommandBase> finished) : base(CommandId.AddToNewTrendChart, finished) {
            ParameterNames = parameterNames;
            Parent = parent;
        }

        public string[] ParameterNames { get; set; }
        public string Parent { get; set; }
    }
}

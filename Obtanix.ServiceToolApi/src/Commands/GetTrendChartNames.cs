/*
 * Request for the trend chart names under Parent; the reply carries them in ChartNames.
 */
using System;
using Newtonsoft.Json;

namespace Obtanix.ServiceToolApi.Commands {
    public class GetTrendChartNames : CommandBase {
        [JsonConstructor]
        public GetTrendChartNames() : base(CommandId.GetTrendChartNames, null) { }

        public GetTrendChartNames(string parent, Action<CommandBase> finished) : base(CommandId.GetTrendChartNames, finished) {
            Parent = parent;
        }

        public string Parent { get; set; }
        /// <summary>
        ///   Output names of TrendCharts already existing in "Parent"
        /// </summary>
        public string[] ChartNames { get; set; }

        /// <summary>
        /// ChartNames is copied before the base raises Finished, so the waiting caller finds it
        /// set; the reply is expected to be this same type.
        /// </summary>
        public override void ProcessResponse( CommandBase command ) {
            GetTrendChartNames thisCommand = command as GetTrendChartNames;
            ChartNames = thisCommand.ChartNames;
            base.ProcessResponse( command );
        }
    }
}

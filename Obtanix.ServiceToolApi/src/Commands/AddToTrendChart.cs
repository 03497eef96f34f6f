/*
 * Request naming parameters and a trend chart by TrendChartName; the reply carries only the shared
 * result fields.
 */
using System;
using Newtonsoft.Json;

namespace Obtanix.ServiceToolApi.Commands {
    public class AddToTrendChart : CommandBase {
        [ JsonConstructor ]
        public AddToTrendChart() : base( CommandId.AddToTrendChart, null ) { }

        /// <summary>
        /// Constructor the client uses; finished becomes the Finished handler.
        /// </summary>
        public AddToTrendChart( string[] parameterNames, string trendChartName, Action<CommandBase> finished) : base( CommandId.AddToTrendChart, finished ) {
            ParameterNames = parameterNames;
            TrendChartName = trendChartName;
        }

        public string[] ParameterNames { get; set; }
        public string TrendChartName { get; set; }
    }
}

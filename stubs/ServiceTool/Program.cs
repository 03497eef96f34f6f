// Stands in for the service tool, a host program these machines lack: it hosts
// ServiceToolApiService under the name "ServiceTool" and answers each command from in-memory state.
// No device or network is touched; "connecting" only records the address.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obtanix.ServiceToolApi;
using Obtanix.ServiceToolApi.Commands;

namespace ServiceTool
{
    public static class Program
    {
        private static readonly Dictionary<string, Folder> Containers = new Dictionary<string, Folder>();
        private static readonly Dictionary<string, Folder> TrendCharts = new Dictionary<string, Folder>();
        private static string _connectedAddress;

        public static void Main()
        {
            var service = new ServiceToolApiService("ServiceTool", new SynchronizationContext());
            service.CommandReceived += command =>
            {
                command.Result = ResultCode.Successful;
                Handle(command);
                Console.WriteLine("ServiceTool: " + command + (command.ErrorMessage == null ? string.Empty : " (" + command.ErrorMessage + ")"));
                service.Reply(command);
            };
            service.Start();
            Console.WriteLine("ServiceTool: serving the API on process " + Environment.ProcessId);
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Handle(CommandBase command)
        {
            switch (command)
            {
                case Initialize initialize:
                    initialize.IsApiVersionSupported = initialize.RequestedApiVersion == ServiceToolApiService.CurrentApiVersion;
                    break;
                case ConnectToTcpIp connect:
                    _connectedAddress = connect.IpAddress;
                    break;
                case IsConnectedToTcpIp isConnected:
                    isConnected.IsConnected = isConnected.IpAddress == _connectedAddress;
                    break;
                case GetContainerNames getNames:
                    getNames.Names = NamesUnder(Containers, getNames.Parent);
                    break;
                case GetTrendChartNames getNames:
                    getNames.ChartNames = NamesUnder(TrendCharts, getNames.Parent);
                    break;
                case AddToNewContainer add:
                    AddNew(Containers, "Container", add.Parent, add.ParameterNames);
                    break;
                case AddToNewTrendChart add:
                    AddNew(TrendCharts, "Trend Chart", add.Parent, add.ParameterNames);
                    break;
                case AddToContainer add:
                    AddTo(Containers, "container", add.ContainerName, add.ParameterNames, command);
                    break;
                case AddToTrendChart add:
                    AddTo(TrendCharts, "trend chart", add.TrendChartName, add.ParameterNames, command);
                    break;
            }
        }

        private static string[] NamesUnder(Dictionary<string, Folder> folders, string parent)
        {
            return folders.Where(folder => folder.Value.Parent == parent).Select(folder => folder.Key).ToArray();
        }

        private static void AddNew(Dictionary<string, Folder> folders, string kind, string parent, string[] parameterNames)
        {
            var folder = new Folder { Parent = parent };
            folder.ParameterNames.AddRange(parameterNames);
            folders.Add(kind + " " + (folders.Count + 1), folder);
        }

        private static void AddTo(Dictionary<string, Folder> folders, string kind, string name, string[] parameterNames, CommandBase command)
        {
            if (name == null || !folders.TryGetValue(name, out Folder folder))
            {
                command.Result = ResultCode.CommandFailed;
                command.ErrorMessage = "There is no " + kind + " named " + name;
                return;
            }

            folder.ParameterNames.AddRange(parameterNames);
        }

        private class Folder
        {
            public string Parent;
            public readonly List<string> ParameterNames = new List<string>();
        }
    }
}

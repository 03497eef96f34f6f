using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using DeviceStandIn;
using Obtanix.DataAccess;
using Obtanix.ServiceToolApi;
using Obtanix.Settings;
using Obtanix.Settings.SettingsComparison;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Example
{
    /// <summary>
    /// One short example of the three libraries, a verb a use:
    ///   read FILE.tc | save FILE.tc | compare A.tc B.tc | bitfield VALUE MIN MAX BITS | tool PATH ADDRESS [NAME...]
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // With no arguments the value is null, which falls through to the usage text and exit
            // code 1. A verb missing its later arguments throws IndexOutOfRangeException.
            switch (args.FirstOrDefault())
            {
                case "read":
                    TuneableListSettingsFile file = await Read(args[1]);
                    Console.WriteLine("SID specification: " + file.SidSpecification);
                    Console.WriteLine("Version: " + file.Version);
                    Print(file);
                    foreach (string error in file.ParsingErrors)
                    {
                        Console.WriteLine("Parsing error: " + error);
                    }

                    return 0;
                case "save":
                    Save(await Read(args[1]));
                    return 0;
                case "compare":
                    // B's path also serves as the other-file name recorded in each difference.
                    Compare(await Read(args[1]), await Read(args[2]), args[2]);
                    return 0;
                case "bitfield":
                    // MIN and MAX go through Limit, so "<7" or ">0" gives an exclusive limit. BITS
                    // sets the bit field's width.
                    var descriptor = new ParameterDescriptor("BitField", new CommunicationProperties(null, null, null), 0, AccessType.ReadWrite, false,
                        new BitFieldDescriptor(int.Parse(args[4])), Limit(args[2]), Limit(args[3]), null);
                    var constraint = new BitFieldWriteConstraint(descriptor);
                    Console.WriteLine(constraint + ": " + args[1] + (constraint.IsValid(new TextValue(args[1])) ? " is valid" : " is not valid"));
                    return 0;
                case "tool":
                    // With no names after ADDRESS, two default parameter names are used.
                    await Tool(args[1], args[2], args.Length > 3 ? args.Skip(3).ToArray() : new[] { "Pump.Speed", "Pump.Pressure" });
                    return 0;
                default:
                    Console.WriteLine("Verbs: read FILE.tc | save FILE.tc | compare A.tc B.tc | bitfield VALUE MIN MAX BITS | tool PATH ADDRESS [NAME...]");
                    return 1;
            }
        }

        private static async Task<TuneableListSettingsFile> Read(string path)
        {
            var file = new TuneableListSettingsFile(path);
            file.ReadHeader();
            await file.ReadAsync(null);
            return file;
        }

        private static void Print(SettingsFile file)
        {
            foreach (IParameter setting in file.Settings.Values)
            {
                // Of the kinds SettingsFile can add, StructureParameter is the only one that is
                // not an IBasicOrArrayParameter, so it is read separately.
                TextValue value = setting is StructureParameter structure ? structure.TextValue : ((IBasicOrArrayParameter)setting).TextValue;
                Console.WriteLine(setting.Name + " = " + value);
            }
        }

        /// <summary>
        /// A limit written with a leading ">" or "<" is exclusive.
        /// </summary>
        private static RangeLimitDescriptor Limit(string text)
        {
            // Only leading ">", "<" and spaces are stripped. ">0" gives an exclusive 0 and "7" an
            // inclusive 7. Either sign makes a limit exclusive, at either end.
            return new RangeLimitDescriptor(!text.StartsWith('>') && !text.StartsWith('<'), new TextValue(text.TrimStart('>', '<', ' ')));
        }

        /// <summary>
        /// The file's settings become the device's values; the device's parameters are saved into a
        /// new settings file.
        /// </summary>
        private static void Save(SettingsFile file)
        {
            var device = new Device();
            var parameters = new List<DeviceValue>();
            var arrays = new List<DeviceValue>();
            foreach (IBasicOrArrayParameter setting in file.Settings.Values)
            {
                // Seeding the device with each setting's value makes the later reads return it. A
                // null value makes a read yield no value for that name.
                device.Values[setting.Name] = setting.TextValue;
                (setting.Descriptor.DataTypeDescriptor is ArrayDescriptor ? arrays : parameters).Add(new DeviceValue(device, setting.Descriptor));
            }

            // Array values and other values go into separate lists. The same Device, which
            // implements both ISession and IApplicationProtocolFactory, is passed for two
            // arguments.
            var saver = new SettingsSaver(parameters, arrays, new object[0], new object[0], new object[0], device, device);
            var saved = new TuneableListSettingsFile("saved.tc");
            saver.File = saved;
            // SaveNextSetting is called until it returns false, and the callback prints each name
            // with its outcome.
            while (saver.SaveNextSetting((succeeded, name) => Console.WriteLine((succeeded ? "Saved " : "Failed ") + name)))
            {
            }

            Console.WriteLine("Saved settings:");
            Print(saved);
        }

        /// <summary>
        /// Each setting of A that B lacks is shown and its value mapped into B.
        /// </summary>
        private static void Compare(SettingsFile a, SettingsFile b, string bName)
        {
            // Built from A's descriptors only, which are the settings that get mapped.
            var sidDocument = new SidDocument(a.Settings.Values.Cast<IBasicOrArrayParameter>().Select(setting => setting.Descriptor));
            // ToArray fixes the list of differences before any value is mapped into B.
            foreach (IBasicOrArrayParameter setting in a.Settings.Values.Where(setting => !b.SettingExists(setting.Name)).ToArray())
            {
                var difference = new BasicParameterNameDifference(setting, bName);
                Console.WriteLine("Only in A: " + difference.Name + " = " + difference.DisplayValue);
                // The difference maps its own value into B, and the returned parameter is ignored.
                difference.MapValue(difference, b, sidDocument);
            }

            Console.WriteLine("B after mapping:");
            Print(b);
        }

        /// <summary>
        /// Launches the tool, then finds it again and drives it; stops the tool it launched.
        /// </summary>
        private static async Task Tool(string path, string address, string[] names)
        {
            // Records the ids of ServiceTool processes running before this call, so the finally
            // block kills only processes started afterwards.
            int[] running = Process.GetProcessesByName("ServiceTool").Select(process => process.Id).ToArray();
            var factory = new ServiceToolApiClientFactory("ServiceTool", "ServiceTool", path);
            Action<ResultCode, string> finished = (result, message) => Console.WriteLine("  " + result + (message == null ? string.Empty : ": " + message));
            try
            {
                // The client created by launching is disposed at once. The tool is then found
                // again as an existing one at the same address.
                using (await factory.CreateClientNewAsync(address, 5000, 5000, null, finished))
                {
                    Console.WriteLine("Launched " + path + ", connected to " + address);
                }

                using (ServiceToolApiClient client = await factory.CreateClientExistingAsync(address, 5000, null, finished))
                {
                    Console.WriteLine("Found the tool connected to " + address);
                    await client.AddToNewContainerAsync(names, null);
                    string[] containers = await client.GetContainerNamesAsync(null);
                    Console.WriteLine("Containers: " + string.Join(", ", containers));
                    // Takes the first name returned; an empty list throws
                    // IndexOutOfRangeException.
                    await client.AddToContainerAsync(names, containers[0]);
                    await client.AddToNewTrendChartAsync(names, null);
                    string[] charts = await client.GetTrendChartNamesAsync(null);
                    Console.WriteLine("Trend charts: " + string.Join(", ", charts));
                    await client.AddToTrendChartAsync(names, charts[0]);
                    await client.ReadSettingsAsync();
                    await client.LoadSettingsAsync();
                    await client.ShowServiceToolAsync();
                }
            }
            finally
            {
                // Runs even when a call above fails. It kills every ServiceTool process whose id
                // was not recorded, including any started by others in the meantime.
                foreach (Process tool in Process.GetProcessesByName("ServiceTool").Where(process => !running.Contains(process.Id)))
                {
                    tool.Kill();
                }
            }
        }
    }
}

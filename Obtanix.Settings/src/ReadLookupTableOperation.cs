/*
 * Starts a read of a lookup table's output array at the given priority. When that read finishes,
 * stores the array's value in a settings file and records whether it had one.
 */
using System;
using Obtanix.DataAccess;

namespace Obtanix.Settings
{
    /// <summary>
    /// Reads a lookup table's output array into a settings file. Finished is called once the read
    /// ends, unless the operation was aborted first.
    /// </summary>
    public class ReadLookupTableOperation
    {
        private readonly ISettingsFile _settingsFile;
        private readonly Action<ReadLookupTableOperation> _finished;
        private readonly IUpdateValue _outputArray;

        public ReadLookupTableOperation(ISettingsFile settingsFile, LookupTableParameter parameter, int priority, Action<ReadLookupTableOperation> finished)
        {
            _settingsFile = settingsFile;
            Parameter = parameter;
            _finished = finished;
            // The output array must also implement IUpdateValue, or this cast throws
            // InvalidCastException.
            _outputArray = (IUpdateValue)parameter.OutputArray;
            // Subscribing before UpdateValue means a read that completes during that call still
            // reaches OutputArrayUpdated.
            _outputArray.SubscribeValueUpdatedNoImmediateCallback(OutputArrayUpdated);
            _outputArray.UpdateValue(priority);
        }

        public LookupTableParameter Parameter { get; }
        public bool Successful { get; private set; }

        public void Abort()
        {
            _outputArray.ValueUpdated -= OutputArrayUpdated;
        }

        private void OutputArrayUpdated(IUpdateValue value)
        {
            // Unsubscribing first stops later updates from adding the setting again or calling
            // finished a second time. An unvalued array leaves Successful false, but the operation
            // still finishes.
            _outputArray.ValueUpdated -= OutputArrayUpdated;
            IArrayParameter outputArray = Parameter.OutputArray;
            if (outputArray.IsValued)
            {
                _settingsFile.AddSetting(Parameter.Descriptor.OutputArrayDescriptor, outputArray.TextValue);
                Successful = true;
            }

            _finished(this);
        }
    }
}

/*
 * Reads parameter values from a connected device and stores them in a settings file, one stage at
 * a time, as a state machine. Each SaveNextSetting call runs the step held in _currentStepAction.
 * Begin steps subscribe callbacks and start reads. End steps return true while
 * _pendingUpdatesCount shows reads still in flight, and move on once it reaches zero. Stages run
 * in order: basic parameters and structures, derived parameters, arrays, lookup tables, then logic
 * managers. Every finished item is reported through the delegate from the latest SaveNextSetting
 * call, and any failure sets ReadFailed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Settings
{
    public class SettingsSaver
    {
        /// <summary>
        /// The source collections are held untyped and filtered through SaveSettingsGroups each
        /// time a stage begins; each stage casts their elements to the interface it needs.
        /// </summary>
        private readonly ICollection _logicManagerParameters;
        private readonly ICollection _lookupTableParameters;
        private readonly ICollection _parameters;
        private readonly ICollection _arrayParameters;
        private readonly ICollection _structureParameters;
        private readonly List<ReadLookupTableOperation> _lookupTableOperations = new List<ReadLookupTableOperation>();

        /// <summary>
        /// Counts reads started by the current stage that have not reported back; completion
        /// callbacks decrement it, and end steps wait for it to reach zero.
        /// </summary>
        private int _pendingUpdatesCount;
        private ISettingsFile _settingsFile;
        private readonly IUpdateGroup _updateGroup;
        private readonly ISession _session;
        /// <summary>
        /// When empty, every parameter is saved; otherwise only parameters that some group includes
        /// are saved.
        /// </summary>
        private ICollection<GroupDescriptor> _saveSettingsGroups = new List<GroupDescriptor>();
        private SaveSettingDelegate _settingSaved;
        /// <summary>
        /// Each step replaces this before starting reads, so the call made after the reads complete
        /// lands on the matching end step.
        /// </summary>
        private StepActionDelegate _currentStepAction;

        public SettingsSaver(ICollection parameters, ICollection arrayParameters, ICollection lookupTableParameters, ICollection logicManagerParameters, ICollection structureParameters, ISession session, IApplicationProtocolFactory appProtocolFactory)
        {
            _parameters = parameters;
            _arrayParameters = arrayParameters;
            _lookupTableParameters = lookupTableParameters;
            _logicManagerParameters = logicManagerParameters;
            _structureParameters = structureParameters;
            _session = session;
            // The update group is used only for the first stage; the same value 50 is passed to
            // every per-parameter read started below.
            _updateGroup = appProtocolFactory.CreateUpdateGroup(_session, 50, null);
            _currentStepAction = Step1_BeginSaveBasicParametersAndStructures;
        }

        public ISettingsFile File
        {
            get { return _settingsFile; }
            set { _settingsFile = value; }
        }

        public ICollection<GroupDescriptor> SaveSettingsGroups { get => _saveSettingsGroups; set => _saveSettingsGroups = value; }

        /// <summary>
        /// Clears queued group reads and aborts lookup table reads still in the list. Removing a
        /// handler that was never added has no effect, so all three handlers are removed from every
        /// parameter. The step and the pending count are left as they are.
        /// </summary>
        public void Abort()
        {
            _updateGroup.Clear();
            // The value handlers are dropped too, so a later refresh of a parameter saves nothing.
            foreach (IUpdateValue parameter in _parameters.Cast<IUpdateValue>().Concat(_arrayParameters.Cast<IUpdateValue>())
                .Concat(_structureParameters.Cast<IUpdateValue>()).Concat(_logicManagerParameters.Cast<IUpdateValue>()))
            {
                parameter.ValueUpdated -= BasicOrArrayParameterUpdated;
                parameter.ValueUpdated -= StructureParameterUpdated;
                parameter.ValueUpdated -= LogicManagerValueUpdated;
            }

            foreach (ReadLookupTableOperation operation in _lookupTableOperations)
            {
                operation.Abort();
            }

            _lookupTableOperations.Clear();
        }

        /// <summary>
        /// Returns false when the session is disconnected or every stage is done, and true while
        /// reads are still pending.
        /// </summary>
        public bool SaveNextSetting(SaveSettingDelegate saveSettingDelegate)
        {
            _settingSaved = saveSettingDelegate;
            return _currentStepAction();
        }

        // **** START BASIC PARAMETERS AND STRUCTURES *****
        private bool Step1_BeginSaveBasicParametersAndStructures()
        {
            // The connection is checked only when a stage begins; end steps do not look at it.
            if (!_session.IsConnected)
            {
                return false;
            }

            // Drops anything left in the group from an earlier run before this stage's reads are
            // added.
            _updateGroup.Clear();
            _currentStepAction = Step2_EndSaveBasicParametersAndStructures;
            IParameter[] parameters = GetIncludeParameters(_parameters);
            IParameter[] structures = GetIncludeParameters(_structureParameters);
            if (parameters.Length == 0 && structures.Length == 0)
            {
                return Step2_EndSaveBasicParametersAndStructures();
            }

            // Derived parameters are not read here; SaveDerivedBasicParameters stores them once
            // the reads below finish. This query is lazy, so Count() below enumerates it again.
            var unvaluedParameters = parameters.Where(param => !((IBasicParameter)param).IsDerived);
            foreach (IUpdateValue parameter in unvaluedParameters)
            {
                parameter.SubscribeValueUpdatedNoImmediateCallback(BasicOrArrayParameterUpdated);
                _updateGroup.Add(parameter, this);
            }

            foreach (IUpdateValue parameter in structures)
            {
                parameter.SubscribeValueUpdatedNoImmediateCallback(StructureParameterUpdated);
                _updateGroup.Add(parameter, this);
            }

            // Set after all subscriptions and before UpdateParameters starts the reads, so
            // callbacks decrement a count that already includes them. For example, 3 non-derived
            // parameters and 2 structures give 5.
            _pendingUpdatesCount = unvaluedParameters.Count() + structures.Length;
            _updateGroup.UpdateParameters();
            return true;
        }

        private bool Step2_EndSaveBasicParametersAndStructures()
        {
            // Every completed read goes through ParameterUpdated; until all of them have done so,
            // the stage stays here.
            if (_pendingUpdatesCount > 0)
            {
                return true;
            }

            // While derived parameters are saved, a SaveNextSetting call made from the
            // saved-setting delegate runs Step3, which only returns true.
            _currentStepAction = Step3_SaveDerivedParameters;
            SaveDerivedBasicParameters();
            _currentStepAction = Step4_BeginArrays;
            return Step4_BeginArrays();
        }

        //**** END BASIC PARAMETERS ****
        //**** START DERIVED PARAMETERS ****
        // These are complete
        private bool Step3_SaveDerivedParameters()
        {
            return true;
        }

        //**** START ARRAYS ****
        private bool Step4_BeginArrays()
        {
            if (!_session.IsConnected)
            {
                return false;
            }

            IParameter[] arrayParameters = GetIncludeParameters(_arrayParameters);
            // Assigned rather than added to, because the previous stage moved on only once no
            // reads were pending.
            _pendingUpdatesCount = arrayParameters.Length;
            _currentStepAction = Step5_EndArrays;
            foreach (IArrayParameter arrayParameter in arrayParameters)
            {
                IUpdateValue parameter = (IUpdateValue)arrayParameter;
                parameter.SubscribeValueUpdatedNoImmediateCallback(BasicOrArrayParameterUpdated);
                // Arrays are read one by one rather than through the update group. Completion
                // arrives in BasicOrArrayParameterUpdated and shares the save path used for basic
                // parameters.
                parameter.UpdateValue(50);
            }

            // With no arrays to read, the call moves straight on to lookup tables.
            return (_pendingUpdatesCount != 0) || Step5_EndArrays();
        }

        private bool Step5_EndArrays()
        {
            if (_pendingUpdatesCount > 0)
            {
                return true;
            }

            _currentStepAction = Step6_BeginLookupTables;
            return Step6_BeginLookupTables();
        }

        //**** END ARRAYS ****
        //**** START LOOKUP TABLE ****
        private bool Step6_BeginLookupTables()
        {
            if (!_session.IsConnected)
            {
                return false;
            }

            _currentStepAction = Step7_EndLookupTables;
            foreach (LookupTableParameter lookupTable in GetIncludeParameters(_lookupTableParameters))
            {
                // Each operation reports back through LookupTableReadFinished and is kept in the
                // list so Abort can stop it.
                _lookupTableOperations.Add(new ReadLookupTableOperation(_settingsFile, lookupTable, 50, LookupTableReadFinished));
                _pendingUpdatesCount += 1;
            }

            return (_pendingUpdatesCount != 0) || Step7_EndLookupTables();
        }

        private bool Step7_EndLookupTables()
        {
            if (_pendingUpdatesCount > 0)
            {
                return true;
            }

            _currentStepAction = Step8_BeginLogicManagers;
            return Step8_BeginLogicManagers();
        }

        //**** END LOOKUP TABLE ****
        //**** START LOGIC MANAGERs ****
        private bool Step8_BeginLogicManagers()
        {
            if (!_session.IsConnected)
            {
                return false;
            }

            _currentStepAction = Step9_EndLogicManagers;
            foreach (ILogicManagerParameter logicManager in GetIncludeParameters(_logicManagerParameters))
            {
                logicManager.SubscribeValueUpdatedNoImmediateCallback(LogicManagerValueUpdated);
                logicManager.UpdateValue(50);

                _pendingUpdatesCount += 1;
            }

            return (_pendingUpdatesCount != 0) || Step9_EndLogicManagers();
        }

        private bool Step9_EndLogicManagers()
        {
            // Final step: stays true while logic manager reads are pending and returns false once
            // all have reported, which ends the save.
            return (_pendingUpdatesCount > 0);
        }

        //**** END LOGIC MANAGERS ****
        //**** BEGIN HELPER METHODS AND UPDATE METHODS ****
        private IParameter[] GetIncludeParameters(ICollection parameters)
        {
            // An empty group list means no filtering, so the whole collection is copied into an
            // array.
            if (_saveSettingsGroups.Count == 0)
            {
                var allParameters = new IParameter[parameters.Count];
                parameters.CopyTo(allParameters, 0);
                return allParameters;
            }
            else
            {
                var includeParameters = new List<IParameter>();
                // A parameter is kept when a selected group includes its name; a parameter that no
                // group includes is left out.
                foreach (IParameter updateParameter in parameters)
                {
                    foreach (GroupDescriptor groupDescriptor in _saveSettingsGroups)
                    {
                        if (groupDescriptor.IncludesParameter(updateParameter.Name))
                        {
                            includeParameters.Add(updateParameter);
                        }
                    }
                }

                return includeParameters.ToArray();
            }
        }

        private void BasicOrArrayParameterUpdated(IUpdateValue parameter)
        {
            ParameterUpdated(parameter, SaveBasicOrArrayParameter, BasicOrArrayParameterUpdated);
        }

        private void StructureParameterUpdated(IUpdateValue parameter)
        {
            ParameterUpdated(parameter, SaveStrucureParameter, StructureParameterUpdated);
        }

        /// <summary>
        /// Shared completion path for basic, array and structure reads. The count drops first. The
        /// finally block unsubscribes the handler and reports the result even when saveAction
        /// throws; in that case the result is reported as a failure and the exception still
        /// propagates.
        /// </summary>
        private void ParameterUpdated(IUpdateValue parameter, Func<IUpdateValue, bool> saveAction, Action<IUpdateValue> unsubscribeDelegate)
        {
            _pendingUpdatesCount -= 1;
            bool succeeded = false;
            try
            {
                succeeded = saveAction(parameter);
            }
            finally
            {
                parameter.ValueUpdated -= unsubscribeDelegate;
                SignalSettingSaved(succeeded, parameter as IParameter);
            }
        }

        /// <summary>
        /// Structure field parameters are saved first, whether or not they are derived, followed by
        /// the remaining derived parameters. This runs only after every first-stage read has
        /// reported back, and each parameter goes through
        /// AddDerivedSettingWithExistingBaseParameter.
        /// </summary>
        private void SaveDerivedBasicParameters()
        {
            var derivedBasicParameters = GetIncludeParameters(_parameters).Cast<IBasicParameter>();
            foreach (IBasicParameter basicParameter in derivedBasicParameters.Where(param => param is StructureFieldParameter))
            {
                bool succeeded = SaveDerivedParameter(basicParameter);
                SignalSettingSaved(succeeded, basicParameter);
            }

            foreach (IBasicParameter basicParameter in derivedBasicParameters.Where(param => param.IsDerived && !(param is StructureFieldParameter)))
            {
                bool succeeded = SaveDerivedParameter(basicParameter);
                SignalSettingSaved(succeeded, basicParameter);
            }
        }

        /// <summary>
        /// An unvalued parameter counts as a failed read. It is logged through TraceSaveError with
        /// its communication properties and reported as false, and nothing is added to the file.
        /// </summary>
        private bool SaveBasicOrArrayParameter(IUpdateValue updatedParameter)
        {
            var basicParameter = updatedParameter as IBasicOrArrayParameter;
            try
            {
                if (!basicParameter.IsValued)
                {
                    throw new InvalidOperationException("Read Failed");
                }

                _settingsFile.AddSetting(basicParameter.Descriptor, basicParameter.TextValue);
            }
            catch (Exception ex)
            {
                DeviceSettings.TraceSaveError(basicParameter, basicParameter.Descriptor.CommunicationProperties.ToString(), ex.Message);
                return false;
            }

            return true;
        }

        private bool SaveDerivedParameter(IUpdateValue updatedParameter)
        {
            var derivedParameter = updatedParameter as IBasicParameter;
            try
            {
                if (!derivedParameter.IsValued)
                {
                    throw new InvalidOperationException("Read Failed");
                }

                _settingsFile.AddDerivedSettingWithExistingBaseParameter(derivedParameter.Descriptor);
            }
            catch (Exception ex)
            {
                DeviceSettings.TraceSaveError(derivedParameter, derivedParameter.Descriptor.CommunicationProperties.ToString(), ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Follows the basic save, except that a failure is logged with the structure's name
        /// instead of its communication properties.
        /// </summary>
        private bool SaveStrucureParameter(IUpdateValue parameter)
        {
            var structureParameter = (StructureParameter)parameter;
            try
            {
                if (!structureParameter.IsValued)
                {
                    throw new Exception("Read Failed");
                }

                _settingsFile.AddSetting(structureParameter.Descriptor, structureParameter.TextValue);
            }
            catch (Exception ex)
            {
                DeviceSettings.TraceSaveError(structureParameter, structureParameter.Name.ToString(), ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removing the finished operation keeps Abort from aborting it. A failed read is logged
        /// against the table's output array properties, and then the result is reported like any
        /// other setting.
        /// </summary>
        private void LookupTableReadFinished(ReadLookupTableOperation operation)
        {
            _pendingUpdatesCount -= 1;
            _lookupTableOperations.Remove(operation);
            if (!operation.Successful)
            {
                DeviceSettings.TraceSaveError(operation.Parameter, operation.Parameter.Descriptor.OutputArrayDescriptor.CommunicationProperties.ToString(), "Read Error.");
            }

            SignalSettingSaved(operation.Successful, operation.Parameter);
        }

        /// <summary>
        /// Unlike ParameterUpdated, a failed save is signalled inside the inner catch, which then
        /// returns; the outer finally still unsubscribes. A failed cast escapes without any signal.
        /// </summary>
        private void LogicManagerValueUpdated(IUpdateValue updateValue)
        {
            _pendingUpdatesCount -= 1;

            try
            {
                var logicManager = (ILogicManagerParameter)updateValue;
                LogicManagerDescriptor descriptor = logicManager.Descriptor;
                try
                {
                    if (!logicManager.IsValued)
                    {
                        throw new InvalidOperationException("Read Failed");
                    }

                    _settingsFile.AddSetting(descriptor, logicManager.Value);
                }
                catch (Exception ex)
                {
                    DeviceSettings.TraceSaveError(logicManager, descriptor.CommunicationProperties.ToString(), ex.Message);
                    SignalSettingSaved(false, logicManager);
                    return;
                }

                SignalSettingSaved(true, logicManager);
            }
            finally
            {
                updateValue.ValueUpdated -= LogicManagerValueUpdated;
            }
        }

        /// <summary>
        /// ReadFailed is set here and never cleared, so one failure marks the whole save. The
        /// delegate used is the one from the latest SaveNextSetting call.
        /// </summary>
        private void SignalSettingSaved(bool succeeded, IParameter setting)
        {
            if (!succeeded)
            {
                ReadFailed = true;
            }

            _settingSaved(succeeded, setting.Name);
        }

        public bool ReadFailed { get; private set; }

        private delegate bool StepActionDelegate();
    }
}

/*
 * Models the stored settings for spray actuators and the list-row view model used to assign
 * treatments to booms. SprayerActuatorSettings builds its default entries from the Defaults
 * property, a fresh object on each read, and compares instances by value. TreatmentViewModel is a
 * row that may be a module header or a treatment entry. Its selection state gates an unassign
 * command, which raises UnassignTreatmentHandler for its owner to act on.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Sprayer.ViewModels;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Sprayer.Settings
{
    public class SprayerActuatorSettings: IEquatable<SprayerActuatorSettings>
    {
        public int OpenStateTime { get; set; }
        public string? OpenVerb { get; set; }
        public int OpenTransitionTime { get; set; }
        public int CloseTransitionTime { get; set; }
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ELBELIA.Sprayer.Device.Actuators.SprayerActuatorFunction? ActuatorFunction { get; set; }
        public double BoomSpacing { get; set; }
        public string? CloseVerb { get; set; }
        public int? BoomNumber { get; set; }
        public string? ActuatorName { get; set; }
        /// <summary>
        /// Value equality over every setting, with the name and the two verb strings compared
        /// ignoring case.
        /// </summary>
        public bool Equals (SprayerActuatorSettings? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;

            return ActuatorFunction == other.ActuatorFunction &&
                string.Equals(ActuatorName, other.ActuatorName, StringComparison.OrdinalIgnoreCase) &&
                BoomNumber == other.BoomNumber &&
                BoomSpacing.Equals(other.BoomSpacing) &&
                string.Equals(CloseVerb, other.CloseVerb, StringComparison.OrdinalIgnoreCase) &&
                CloseTransitionTime == other.CloseTransitionTime &&
                OpenTransitionTime == other.OpenTransitionTime &&
                OpenStateTime == other.OpenStateTime &&
                string.Equals(OpenVerb, other.OpenVerb, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Each read builds a new instance, so callers may change the result without touching other
        /// copies; BoomNumber is left null.
        /// </summary>
        public static SprayerActuatorSettings Defaults
        {
            get { 
                return new SprayerActuatorSettings
                {
                    ActuatorName = null,
                    CloseVerb = null,
                    OpenStateTime = 1000,
                    OpenVerb = null,
                    OpenTransitionTime = 1,
                    CloseTransitionTime = 1,
                    ActuatorFunction = Device.Actuators.SprayerActuatorFunction.Boom,
                    BoomSpacing = 10.16
                };
            }
        }
        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact-type check means an instance of a derived type never equals a base
            // instance, even with the same values.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((SprayerActuatorSettings)obj);
        }
        /// <summary>
        /// Builds eight actuator entries for one module, each starting from a fresh Defaults
        /// instance. Only the first actuator of module 1 gets a BoomSpacing of 0; every other entry
        /// keeps 10.16. For moduleNumber 2 and i = 3, BoomNumber is (1 * 8) + 3 = 11, so module 2
        /// covers booms 9 to 16.
        /// </summary>
        public static List<SprayerActuatorSettings> GetDefaults(int moduleNumber)
        {
            var values = new List<SprayerActuatorSettings>();
            for (int i = 1; i <= 8; ++i)
            {
                var item = Defaults;
                if (i == 1 && moduleNumber == 1) item.BoomSpacing = 0;

                // Boom numbers are module-based not actuator-based, so
                // offset this by 8 for each new module.
                item.BoomNumber = ((moduleNumber - 1) * 8) + i;
                values.Add(item);
            }
            return values;
        }
        public override int GetHashCode()
        {
            return 0;
        }
        public static bool operator ==(SprayerActuatorSettings? left, SprayerActuatorSettings? right)
        {
            // Calls the static object.Equals, which returns true for two nulls and false for one
            // null before it reaches the virtual Equals.
            return Equals(left, right);
        }

        public static bool operator !=(SprayerActuatorSettings? left, SprayerActuatorSettings? right)
        {
            return !Equals(left, right);
        }
    }
}
namespace ELBELIA.Sprayer.ViewModels
{
    public sealed partial class TreatmentViewModel: ViewModelBase
    {
         /// <summary>
         /// Raised by the unassign command with this row as sender; the owner decides what
         /// unassigning does.
         /// </summary>
         public EventHandler? UnassignTreatmentHandler = null;

        [ObservableProperty]
        private int _boomNumber = 0;

        [ObservableProperty]
        private bool _hasConflict = false;

        private bool _isSelected = false;

        [ObservableProperty]
        private int _moduleNumber = 0;

        [ObservableProperty]
        private string _treatmentName = "";



        public TreatmentViewModel(string treatmentName, int boomNumber) 
        {
            // The field is set directly here, so no change notification fires for the initial
            // name, while BoomNumber goes through its property.
            _treatmentName = treatmentName;
            BoomNumber = boomNumber;
        }

        public bool HasEvenModuleNumber { get; private set; } = false;

        public bool IsModuleHeader { get; set; } = false;

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // Module header rows can never be selected, so setting the value on them is
                // ignored.
                if (IsModuleHeader) return;
                SetProperty(ref _isSelected, value);
                // Selection is part of CanUnassignTreatment, so the command has to re-check it
                // after each change.
                UnassignTreatmentCommand.InvalidateCanExecute();
            }
        }

        public string ModuleHeaderText
        {
            get { return string.Format(Properties.Resources.ActuatorModuleNameFormat, ModuleNumber); }
        }

        [RelayCommand(CanExecute = nameof(CanUnassignTreatment))]
        private void UnassignTreatment()
        {
            UnassignTreatmentHandler?.Invoke(this, EventArgs.Empty);
        }

        private bool CanUnassignTreatment()
        {
            // Only a selected row that already holds a treatment name can be unassigned.
            return IsSelected && !String.IsNullOrEmpty(TreatmentName);
        }

        partial void OnModuleNumberChanging(int value)
        {
            // Runs before the field changes, so it uses the incoming value; module 3 gives false
            // and module 4 gives true.
            HasEvenModuleNumber = value % 2 == 0;
        }

    }

}

/*
 * Holds one installed product's choice to connect automatically to the simulator as a bindable
 * flag. The constructor reads the product's registry entry "AvoidAutomaticConnection" and inverts
 * it, so the entry stores the opposite of Value. Each assignment to Value raises PropertyChanged,
 * which is how listeners learn to persist the choice.
 */
using UnifiedTools;
using static UnifiedTools.InstallationManager;

namespace LaunchPortal.ViewModels
{
    public class ApplicationAutoConnectToSimulator : ViewModelBase
    {
        private bool _value;

        public ApplicationAutoConnectToSimulator(InstallationEnum key)
        {
            Key = key;

            try
            {
                var avoidAutomaticConnection = InstallationManager.Instance.GetInstallation(Key).GetProductRegistryEntry("AvoidAutomaticConnection");

                // A missing, empty or unparsable entry, or any exception while reading it, leaves
                // Value true; the text "True" gives false.
                if (string.IsNullOrEmpty(avoidAutomaticConnection))
                {
                    Value = true;
                }
                else
                {
                    bool avoid = false;
                    if (bool.TryParse(avoidAutomaticConnection, out avoid))
                    {
                        Value = !avoid;
                    }
                    else
                    {
                        Value = true;
                    }
                }
            }
            catch
            {
                Value = true;
            }
        }

        public InstallationEnum Key { get; set; }
        public string Title => InstallationManager.Instance.GetInstallation(Key).ProductName;

        public bool Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }
    }
}

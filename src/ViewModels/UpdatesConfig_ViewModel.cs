/*
 * View model for the update settings dialog, which exposes radio-button style booleans over the
 * update settings held in a NodeDataStorage. Cache age in hours maps to the daily, weekly, monthly
 * and never options, and BetaBehaviour maps to the release, beta, forced beta and dev options.
 * OnShow fetches the storage from the handler and must run before any bound property is read. OK
 * saves the settings, runs a forced update check under a wait cursor and closes the window; Cancel
 * reloads the update settings, saves them and closes.
 */
using LaunchPortal.Nodes;
using LaunchPortal.Properties;
using UnifiedTools;
using System.Windows;
using System.Windows.Input;
using UpdaterHelper;
using static UnifiedTools.InstallationManager;

namespace LaunchPortal.ViewModels
{
	internal class UpdatesConfig_ViewModel : Editor_ViewModel
	{
		public Command DevCommand { get; set; }
		public Command OKCommand { get; set; }
		public Command CancelCommand { get; set; }


		/// <summary>
		/// Null until OnShow assigns it, and every settings property reads through it.
		/// </summary>
		LaunchPortal.Nodes.NodeDataStorage storage;


		private bool _isDevVisible = false;
		public bool IsDevVisible
		{
			get { return _isDevVisible; }
			set
			{
				_isDevVisible = value;
				OnPropertyChanged("IsDevVisible");
			}
		}

		/// <summary>
		/// True for 1 to 24 hours, so 24 gives daily and 25 gives weekly. A value of 0 matches none
		/// of the four frequency options.
		/// </summary>
		public bool IsDailySelected
		{
			get { return storage.UpdateSettings.LocalCacheMaxAgeHours <= 24 && storage.UpdateSettings.LocalCacheMaxAgeHours > 0 && (storage.UpdateSettings.DisabledBy == DisabledByEnum.None || storage.UpdateSettings.BetaBehaviour != UpdaterManager.BetaBehaviourEnum.Never); }
			// The assigned value is ignored, so checking this radio button sets 24 hours. All four
			// options are raised so that the other radio buttons clear. When updates are disabled
			// and BetaBehaviour is Never, the hours stay unchanged but bindings still refresh.
			set {
				if (storage.UpdateSettings.DisabledBy == DisabledByEnum.None || storage.UpdateSettings.BetaBehaviour != UpdaterManager.BetaBehaviourEnum.Never)
				{
					storage.UpdateSettings.LocalCacheMaxAgeHours = 24;
				}
				OnPropertyChanged("IsDailySelected");
				OnPropertyChanged("IsWeeklySelected");
				OnPropertyChanged("IsMonthlySelected");
				OnPropertyChanged("IsNeverSelected");
			}
		}
		public bool IsWeeklySelected
		{
			// Covers 25 to 168 hours, where 168 is 24*7.
			get { return storage.UpdateSettings.LocalCacheMaxAgeHours > 24 && storage.UpdateSettings.LocalCacheMaxAgeHours <= 24*7 && (storage.UpdateSettings.DisabledBy == DisabledByEnum.None || storage.UpdateSettings.BetaBehaviour != UpdaterManager.BetaBehaviourEnum.Never); }
			set {
				if (storage.UpdateSettings.DisabledBy == DisabledByEnum.None || storage.UpdateSettings.BetaBehaviour != UpdaterManager.BetaBehaviourEnum.Never)
				{
					storage.UpdateSettings.LocalCacheMaxAgeHours = 24 * 7;
				}
				OnPropertyChanged("IsDailySelected");
				OnPropertyChanged("IsWeeklySelected");
				OnPropertyChanged("IsMonthlySelected");
				OnPropertyChanged("IsNeverSelected");
			}
		}
		public bool IsMonthlySelected
		{
			// Any value above 168 counts as monthly, not only the 744 (24*31) that the setter
			// writes.
			get { return storage.UpdateSettings.LocalCacheMaxAgeHours > 24*7 && (storage.UpdateSettings.DisabledBy == DisabledByEnum.None || storage.UpdateSettings.BetaBehaviour != UpdaterManager.BetaBehaviourEnum.Never); }
			set {
				if (storage.UpdateSettings.DisabledBy == DisabledByEnum.None || storage.UpdateSettings.BetaBehaviour != UpdaterManager.BetaBehaviourEnum.Never)
				{
					storage.UpdateSettings.LocalCacheMaxAgeHours = 24 * 31;
				}
				OnPropertyChanged("IsDailySelected");
				OnPropertyChanged("IsWeeklySelected");
				OnPropertyChanged("IsMonthlySelected");
				OnPropertyChanged("IsNeverSelected");
			}
		}
		public bool IsNeverSelected
		{
			// Negative hours, or any disabled state combined with BetaBehaviour Never. The second
			// case is why the other three getters require the opposite condition, so only this
			// option shows then.
			get { return storage.UpdateSettings.LocalCacheMaxAgeHours < 0 || (storage.UpdateSettings.DisabledBy != DisabledByEnum.None && storage.UpdateSettings.BetaBehaviour == UpdaterManager.BetaBehaviourEnum.Never); }
			set {
				if (storage.UpdateSettings.DisabledBy == DisabledByEnum.None || storage.UpdateSettings.BetaBehaviour != UpdaterManager.BetaBehaviourEnum.Never)
				{
					storage.UpdateSettings.LocalCacheMaxAgeHours = -1;
				}
				OnPropertyChanged("IsDailySelected");
				OnPropertyChanged("IsWeeklySelected");
				OnPropertyChanged("IsMonthlySelected");
				OnPropertyChanged("IsNeverSelected");
			}
		}
		public bool IsDisabledByAdmin
		{
			get { return storage.UpdateSettings.DisabledBy == DisabledByEnum.ByAdmin; }
		}
		public bool IsNeverAndDisabledByAdmin
		{
			get { return storage.UpdateSettings.DisabledBy == DisabledByEnum.ByAdmin && storage.UpdateSettings.BetaBehaviour == UpdaterManager.BetaBehaviourEnum.Never; }
		}
		public bool IsNotNeverAndDisabledByAdmin
		{
			// True unless the admin disabled updates and beta behaviour is Never.
			get { return !IsNeverAndDisabledByAdmin; }
		}
		public bool IsNotUpdateDisabled
		{
			// Also false when a beta installation is detected, which matches OK handling the cache
			// age differently in that case.
			get { return !IsUpdateDisabled && string.IsNullOrEmpty(InstallationManager.Instance.GetBetaOrNull(InstallationEnum.ID_BEAT_PortalLaunch)); }
		}
		public bool IsLackingAccessRights
		{
			get { return storage.UpdateSettings.DisabledBy == DisabledByEnum.ByLackOfRights; }
		}
		public bool IsUpdateDisabled
		{
			// Only ByAdmin and ByLackOfRights count as disabled here.
			get	{ return storage.UpdateSettings.DisabledBy == DisabledByEnum.ByAdmin || storage.UpdateSettings.DisabledBy == DisabledByEnum.ByLackOfRights; }
		}
		public bool IsReleaseSelected
		{
			get { return storage.UpdateSettings.BetaBehaviour == UpdaterManager.BetaBehaviourEnum.Release; }
			// Like the other beta setters, it ignores the assigned value and always sets its own
			// behaviour. It raises every beta-related property and IsDevVisible so that all linked
			// bindings refresh together.
			set {
				storage.UpdateSettings.BetaBehaviour = UpdaterManager.BetaBehaviourEnum.Release;
				OnPropertyChanged("IsReleaseSelected");
				OnPropertyChanged("IsBetaSelected");
				OnPropertyChanged("IsForcedBetaSelected");
				OnPropertyChanged("IsDevSelected");
				OnPropertyChanged("IsAnyBetaSelected");
				OnPropertyChanged("IsDevVisible");
			}
		}
		public bool IsAnyBetaSelected
		{
			// Covers Beta and ForcedBeta but not Dev.
			get { return storage.UpdateSettings.BetaBehaviour == UpdaterManager.BetaBehaviourEnum.Beta || storage.UpdateSettings.BetaBehaviour == UpdaterManager.BetaBehaviourEnum.ForcedBeta; }
		}
		public bool IsBetaSelected
		{
			get { return storage.UpdateSettings.BetaBehaviour == UpdaterManager.BetaBehaviourEnum.Beta; }
			set {
				storage.UpdateSettings.BetaBehaviour = UpdaterManager.BetaBehaviourEnum.Beta;
				OnPropertyChanged("IsReleaseSelected");
				OnPropertyChanged("IsBetaSelected");
				OnPropertyChanged("IsForcedBetaSelected");
				OnPropertyChanged("IsDevSelected");
				OnPropertyChanged("IsAnyBetaSelected");
				OnPropertyChanged("IsDevVisible");
			}
		}
		public bool IsForcedBetaSelected
		{
			get { return storage.UpdateSettings.BetaBehaviour == UpdaterManager.BetaBehaviourEnum.ForcedBeta; }
			set {
				storage.UpdateSettings.BetaBehaviour = UpdaterManager.BetaBehaviourEnum.ForcedBeta;
				OnPropertyChanged("IsReleaseSelected");
				OnPropertyChanged("IsBetaSelected");
				OnPropertyChanged("IsForcedBetaSelected");
				OnPropertyChanged("IsDevSelected");
				OnPropertyChanged("IsAnyBetaSelected");
				OnPropertyChanged("IsDevVisible");
			}
		}
		/// <summary>
		/// Passes straight through to BetaSelection without raising a change notification.
		/// </summary>
		public string BetaLocation
		{
			get { return  storage.UpdateSettings.BetaSelection;  }
			set { storage.UpdateSettings.BetaSelection = value; }
		}
		public bool IsDevSelected
		{
			get { return storage.UpdateSettings.BetaBehaviour == UpdaterManager.BetaBehaviourEnum.Dev; }
			set {
				storage.UpdateSettings.BetaBehaviour = UpdaterManager.BetaBehaviourEnum.Dev;
				OnPropertyChanged("IsReleaseSelected");
				OnPropertyChanged("IsBetaSelected");
				OnPropertyChanged("IsForcedBetaSelected");
				OnPropertyChanged("IsDevSelected");
				OnPropertyChanged("IsAnyBetaSelected");
				OnPropertyChanged("IsDevVisible");
			}
		}
		/// <summary>
		/// Lives only in the view model and is cleared on each OnShow.
		/// </summary>
		private string _developerLocation = "";
		public string DeveloperLocation
		{
			get { return _developerLocation; }
			set {
				_developerLocation = value;
				OnPropertyChanged("DeveloperLocation");
			}
		}


		/// <summary>
		/// Only sets the size, title and commands; settings are loaded in OnShow.
		/// </summary>
		public UpdatesConfig_ViewModel(IApplicationHandler aHandler)
		{
			Handler = aHandler;

			Width = 550;
			Height = 400;
			Name = Resources.UpdatesConfig_Title;

			DevCommand = new Command(CanDevCommand, OnDevCommand);
			OKCommand = new Command(CanOKCommand, OnOKCommand);
			CancelCommand = new Command(CanCancelCommand, OnCancelCommand);
		}

		/// <summary>
		/// Every Can method returns true, so the commands are always enabled.
		/// </summary>
		private bool CanDevCommand()
		{
			return true;
		}
		private void OnDevCommand(object o)
		{
			IsDevVisible = !IsDevVisible;
		}
		private bool CanOKCommand()
		{
			return true;
		}
		private void OnOKCommand(object o)
		{
			// The typed location is copied as is into DevLocationHash, and only when Dev is
			// selected and the text is not empty; otherwise the stored value stays.
			if (storage.UpdateSettings.BetaBehaviour == UpdaterManager.BetaBehaviourEnum.Dev && DeveloperLocation != "")
			{
        storage.UpdateSettings.DevLocationHash = DeveloperLocation;
      }

			if (storage != null)
			{
				// When a beta installation exists, settings are reloaded and only the edited cache
				// age is carried over. Every other update setting then comes from the reloaded
				// copy before saving.
				if (!string.IsNullOrEmpty(InstallationManager.Instance.GetBetaOrNull(InstallationEnum.ID_BEAT_PortalLaunch)))
				{
					//beta-mode means no UI for setting the cache age
					var updatedStorage = Handler.LoadSettings();
					updatedStorage.UpdateSettings.LocalCacheMaxAgeHours = storage.UpdateSettings.LocalCacheMaxAgeHours;
					storage.UpdateSettings = updatedStorage.UpdateSettings;
					Handler.SaveSettings(storage);
				}
				else
					Handler.SaveSettings(storage);
			}
			// The previous cursor is restored after ForceUpdatesCheck returns and before the
			// window closes.
			var cursor = Window.Cursor;
			Window.Cursor = Cursors.Wait;
			Handler.ForceUpdatesCheck();         
			Window.Cursor = cursor;  
			Window.Close();
		}
		private bool CanCancelCommand()
		{
			return true;
		}
		private void OnCancelCommand(object o)
		{
      // Re-loading from the system drops the edits made to the update settings; the re-loaded ones
      // go back into the settings that the tiles hold, which are saved again.
      storage.UpdateSettings = Handler.LoadSettings().UpdateSettings;//cancel settings by re-loading the settings from system
      Handler.SaveSettings(storage);
			Window.Close();
		}
		public override void OnShow()
		{
			// Fetched again on every show, so edits from an earlier cancelled showing are not kept
			// here.
			storage = Handler.GetSettings();
			DeveloperLocation = "";

			// A detected beta installation overrides the settings to ForcedBeta and records the
			// beta line as BetaSelection. The radio buttons therefore reflect the installation,
			// whatever the saved behaviour was.
			string line = InstallationManager.Instance.GetBetaOrNull(InstallationEnum.ID_BEAT_PortalLaunch);
			if (!string.IsNullOrEmpty(line))
			{
        Log.Info("Detected beta installation: " + line);
				storage.UpdateSettings.BetaBehaviour = UpdaterManager.BetaBehaviourEnum.ForcedBeta;
				storage.UpdateSettings.BetaSelection = line;
			}
		}
	}
}

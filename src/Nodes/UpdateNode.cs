/*
 * Drives the updates tile from the state of its UpdatesEditor_ViewModel. Model events start a 20
 * ms pulse timer when a download begins and stop it when no download is left. Each pulse advances
 * an angle on the UI thread, fades the image opacity with its cosine and calls Tick. Tick picks
 * the tile's image, name and opacity from the update lists and raises change notifications, and
 * the angle also sets how many dots the downloading name shows.
 */
using System;
using System.Threading;
using System.Windows.Media;
using LaunchPortal.Helpers;
using LaunchPortal.ViewModels;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;

namespace LaunchPortal.Nodes {
    public class UpdateNode : EditorNode	{
		double angle = 0;
		/// <summary>
		/// Half a turn per second, so one full pulse cycle, and one cycle of the dot animation,
		/// takes two seconds.
		/// </summary>
		double anglePerSecond = Math.PI;
		double maxOpacity = 0.9;

		/// <summary>
		/// Set only while a download runs; null means no pulse is active, which
		/// model_DownloadStarted relies on to avoid creating a second timer.
		/// </summary>
		Timer pulseTimer = null;

		public UpdateNode(NodeData nd, IApplicationHandler handler, LleapEventHubHandlerService lleapEventHubHandlerService) : base(nd, handler, lleapEventHubHandlerService, null)
		{
			ImageOpacity = 100;

			NodeData.Image = "Image_UpdatesNode_Neutral.png";
			NodeData.DisplayName = "DisplayName_Initializing";

			UpdatesEditor_ViewModel model = (UpdatesEditor_ViewModel)ViewModel;
			model.ProgressChanged		 += model_ProgressChanged;
			model.DownloadStarted		 += model_DownloadStarted;
			model.DownloadStopped		 += model_DownloadStopped;
			model.ApplicationInstalled	 += model_ApplicationInstalled;
			model.RequestUpdateCheck	 += model_RequestUpdateCheck;
		}

		public void DisplayCheckingForUpdates() {
			NodeData.DisplayName = "DisplayName_CheckingForUpdates";
			OnPropertyChanged("DisplayName");

			(ViewModel as UpdatesEditor_ViewModel).LookingForUpdates = true;
		}

		public void UpdateAvailableUpdates() {
			(ViewModel as UpdatesEditor_ViewModel).UpdateAvailableUpdates();
			Tick();
		}

		/// <summary>
		/// Runs on a thread-pool thread and hands the pulse to the UI thread, where the tile is read;
		/// 0.020 matches the 20 ms timer period rather than measuring elapsed time.
		/// </summary>
		static void OnPulseTick(object state) {
			System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => ((UpdateNode)state).Pulse(0.020)));
		}

		private void Pulse(double seconds) {
			// Each 20 ms pulse adds about 0.063 radians; the angle wraps back below 2π so that the
			// DisplayName quarter checks stay valid.
			angle += anglePerSecond * seconds;
			if (angle > 2 * Math.PI) {
				angle -= 2 * Math.PI;
			}
			// Maps the cosine to an opacity: angle 0 gives (0.9 + 1) / 1.9 = 1, and angle π/2
			// gives 0.9 / 1.9 ≈ 0.47.
			ImageOpacity = (maxOpacity + Math.Cos(angle)) / (1 + maxOpacity);
			Tick();
		}

		void model_DownloadStopped() {
			// The timer stops only once no download is left, so one download finishing does not
			// halt the pulse while others still run.
			if (((UpdatesEditor_ViewModel)ViewModel).DownloadingUpdates.Count == 0 && pulseTimer != null) {
				pulseTimer.Dispose();
				pulseTimer = null;
			}
		}

		void model_ApplicationInstalled(bool freshInstall) {
			Log.Info("Rebuild app versions");
			ApplicationHandler.RebuildVersions();

			Log.Info("Re-init installation manager and rebuild tiles");
			UnifiedTools.InstallationManager.Instance.Initialize();
			ApplicationHandler.RebuildTiles();
		}

		void model_RequestUpdateCheck() {
			ApplicationHandler.ForceUpdatesCheck();
		}

		void model_DownloadStarted() {
			if (pulseTimer == null) {
				pulseTimer = new Timer(OnPulseTick, this, 20, 20);
			}
		}

		void model_ProgressChanged(long arg1, long arg2) {
		}

		public override void Tick() {
			base.Tick();

			if (!(ViewModel is UpdatesEditor_ViewModel model)) {
				return;
			}

			NodeData.Image = "Image_UpdatesNode.png";
			// The branches rank the states: downloaded updates win over running downloads, then
			// available updates, then ignored ones. The downloading branch leaves ImageOpacity to
			// the pulse.
			if (model.DownloadedUpdates.Count > 0) {
				ImageOpacity = maxOpacity;
				NodeData.DisplayName = "DisplayName_Updates_Downloaded";
			} else if (model.DownloadingUpdates.Count > 0) {
				this.NodeData.DisplayName = "DisplayName_Updates_Downloading";

			} else if (model.AvailableUpdates.Count > 0) {
				this.ImageOpacity = this.maxOpacity;
				this.NodeData.DisplayName = "DisplayName_Updates";

			} else if (model.IgnoredUpdates.Count > 0) {
				this.ImageOpacity = 100;
				this.NodeData.DisplayName = "DisplayName_Updates";
				this.NodeData.Image = "Image_UpdatesNode_Neutral.png";

			} else {
				this.NodeData.Image = "Image_UpdatesNode_Neutral.png";
				this.NodeData.DisplayName = "DisplayName_NoUpdates";
			}

			OnPropertyChanged("DisplayName");
			OnPropertyChanged("Information");
			OnPropertyChanged("Image");
			OnPropertyChanged("ImageOpacity");
		}

		public override string DisplayName {
			get {
				if (this.NodeData.DisplayName == "DisplayName_Updates_Downloading") {

					// The trailing dots grow with the angle: none in the first quarter turn, then
					// one, then two, and all three in the last quarter.
					if (angle < Math.PI / 2) {
						return base.DisplayName.Replace("...", "");
					} else if (angle < Math.PI) {
						return base.DisplayName.Replace("...", ".");
					} else if (angle < Math.PI * 3 / 2) {
						return base.DisplayName.Replace("...", "..");
					} else {
						return base.DisplayName;
					}
				} else {
					return base.DisplayName;
				}
			}
		}

		public override ImageSource ImageHovered {
			get {
				string imageStr = this.NodeData.Image;
				// Swaps in the hover image name just long enough for the base getter to load it,
				// then restores the normal name.
				this.NodeData.Image = "Image_UpdatesNode_Hover.png";
				ImageSource retImg = base.ImageHovered;
				this.NodeData.Image = imageStr;
				return retImg;
			}
		}
	}
}

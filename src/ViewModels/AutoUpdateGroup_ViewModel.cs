/*
 * Presents several SimPadLinkbox updates as one update entry. Each update gets its own child
 * AutoUpdate_ViewModel, and the group forwards user commands to every child and combines their
 * state. The group handles the children's progress, error and downloaded events: it sums progress
 * across all children, passes errors on, and reports downloaded only when every child has
 * finished. InstallCommand installs each child's file and then calls LaunchSFNW once for the whole
 * group.
 */
using System.Collections.Generic;
using System.Linq;

using Lleap.Common.Logger;

using LaunchPortal.AutoUpdate;

namespace LaunchPortal.ViewModels
{
    internal class AutoUpdateGroup_ViewModel : AutoUpdate_ViewModel
    {
        /// <summary>
        /// Restored as the title whenever zero or several members are active.
        /// </summary>
        private readonly string titleBackup;

        public List<(AutoUpdate_ViewModel, SimPadLinkboxUpdate)> GroupMembers { get; set; } = new List<(AutoUpdate_ViewModel, SimPadLinkboxUpdate)>();

        public AutoUpdateGroup_ViewModel(string displayName, string description, IEnumerable<SimPadLinkboxUpdate> updates) : base(displayName, description)
        {
            titleBackup = displayName;

            foreach (var update in updates)
            {
                // Each update gets its own target file, derived from its type, URL and version.
                var filepath = AutoUpdateManager.Get().GetTargetFile("SimPadLinkBox_" + update.Type, update.URL, update.Version);

                var model = new AutoUpdate_ViewModel(update.DisplayName, update.Description)
                {
                    IconName = SimPadLinkboxUpdate.ICON_NAME,
                    Size = AutoUpdateManager.Get().GetSizeString(update.Size),
                    Info = update.Description
                };
                // The download action runs the child's own DownloadCommand for its update. The
                // second action is empty, because the group's InstallCommand does the installing.
                model.SetCustomDownloadAndInstall(model.Title, filepath, update.URL, update.CurrentVersion, update.Version, _ => model.DownloadCommand(update), _ => { });
                model.ProgressChangedEvent += Model_ProgressChangedEvent;
                model.DownloadErrorEvent += Model_DownloadErrorEvent;
                model.DownloadedEvent += Model_DownloadedEvent;
                model.CurrentVersion = update.CurrentVersion;
                // Every member shows its own update's version as available.
                model.AvailableVersion = update.Version;

                GroupMembers.Add((model, update));
            }
        }

        private void Model_DownloadedEvent(AutoUpdate_ViewModel obj)
        {
            // Fires only once the last child has finished; the position is set to the size so the
            // combined bar shows full.
            if (GroupMembers.TrueForAll(vm => vm.Item1.IsDownloaded))
            {
                DownloadPosition = DownloadSize;
                TriggerDownloadedEvent();
            }
        }

        private void Model_DownloadErrorEvent(AutoUpdate_ViewModel arg1, string error)
        {
            TriggerDownloadErrorEvent(error);
        }

        private void Model_ProgressChangedEvent(AutoUpdate_ViewModel arg1, long pos, long size)
        {
            // Totals are summed over all children, not just the one that reported. For example,
            // children at 30/100 and 50/200 give 80/300.
            long totalSize = 0;
            long totalPos = 0;
            foreach (var member in GroupMembers)
            {
                totalSize += member.Item1.DownloadSize;
                totalPos += member.Item1.DownloadPosition;
            }

            DownloadSize = totalSize;
            DownloadPosition = totalPos;

            downloader_ProgressChanged(totalPos, totalSize);
        }

        public override void DownloadCommand(object o)
        {
            // Starts every child's download through its click command, then raises the group's own
            // download event.
            foreach (var (model, update) in GroupMembers)
            {
                model.ClickDownloadCommand.Execute(o);
            }

            TriggerDownloadEvent();
        }

        public override void InstallCommand(object o)
        {
            foreach (var (model, update) in GroupMembers)
            {
                SimPadLinkboxUpdate.Install(model.TargetFile, update.Type, update.Version);
            }

            SimPadLinkboxUpdate.LaunchSFNW();
            
            TriggerInstallEvent();
        }

        protected override void RemoveCommand(object o)
        {
            // Each child's downloaded file is cleared before its remove command runs; the group's
            // own state is removed last.
            foreach (var (model, update) in GroupMembers)
            {
                model.ClearDownload();
                model.ClickRemoveCommand.Execute(o);
            }

            base.RemoveCommand(o);
        }

        protected override void IgnoreCommand(object o)
        {
            foreach (var (model, update) in GroupMembers)
            {
                model.ClickIgnoreCommand.Execute(o);
            }

            base.IgnoreCommand(o);
        }

        public override void UpdateVisibility()
        {
            foreach (var (model, update) in GroupMembers)
            {
                // The children refresh their own flags first, so the combination below uses
                // current values.
                model.UpdateVisibility();
            }

            // Remove and Install need every child to allow them, while the other actions and
            // progress need only one. For example, if one child is downloaded and another is not,
            // AllowInstall stays false.
            AllowRemove = GroupMembers.TrueForAll(vm => vm.Item1.AllowRemove);
            AllowDownload = GroupMembers.Exists(vm => vm.Item1.AllowDownload);
            AllowCustomButton = GroupMembers.Exists(vm => vm.Item1.AllowCustomButton);
            AllowIgnore = GroupMembers.Exists(vm => vm.Item1.AllowIgnore);
            AllowInstall = GroupMembers.TrueForAll(vm => vm.Item1.AllowInstall);
            ShowProgress = GroupMembers.Exists(vm => vm.Item1.ShowProgress);

            var activeMembers = GroupMembers.Where(member => member.Item1.AllowDownload || member.Item1.AllowInstall);
            if (activeMembers.Count() == 1)
            {
                // only one installer is active at a time, so use the name of this one as title of the aggregated entry
                Title = activeMembers.FirstOrDefault().Item1.Title;
            }
            else
            {
                Title = titleBackup;
            }
        }
    }
}

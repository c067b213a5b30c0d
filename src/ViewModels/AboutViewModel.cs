using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnifiedTools;
using static UnifiedTools.InstallationManager;

namespace LaunchPortal.ViewModels
{
	internal class AboutViewModel
	{
		public ObservableCollection<KeyValuePair<string, string>> Applications { get; set; } = new ObservableCollection<KeyValuePair<string, string>>();

		public AboutViewModel()
		{
			List<InstallationEnum> list = Enum.GetValues(typeof(InstallationEnum)).Cast<InstallationEnum>().ToList();
			List<InstallationProductInfo> list2 = new List<InstallationProductInfo>();
			foreach (InstallationEnum item in list)
			{
				InstallationProductInfo installation = InstallationManager.Instance.GetInstallation(item);
				// Skips products that are missing or not installed; a null result is treated as
				// not installed.
				if (installation?.Installed != true)
				{
					continue;
				}
				if (!string.IsNullOrEmpty(installation?.Version))
				{
					list2.Add(installation);
				}
			}
			// Products with more sub-installers sort first; each extra sub-installer outweighs a
			// name difference only while CompareTo stays within ±100000, e.g. counts 3 vs 1 give
			// -200000 plus at most ±1.
			list2.Sort((InstallationProductInfo a, InstallationProductInfo b) => (a.SubInstallers.Count - b.SubInstallers.Count) * -100000 + a.ProductName.CompareTo(b.ProductName));
			foreach (InstallationProductInfo item2 in list2)
			{
				string text = item2.Version;
				if (!string.IsNullOrEmpty(item2.DistributionVersion))
				{
					// Distribution version is appended in parentheses, e.g. "2.1 (5.0)".
					text = text + " (" + item2.DistributionVersion + ")";
				}
				Applications.Add(new KeyValuePair<string, string>(item2.ProductName, text));
			}
		}
	}
}

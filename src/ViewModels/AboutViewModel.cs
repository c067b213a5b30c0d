/*
 * Builds the about view's list of installed products. It asks InstallationManager for every
 * InstallationEnum value and keeps those that are installed and have a version. It then orders
 * them and stores name/version pairs in Applications.
 */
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
			List<InstallationEnum> allProducts = Enum.GetValues(typeof(InstallationEnum)).Cast<InstallationEnum>().ToList();
			List<InstallationProductInfo> installed = new List<InstallationProductInfo>();
			foreach (InstallationEnum item in allProducts)
			{
				InstallationProductInfo installation = InstallationManager.Instance.GetInstallation(item);
				if (installation?.Installed != true)
				{
					continue;
				}
				if (!string.IsNullOrEmpty(installation?.Version))
				{
					installed.Add(installation);
				}
			}
			// Products with more sub-installers sort first. For example, counts of 2 and 0 give
			// -200000 plus the name comparison, so the count difference outweighs the name order,
			// which only decides ties.
			installed.Sort((InstallationProductInfo a, InstallationProductInfo b) => (a.SubInstallers.Count - b.SubInstallers.Count) * -100000 + a.ProductName.CompareTo(b.ProductName));
			foreach (InstallationProductInfo product in installed)
			{
				string version = product.Version;
				if (!string.IsNullOrEmpty(product.DistributionVersion))
				{
					// Adds the distribution version in parentheses, so "1.2" and "3.4" become "1.2
					// (3.4)".
					version = version + " (" + product.DistributionVersion + ")";
				}
				Applications.Add(new KeyValuePair<string, string>(product.ProductName, version));
			}
		}
	}
}

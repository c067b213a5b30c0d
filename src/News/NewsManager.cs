/*
 * Fetches a news XML document from the location in the newsLocation app setting and deserializes
 * it into News_ViewModel; any failure yields null instead of an exception. Each NewsItem then
 * decides on its own whether it is shown, by product version and stop date, and ShowNews is true
 * when at least one item passes.
 */
using LaunchPortal.ViewModels;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using UnifiedTools_CS;

namespace LaunchPortal.News {
    public class NewsManager 	{
		public static News_ViewModel UpdateNews() {
			try {
				string newsLocation = ConfigurationManager.AppSettings.Get("newsLocation");

				string xmlStr = DownloadString(newsLocation);
				// DownloadString reports every failure, including a missing setting, as an empty
				// string, so this check also covers unreachable or unreadable sources.
				if (xmlStr == "") {
					return null;
				}
                XmlSerializer ser = new XmlSerializer(typeof(News_ViewModel));
                return ser.Deserialize(new StringReader(xmlStr)) as News_ViewModel;
            } catch (Exception) {
            }
			return null;
		}

		static string DownloadString(string URL) {
			try {
				// Appends a random query such as "?4821" to an HTTP address that has none, so
				// repeated calls request different URLs; addresses that already carry a query, and
				// non-HTTP locations such as files, are left unchanged.
				if (URL.ToLower().StartsWith("http") && !URL.Contains("?")) {
					Random rnd = new Random();
					URL = URL + "?" + rnd.Next(65535);
                }

				WebRequest req = WebRequest.Create(Uri.EscapeUriString(URL));
				// The request and, for HTTP, each read of the response stream are limited to 1000
				// ms; a timeout throws and ends in the empty-string result.
				req.Timeout = 1000;
				req.Headers.Add("Accept-Encoding", "gzip, deflate");
				if (req is HttpWebRequest httpReq) {
					httpReq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
				}

				using WebResponse resp = req.GetResponse();
				if (URL.ToLower().StartsWith("http")) {
					resp.GetResponseStream().ReadTimeout = 1000;
                }

				int bytesRead = 1;
				byte[] buf = new byte[500000];
				string ret = "";
				// Reads until the stream ends and decodes the bytes once, so a multibyte UTF-8
				// character split across two reads stays whole.
				var bytes = new MemoryStream();
				while (bytesRead > 0) {
					bytesRead = resp.GetResponseStream().Read(buf, 0, 500000);
					bytes.Write(buf, 0, bytesRead);
                }
				ret = Encoding.UTF8.GetString(bytes.ToArray());
				resp.Close();
				return ret;

			} catch (Exception) {
				return "";
            }
		}
	}

	[Serializable]
	[XmlRoot("News")]
	public class News_ViewModel {
		[XmlIgnore]
		public bool ShowNews {
			get {
				if (NewsItems == null || NewsItems.Count == 0) {
					return false;
				}

				foreach (NewsItem item in NewsItems) {
					if (item.IsValid)
						return true;
                }
				return false;
			}
		}

		public List<NewsItem> NewsItems { get; set; }
	}

	[Serializable]
	public class NewsItem {
		public NewsItem() {
			Severity = NewsSeverity.Default;
		}

		public string Text { set; get; }
		public List<SpecificProductVersion> VisibleForProducts { set; get; } //Only show this item if the current app runs with one of these product versions
		public string StopDate { get; set; } //Don't show this item anymore after this date (yyyy-MM-dd)
		public NewsSeverity Severity { get; set; }


		[XmlIgnore]
		public bool IsValid {
			get {
				//IsVisibleForProduct
				if (VisibleForProducts != null && VisibleForProducts.Count > 0) {
					bool visible = false;
					foreach (SpecificProductVersion item in VisibleForProducts) {
						if (item.IsValid()) {
							visible = true;
							break;
						}
					}
					if (!visible) { return false; }
				}


				//Stop date
				DateTime stopDate = DateTime.MaxValue;
				try {
					// A missing or badly formatted StopDate fails the parse and leaves the item
					// visible. A parsed date counts from its midnight, so the item is already
					// hidden on the stop date itself.
					if (DateTime.TryParseExact(StopDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out stopDate)) {
						if (DateTime.Now > stopDate) { return false; }
					}
				} catch (Exception ex) {
					Log.Error(ex.ToString());
                }

				return true;
			}
		}
	}
}

using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using LaunchPortal.ViewModels;
using UnifiedTools;

namespace LaunchPortal.Helpers {
    public static class BitmapConversion {
		public static BitmapSource GetImage(string IconName) {
			if (IconName == null || IconName == "") {
				return null;
			}

			// Lookup order is embedded resource, then the name as a path, then the listed folders;
			// the first hit wins.
			Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LaunchPortal.Resources." + IconName);

			if (stream == null && File.Exists(IconName)) {
				stream = File.OpenRead(IconName);
            }

			if(stream == null) {
				//Decorations might be found in other local locations
				List<string> list = new List<string> {
					Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName),
					Path.GetDirectoryName(Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName),@"..\")),
					Constants.TmpPath,
                    FolderPathEditor_ViewModel.FileLocationManager.GetPath(FileLocationEnum.AppData, true)
                };
				foreach (string item in list) {
					string imageFilePath = Path.Combine(item, IconName);
					if (File.Exists(imageFilePath)) {
						stream = File.OpenRead(imageFilePath);
						break;
                    }
                }
			}

			if (stream == null) {
				return null;
			}
			
			// The decoded image is copied to a frozen WPF bitmap, so the source stream and the
			// decoded image are released.
			using (stream)
			using (var bitmap = (Bitmap)Image.FromStream(stream)) {
				return bitmap.ToWpfBitmap();
			}
		}

		public static Bitmap ToWinFormsBitmap(this BitmapSource bitmapsource) {
			using (MemoryStream outStream = new MemoryStream()) {
				BmpBitmapEncoder enc = new BmpBitmapEncoder();
				enc.Frames.Add(BitmapFrame.Create(bitmapsource));
				enc.Save(outStream);

				// The copy detaches the result from outStream, which GDI+ would otherwise need
				// kept open.
				using (Bitmap bitmap = new Bitmap(outStream)) {
					return new Bitmap(bitmap);
				}
			}
		}

		public static BitmapSource ToWpfBitmap(this Bitmap bitmap) {
			using (MemoryStream stream = new MemoryStream()) {
				bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
				stream.Position = 0;
				var result = new BitmapImage();
				result.BeginInit();
				// According to MSDN, "The default OnDemand cache option retains access to the stream until the image is needed."
				// Force the bitmap to load right now so we can dispose the stream.
				result.CacheOption = BitmapCacheOption.OnLoad;
				// With OnLoad the pixels are read during EndInit, so disposing the stream
				// afterward is allowed.
				result.StreamSource = stream;
				result.EndInit();
				// Frozen so the image can be used from threads other than the creating one.
				result.Freeze();
				return result;
			}
		}
	}
}

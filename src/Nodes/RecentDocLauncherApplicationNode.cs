namespace LaunchPortal.Nodes
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;
    using IWshRuntimeLibrary;
    using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
    using LaunchPortal.Helpers;
    using static LaunchPortal.ViewModels.FolderPathEditor_ViewModel;

    /// <summary>
    /// Tile that lists up to five recently opened documents whose extension appears in
    /// ApplicationNodeTypeData, rebuilt from the user's Recent folder at most every 30 seconds.
    /// </summary>
    public class RecentDocLauncherApplicationNode : ApplicationNode
    {
        private bool ticking = false;
        protected Dictionary<String, String> docs = new Dictionary<String, String>();
        private DateTime _lastCheck = DateTime.MinValue;
        protected ObservableCollection<KeyValuePair<String, String>> _Links = new ObservableCollection<KeyValuePair<String, String>>();

        public RecentDocLauncherApplicationNode(NodeData nd, LaunchPortal.IApplicationHandler handler, LleapEventHubHandlerService lleapEventHubHandlerService) : base(nd, handler, lleapEventHubHandlerService)
        {
            // The first refresh runs from a separate thread that marshals Tick back onto the UI
            // dispatcher, so constructing the tile does not wait on it.
            System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(FirstTick));
            t.Start();
        }

        private void FirstTick(object o)
        {
            // When no WPF application exists there is no dispatcher to run on, so the first
            // refresh is skipped.
            if (Application.Current != null)
            { 
                Application.Current.Dispatcher.Invoke(Tick);
            }
        }

        public override void Tick()
        {
            base.Tick();
            // The Recent folder scan and shortcut resolving run on the thread pool to keep the UI
            // thread responsive.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(DoThreadedTick));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void DoThreadedTick(object o)
        {
            // Ticks within 30 seconds of the last completed scan return at once; _lastCheck is
            // only set once a scan actually starts. Queued ticks run one at a time.
            if (DateTime.Now - _lastCheck < new TimeSpan(0, 0, 30))
            {
                // This method is pretty expensive for no real benefits. Hence this artificial wait will improve LSH's overall performance
                return;
            }

            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                var isMinimized = false;

                // WindowState may only be read on the UI thread, so the check is made through the
                // dispatcher and copied into a local.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (Application.Current.MainWindow != null && Application.Current.MainWindow.WindowState == WindowState.Minimized)
                    {
                        isMinimized = true;
                    }
                });

                if (isMinimized)
                {
                    // no need to update the UI if the user cant see/observe it
                    return;
                }
            }

            _lastCheck = DateTime.Now;

            WshShell lWshShell = new WshShell();
            
            //Clearing array in case last tick didn't complete
            docs.Clear();
            
            try
            {
                if (ticking)
                    return;

                ticking = true;
                
                String path = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
                
                DirectoryInfo di = new DirectoryInfo(path);
                // Only entries accessed within the last 14 days count, sorted oldest first so that
                // Reverse yields newest first.
                var files = di.GetFiles().Where(f => DateTime.Now - f.LastAccessTime < new TimeSpan(14, 0, 0, 0)).OrderBy(f => f.LastAccessTime);

                // Above 1000 matches, only the 1000 newest are kept, cutting down the number of
                // shortcuts resolved below.
                if (files.Count() > 1000)
                {
                    // this can be an expensive operation
                    var newFiles = new List<FileInfo>();
                    foreach (var file in files.Reverse())
                    {
                        newFiles.Add(file);
                        if (newFiles.Count >= 1000)
                        {
                            break;
                        }
                    }
                    files = newFiles.ToArray().OrderBy(f => f.LastAccessTime);
                }

                var newLinks = new ObservableCollection<KeyValuePair<string, string>>();
                foreach (FileInfo file in files.Reverse())
                {
                    try
                    {
                        String filePath = file.FullName;
                        // Recent folder entries are usually shortcuts; the shortcut target, not
                        // the .lnk file, decides extension, name and existence.
                        if (Path.GetExtension(file.FullName).ToLower().Equals(".lnk"))
                        {
                            filePath = ((IWshShortcut)lWshShell.CreateShortcut(file.FullName)).TargetPath;
                        }

                        //Only accept files for App
#pragma warning disable RCS1173 // Use coalesce expression instead of 'if'.
                        var extension = Path.GetExtension(filePath);
#pragma warning restore RCS1173 // Use coalesce expression instead of 'if'.
                        // Contains is a substring test on ApplicationNodeTypeData, so an extension
                        // that appears anywhere in that string is accepted.
                        if (extension != "" && NodeData.ApplicationNodeTypeData.Contains(extension) == true)
                        {
                            var fileName = Path.GetFileNameWithoutExtension(filePath);
                            //Only accept new files ( first is newest since enumerated in reversed order )
                            if (!docs.ContainsKey(fileName) && System.IO.File.Exists(filePath) && Path.GetDirectoryName(filePath) != Path.Combine(FileLocationManager.GetPathWithoutCategory(UnifiedTools.FileLocationEnum.SimSettingsPath, true, true), "AutoSave"))
                            {
                                docs[fileName] = filePath;
                                newLinks.Add(new KeyValuePair<string, string>(fileName, filePath));
                            }
                            // The list is capped at five entries, counted only after an entry is
                            // added.
                            if (newLinks.Count >= 5)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one entry, such as a broken shortcut, is logged and the
                        // loop goes on with the next file.
                        Log.Error(e.ToString());
                    }
                }
                if (Application.Current != null)
                { 
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The collection is replaced whole on the UI thread rather than edited in
                        // place, and every property that depends on the link count is raised so
                        // the view rebinds.
                        _Links = newLinks;
                        OnPropertyChanged("Width");
                        OnPropertyChanged("Height");
                        OnPropertyChanged("Links");
                        OnPropertyChanged("LinkVisibility");
                        OnPropertyChanged("Image");
                        OnPropertyChanged("ImageHovered");
                    });
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
            // Reached on the early return too, because that return sits inside the try.
            ticking = false;
        }

        public override string LinkHeader
        {
            get
            {
                return Properties.Resources.RecentFilesHeader;
            }
        }

        public override ObservableCollection<KeyValuePair<String, String>> Links
        {
            get
            {
                return _Links;
            }
        }

        public override ImageSource ImageHovered
        {
            get
            {
                // With no recent documents the tile shows a "NoLinks"-prefixed image, first from
                // embedded resources and then from a file beside the working directory; null if
                // neither exists.
                if (Links.Count > 0)
                {
                    return base.ImageHovered;
                }
                else
                {
                    var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("LaunchPortal.Resources.NoLinks" + NodeData.Image);
                    if (stream == null && System.IO.File.Exists("NoLinks" + NodeData.Image))
                    {
                        stream = System.IO.File.OpenRead("NoLinks" + NodeData.Image);
                    }
                    if (stream != null)
                    {
                        using (stream)
                        using (var bitmap = System.Drawing.Image.FromStream(stream) as System.Drawing.Bitmap)
                        {
                            return BitmapConversion.ToWpfBitmap(bitmap);
                        }
                    }
                    return null;
                }
            }
        }

        public override ImageSource Image
        {
            get
            {
                if (Links.Count > 0)
                {
                    return base.Image;
                }
                else
                {
                    var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("LaunchPortal.Resources.NoLinks" + NodeData.Image);
                    if (stream == null && System.IO.File.Exists("NoLinks" + NodeData.Image))
                    {
                        stream = System.IO.File.OpenRead("NoLinks" + NodeData.Image);
                    }
                    if (stream != null)
                    {
                        using (stream)
                        using (var bitmap = System.Drawing.Image.FromStream(stream) as System.Drawing.Bitmap)
                        {
                            return BitmapConversion.ToWpfBitmap(bitmap);
                        }
                    }
                    return null;
                }
            }
        }
    }
}

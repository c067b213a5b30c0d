/*
 * Runs a step-by-step product installation wizard over a list of products that is discovered in
 * the background when the view model is constructed. The MDTStep value moves through Intro,
 * Selection, WebVersionAvailable, Downloading, PrepareToInstall, Installing and InstallationDone.
 * The Back and Next commands move it from step to step, and ProductDownloadFinished and the
 * install callback also advance it. The hosting window supplies the action delegates, which start,
 * abort, clear or install downloads and close the window. In return, the host reports progress
 * through ProductDownloadFinished and SetDownloadStatus. AvailableProducts, SelectedProduct and
 * DownloadingProducts are the state shared between the commands, the per-product callbacks and the
 * host calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LaunchPortal.Properties;
using Updater;
using Environment = System.Environment;
using Thread = System.Threading.Thread;
using Application = System.Windows.Application;
using ThreadPool = System.Threading.ThreadPool;
using UnifiedTools_CS;

namespace LaunchPortal.ViewModels
{
    public class ProductsInstallation_ViewModel : Editor_ViewModel
    {
        /// <summary>
        /// Starts at NoMDT, the enum's first value, until AutoShown sets Intro; in NoMDT the Back
        /// and Next commands match no case that acts.
        /// </summary>
        private MDTStepEnum _mdtStep;
        private ProductInstaller_ViewModel _selectedProduct;
        private AutoUpdate_ViewModel _downloadingSelectedProduct;
        /// <summary>
        /// Set by the WebVersionAvailable step's choice. If both this and _mdtInstallLocalVersion
        /// are true, the download branch wins because the Next command checks it first.
        /// </summary>
        private bool _mdtDownloadWebVersion;
        private bool _mdtInstallLocalVersion;

        public System.Action<ProductInstaller_ViewModel> AbortDownloadAction;
        /// <summary>
        /// Unlike the other delegates, this one returns the host's download entry. It may return
        /// null until the host has registered the download, so SetAvailableProductCallbacks retries
        /// it for the selected product.
        /// </summary>
        public ProductInstaller_ViewModel.AddDownloadActionDelegate AddDownloadAction;
        public System.Action<ProductInstaller_ViewModel> InstallAction;
        /// <summary>
        /// Invoked only from the InstallationDone step of the Next command, and only when it is
        /// set.
        /// </summary>
        public System.Action CloseWindowAction;
        public System.Action<ProductInstaller_ViewModel> ClearDownloadAction;

        /// <summary>
        /// Declaration order follows the wizard's forward path; NoMDT is the default value before
        /// the wizard is shown.
        /// </summary>
        public enum MDTStepEnum
        {
            NoMDT,
            Intro,
            Selection,
            WebVersionAvailable,
            Downloading,
            PrepareToInstall,
            Installing,
            InstallationDone,
        }

        public MDTStepEnum MDTStep
        {
            get
            {
                return _mdtStep;
            }

            set
            {
                // The button visibility and the Next text are all derived from the step, so each
                // of them is re-notified here too; bindings to them would otherwise keep stale
                // values.
                _mdtStep = value;
                OnPropertyChanged(() => MDTStep);
                OnPropertyChanged(() => MDTShowBackButton);
                OnPropertyChanged(() => MDTShowNextButton);
                OnPropertyChanged(() => MDTNextButtonText);
            }
        }

        public bool MDTShowBackButton
        {
            get
            {
                // Back is hidden on the first step and on the steps where going back is no longer
                // possible. In NoMDT it reports visible, but the Back command ignores that step.
                return MDTStep != MDTStepEnum.Intro && MDTStep != MDTStepEnum.Installing && MDTStep != MDTStepEnum.InstallationDone;
            }
        }
        public bool MDTShowNextButton
        {
            get
            {
                // These two steps finish through callbacks (ProductDownloadFinished or the queued
                // install), not through user clicks, so Next is hidden while they run.
                return MDTStep != MDTStepEnum.Downloading && MDTStep != MDTStepEnum.Installing;
            }
        }


        public ProductInstaller_ViewModel SelectedProduct
        {
            get
            {
                return _selectedProduct;
            }

            set
            {
                _selectedProduct = value;                
                OnPropertyChanged(() => SelectedProduct);
            }
        }

        /// <summary>
        /// Reports null whenever no product is selected, even if a download view model is still
        /// stored in the field.
        /// </summary>
        public AutoUpdate_ViewModel DownloadingSelectedProduct
        {
            get {
                if (_selectedProduct == null)
                    return null;

                return _downloadingSelectedProduct;
            }
            set
            {
                _downloadingSelectedProduct = value;
                OnPropertyChanged(() => DownloadingSelectedProduct);
            }
        }


        public bool MDTDownloadWebVersion
        {
            get
            {
                return _mdtDownloadWebVersion;
            }

            set
            {
                _mdtDownloadWebVersion = value;
                OnPropertyChanged(() => MDTDownloadWebVersion);
            }
        }

        public bool MDTInstallLocalVersion
        {
            get
            {
                return _mdtInstallLocalVersion;
            }

            set
            {
                _mdtInstallLocalVersion = value;
                OnPropertyChanged(() => MDTInstallLocalVersion);
            }
        }

        public ICommand MDTBackButtonCommand
        {
            get
            {
                // A new Command is built on every get, and it can always execute. Steps without a
                // case (NoMDT, Intro, Installing, InstallationDone) do nothing.
                return new Command(() => true, (x) =>
                {
                    switch (MDTStep)
                    {
                        case MDTStepEnum.Selection:
                            MDTStep = MDTStepEnum.Intro;
                            break;
                        case MDTStepEnum.WebVersionAvailable:
                            MDTStep = MDTStepEnum.Selection;
                            break;
                        case MDTStepEnum.PrepareToInstall:
                            MDTStep = MDTStepEnum.Selection;
                            break;
                        // Going back from Downloading returns to the download choice and asks the
                        // host to abort the selected product's download.
                        case MDTStepEnum.Downloading:
                            MDTStep = MDTStepEnum.WebVersionAvailable;
                            if (SelectedProduct != null)
                            {
                                AbortDownloadAction(SelectedProduct);
                            }
                            break;
                    }
                });
            }
        }


        public ICommand MDTNextButtonCommand
        {
            get
            {
                return new Command(() => true, (x) =>
                {
                    switch (MDTStep) {
                        // The refresh runs synchronously on the UI thread, so the wait cursor is
                        // shown around it and reset before the step changes.
                        case MDTStepEnum.Intro:
                            Mouse.OverrideCursor = Cursors.Wait;
                            UpdateAvailableUpdates();
                            Mouse.OverrideCursor = null;
                            MDTStep = MDTStepEnum.Selection;
                            break;

                        case MDTStepEnum.Selection:
                            // Cleared first, so that a stale selection from an earlier pass cannot
                            // satisfy the null check below.
                            SelectedProduct = null;
                            // Takes the first product in list order that is marked for install;
                            // later marked products are ignored. For example, if the second and
                            // fourth products are marked, only the second is used. A product that
                            // allows download goes to the web-version choice; any other goes
                            // straight to PrepareToInstall.
                            foreach(ProductInstaller_ViewModel product in AvailableProducts.Products)
                            {
                                if (product.IsSelectedForInstall)
                                {
                                    SelectedProduct = product;

                                    if (product.AllowDownload) {
                                        MDTStep = MDTStepEnum.WebVersionAvailable;
                                    } else {
                                        MDTStep = MDTStepEnum.PrepareToInstall;                                        
                                    }
                                    break;
                                }
                            }
                            if (SelectedProduct == null)
                            {
                                MessageBox.Show(Resources.Warning_MustSelectProduct);
                            }
                            break;

                        case MDTStepEnum.WebVersionAvailable:
                            // At least one option must be chosen; the warning leaves the step
                            // unchanged.
                            if (!MDTDownloadWebVersion && !MDTInstallLocalVersion)
                            {
                                MessageBox.Show(Resources.Warning_MustSelectDownloadOrInstallLocal);
                            } else if (MDTDownloadWebVersion)
                            {
                                MDTStep = MDTStepEnum.Downloading;
                                // The step is already Downloading, so Next is hidden. The short
                                // sleep on a pool thread lets that state render before the
                                // product's download command runs back on the UI thread.
                                // ProductDownloadFinished later moves the wizard on to
                                // PrepareToInstall.
                                ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback((o) => {
                                    System.Threading.Thread.Sleep(100);

                                    Application.Current.Dispatcher.Invoke(delegate
                                    {
                                        SelectedProduct.ClickDownloadCommand.Execute(null);
                                    });
                                }));
                            } else if (MDTInstallLocalVersion) {

                                // Installing the local copy first has the host clear any download
                                // entry for this product.
                                ClearDownloadAction?.Invoke(SelectedProduct);

                                MDTStep = MDTStepEnum.PrepareToInstall;
                            }
                            break;

                        case MDTStepEnum.PrepareToInstall:
                            // Setting Installing before queuing hides both buttons. The 500 ms
                            // delay gives the UI time to show that state before the install
                            // command runs on the dispatcher thread.
                            MDTStep = MDTStepEnum.Installing;

                            ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback((o) => {
                                System.Threading.Thread.Sleep(500);

                                Application.Current.Dispatcher.Invoke(delegate
                                {
                                    SelectedProduct.ClickInstallCommand.Execute(null);
                                    // The allow flags are refreshed after the install so that the
                                    // check below reflects the new installed state.
                                    SelectedProduct.SetAllowStatus();
                                    // Returns to PrepareToInstall so the user can try again when
                                    // the product still reports as installable or the result is
                                    // anything other than 0 or 3010. For example, a result of 1603
                                    // goes back to PrepareToInstall, while a result of 0 with
                                    // AllowInstall false continues to the cleanup and
                                    // InstallationDone.
                                    if(SelectedProduct.AllowInstall || (SelectedProduct.LastInstallationResult != 0 && SelectedProduct.LastInstallationResult != 3010))
                                    {
                                        MDTStep = MDTStepEnum.PrepareToInstall;
                                    } else {
                                        if (SelectedProduct != null)
                                        {
                                            // Removing the stored procedure file means a later
                                            // AutoShown will not find a procedure to resume for
                                            // this product.
                                            string storedProcedureFile = Updater.InstallationProcedureRunner.GetStoredProcedureFile();
                                            if (File.Exists(storedProcedureFile))
                                            {
                                                File.Delete(storedProcedureFile);
                                            }

                                            // Clears the shared installers folder under the common
                                            // application data path. Each file and each subfolder
                                            // is deleted inside its own try, so one locked item
                                            // does not stop the rest; failures are only logged.
                                            string destinationFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrevel Medical", "Installers");
                                            if(Directory.Exists(destinationFolder))
                                            {
                                                System.IO.DirectoryInfo installersFolder = new System.IO.DirectoryInfo(destinationFolder);
                                                try
                                                {
                                                    // first try to delete all files
                                                    foreach (System.IO.FileInfo file in installersFolder.GetFiles())
                                                    {
                                                        try
                                                        {
                                                            file.Delete();
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            Log.Error(ex, "Exception");
                                                        }
                                                    }
                                                }
                                                catch(Exception ex)
                                                {
                                                    Log.Error(ex, "Exception");
                                                }

                                                try
                                                {
                                                    // then try to delete all sub directories
                                                    foreach (System.IO.DirectoryInfo subDirectory in installersFolder.GetDirectories())
                                                    {
                                                        try
                                                        {
                                                            subDirectory.Delete(true);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            Log.Error(ex, "Exception");
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.Error(ex, "Exception");
                                                }
                                            }
                                        }
                                        // A product without post-install text gets the default
                                        // resource text. The dotted-path notification targets
                                        // bindings on the nested Definition property.
                                        if (SelectedProduct != null && string.IsNullOrEmpty(SelectedProduct.PostInstallText))
                                        {
                                            SelectedProduct.Definition.PostInstallText = Resources.Default_PostInstall_Text;
                                            OnPropertyChanged(() => SelectedProduct);
                                            OnPropertyChanged("SelectedProduct.Definition.PostInstallText");
                                        }
                                        // if reboot required, but no post install info, set the post install to restart
                                        if (SelectedProduct != null && SelectedProduct.PostInstallAction == PostInstallActionEnum.DoNothing && SelectedProduct.LastInstallationResult == 3010)
                                        {
                                            SelectedProduct.Definition.PostInstallAction = PostInstallActionEnum.RestartComputer;
                                        }
                                        // Only reached on a finished result (0 or 3010) once the
                                        // product no longer allows install; Next now reads Done.
                                        MDTStep = MDTStepEnum.InstallationDone;
                                    }
                                });
                            }));
                            break;

                        // Done closes the window through the host, when the host has set the close
                        // delegate.
                        case MDTStepEnum.InstallationDone:
                            if (CloseWindowAction != null)
                            {
                                CloseWindowAction();
                            }
                            break;

                        // Listed so that Next does nothing while a callback is still expected; the
                        // button is also hidden in these steps.
                        case MDTStepEnum.Downloading:
                        case MDTStepEnum.Installing:
                            break;

                    }
                });
            }
        }

        /// <summary>
        /// Next reads Apply just before installing and Done at the end; every other step uses the
        /// plain Next text.
        /// </summary>
        public String MDTNextButtonText
        {
            get
            {
                switch (MDTStep)
                {
                    case MDTStepEnum.PrepareToInstall:
                        return Resources.ButtonText_Apply;
                    case MDTStepEnum.InstallationDone:
                        return Resources.ButtonText_Done;
                    default:
                        return Resources.ButtonText_Next;
                }

            }
        }


        public ProductInstallers AvailableProducts { get; set; }
        /// <summary>
        /// Always the opposite of ShowAvailableProducts, so exactly one of the two panels is
        /// visible.
        /// </summary>
        public bool ShowNoAvailableProducts
        {
            get
            {
                return !ShowAvailableProducts;
            }
        }

        /// <summary>
        /// True only when at least one product is not hidden. For example, three products that are
        /// all hidden give false, and so does a null or empty list.
        /// </summary>
        public bool ShowAvailableProducts
        {
            get
            {
                if(AvailableProducts == null || AvailableProducts.Products.Count == 0)
                {
                    return false;
                }

                int allowedCounter = 0;
                foreach(ProductInstaller_ViewModel product in AvailableProducts.Products)
                {
                    if (!product.IsHidden)
                    {
                        allowedCounter++;
                    }
                }

                return allowedCounter > 0;
            }
        }


        /// <summary>
        /// Returns a constant false.
        /// </summary>
        public bool ShowNewProducts
        {
            get
            {
                return false;
            }
        }


        /// <summary>
        /// A plain auto-property, so changes are announced by explicit OnPropertyChanged calls, as
        /// in the constructor callback.
        /// </summary>
        public bool LookingForProducts { get; set; }

        /// <summary>
        /// Holds products whose download has been requested and not yet reported finished. The
        /// AddDownloadAction handler keeps it free of entries with a duplicate Name.
        /// </summary>
        public List<ProductInstaller_ViewModel> DownloadingProducts { get; set; } = new List<ProductInstaller_ViewModel>();

        /// <summary>
        /// The window starts at 1280 by 700. The width is narrowed to the primary screen width when
        /// the screen is smaller; for example, a 1024-pixel-wide screen gives a Width of 1024. The
        /// height is not adjusted, and a failure to read the screen is logged and keeps the
        /// defaults.
        /// </summary>
        public ProductsInstallation_ViewModel() : base()
        {
            Name = Resources.ProductsInstallationTitle;
            Width = 1280;
            Height = 700;
            try
            {
                if (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width < Width)
                {
                    Width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
                }
            } catch(Exception ex)
            {
                Log.Error(ex, "Exception");
            }


            // Set before discovery is queued, so bindings show the searching state until the
            // callback clears it.
            LookingForProducts = true;

            // Product discovery runs on a pool thread because ProductInstallers(true) is built
            // there; AvailableProducts stays null until it completes, which AutoShown and
            // UpdateAvailableUpdates must allow for.
            ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback((o) => {

                // look for products to install
                AvailableProducts = new ProductInstallers(true);


                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(delegate
                {
                    try
                    {

                        // Callbacks are wired before the change notifications, so products shown
                        // by the bindings already forward their actions to the host.
                        SetAvailableProductCallbacks();

                        LookingForProducts = false;
                        OnPropertyChanged(() => LookingForProducts);
                        OnPropertyChanged(() => AvailableProducts);
                        OnPropertyChanged(() => ShowNewProducts);
                        OnPropertyChanged(() => ShowAvailableProducts);
                        OnPropertyChanged(() => ShowNoAvailableProducts);

                    }
                    catch (Exception)
                    {
                    }
                });
            }));
        }

        public override void Init(IApplicationHandler aHandler, string iconName)
        {
            base.Init(aHandler, iconName);
        }
        

        /// <summary>
        /// Sets the wizard to Intro. When a stored installation procedure names a product, it
        /// resumes that installation: it finds the product whose PatchName matches and that has an
        /// installation procedure, swaps in the stored procedure, and runs Next from
        /// PrepareToInstall, which starts the install. Exceptions are logged rather than thrown to
        /// the caller.
        /// </summary>
        public void AutoShown()
        {
            try
            {
                MDTStep = MDTStepEnum.Intro;

                string productName = Updater.InstallationProcedureRunner.GetStoredProcedureProduct();
                if (productName != null)
                {
                    Log.Info("Found stored procedure for " + productName);
                    int count = 0;
                    // Polls for background discovery to finish. The break fires once count exceeds
                    // 100, which is after 101 sleeps of 100 ms, so about 10 seconds.
                    while (AvailableProducts == null)
                    {
                        Thread.Sleep(100);
                        Log.Info("Waiting for available products");
                        count++;
                        if (count > 100)
                        {
                            break;
                        }
                    }
                    Log.Info("Check available products");
                    // Locks on the product list object while it is scanned.
                    lock(AvailableProducts)
                    {
                        foreach (ProductInstaller_ViewModel product in AvailableProducts.Products)
                        {
                            if(product != null)
                            {
                                if (product.Definition != null)
                                {
                                    Log.Info("Is this " + product.Definition.PatchName + " ?");
                                }
                                if (product.Definition != null && product.Definition.InstallationProcedure != null && product.Definition.PatchName.Equals(productName))
                                {
                                    Log.Info("Continuing installation of " + productName);
                                    product.Definition.InstallationProcedure = Updater.InstallationProcedureRunner.GetStoredProcedure();
                                    SelectedProduct = product;
                                    MDTStep = MDTStepEnum.PrepareToInstall;
                                    // The Next command sees PrepareToInstall and queues the
                                    // install, exactly as a user click on Apply would.
                                    MDTNextButtonCommand.Execute(null);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Called by the host when a download completes. It always drops the product from
        /// DownloadingProducts, but it only advances the wizard when the wizard is waiting in
        /// Downloading and the finished product is the selected one; other products' completions
        /// leave the step unchanged.
        /// </summary>
        public void ProductDownloadFinished(ProductInstaller_ViewModel product, AutoUpdate_ViewModel downloadViewmodel)
         {

            if (DownloadingProducts.Contains(product))
            {
                DownloadingProducts.Remove(product);
            }
            if (this.MDTStep == MDTStepEnum.Downloading && product == SelectedProduct)
            {
                DownloadingSelectedProduct = null;
                // do next step
                MDTStep = MDTStepEnum.PrepareToInstall;
            }

        }

        /// <summary>
        /// Does nothing until background discovery has set AvailableProducts. Otherwise it
        /// refreshes the list, rewires the per-product callbacks and re-notifies the dependent
        /// visibility properties.
        /// </summary>
        public void UpdateAvailableUpdates()
        {
            if(AvailableProducts != null)
            {
                AvailableProducts.UpdateAvailableUpdates(true);
                SetAvailableProductCallbacks();

                OnPropertyChanged(() => AvailableProducts);
                OnPropertyChanged(() => ShowAvailableProducts);
                OnPropertyChanged(() => ShowNoAvailableProducts);
            }
        }

        /// <summary>
        /// Connects each product's AddDownloadAction, InstallAction and AbortDownloadAction events
        /// to this view model's host delegates, so product-level actions reach the hosting window.
        /// </summary>
        private void SetAvailableProductCallbacks()
        {
            foreach (ProductInstaller_ViewModel product in AvailableProducts.Products)
            {

                product.AddDownloadAction += (product_param) =>
                {
                    bool alreadyDownloading = false;

                    // Duplicates are detected by Name, not by reference. A second request for a
                    // product with the same Name is not added again, but it is still passed to the
                    // host.
                    foreach (ProductInstaller_ViewModel downloadingProduct in DownloadingProducts)
                    {
                        if (downloadingProduct.Name.Equals(product_param.Name))
                        {
                            alreadyDownloading = true;
                            break;
                        }
                    }

                    if (!alreadyDownloading)
                    {
                        DownloadingProducts.Add(product_param);
                    }

                    AutoUpdate_ViewModel retVal = null;
                    if (this.AddDownloadAction != null)
                    {
                        retVal = this.AddDownloadAction(product_param);
                        // For the selected product only, the host is asked up to 20 more times,
                        // 100 ms apart (about 2 seconds), until it returns a download entry. The
                        // calling thread sleeps during these retries. Other products get one
                        // attempt.
                        if (product_param == SelectedProduct)
                        {
                            // wait for the download to be added by the parent control
                            for (int i = 0; i < 20 && retVal == null; i++)
                            {
                                Thread.Sleep(100);
                                retVal = this.AddDownloadAction(product_param);
                            }
                            DownloadingSelectedProduct = retVal;
                        }
                    }

                    // Returns null when the host has no download delegate or has not produced an
                    // entry.
                    return retVal;
                };

                // Forwarded to the host only when the host has set its install delegate.
                product.InstallAction += (product_param) =>
                {
                    if (InstallAction != null)
                    {
                        InstallAction(product_param);
                    }
                };

                // The host abort runs first; then the download view is cleared if the aborted
                // product is the selected one.
                product.AbortDownloadAction += (product_param) =>
                {
                    if (AbortDownloadAction != null)
                    {
                        AbortDownloadAction(product_param);
                    }

                    if (SelectedProduct == product_param)
                    {
                        DownloadingSelectedProduct = null;
                    }
                };
            }
        }

        /// <summary>
        /// Called by the host with its download lists; it returns early until discovery has
        /// finished. For each product it refreshes the allow flags, then hides the product when any
        /// downloading or downloaded entry has a Title exactly equal to the product's Name. For
        /// example, a downloaded entry titled like a product's Name sets that product's AllowShow
        /// to false; a Title differing only in case does not.
        /// </summary>
        public void SetDownloadStatus(ObservableCollection<AutoUpdate_ViewModel> ignored, ObservableCollection<AutoUpdate_ViewModel> downloading, ObservableCollection<AutoUpdate_ViewModel> downloaded)
        {
            if (AvailableProducts == null)
                return;

            foreach(ProductInstaller_ViewModel product in AvailableProducts.Products)
            {
                product.SetAllowStatus();

                foreach(AutoUpdate_ViewModel downloadingProduct in downloading)
                {
                    if (downloadingProduct.Title.Equals(product.Name))
                    {
                        product.AllowShow = false;
                    }
                }

                foreach (AutoUpdate_ViewModel downloadedProduct in downloaded)
                {
                    if (downloadedProduct.Title.Equals(product.Name))
                    {
                        product.AllowShow = false;
                    }
                }
            }
            // One notification after the loop refreshes bindings for all products at once.
            OnPropertyChanged(() => AvailableProducts);
        }
    }
}

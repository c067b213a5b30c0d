using System.Windows.Controls;
using Lleap.Ui.Base.Bases.UserControls;
using LaunchPortal.ViewModels;
using LaunchPortal.AutoUpdate;
using UnifiedTools;
using UnifiedTools_CS;

namespace LaunchPortal.Views
{
    /// <summary>
    /// Interaction logic for UpdatesConfig.xaml
    /// </summary>
    public partial class UpdatesConfig : LleapBaseSpecialIotUserControl
    {        
        public UpdatesConfig()
        {
            InitializeComponent();
        }       

        private void PasswordBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // An empty box is skipped, so clearing it keeps the previous DeveloperLocation. The
            // view model only ever receives the encrypted value, never the typed text.
            if (this.DevLocation.Password != "")
                (this.DataContext as UpdatesConfig_ViewModel).DeveloperLocation = AutoUpdateURLHelper.Encrypt(this.DevLocation.Password); // set it again to update get the encrypted value. all setting are encrypted in the public property
            
        }

    }
}

using Lleap.Ui.Base.Bases.UserControls;

namespace LaunchPortal.Views
{
    /// <summary>
    /// Interaction logic for UpdatesEditor.xaml
    /// </summary>
    public partial class UpdatesEditor : LleapBaseSpecialIotUserControl
    {
        public UpdatesEditor()
        {
            // Wires every click here to LocalClickEventHandler; template-button clicks also bubble
            // to the TabItem's ButtonBase.Click handler.
            InitializeComponent();
        }
    }
}

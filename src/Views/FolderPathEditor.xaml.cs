/*
 * Code-behind for a XAML view; its constructor only builds the markup-declared content.
 */
using Lleap.Ui.Base.Bases.UserControls;

namespace LaunchPortal.Views
{
    /// <summary>
    /// Interaction logic for FolderPathEditor.xaml
    /// </summary>
    public partial class FolderPathEditor : LleapBaseSpecialIotUserControl
    {
        public FolderPathEditor()
        {
            // Loads the markup, so named elements exist only after this call.
            InitializeComponent();
        }
    }
}

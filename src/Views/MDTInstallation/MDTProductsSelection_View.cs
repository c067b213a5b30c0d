/*
 * Code-behind of the product-selection user control; its constructor only loads the matching
 * markup through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace LaunchPortal.Views.MDTInstallation
{
    /// <summary>
    /// Interaction logic for MDTProductsSelection_View.xaml
    /// </summary>
    public partial class MDTProductsSelection_View : UserControl
    {
        public MDTProductsSelection_View()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the albums user control; the constructor only loads the control's XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace brinorix.folders_and_albums
{
    public partial class albums_ctrl : UserControl
    {
        public albums_ctrl()
        {
            InitializeComponent();
        }
    }
}

/*
 * Dialog for editing an external device's settings. The window binds to a copy from edit_copy(),
 * so the original changes only when Apply is pressed. Cancel closes the window and discards the
 * copy.
 */
using common;
using global_sett = common.global_sett;
using System.Windows;
using System.Windows.Controls;

namespace brinorix.settings
{
    /// <summary>
    /// Interaction logic for edit_sync_device.xaml
    /// </summary>
    public partial class edit_sync_device : Window
    {
        public edit_sync_device(external_device_settings edit)
        {
            edit_ = edit;
            InitializeComponent();

            DataContext = edit.edit_copy();
        }

        private void apply_click(object sender, RoutedEventArgs e)
        {
            var edited_copy = this.DataContext as external_device_settings;

            // apply_edit pushes the copy's values onto the original object that was passed to the
            // constructor.
            edit_.apply_edit(edited_copy);

            // Flags the shared settings as changed.
            global_sett.sett.inst.needs_save = true;

            Close();
        }

        private void cancel_click ( object sender , RoutedEventArgs e )
        {
            Close();
        }

        external_device_settings edit_;
    }
}

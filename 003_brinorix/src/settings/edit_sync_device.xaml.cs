using common;
using global_sett = common.global_sett; // mended: global_sett.* did not resolve with only `using common;`
using System.Windows;
using System.Windows.Controls;

namespace brinorix.settings
{
    /// <summary>
    /// Interaction logic for edit_sync_device.xaml
    /// </summary>
    public partial class edit_sync_device : Window
    {
        /// <summary>
        /// The dialog edits a copy, so cancel or close leaves the passed settings untouched. Only
        /// apply writes back.
        /// </summary>
        public edit_sync_device(external_device_settings edit)
        {
            edit_ = edit;
            InitializeComponent();

            DataContext =
                new external_device_settings
                {
                    name = edit.name,
                    unique_id = edit.unique_id,
                    if_external_drive_smart_search = edit.if_external_drive_smart_search,
                    sync = edit.sync,
                    sync_all_albums = edit.sync_all_albums,
                    sync_camera = edit.sync_camera,
                    sync_via = edit.sync_via,
                    sync_whatsapp = edit.sync_whatsapp,
                    warn_me_if_device_is_locked = edit.warn_me_if_device_is_locked,
                };
        }

        private void apply_click(object sender, RoutedEventArgs e)
        {
            var m =  this.DataContext as external_device_settings;

            // name and unique_id are not copied back, because they identify the device and stay
            // read-only here.
            edit_.if_external_drive_smart_search = m.if_external_drive_smart_search;
            edit_.sync = m.sync;
            edit_.sync_all_albums = m.sync_all_albums;
            edit_.sync_camera = m.sync_camera;
            edit_.sync_via = m.sync_via;
            edit_.sync_whatsapp = m.sync_whatsapp;
            edit_.warn_me_if_device_is_locked = m.warn_me_if_device_is_locked;

            // Marks the global settings as dirty so that the change gets saved later.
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

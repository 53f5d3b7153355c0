/*
 * Switches between the folders and albums panels, each with its own view model as DataContext,
 * following showing_albums on the control's folders_and_albums_view_model. Leaving the albums
 * panel resets the album selection to entry 0, which puts the picture list back on the filtered
 * folder view. set_positioner gives the same picture_list_positioner to both child models and
 * watches the folders model. When promoting to an album finishes with a name, the new album is
 * selected and the albums panel shown. Dropped files go to the folders model and switch back to
 * the folders panel.
 */
using System.Windows;
using System.Windows.Controls;
using brinorix.picture;
using MaterialDesignThemes.Wpf;

namespace brinorix.folders_and_albums
{
    public partial class folders_and_albums_ctrl : UserControl
    {
        public folders_and_albums_ctrl()
        {
            InitializeComponent();
            // The DataContext comes from the XAML that InitializeComponent loads, and both this
            // call and the subscription need it.
            update_controls();
            (DataContext as folders_and_albums_view_model).PropertyChanged += (s, a) => { on_property_changed(a.PropertyName); };
        }

        private void on_property_changed(string property_name)
        {
            update_controls();
        }

        private void update_controls()
        {
            var vm = DataContext as folders_and_albums_view_model;

            folders.Visibility = vm.showing_albums ? Visibility.Collapsed : Visibility.Visible;
            albums.Visibility = vm.showing_albums ? Visibility.Visible : Visibility.Collapsed;

            var albums_model = albums.DataContext as albums_view_model;
            if (vm.showing_albums)
                albums_model.on_go_to_album_view();
            else
                albums_model.selected_album_index = 0;
        }

        private void albums_click(object sender, RoutedEventArgs e)
        {
            (DataContext as folders_and_albums_view_model).showing_albums = true;
            // Called directly because the setter raises nothing when the value is unchanged; when
            // it does change, the handler runs too.
            update_controls();
        }

        private void folders_click(object sender, RoutedEventArgs e)
        {
            (DataContext as folders_and_albums_view_model).showing_albums = false;
            update_controls();
        }

        public void set_positioner(picture_list_positioner positioner)
        {
            var folders_model = folders.DataContext as folders_view_model;
            var albums_model = albums.DataContext as albums_view_model;
            folders_model.set_positioner(positioner);
            albums_model.set_positioner(positioner);
            folders_model.PropertyChanged += (s, a) => { folders_property_changed(a.PropertyName); };
        }

        private void folders_property_changed(string property_name)
        {
            var parent_model = DataContext as folders_and_albums_view_model;
            var folders_model = folders.DataContext as folders_view_model;
            var albums_model = albums.DataContext as albums_view_model;
            if (property_name == "is_promoting_to_album")
            {
                // Promotion has finished once the flag falls back to false, and an empty name
                // means no album was made.
                if(!folders_model.is_promoting_to_album && folders_model.promote_album_name != "")
                {
                    albums_model.on_album_added();
                    parent_model.showing_albums = true;
                    update_controls();
                }
            }
        }

        public void on_drop_file(string file_or_folder)
        {
            (folders.DataContext as folders_view_model).on_drop_file(file_or_folder);
            (DataContext as folders_and_albums_view_model).showing_folders = true;
            update_controls();
        }
    }
}

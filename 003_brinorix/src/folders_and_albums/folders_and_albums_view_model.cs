/*
 * Holds two flags that always hold opposite values: setting one sets the other to its negation,
 * and the early return on an unchanged value ends the mutual calls. Setting showing_albums to true
 * stores it, sets showing_folders to false, and that setter's call back into showing_albums
 * returns at once.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using brinorix.Annotations;

namespace brinorix.folders_and_albums
{
    internal class folders_and_albums_view_model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool showing_albums_ = false;
        private bool showing_folders_ = true;

        public bool showing_albums
        {
            get => showing_albums_;
            set
            {
                if (showing_albums_ == value)
                    return;
                showing_albums_ = value;
                showing_folders = !value;
                // Events fire inner first: "showing_folders" is raised before "showing_albums".
                on_property_changed();
            }
        }

        public bool showing_folders
        {
            get => showing_folders_;
            set
            {
                if (showing_folders_ == value)
                    return;
                showing_folders_ = value;
                showing_albums = !value;
                on_property_changed();
            }
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void on_property_changed([CallerMemberName] string property_name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
        }
    }
}

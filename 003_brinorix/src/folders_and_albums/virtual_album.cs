/*
 * One entry of the album list, which either wraps an album or stands for the current folder view,
 * filtered or unfiltered, as chosen by the constructor flags. name is rebuilt from these flags and
 * from count, and a change of count raises notifications for both count and name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using common.album;
using brinorix.Annotations;

namespace brinorix.folders_and_albums
{
    internal class virtual_album : INotifyPropertyChanged
    {
        private album album_ = null;
        private bool show_all_pics_ = false;
        private bool show_pics_from_existing_filter_ = true;
        /// <summary>
        /// -1 until counts are set, so a new fixed entry reads "(-1)".
        /// </summary>
        private int count_ = -1;
        private string name_ = "";

        public virtual_album(album a, bool existing_filter, bool all_pics, int count = -1)
        {
            album_ = a;
            show_pics_from_existing_filter_ = existing_filter;
            show_all_pics_ = all_pics;
            count_ = count;
            // The name is set before anyone can subscribe, so no listener sees this first change.
            update_name();
        }

        // sure, this kind of sucks now we have to manually refetch the string
        // could do it more elegantly with a binding.. whatever
        private void update_name()
        {
            // An album's name shows the count of its valid files and ignores count; an entry with
            // no album and neither flag set is named "-".
            if (album_ != null)
                name = album_.name + " (" + album_.valid_files.Count + ")";
            else if (show_pics_from_existing_filter_)
                name = "Current Folder View (" + count_ + ")";
            else if(show_all_pics_)
                name = "Current Folder View Unfiltered (" + count_ + ")";
            else
                name = "-";
        }


        public event PropertyChangedEventHandler PropertyChanged;

        public string name
        {
            get => name_;
            set
            {
                if (name_ == value)
                    return;
                name_ = value;
                on_property_changed();
            }
        }

        /// <summary>
        /// Album entries get the album icon; both folder view entries get the list icon.
        /// </summary>
        public MaterialDesignThemes.Wpf.PackIconKind kind
        {
            get
            {
                if (album_ != null)
                    return MaterialDesignThemes.Wpf.PackIconKind.ImageAlbum;

                return MaterialDesignThemes.Wpf.PackIconKind.FormatListBulleted;
            }
        }

        public int count
        {
            get => count_;
            set
            {
                if (count_ == value)
                    return;
                count_ = value;
                on_property_changed();
                // Runs after count_ is stored, so the rebuilt name carries the new value.
                update_name();
            }
        }

        public album album => album_;

        public bool show_pics_from_existing_filter => show_pics_from_existing_filter_;

        /// <summary>
        /// Setting show_all_pics neither renames the entry nor raises PropertyChanged.
        /// </summary>
        public bool show_all_pics { get => show_all_pics_; set => show_all_pics_ = value; }

        [NotifyPropertyChangedInvocator]
        protected virtual void on_property_changed([CallerMemberName] string property_name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
        }
    }
}

/*
 * Keeps the list shown in the albums panel: two fixed entries at indices 0 and 1 for the current
 * folder view, filtered and unfiltered, followed by one entry per album in albums_list.inst,
 * rebuilt whenever that list raises "albums". Selecting an entry writes the album index back to
 * albums_list.inst, shifted down by 2 or -1 for a fixed entry, and asks the
 * picture_list_positioner to show that album or folder view. on_album_selected relies on the
 * positioner that set_positioner supplies. After each filter and sort pass, the positioner's
 * counts are written into the fixed entries.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using common.album;
using MaterialDesignThemes.Wpf;
using brinorix.Annotations;
using brinorix.picture;

namespace brinorix.folders_and_albums
{
    internal class albums_view_model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Set by set_positioner; both on_album_selected and the count handler call through it.
        /// </summary>
        private picture_list_positioner positioner_ = null;
        private ObservableCollection<virtual_album> albums_ = new ObservableCollection<virtual_album>();
        /// <summary>
        /// Index into albums: 0 is the filtered folder view, 1 the unfiltered one, and 2 and up map
        /// to albums_list.inst.albums[index - 2].
        /// </summary>
        private int selected_album_index_ = 0;

        public albums_view_model()
        {
            // Entry 0 has existing_filter set, so selecting it shows the current folder view with
            // its filter.
            albums_.Add(new virtual_album(null, true, false));
            // Entry 1 has all_pics set, so selecting it shows the current folder view unfiltered.
            albums_.Add(new virtual_album(null, false, true));
            albums_list.inst.PropertyChanged += (s, a) => {
                albums_property_changed(a.PropertyName);
            };
            // Albums loaded before this model existed raised "albums" with nobody listening.
            albums_property_changed("albums");

        }

        private void albums_property_changed(string property_name)
        {
            if(property_name == "albums")
            {
                // The two fixed entries stay; the albums after them are listed again.
                while (albums.Count > 2)
                    albums.RemoveAt(2);
                foreach (var a in albums_list.inst.albums)
                    albums.Add(new virtual_album(a, false, false));
                // A negative cur_album_index leaves the selection alone; a cur_album_index of 3
                // selects entry 5.
                if(albums_list.inst.cur_album_index >= 0)
                    selected_album_index = 2 + albums_list.inst.cur_album_index;
            }
        }

        public ObservableCollection<virtual_album> albums { get => albums_;
            set {
                albums_ = value;
                on_property_changed();
            }
        }

        /// <summary>
        /// True only for entries that wrap a real album, never for the two fixed entries.
        /// </summary>
        public bool has_album_selected { get => selected_album_index_ >= 2; }

        public int selected_album_index
        {
            get => selected_album_index_;
            set
            {
                if (selected_album_index_ == value)
                    return;
                selected_album_index_ = value;
                on_property_changed();
                // Index 4 stores album index 2, and index 0 or 1 stores -1; an unchanged value
                // returned early above, so reselecting an entry shows nothing again.
                albums_list.inst.cur_album_index = selected_album_index_ >= 2 ? selected_album_index_ - 2 : -1;
                on_album_selected();
            }
        }

        public void on_go_to_album_view()
        {

        }

        private void on_album_selected()
        {
            on_go_to_album_view();
            // A negative index means nothing is selected, so nothing is shown.
            if (selected_album_index_ < 0)
                return;
            virtual_album a = albums[selected_album_index_];
            // The album is checked first, then the filter flag, then all_pics; an entry with none
            // of them shows nothing.
            if (a.album != null)
                positioner_.show_album(a.album);
            else if (a.show_pics_from_existing_filter)
                positioner_.show_current_folder_view();
            else if (a.show_all_pics)
                positioner_.show_current_folder_view_unfiltered();
        }

        public void set_positioner(picture_list_positioner positioner)
        {
            positioner_ = positioner;
            // Counts are refreshed only once the positioner reports that a filter and sort pass
            // has completed.
            positioner_.PropertyChanged += (s, a) => {
                if (a.PropertyName == nameof(picture_list_positioner.reapply_filter_and_sort_complete))
                    update_counts(positioner_.pics.Count, positioner_.filter.all_item_count);
            };
        }

        /// <summary>
        /// After a pass of a folder view (not an album's), the entry shown counts the pictures the list
        /// shows and the unfiltered entry all the pictures of the checked folders. With no entry
        /// selected nothing is counted.
        /// </summary>
        public void update_counts(int shown_count, int all_count)
        {
            if (selected_album_index_ < 0 || selected_album_index_ >= 2)
                return;
            // With entry 0 selected, entry 0 gets shown_count; with entry 1 selected, entry 1 gets
            // shown_count and the next line replaces it with all_count.
            albums_[selected_album_index_].count = shown_count;
            albums_[1].count = all_count;
        }

        public void on_album_added()
        {
            var a = albums_list.inst.last_added;
            albums.Add(new virtual_album(a, false, false));
            // Selecting the new last entry passes its album index to albums_list.inst and shows
            // the album.
            selected_album_index = albums_.Count - 1;
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void on_property_changed([CallerMemberName] string property_name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
        }
    }
}

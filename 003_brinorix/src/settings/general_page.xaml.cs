/*
 * View model for the general settings page. The constructor copies values from the shared
 * global_sett.sett.inst into private fields, and the bound controls edit those copies. save writes
 * the copies back, so edits reach the shared settings only when save is called. The page's
 * UserControl holds no logic beyond loading its XAML.
 */
using common;
using global_sett = common.global_sett;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using common.util;

namespace brinorix.settings
{
    /// <summary>
    /// Interaction logic for general_page.xaml
    /// </summary>
    public partial class general_page : UserControl
    {
        public general_page()
        {
            InitializeComponent();
        }

    }

    class general_view_model : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The first six setters raise PropertyChanged on every assignment, even when the value is
        /// unchanged. The setters from auto_run_at_startup onward return early when the value is
        /// unchanged, so they raise nothing then.
        /// </summary>
        public bool show_rating_on_all_photos
        {
            get
            {
                return show_rating_on_all_photos_;
            }
            set
            {
                show_rating_on_all_photos_ = value;

                on_property_changed();
            }
        }

        public bool show_friendly_group_names
        {
            get
            {
                return show_friendly_group_names_;
            }
            set
            {
                show_friendly_group_names_ = value;

                on_property_changed();
            }
        }

        public bool auto_album_worthy
        {
            get
            {
                return auto_album_worthy_;
            }
            set
            {
                auto_album_worthy_ = value;

                on_property_changed();
            }
        }

        public bool show_hidden_photos
        {
            get
            {
                return show_hidden_photos_;
            }
            set
            {
                show_hidden_photos_ = value;

                on_property_changed();
            }
        }

        public bool confirm_hide
        {
            get
            {
                return confirm_hide_;
            }
            set
            {
                confirm_hide_ = value;

                on_property_changed();
            }
        }

        public bool confirm_del
        {
            get
            {
                return confirm_del_;
            }
            set
            {
                confirm_del_ = value;

                on_property_changed();
            }
        }

        public bool auto_run_at_startup
        {
            get
            {
                return auto_run_at_startup_;
            }
            set
            {
                if (value == auto_run_at_startup_)
                    return;

                auto_run_at_startup_ = value;

                on_property_changed();
            }
        }

        public global_sett.close_app_type close_app
        {
            get
            {
                return close_app_;
            }
            set
            {
                if (value == close_app_)
                    return;

                close_app_ = value;

                on_property_changed();
            }
        }

        /// <summary>
        /// Holds the timing enum as a plain int. The constructor casts the enum to an int, and save
        /// casts it back.
        /// </summary>
        public int recognize_auto_tags_timing
        {
            get
            {
                return recognize_auto_tags_timing_;
            }
            set
            {
                if (value == recognize_auto_tags_timing_)
                    return;

                recognize_auto_tags_timing_ = value;

                on_property_changed();
            }
        }

        /// <summary>
        /// Read from ms_store.is_on_ms_store rather than from the settings, and save never writes
        /// it back.
        /// </summary>
        public bool is_on_ms_store
        {
            get
            {
                return is_on_ms_store_;
            }
            set
            {
                if (value == is_on_ms_store_)
                    return;

                is_on_ms_store_ = value;

                on_property_changed();
            }
        }

        /// <summary>
        /// Three fixed labels for the timing choice. Because recognize_auto_tags_timing is a bare
        /// cast of the enum, a control that selects by position depends on this order matching the
        /// enum's numeric values.
        /// </summary>
        public IReadOnlyList<string> recognize_auto_tags_timing_list { get; } =
            new List<string>(){"Midnight to 7am" , "Always" , "Never" };

        bool show_rating_on_all_photos_;
        bool show_friendly_group_names_;
        bool auto_album_worthy_;
        bool show_hidden_photos_;
        bool confirm_hide_;
        bool confirm_del_;
        bool auto_run_at_startup_;
        int recognize_auto_tags_timing_;
        bool is_on_ms_store_;
        global_sett.close_app_type close_app_;

        /// <summary>
        /// Assigns through the properties, so each one raises PropertyChanged. Outside handlers
        /// cannot be attached before the constructor returns, so these first notifications have no
        /// external listener.
        /// </summary>
        public general_view_model()
        {
            is_on_ms_store = ms_store.is_on_ms_store;

            var s = global_sett.sett.inst;
        
            confirm_del = s.confirm_del;
            confirm_hide = s.confirm_hide;
            // Two names differ from the settings: show_friendly_group_names maps to
            // show_groupings, and auto_album_worthy maps to auto_favorite. save applies the same
            // mapping in reverse.
            show_friendly_group_names = s.show_groupings;
            show_hidden_photos = s.show_hidden_photos;
            show_rating_on_all_photos = s.show_rating_on_all_photos;
            auto_album_worthy = s.auto_favorite;
            auto_run_at_startup = s.auto_run_at_startup;
            recognize_auto_tags_timing = (int) s.recognize_auto_tags_timing;
            close_app = s.close_app;
        }

        /// <summary>
        /// Writes every field except is_on_ms_store back to global_sett.sett.inst, whether or not
        /// the user changed it.
        /// </summary>
        public void save()
        {
            global_sett.sett m = global_sett.sett.inst;

            m.confirm_del = confirm_del;
            m.confirm_hide = confirm_hide;
            m.show_groupings = show_friendly_group_names;
            m.show_hidden_photos = show_hidden_photos;
            m.show_rating_on_all_photos = show_rating_on_all_photos;
            m.auto_favorite = auto_album_worthy;
            m.auto_run_at_startup = auto_run_at_startup;
            // A C# enum cast does not check the range, so any int is stored as that enum type
            // unchanged.
            m.recognize_auto_tags_timing = (global_sett.recognize_auto_tags_timing_type) recognize_auto_tags_timing;
            m.close_app = close_app;
        }

        [global::common.Annotations.NotifyPropertyChangedInvocatorAttribute]
        protected virtual void on_property_changed ( [System.Runtime.CompilerServices.CallerMemberName] string property_name = null )
        {
            PropertyChanged?.Invoke( this , new System.ComponentModel.PropertyChangedEventArgs ( property_name ) );
        }
    }
}

/*
 * Exposes two bindable flags for the main window, is_loading and can_install_update_now; each
 * setter raises PropertyChanged, named by CallerMemberName, only when the value actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using brinorix.Annotations;

namespace brinorix.main
{
    public class main_view_model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts true, so anything bound shows loading until it is cleared.
        /// </summary>
        private bool is_loading_ = true;
        public bool is_loading
        {
            get => is_loading_;
            set
            {
                if (value == is_loading_)
                    return;
                is_loading_ = value;
                on_property_changed();
            }
        }

        /// <summary>
        /// Starts false until something sets it.
        /// </summary>
        private bool can_install_update_now_ = false;
        public bool can_install_update_now
        {
            get => can_install_update_now_;
            set
            {
                if (value == can_install_update_now_)
                    return;
                can_install_update_now_ = value;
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

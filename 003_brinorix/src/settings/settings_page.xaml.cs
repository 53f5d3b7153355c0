/*
 * Describes one entry of the settings navigation: a text label and a Material Design icon. Both
 * setters raise PropertyChanged on every assignment, even when the value is unchanged, so bound
 * controls always refresh.
 */
using common;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace brinorix.settings
{
    public class settings_item : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string text
        {
            get
            {
                return text_;
            }
            set
            {
                text_ = value;
                on_property_changed();
            }
        }

        public PackIconKind kind
        {
            get
            {
                return kind_;
            }
            set
            {
                kind_ = value;
                on_property_changed();
            }
        }

        string text_ = "";
        /// <summary>
        /// Until assigned, a new item shows empty text with the generic Settings icon.
        /// </summary>
        PackIconKind kind_ = PackIconKind.Settings;

        [global::common.Annotations.NotifyPropertyChangedInvocatorAttribute]
        protected virtual void on_property_changed([System.Runtime.CompilerServices.CallerMemberName] string property_name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
        }
    }
}

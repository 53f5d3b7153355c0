/*
 * Hosts the cloud settings page and a view model that so far has no properties. The view model
 * only implements change notification, so on_property_changed is the one member that can raise
 * PropertyChanged.
 */
using common;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using common.util;

namespace brinorix.settings
{
    /// <summary>
    /// Interaction logic for cloud_page.xaml
    /// </summary>
    public partial class cloud_page : UserControl
    {
        public cloud_page()
        {
            InitializeComponent();
        }
    }

    class cloud_view_model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills property_name with the calling member's name, so a property
        /// setter can call this with no argument.
        /// </summary>
        [global::common.Annotations.NotifyPropertyChangedInvocatorAttribute]
        protected virtual void on_property_changed ( [System.Runtime.CompilerServices.CallerMemberName] string property_name = null )
        {
            PropertyChanged?.Invoke( this , new PropertyChangedEventArgs ( property_name ) );
        }
    }
}

/*
 * Code-behind for the view that adds a Google Calendar timeline; it only loads its XAML layout.
 */
using ManicTime.GoogleCalendar;
using System.Windows;
using System.Windows.Controls;
using ManicTime.GoogleCalendar.ViewModels;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.WpfUtil.Bindings;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddGoogleCalendarTimelineView.xaml
    /// </summary>
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            // InitializeComponent builds the elements declared in the XAML, so named controls are
            // null until it runs.
            this.InitializeComponent();
        }
    }
}

using System;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        /// <summary>
        /// Called when the view changes data outside the timeline editor.
        /// </summary>
        public Action EventHandler { get; set; }

        /// <summary>
        /// Loads the XAML content, which defines an empty view.
        /// </summary>
        public AddOutlookCalendarSourceTimelineView()
        {
            this.InitializeComponent();
        }
    }
}

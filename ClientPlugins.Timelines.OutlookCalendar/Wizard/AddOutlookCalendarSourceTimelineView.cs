using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        private readonly List<OutlookCalendarModelItem> _items;

        /// <summary>
        /// Called when the view changes data outside the timeline editor.
        /// </summary>
        public Action EventHandler { get; set; }

        /// <summary>
        /// Loads the XAML content, a check box for each of the mail client's calendar folders.
        /// </summary>
        public AddOutlookCalendarSourceTimelineView()
        {
            this.InitializeComponent();
            _items = OutlookCalendarImporter.GetAllCalendarFolders()
                .Select(folder => new OutlookCalendarModelItem { OutlookCalendarFolder = folder })
                .ToList();
            _items.ForEach(item => item.PropertyChanged += (sender, args) => OnCalendarsChanged());
            CalendarList.ItemsSource = _items;
        }

        /// <summary>
        /// Writes the checked folders into the timeline being edited, which the host's page gives
        /// the view as its DataContext.
        /// </summary>
        private void OnCalendarsChanged()
        {
            ((OutlookCalendarTimeline)DataContext).OutlookCalendars = _items
                .Where(item => item.IsChecked)
                .Select(item => new OutlookCalendar { Name = item.OutlookCalendarFolder.Name, OutlookCalendarId = item.OutlookCalendarFolder.Id })
                .ToList();
            EventHandler();
        }
    }
}

/*
 * Represents one calendar as a row in the wizard's list, with its id, summary, description and
 * background brush, plus a checked flag that notifies bound views.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// A calendar in the wizard's list, with whether it is ticked.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public Brush BackgroundColor { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Setting the current value again returns early, so bindings hear only real
                // changes. Only IsChecked raises PropertyChanged, so later changes to the other
                // properties are not seen by bindings.
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }
    }
}

// Stand-in of the host program's WPF view and wizard types that the calendar plug-ins build on.
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Main.Views
{
    /// <summary>Base of the host's views.</summary>
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    /// <summary>A page of the host's wizard, bound to the wizard's shared state.</summary>
    public abstract class WizardModel<T> : INotifyPropertyChanged
    {
        private bool _isRefreshing;
        private bool _showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public T State { get; set; }
        public Window WindowHost { get; set; }
        public virtual bool CanFinish => !IsRefreshing;
        public virtual bool CanRefreshFields => !IsRefreshing;
        public abstract bool IsLastPage { get; }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set { _isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); }
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set { _showCancelButton = value; OnPropertyChanged(nameof(ShowCancelButton)); }
        }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<T> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Views
{
    /// <summary>What the timeline editor wizard works on: the edited timeline, and the timelines it adds or updates.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new();
        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);
        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    public static class ViewHelper
    {
        public static MessageButtons ShowMessage(Window owner, string message, string title, MessageButtons buttons)
        {
            MessageBox.Show(owner, message, title);
            return buttons;
        }

        public static void ShowError(Window owner, Exception error)
        {
            if (error != null)
                MessageBox.Show(owner, error.Message);
        }
    }
}

namespace Finkit.ManicTime.Common
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/timelines/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/timelines/add-google-timeline";
        public const string AuthenticationIssues = "help/timelines/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute) : ICommand
    {
        private bool _canExecute = true;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => _canExecute;
            set { _canExecute = value; CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
        }

        bool ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The host's translations; the host's texts are not here, so a key stands for its text.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

/*
 * Drives the wizard page that links a Google Calendar timeline. Authorize gets an OAuth credential
 * through GoogleCalendarService under timelineKey, then LoadCalendars fills CalendarList so the
 * user can tick calendars. When an existing timeline is edited, OnViewLoaded loads its calendars
 * with the timeline's own key and skips authorization. On finish, CanMoveToNextPage runs
 * CompleteAndClose on the UI thread, which writes the ticked calendar ids into a new or updated
 * timeline in the wizard state. Authorize and OnCancel share cancellationTokenSource while a
 * credential request is pending.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Info;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using Finkit.ManicTime.Shared.Checks;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel :
        WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        /// <summary>
        /// A fresh key per view model; the credential request and the calendar listing for a new
        /// timeline both use it, and CompleteAndClose stores it on the created timeline.
        /// </summary>
        private readonly string timelineKey = Guid.NewGuid().ToString();

        public DelegateCommand AuthorizeCommand { get; private set; }

        private string title;
        public string Title
        {
            get => title;
            set
            {
                if (title == value) return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        private bool connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value) return;
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // CanFinish is raised as well, so views bound to it re-read it whenever the status
                // area is shown or hidden.
                OnPropertyChanged(nameof(CanFinish));
            }
        }

        private Exception error;
        public Exception Error
        {
            get => error;
            set
            {
                if (error == value) return;
                error = value;
                // ConnectionSuccessful is derived from Error, so it is re-raised here; ShowError
                // runs on every change, including the reset to null at the start of Authorize.
                OnPropertyChanged(nameof(ConnectionSuccessful));
                ViewHelper.ShowError(WindowHost, error);
            }
        }

        private GoogleCalendarListItem[] calendarList;
        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value) return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        private bool calendarListVisible;
        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value) return;
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        private string connectionErrorHelpTopic;
        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value) return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        /// <summary>
        /// An edited timeline counts as connected without a new credential; a new one needs a
        /// credential. For example, a new timeline with no credential gives false even when Error
        /// is null.
        /// </summary>
        public bool ConnectionSuccessful => (State.EditedTimeline != null || userCredential != null) && Error == null;

        public AddGoogleCalendarTimelineViewModel(
            ITimelineFactory timelineFactory,
            GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;
            Name = Translation.Current[Strings.GoogleCalendar];
            Title = Translation.Current[Strings.GoogleCalendar];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(Authorize);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// async void, so load failures are caught here rather than left to escape to the caller.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            var isNewTimeline = State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[Strings.SomeGoogle] : State.EditedTimeline.DisplayName;
                try
                {
                    await LoadCalendars();
                }
                catch (Exception e)
                {
                    // A failed load reports through Error, as in Authorize.
                    Error = e;
                }
            }
            // Authorization is only offered for new timelines; an edited one has already loaded
            // its calendars under its stored key above.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Calendars are loaded even after a cancelled or failed credential request; a failure
        /// there replaces any earlier Error.
        /// </summary>
        private async void Authorize()
        {
            // A new attempt clears the error of an earlier one.
            Error = null;
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                // Kept in a field so OnCancel can cancel the pending request; the finally block
                // clears it, so OnCancel only acts while a request is running.
                cancellationTokenSource = new CancellationTokenSource();

                await GetUserCredentials(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                userCredential = null;
                Error = ex;
            }
            finally
            {
                IsRefreshing = false;
                ShowCancelButton = false;
                cancellationTokenSource = null;
            }

            try
            {
                await LoadCalendars();
            }
            catch (Exception e)
            {
                Error = e;
            }

            // Shown once the attempt ends, whatever its outcome, so the user sees success or the
            // error.
            OnPropertyChanged(nameof(CanRefreshFields));
            ConnectionStatusVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // StartNew runs the work on a pool thread, which then marshals CompleteAndClose back
            // to the UI thread because it sets bound properties.
            return await Task.Factory.StartNew(CompleteAndCloseOnUiThread);
        }

        /// <summary>
        /// Returns false to keep the wizard open. The status area is hidden first and shown again
        /// only if no calendar is ticked.
        /// </summary>
        private bool CompleteAndClose()
        {
            ConnectionStatusVisible = false;
            // A new timeline without a credential has nothing to save.
            if (State.EditedTimeline == null && userCredential == null)
                return false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                timeline = (GoogleCalendarTimeline)timelineFactory.Create(
                    TimelineSourceTypes.GoogleCalendar,
                    TimelineSourceTypes.GoogleCalendar);
                // The same key the credential was requested with, so calendars for this timeline
                // can be loaded again later when it is edited.
                timeline.TimelineKey = timelineKey;
                timeline.SourceAddress = "";
                timeline.SourceTypeName = TimelineSourceTypes.GoogleCalendar;
            }
            else
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;

            // An emptied title falls back to the default name; the refresh interval is fixed at
            // five minutes.
            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[Strings.GoogleCalendarDefaultName] : Title;
            timeline.UpdateInterval = TimeSpan.FromMinutes(5);

            // CalendarList is set only by LoadCalendars; after a failed load there is none, and so no ticked calendar.
            var calendarsToShow = (CalendarList ?? Array.Empty<GoogleCalendarListItem>()).Where(calendar => calendar.IsChecked).ToArray();
            // For example, three listed calendars with none ticked give an ArgumentException and
            // false, so nothing is saved.
            if (!calendarsToShow.Any())
            {
                Error = new ArgumentException(Strings.GoogleCalendarNoCheckedCalendarsError);
                ConnectionStatusVisible = true;
                return false;
            }

            timeline.CalendarsToShow = calendarsToShow
                .Select(calendarItem => calendarItem.Id).ToArray();

            // A new timeline is added and an edited one is updated in place.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else State.UpdateTimeline(timeline);
            return true;
        }

        UserCredential userCredential;

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // This is the only page, so there is no next one.
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Cancel only closes the dialog while a credential request is pending.
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// The returned flag is ignored by Authorize, which reads the userCredential field instead.
        /// </summary>
        private async Task<bool> GetUserCredentials(CancellationToken token)
        {
            userCredential = await googleCalendarService.GetCredentialsAsync(timelineKey, token);
            return userCredential is not null;
        }

        /// <summary>
        /// For an edited timeline, an item is pre-ticked if its Id is among the saved
        /// CalendarsToShow. For example, with saved ids A and B and a list of A and C, only A is
        /// ticked.
        /// </summary>
        private async Task LoadCalendars()
        {
            var timeline = State.EditedTimeline as GoogleCalendarTimeline;
            if (timeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarList(timelineKey);
            }
            else
            {
                CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);

                if (timeline.CalendarsToShow != null)
                {
                    // Items are only ever set to checked here, never cleared.
                    CalendarList.Each(c =>
                    {
                        if (timeline.CalendarsToShow.Contains(c.Id))
                            c.IsChecked = true;
                    });
                }
            }
            CalendarListVisible = true;
        }

        private bool CompleteAndCloseOnUiThread()
        {
            // Invoke blocks the pool thread until CompleteAndClose finishes and returns its
            // result.
            return Application.Current.Dispatcher.Invoke(CompleteAndClose);
        }
    }
}

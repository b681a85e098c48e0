/*
 * Drives the single wizard page that signs in to Office 365, lists the user's calendars and saves
 * the checked ones into an ExchangeCalendarTimeline. The constructor fills in default title and
 * interval and binds TestConnectionCommand to Connect. When an existing timeline is being edited,
 * OnViewLoaded fills in its values and connects on its own. Connect refreshes the token and then
 * LoadCalendars fills CalendarList, ticking calendars that were saved before. CanMoveToNextPage
 * checks the interval on the dispatcher, then AddTimeline writes title, interval, color,
 * credentials and calendar ids into a new or edited timeline and hands it to State.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel
        : WizardModel<TimelineEditorWizardState>
    {
        readonly ITimelineFactory m_timelineFactory;
        readonly Office365Authentication m_authentication;
        readonly Office365Credentials m_credentials;
        readonly Office365CalendarService m_office365CalendarService;
        /// <summary>
        /// Set only in OnViewLoaded's edit branch. Connect passes its negation to
        /// RefreshTokenSilentlyAsync, so a new timeline passes true and an edited one passes false.
        /// </summary>
        bool m_visitedFirstPage;
        DelegateCommand m_testConnectionCommand;
        /// <summary>
        /// Whole seconds kept as text for binding; AddTimeline turns it back into a TimeSpan with
        /// Int32.Parse.
        /// </summary>
        string m_updateInterval;
        string m_title;
        bool m_connectionStatusVisible;
        bool m_isAuthSuccess;
        Exception m_error;
        bool m_noCalendarsSelectedMessageVisible;
        string m_connectionErrorHelpTopic;
        bool m_calendarListVisible;
        /// <summary>
        /// Null until LoadCalendars finishes. Calling AddTimeline before then makes Where throw,
        /// and the catch stores that exception in Error.
        /// </summary>
        Office365CalendarViewModelItem[] m_calendarList;
        /// <summary>
        /// Not null only while Connect is running; OnCancel reads it to cancel the pending token
        /// refresh.
        /// </summary>
        CancellationTokenSource? m_cancellationTokenSource;

        public DelegateCommand TestConnectionCommand
        {
            get { return m_testConnectionCommand; }
            set { m_testConnectionCommand = value; }
        }

        public string UpdateInterval
        {
            get { return m_updateInterval; }
            set
            {
                // Each setter returns early when the value is unchanged, so bindings get no extra
                // PropertyChanged events.
                if (m_updateInterval == value) return;
                m_updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        public string Title
        {
            get { return m_title; }
            set
            {
                if (m_title == value) return;
                m_title = value;
                OnPropertyChanged("Title");
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return m_connectionStatusVisible; }
            set
            {
                if (m_connectionStatusVisible == value) return;
                m_connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        public bool IsAuthSuccess
        {
            get
            {
                return m_isAuthSuccess;
            }

            set
            {
                if (m_isAuthSuccess == value) return;
                m_isAuthSuccess = value;
                OnPropertyChanged("IsAuthSuccess");
            }
        }

        public Exception Error
        {
            get
            {
                return m_error;
            }

            set
            {
                if (m_error == value) return;
                m_error = value;
                OnPropertyChanged("Error");
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get { return m_noCalendarsSelectedMessageVisible; }
            set
            {
                if (m_noCalendarsSelectedMessageVisible == value) return;
                m_noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged("NoCalendarsSelectedMessageVisible");
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get
            {
                return m_connectionErrorHelpTopic;
            }

            set
            {
                if (m_connectionErrorHelpTopic == value) return;
                m_connectionErrorHelpTopic = value;
                OnPropertyChanged("ConnectionErrorHelpTopic");
            }
        }

        public bool CalendarListVisible
        {
            get
            {
                return m_calendarListVisible;
            }

            set
            {
                if (m_calendarListVisible == value) return;
                m_calendarListVisible = value;
                OnPropertyChanged("CalendarListVisible");
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
        {
            get
            {
                return m_calendarList;
            }

            set
            {
                // This compares array references, so ticking items inside the same array never
                // raises CalendarList.
                if (m_calendarList == value) return;
                m_calendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
            Office365Credentials credentials, Office365Authentication authentication,
            Office365CalendarService office365CalenderService)
        {
            m_timelineFactory = timelineFactory;
            m_credentials = credentials;
            m_authentication = authentication;
            m_office365CalendarService = office365CalenderService;

            Name = Translation.Current["ADD_O365CALENDAR_SOURCE_WIZARD_SIDEBAR"];
            Title = Translation.Current["ADD_O365CALENDAR_SOURCE_WIZARD_SIDEBAR"];
            // The default interval is written as its TotalSeconds, so fifteen minutes would show
            // as "900".
            UpdateInterval =
                $"{ExchangeCalendarLoaderPluginConstants.DefaultUpdateInterval.TotalSeconds}";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;

            IsAuthSuccess = false;

            // Enabled from the start, so a new timeline can connect straight away; OnViewLoaded
            // turns it off when editing.
            TestConnectionCommand = new DelegateCommand(Connect)
            {
                CanExecute = true,
            };

            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Only an edited timeline connects on load; a new one waits until the user runs
            // TestConnectionCommand.
            if (State.EditedTimeline != null)
            {
                Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ?
                    State.EditedTimeline.DisplayName :
                    Translation.Current["ADD_O365CALENDAR_SOURCE_WIZARD_SIDEBAR"];

                // A whole number of seconds such as 600 becomes "600". A fractional value gains a
                // decimal point, fails int.TryParse in CanMoveToNextPage and is put back to the
                // default.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;

                // Global credentials are seeded only when the timeline has a stored token;
                // otherwise Connect uses whatever m_credentials already holds.
                if (timeline.AccessToken != null)
                {
                    m_credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                }

                m_visitedFirstPage = true;

                // Connect is async void, so control returns here at its first await and the
                // command is disabled right away; the catch in Connect turns it back on if
                // connecting fails.
                Connect();

                TestConnectionCommand.CanExecute = false;
            }
        }

        async Task LoadCalendars()
        {
            // Null for a new timeline, in which case nothing gets pre-ticked.
            var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;

            CalendarList = await m_office365CalendarService.GetCalendarViewModelItems().ConfigureAwait(true);

            if (timeline != null && timeline.SelectedCalendars != null)
            {
                // Items whose Id is in the saved selection are ticked; the others keep the state
                // the service gave them.
                CalendarList.Each(c =>
                {
                    if (timeline.SelectedCalendars.Contains(c.Id))
                    {
                        c.IsChecked = true;
                    }
                });
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// async void, so callers cannot await it. Every exception is caught here and shown through
        /// Error and ConnectionStatusVisible.
        /// </summary>
        async void Connect()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;

            try
            {
                // Both flags are cleared in finally, whether the connection works or not.
                IsRefreshing = true;
                ShowCancelButton = true;
                m_cancellationTokenSource = new CancellationTokenSource();

                // ConfigureAwait(false) lets the rest of this method, catch and finally included,
                // run off the UI thread.
                await m_authentication
                    .RefreshTokenSilentlyAsync(!m_visitedFirstPage, m_cancellationTokenSource.Token)
                    .ConfigureAwait(false);

                await LoadCalendars().ConfigureAwait(false);

                // Set only after both the token refresh and the calendar load have worked.
                IsAuthSuccess = true;
            }
            catch (Exception e)
            {
                Error = e;

                ConnectionStatusVisible = true;

                IsAuthSuccess = false;

                ApplicationLog.WriteError(e);

                CalendarListVisible = false;

                // Goes through the dispatcher because this catch may be running off the UI thread.
                Application.Current.Dispatcher.Invoke<bool>(SetConnectButtonCanExecuteTrue);
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so that a later OnCancel finds nothing to cancel; the source is not
                // disposed here.
                m_cancellationTokenSource = null;
            }
        }

        public override System.Threading.Tasks.Task<bool> CanMoveToNextPage()
        {
            // The body runs on the UI thread through Dispatcher.Invoke, because it changes bound
            // properties and may show a message box; Task.Run only wraps it in a task.
            return System.Threading.Tasks.Task.Run(() =>
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    // Text such as "abc" or "1.5" is put back to the default, so the Int32.Parse
                    // call in AddTimeline receives an integer.
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                    {
                        UpdateInterval =
                            $"{ExchangeCalendarLoaderPluginConstants.DefaultUpdateInterval.TotalSeconds}";
                    }

                    if (AddTimeline())
                    {
                        return true;
                    }

                    // If no calendar was ticked, that message is already showing, so the
                    // connection status stays hidden; for any other failure the status shows
                    // Error.
                    ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
                    return false;
                });
            });
        }

        int GetTimelineColor()
        {
            if (State.EditedTimeline != null)
            {
                // An edited timeline keeps its own color; only new timelines get the fixed RGB
                // default below.
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            }

            return ColorHelper.RgbValuesToColor(138, 43, 226);
        }

        bool AddTimeline()
        {
            try
            {
                // A new timeline comes from the factory, with the source type as both arguments;
                // an edited one is changed in place.
                var timeline = State.EditedTimeline == null
                    ? (ExchangeCalendarTimeline)m_timelineFactory.Create(
                        ExchangeCalendarTimeline.TimelineSourceType,
                        ExchangeCalendarTimeline.TimelineSourceType)
                    : (ExchangeCalendarTimeline)State.EditedTimeline;
                if (State.EditedTimeline == null)
                    timeline.SourceTypeName = ExchangeCalendarTimeline.TimelineSourceType;
                timeline.DisplayName = !string.IsNullOrEmpty(Title) ?
                    Title : Translation.Current["ADD_O365CALENDAR_SOURCE_WIZARD_TITLE"];
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ?
                    ExchangeCalendarLoaderPluginConstants.DefaultUpdateInterval.TotalSeconds :
                    Int32.Parse(UpdateInterval));
                timeline.Color = GetTimelineColor();

                // Both stored property entries are removed before the new credentials are written;
                // TryRemove does nothing when a key is missing.
                timeline.Properties.TryRemove(ExchangeCalendarDayViewLoader.RemoteConnectionPropertyKey, out _);
                timeline.Properties.TryRemove("CalendarDataPropertyKey", out _);

                //store values in timeline options class
                timeline.AccessToken = m_credentials.AccessToken;
                // The expiry is kept as an ISO 8601 string, not as a DateTime.
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(
                    m_credentials.ValidUntilUtc);
                timeline.SerializedTokenCacheFormat = m_credentials.SerializedTokenCacheFormat;

                // Each element is cast to int into a new array. When the cache is null, the
                // timeline keeps its earlier value.
                if (m_credentials.SerializedTokenCache is not null)
                    timeline.SerializedTokenCache = m_credentials.SerializedTokenCache
                        .Select(d => (int)d).ToArray();
                
                timeline.SourceAddress = "";

                var selectedCalendarsArr =
                    CalendarList
                        .Where(d => d.IsChecked)
                        .ToArray();

                // With nothing ticked, the user sees a message and the method returns false
                // without adding or updating anything in State.
                if (!selectedCalendarsArr.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["ADD_O365CALENDAR_SOURCE_MISSING_SELECTEDCALENDARS"], Translation.Current["ADD_O365CALENDAR_SOURCE_WIZARD_TITLE"], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;

                timeline.SelectedCalendars = selectedCalendarsArr
                    .Select(d => d.Id)
                    .ToArray();

                // State tells new timelines from edited ones, so the same object goes to
                // AddTimeline or UpdateTimeline.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception, such as a null CalendarList, marks authentication as failed and
                // puts the exception in Error for the status display.
                IsAuthSuccess = false;
                Error = e;
            }

            return false;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // No page follows this one, which matches IsLastPage.
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Read once: Connect's finally may clear the field on another thread meanwhile.
            var cancellationTokenSource = m_cancellationTokenSource;
            // Without a running connection there is nothing to cancel and the wizard does not
            // close here; cancelling cuts off the awaited token refresh, and Connect's catch then
            // reports it.
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// The bool return exists only so the method fits Dispatcher.Invoke&lt;bool&gt;.
        /// </summary>
        bool SetConnectButtonCanExecuteTrue()
        {
            TestConnectionCommand.CanExecute = true;
            return true;
        }
    }
}

/*
 * Wizard page view model that sets up an Exchange (Office 365) calendar timeline, either a new one
 * or one already in the wizard state. When an existing timeline is loaded, it copies the name and
 * interval, restores stored credentials and starts a connection test straight away. The test
 * refreshes the token silently, then fetches the calendar list and re-checks calendars saved
 * earlier. When the page is confirmed, the interval is normalized and the settings, token data and
 * checked calendars are written into the timeline, which is then added to or updated in the state.
 * The cts field is shared between a running test and OnCancel.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
  public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
  {
    public const string INCLUDE_ALLEVENTS = "include_all_events";
    public const string INCLUDE_ALLDAYEVENTS = "include_all_day_events";
    private readonly ITimelineFactory timelineFactory;
    private readonly Office365Authentication office365Authentication;
    private readonly Office365Credentials office365Credentials;
    private readonly Office365CalendarService calendarGetter;
    /// <summary>
    /// Starts false and becomes true once an existing timeline is loaded; its negation is passed to
    /// RefreshTokenSilentlyAsync.
    /// </summary>
    private bool signInAutomatically;
    private DelegateCommand testConnectionCommand;
    private string updateInterval;
    private string title;
    private bool connectionStatusVisible;
    private bool isAuthSuccess;
    private Exception error;
    private bool noCalendarsSelectedMessageVisible;
    private string connectionErrorHelpTopic;
    private bool calendarListVisible;
    private Office365CalendarViewModelItem[] calendarList;
    /// <summary>
    /// Non-null only while TestConnectionAsync runs; OnCancel treats null as nothing to cancel.
    /// </summary>
    private CancellationTokenSource cts;

    public DelegateCommand TestConnectionCommand
    {
      get
      {
        return this.testConnectionCommand;
      }
      set
      {
        this.testConnectionCommand = value;
      }
    }

    public string UpdateInterval
    {
      get
      {
        return this.updateInterval;
      }
      set
      {
        if (this.updateInterval == value)
          return;
        this.updateInterval = value;
        this.OnPropertyChanged(nameof (UpdateInterval));
      }
    }

    public string Title
    {
      get
      {
        return this.title;
      }
      set
      {
        if (this.title == value)
          return;
        this.title = value;
        this.OnPropertyChanged(nameof (Title));
      }
    }

    public bool ConnectionStatusVisible
    {
      get
      {
        return this.connectionStatusVisible;
      }
      set
      {
        if (this.connectionStatusVisible == value)
          return;
        this.connectionStatusVisible = value;
        this.OnPropertyChanged(nameof (ConnectionStatusVisible));
      }
    }

    public bool IsAuthSuccess
    {
      get
      {
        return this.isAuthSuccess;
      }
      set
      {
        if (this.isAuthSuccess == value)
          return;
        this.isAuthSuccess = value;
        this.OnPropertyChanged(nameof (IsAuthSuccess));
      }
    }

    public Exception Error
    {
      get
      {
        return this.error;
      }
      set
      {
        if (object.Equals(this.error, value))
          return;
        this.error = value;
        this.OnPropertyChanged(nameof (Error));
      }
    }

    public bool NoCalendarsSelectedMessageVisible
    {
      get
      {
        return this.noCalendarsSelectedMessageVisible;
      }
      set
      {
        if (this.noCalendarsSelectedMessageVisible == value)
          return;
        this.noCalendarsSelectedMessageVisible = value;
        this.OnPropertyChanged(nameof (NoCalendarsSelectedMessageVisible));
      }
    }

    public string ConnectionErrorHelpTopic
    {
      get
      {
        return this.connectionErrorHelpTopic;
      }
      set
      {
        if (this.connectionErrorHelpTopic == value)
          return;
        this.connectionErrorHelpTopic = value;
        this.OnPropertyChanged(nameof (ConnectionErrorHelpTopic));
      }
    }

    public bool CalendarListVisible
    {
      get
      {
        return this.calendarListVisible;
      }
      set
      {
        if (this.calendarListVisible == value)
          return;
        this.calendarListVisible = value;
        this.OnPropertyChanged(nameof (CalendarListVisible));
      }
    }

    public Office365CalendarViewModelItem[] CalendarList
    {
      get
      {
        return this.calendarList;
      }
      set
      {
        if (this.calendarList == value)
          return;
        this.calendarList = value;
        this.OnPropertyChanged(nameof (CalendarList));
      }
    }

    public AddExchangeCalendarSourceTimelineViewModel(
      ITimelineFactory timelineFactory,
      Office365Credentials credentials,
      Office365Authentication authentication,
      Office365CalendarService office365CalenderService)
    {
      this.timelineFactory = timelineFactory;
      this.office365Credentials = credentials;
      this.office365Authentication = authentication;
      this.calendarGetter = office365CalenderService;
      this.Name = Translation.Current["New Exchange Calendar"];
      this.Title = Translation.Current["New Exchange Calendar"];
      this.UpdateInterval = "60";
      this.HelpTopic = WebTopics.HelpAddExchangeTimeline;
      this.IsAuthSuccess = false;
      // The lambda starts the async void test and returns at once, so the command does not wait
      // for the connection result.
      this.TestConnectionCommand = new DelegateCommand(() => this.TestConnectionAsync())
      {
        CanExecute = true
      };
      this.ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
      base.OnViewLoaded(isReloaded);
      if (this.State.EditedTimeline != null)
      {
        // A direct cast, so an edited timeline of another type throws InvalidCastException here.
        ExchangeCalendarTimeline editedTimeline = (ExchangeCalendarTimeline) this.State.EditedTimeline;
        this.Title = !string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? this.State.EditedTimeline.DisplayName : Translation.Current["New Exchange Calendar"];
        // Stored as invariant seconds text, for example 3600 seconds becomes "3600". A fractional
        // value such as "90.5" fails the int.TryParse in CanMoveToNextPage and is reset to "60".
        this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
        // Global credentials are replaced only when the timeline holds an access token; otherwise
        // the current credentials are kept.
        if (editedTimeline.AccessToken != null)
          this.office365Credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
        this.signInAutomatically = true;
        this.TestConnectionAsync();
        // Disables the command while the automatic test runs; only the failure path sets it back
        // to true.
        this.TestConnectionCommand.CanExecute = false;
      }
    }

    /// <summary>
    /// async void, so callers cannot await it; every exception from token refresh or calendar fetch
    /// ends in the catch block and is shown through Error.
    /// </summary>
    private async void TestConnectionAsync()
    {
      this.Error = null;
      this.ConnectionStatusVisible = false;
      this.NoCalendarsSelectedMessageVisible = false;
      try
      {
        this.IsRefreshing = true;
        this.ShowCancelButton = true;
        this.cts = new CancellationTokenSource();
        // The token must be refreshed before the calendar list is fetched. Because of
        // ConfigureAwait(false), the code after each await may resume off the UI thread.
        await this.office365Authentication.RefreshTokenSilentlyAsync(!this.signInAutomatically, this.cts.Token).ConfigureAwait(false);
        await this.GetCalendarListAsync().ConfigureAwait(false);
        this.IsAuthSuccess = true;
      }
      catch (Exception ex)
      {
        this.Error = ex;
        ApplicationLog.WriteError(ex);
        this.ConnectionStatusVisible = true;
        this.CalendarListVisible = false;
        // Runs through the dispatcher because this catch may run on a pool thread after the
        // awaits, and the command state is UI-bound.
        Application.Current.Dispatcher.Invoke(this.TestConnectionCommandCanExecute);
        this.IsAuthSuccess = false;
      }
      finally
      {
        this.ShowCancelButton = false;
        this.IsRefreshing = false;
        // The source is only cleared here, not disposed; OnCancel disposes it when a test is
        // cancelled.
        this.cts = null;
      }
    }

    /// <summary>
    /// Replaces CalendarList with freshly fetched items and re-checks those whose Id is in the
    /// saved selection. For example, saved ["a","c"] and fetched a, b, c leaves a and c checked. A
    /// new timeline gets no pre-checked items.
    /// </summary>
    private async Task GetCalendarListAsync()
    {
      ExchangeCalendarTimeline timeline = (ExchangeCalendarTimeline) this.State.EditedTimeline;
      this.CalendarList = await this.calendarGetter.GetCalendarViewModelItems();
      if (timeline != null && timeline.SelectedCalendars != null)
        this.CalendarList.Each(x =>
        {
          if (timeline.SelectedCalendars.Contains(x.Id))
            x.IsChecked = true;
        });
      this.CalendarListVisible = true;
    }

    private int SelectedColor()
    {
      // An existing timeline keeps its color; a new one gets RGB(66, 134, 244).
      return this.State.EditedTimeline != null ? ((ExchangeCalendarTimeline) this.State.EditedTimeline).Color : ColorHelper.RgbValuesToColor(66, 134, 244);
    }

    /// <summary>
    /// Returns false when no calendar is checked or when any step throws. Fields are written before
    /// the selection check, so an existing timeline object already carries the new values even when
    /// false is returned.
    /// </summary>
    private bool UpdateTimelineData()
    {
      try
      {
        ExchangeCalendarTimeline editedTimeline;
        if (this.State.EditedTimeline != null)
        {
          editedTimeline = (ExchangeCalendarTimeline) this.State.EditedTimeline;
        }
        else
        {
          editedTimeline = (ExchangeCalendarTimeline) this.timelineFactory.Create("ExchangeCalendar", "ExchangeCalendar");
          editedTimeline.SourceTypeName = "ExchangeCalendar";
        }
        editedTimeline.DisplayName = string.IsNullOrEmpty(this.Title) ? Translation.Current["New Exchange Calendar"] : this.Title;
        // An empty interval becomes 60 seconds; non-numeric text makes int.Parse throw, which the
        // catch turns into Error. CanMoveToNextPage normalizes the text first.
        editedTimeline.UpdateInterval = TimeSpan.FromSeconds((double) (string.IsNullOrEmpty(this.UpdateInterval) ? 60 : int.Parse(this.UpdateInterval)));
        editedTimeline.Color = this.SelectedColor();
        // These casts assume Properties is a ConcurrentDictionary; anything else throws and is
        // caught below. They strip the saved account username and password keys from the timeline.
        editedTimeline.SerializedTokenCacheFormat = this.office365Credentials.SerializedTokenCacheFormat;
        ((System.Collections.Concurrent.ConcurrentDictionary<string, object>) editedTimeline.Properties).TryRemove("SavedCredentialAccountPassword", out object _);
        ((System.Collections.Concurrent.ConcurrentDictionary<string, object>) editedTimeline.Properties).TryRemove(ExchangeCalendarProperty.SavedCredentialAccountUsername.ToString(), out object _);
        editedTimeline.AccessToken = this.office365Credentials.AccessToken;
        editedTimeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(this.office365Credentials.ValidUntilUtc);
        if (this.office365Credentials.SerializedTokenCache != null)
          editedTimeline.SerializedTokenCache = this.office365Credentials.SerializedTokenCache.Select(a => (int) a).ToArray();
        editedTimeline.SourceAddress = "";
        // If no test has succeeded, CalendarList is null and Where throws ArgumentNullException,
        // which ends in the catch.
        Office365CalendarViewModelItem[] cal = this.CalendarList.Where(a => a.IsChecked).ToArray();
        if (!cal.Any())
        {
          this.NoCalendarsSelectedMessageVisible = true;
          ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["You need to select at least one calendar!"], Translation.Current["Timelines"], MessageButtons.Ok);
          return false;
        }
        this.NoCalendarsSelectedMessageVisible = false;
        editedTimeline.SelectedCalendars = cal.Select(a => a.Id).ToArray();
        // The same object is updated when editing, or added when it came from the factory.
        if (this.State.EditedTimeline != null)
          this.State.UpdateTimeline(editedTimeline);
        else
          this.State.AddTimeline(editedTimeline);
      }
      catch (Exception ex)
      {
        this.IsAuthSuccess = false;
        this.Error = ex;
        return false;
      }
      return true;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
      return null;
    }

    public override bool IsLastPage => true;

    protected override void OnCancel()
    {
      // Copied to a local variable because the test's finally block may set the field to null at
      // the same time.
      CancellationTokenSource cts = this.cts;
      // When no test is running, cancel neither stops anything nor requests the close.
      if (cts == null)
        return;
      cts.Cancel();
      cts.Dispose();
      // Requests the dialog to close with Cancel after stopping the running test.
      this.OnCloseRequested(MessageButtons.Cancel);
    }

    private bool TestConnectionCommandCanExecute()
    {
      // The assignment expression sets CanExecute and returns true; its value is used only by the
      // dispatcher call.
      return this.TestConnectionCommand.CanExecute = true;
    }

    public override Task<bool> CanMoveToNextPage()
    {
      // Task.Run moves the work off the caller, and Dispatcher.Invoke then runs the body on the UI
      // thread. The pool thread blocks until the body finishes.
      return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
      {
        int result;
        // Both empty and unparsable text such as "abc" are reset to "60" before UpdateTimelineData
        // parses it.
        if (string.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out result))
          this.UpdateInterval = "60";
        if (this.UpdateTimelineData())
          return true;
        // The connection status is shown only when the failure was not the no-calendars case, so
        // the two messages never appear together.
        this.ConnectionStatusVisible = !this.NoCalendarsSelectedMessageVisible;
        return false;
      }));
    }
  }
}

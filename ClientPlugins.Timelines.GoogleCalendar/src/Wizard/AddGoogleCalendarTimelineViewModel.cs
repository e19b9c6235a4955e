/*
 * Runs a wizard page that authorizes a Google account, lists its calendars and saves the checked
 * ones into a new or edited Google Calendar timeline in the wizard state. Authorize fetches a
 * credential under a cancellable token and then loads the calendar list. OnViewLoaded loads the
 * list straight away when an existing timeline is being edited. CanMoveToNextPage writes the
 * selection back on the UI dispatcher, and this page is always the last one. The credential, the
 * calendar list and the cancel token are shared between these steps.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory timelineFactory;
		private readonly GoogleCalendarService googleCalendarService;
		/// <summary>
		/// A fresh key for each instance, used to fetch the credential and calendars of a new
		/// timeline, and later stored as that timeline's TimelineKey.
		/// </summary>
		private readonly string connectionKey = Guid.NewGuid().ToString();

		private DelegateCommand authorizeCommand;
		private string title;
		private bool connectionStatusVisible;
		private Exception error;
		private GoogleCalendarListItem[] calendarList;
		private bool calendarListVisible;
		private string connectionErrorHelpTopic;
		private Google.Apis.Auth.OAuth2.UserCredential googleCredential;
		private CancellationTokenSource connectionCancelToken;

		public DelegateCommand AuthorizeCommand
		{
			get { return authorizeCommand; }
			private set { authorizeCommand = value; }
		}

		public string Title
		{
			get { return title; }
			set
			{
				if (title == value)
				{
					return;
				}
				title = value;
				OnPropertyChanged(nameof(Title));
			}
		}

		public bool ConnectionStatusVisible
		{
			get { return connectionStatusVisible; }
			set
			{
				if (connectionStatusVisible == value)
				{
					return;
				}
				connectionStatusVisible = value;
				OnPropertyChanged(nameof(ConnectionStatusVisible));
				// Also raises a change for ShowConnectionStatusBar, a property not declared here,
				// so bindings to it refresh together.
				OnPropertyChanged("ShowConnectionStatusBar");
			}
		}

		public Exception Error
		{
			get { return error; }
			set
			{
				if (error == value)
				{
					return;
				}
				error = value;
				// ShowError is called on every change, including when Authorize resets the value
				// to null.
				ViewHelper.ShowError(WindowHost, error);
				OnPropertyChanged("ShowErrorMessage");
			}
		}

		public GoogleCalendarListItem[] CalendarList
		{
			get { return calendarList; }
			set
			{
				if (calendarList == value)
				{
					return;
				}
				calendarList = value;
				OnPropertyChanged(nameof(CalendarList));
			}
		}

		public bool CalendarListVisible
		{
			get { return calendarListVisible; }
			set
			{
				if (calendarListVisible == value)
				{
					return;
				}
				calendarListVisible = value;
				OnPropertyChanged(nameof(CalendarListVisible));
			}
		}

		public string ConnectionErrorHelpTopic
		{
			get { return connectionErrorHelpTopic; }
			set
			{
				if (connectionErrorHelpTopic == value)
				{
					return;
				}
				connectionErrorHelpTopic = value;
				OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
			}
		}

		public bool ConnectionSuccessful
		{
			// A value that cannot be set, so it is only refreshed when Authorize raises its change
			// explicitly.
			get { return (State.EditedTimeline != null || googleCredential != null) && Error == null; }
		}

		public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
		{
			this.timelineFactory = timelineFactory;
			this.googleCalendarService = googleCalendarService;

			Name = Translation.Current["GoogleCalendarPlugin"];
			Title = Translation.Current["GoogleCalendarPlugin"];
			HelpTopic = WebTopics.HelpAddGoogleTimeline;
			AuthorizeCommand = new DelegateCommand(Authorize);
			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

		public override async void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			var isNewTimeline = State.EditedTimeline == null;
			// An existing timeline already has its own key, so its calendars load at once and
			// authorization stays disabled below.
			if (!isNewTimeline)
			{
				Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? State.EditedTimeline.DisplayName : Translation.Current["GoogleCalendarPlugin"];
				try
				{
					await GetCalendars();
				}
				catch (Exception ex)
				{
					Error = ex;
				}
			}

			AuthorizeCommand.CanExecute = isNewTimeline;
		}

		private async void Authorize()
		{
			Error = null;
			try
			{
				ShowCancelButton = true;
				IsRefreshing = true;

				// OnCancel uses this source while it is non-null, which is only during the
				// credential fetch.
				connectionCancelToken = new CancellationTokenSource();
				await GetCredentials(connectionCancelToken.Token);
			}
			catch (OperationCanceledException) // In case we have cancelled the task.
			{
			}
			catch (Exception ex)
			{
				googleCredential = null;
				Error = ex;
			}
			finally
			{
				// To restore the state to before this method was called.
				ShowCancelButton = false;
				IsRefreshing = false;
				connectionCancelToken = null;
			}

			// The calendar list is still requested after a failed or cancelled fetch, and an error
			// here replaces any earlier one.
			try
			{
				await GetCalendars();
			}
			catch (Exception ex)
			{
				Error = ex;
			}

			OnPropertyChanged(nameof(ConnectionSuccessful));
			ConnectionStatusVisible = true;
		}

		private async Task<Boolean> GetCredentials(CancellationToken cancellationToken)
		{
			// On cancellation the await throws before this assignment, so the previous credential
			// is kept.
			googleCredential = await googleCalendarService.GetCredentialsAsync(connectionKey, cancellationToken);
			return googleCredential != null;
		}

		private async Task GetCalendars()
		{
			// A new timeline is listed under connectionKey, an edited one under its stored
			// TimelineKey; an EditedTimeline of another type makes this cast throw.
			var timeline = ((GoogleCalendarTimeline)State.EditedTimeline);
			CalendarList = timeline == null ?
				await googleCalendarService.GetCalendarList(connectionKey) :
				await googleCalendarService.GetCalendarList(timeline.TimelineKey);

			// Only marks items whose Id is saved in CalendarsToShow; the rest keep the IsChecked
			// value the service returned.
			if (timeline?.CalendarsToShow != null)
			{
				CalendarList.Each(e => // We synchronize the state by trusting the data retrieved from the service.
				{
					if (timeline.CalendarsToShow.Contains(e.Id))
					{
						e.IsChecked = true;
					}
				});
			}

			CalendarListVisible = true;
		}

		private bool WriteChanges()
		{
			ConnectionStatusVisible = false;
			GoogleCalendarTimeline googleTimeline;
			if (State.EditedTimeline == null)
			{
				// A new timeline without a credential stops the page move without setting any
				// error.
				if (googleCredential == null)
				{
					return false;
				}

				googleTimeline = (GoogleCalendarTimeline)timelineFactory.Create("GoogleCalendar", "https://www.google.com");
				googleTimeline.SourceTypeName = "GoogleCalendar";
				googleTimeline.TimelineKey = connectionKey;
				googleTimeline.SourceAddress = "";
			}
			else
			{
				googleTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
			}

			googleTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["GoogleCalendar"];
			googleTimeline.UpdateInterval = TimeSpan.FromMinutes(5);

			// A null list counts as empty and fails the move with an error; e.g. three items with
			// two checked store just those two Ids.
			var selectedCalendars = (CalendarList ?? new GoogleCalendarListItem[0]).Where(e => e.IsChecked).ToArray();
			if (!selectedCalendars.Any())
			{
				Error = new ArgumentException("GoogleCalendarSourceMayNotBeNull");
				ConnectionStatusVisible = true;
				return false;
			}
			googleTimeline.CalendarsToShow = selectedCalendars.Select(e => e.Id).ToArray();

			// EditedTimeline is still null for a new timeline, which picks AddTimeline over
			// UpdateTimeline.
			if (State.EditedTimeline == null)
			{
				State.AddTimeline(googleTimeline);
			}
			else
			{
				State.UpdateTimeline(googleTimeline);
			}

			return true;
		}

		public override async Task<bool> CanMoveToNextPage()
		{
			// WriteChanges sets bound properties, so it runs on the UI dispatcher; the outer task
			// waits on Invoke off the calling thread.
			return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(() => WriteChanges()));
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			return null;
		}

		public override bool IsLastPage
		{
			get { return true; }
		}

		protected override void OnCancel()
		{
			// The token is non-null only while a credential fetch is running, so cancelling
			// outside that fetch neither cancels anything nor requests closing; Authorize then
			// catches the cancellation and clears the field.
			if (connectionCancelToken != null)
			{
				connectionCancelToken.Cancel();
				connectionCancelToken.Dispose();
				OnCloseRequested(MessageButtons.Cancel);
			}
		}
	}
}

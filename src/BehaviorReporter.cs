/*
 * Reports a user's learning behavior to a web API as MoocAction records. SubscribeEvents hooks
 * Prism aggregator events for entering a course, tab, learning unit, courseware or activity. Each
 * handler stores the entered item in a Current* property, builds an action whose context carries
 * the ids of the chain entered so far, and sends it through Submit. While a courseware is open, a
 * one-second DispatcherTimer counts the seconds on which every CoursewareRules check passes, and
 * LeftCourseware sends that count with a stop action. A login with a user starts a new session id
 * that later actions carry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Client.BehaviorReporter.Interface;
using Client.Infrastructure.Configurations;
using Client.Infrastructure.GlobalEvent;
using Client.Infrastructure.ServiceInterface;
using Client.Infrastructure.ViewModel;
using Client.Infrastructure.ViewModel.Folder;
using Microsoft.Practices.Prism.Events;
using Model.Behavior;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using Newtonsoft.Json;

using PublishLogger;

namespace Client.BehaviorReporter
{
	public class BehaviorReporter : IBehaviorReporter
	{
		private readonly IBehaviorWebApiService _behaviorWebApiService;
		private readonly IEventAggregator _eventAggregator;
		private readonly ICourseCenterBusinessService _courseCenterBusinessService;
		private readonly IExceptionCollectingService _exceptionCollectingService;
		private readonly ILoginBusinessService _loginBusinessService;

		/// <summary>
		/// Set by the constructor to the current process name; static, so every reporter instance
		/// shares it.
		/// </summary>
		public static string ApplicationId { get; set; }

		private TabEnum CurrentTab { get; set; }

		/// <summary>
		/// Replaced by a new GUID on each login that has a current user; unless set from outside,
		/// it is null before the first such login.
		/// </summary>
		public string CurrentSession { get; set; }

		/// <summary>
		/// Seconds counted by _timer_Tick for the open courseware; reset to 0 on courseware enter
		/// and on leave.
		/// </summary>
		private int CoursewareDuration { get; set; }
			
		private CourseViewModel CurrentCourse { get; set; }
		private LearningUnitViewModel CurrentLearningUnit { get; set; }
		private CoursewareFolderViewModel CurrentCourseware { get; set; }
		private ActivityFolderViewModel CurrentActivity { get; set; }

		public bool IsCurrentTabLearningPanel()
		{
			return CurrentTab == TabEnum.学在其中;
		}

		private MoocAction GenerateToBeFilledMoocAction()
		{
			// With no course selected in the course center service, the role falls back to 无
			// instead of failing.
			var userCourseRole = _courseCenterBusinessService.CurrentCourse == null
				? Model.UserSakaiRoleEnum.无
				: _courseCenterBusinessService.CurrentCourse.Role;

			// CurrentUser is read without a null check, so actions can be built only after a user
			// has logged in.
			var userSystemRole = _loginBusinessService.CurrentUser.UserCasRole;

			return new MoocAction
			{
				_id = ObjectId.GenerateNewId(),
				UserSession = CurrentSession,
				SysAppId = ApplicationId,
				SysAppVer = AppConfigurationManager.ClientVersion,
				SysOs = Environment.OSVersion.VersionString,
				UserDomain = _loginBusinessService.CurrentUser.Model.DomainId,
				UserId = _loginBusinessService.CurrentUser.UserName,
				UserCourseRole = userCourseRole,
				UserSystemRole = userSystemRole
			};
		}

		private MoocAction GenerateCourseAction(EventEnum eventType)
		{
			var action = GenerateToBeFilledMoocAction();
			var eventContext = new Course { CourseId = CurrentCourse.Model.Id};
			action.EventType = eventType;
			action.EventContext = eventContext;
			return action;
		}

		private MoocAction GenerateTabAction(EventEnum eventType)
		{
			var action = GenerateToBeFilledMoocAction();
			var eventContext = new Tab { CourseId = CurrentCourse.Model.Id, TabId = CurrentTab };
			action.EventType = eventType;
			action.EventContext = eventContext;
			return action;
		}

		private MoocAction GenerateLearningUnitAction(EventEnum eventType)
		{
			var action = GenerateToBeFilledMoocAction();
			var eventContext = new LearningUnit { CourseId = CurrentCourse.Model.Id, LearningUnitId = CurrentLearningUnit.Model.Id};
			action.EventType = eventType;
			action.EventContext = eventContext;
			return action;
		}

		private MoocAction GenerateCoursewareAction(EventEnum eventType)
		{
			var action = GenerateToBeFilledMoocAction();
			var eventContext = new Courseware { CourseId = CurrentCourse.Model.Id, LearningUnitId = CurrentLearningUnit.Model.Id, CoursewareId = CurrentCourseware.Model.Id};
			action.EventType = eventType;
			action.EventContext = eventContext;
			return action;
		}

		private MoocAction GenerateActivityAction(EventEnum eventType)
		{
			var action = GenerateToBeFilledMoocAction();
			// Needs CurrentCourse, CurrentLearningUnit, CurrentCourseware and CurrentActivity all
			// set, so an activity is reported only after its course, unit and courseware were
			// entered; a null one throws here.
			var eventContext = new Activity { CourseId = CurrentCourse.Model.Id, LearningUnitId = CurrentLearningUnit.Model.Id, CoursewareId = CurrentCourseware.Model.Id, ActivityId = CurrentActivity.Model.Id};
			action.EventType = eventType;
			action.EventContext = eventContext;
			return action;
		}


		private MoocAction FillWithDuration(MoocAction action, int duration)
		{
			// Only stop actions carry a duration; LeftCourseware is the caller.
			Debug.Assert(action.EventType == EventEnum.stop);
			var parameter = new Duration { Total = duration };
			action.EventParameter = parameter;
			return action;
		}

		public BehaviorReporter(IBehaviorWebApiService behaviorWebApiService
			, Interface.ICheatingWatcher watcher
			, IEventAggregator eventAggregator
			, ICourseCenterBusinessService courseCenterBusinessService
			, IExceptionCollectingService exceptionCollectingService
			, ILoginBusinessService loginBusinessService)
		{
			// Process-wide MongoDB default, so the BSON documents that Submit prints to the
			// console come out indented.
			JsonWriterSettings.Defaults.Indent = true;

			_behaviorWebApiService = behaviorWebApiService;
			_eventAggregator = eventAggregator;
			_courseCenterBusinessService = courseCenterBusinessService;
			_exceptionCollectingService = exceptionCollectingService;
			_loginBusinessService = loginBusinessService;

			_loginBusinessService.NewUserLogIn += LogInBusinessServiceNewUserLogIn;

			// Starts with the watcher's CheatingCheck as its one rule; more can be added through
			// the public property.
			CoursewareRules = new List<Func<bool>>();
			CoursewareRules.Add(watcher.CheatingCheck);

			var processName = Process.GetCurrentProcess().ProcessName;

			// GetFileName keeps only the part after the last directory separator, if there is one.
			ApplicationId = Path.GetFileName(processName);
		}

		private void LogInBusinessServiceNewUserLogIn(object sender, EventArgs e)
		{
			if (_loginBusinessService.CurrentUser != null)
			{
				CurrentSession = Guid.NewGuid().ToString();
			}
		}

		public bool IsApplicationActive()
		{
			var windows = Application.Current.Windows.Cast<Window>();
			// A loop, not a lambda: the compiler keeps the class's lambdas as fields of one nested class, and
			// a Window-typed one there stops every lambda here from loading where WPF is absent (Mono).
			foreach (var window in windows)
			{
				if (window.IsActive)
				{
					return true;
				}
			}
			return false;
		}

		void _timer_Tick(object sender, EventArgs e)
		{
			// A tick counts only when every rule passes: if CheatingCheck fails on 10 of 90 ticks,
			// the courseware stop reports Total = 80.
			if (CoursewareCheck())
			{
				CoursewareDuration += 1;
			}

			Console.Write(CoursewareDuration + ".");
		}

		public List<Func<bool>> CoursewareRules { get; set; }

		private bool CoursewareCheck()
		{
			// All stops at the first rule that returns false and returns true for an empty list,
			// so with no rules every tick counts.
			return CoursewareRules.All(fun => fun.Invoke());
		}

		public void SubscribeEvents()
		{
			_eventAggregator.GetEvent<CourseEnteredEvent>().Subscribe(WhenCourseEntered);

			_eventAggregator.GetEvent<TabEnterEvent>().Subscribe(WhenTabEntered);

			_eventAggregator.GetEvent<LearningUnitEnterEvent>().Subscribe(WhenLearningUnitEntered);

			_eventAggregator.GetEvent<CoursewareEnterEvent>().Subscribe(WhenCoursewareEntered);
			_eventAggregator.GetEvent<CoursewareLeftEvent>().Subscribe(WhenCoursewareLeft);

			_eventAggregator.GetEvent<ActivityEnterEvent>().Subscribe(WhenActivityEntered);

			// The timer is created here, not in the constructor, so SubscribeEvents must run
			// before any courseware is entered.
			_timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds( 1 ) };
			_timer.Tick += _timer_Tick;
		}

		private async void WhenCourseEntered(CourseViewModel course)
		{
			if (course == null)
			{
				throw new ArgumentException("course");
			}

			CurrentCourse = course;
			// Entering a course resets the tab to 学在其中 and sends only a course start, not a tab
			// start.
			CurrentTab = TabEnum.学在其中;

			var action = GenerateCourseAction(EventEnum.start);

			await Submit(action);
		}

		private async void WhenTabEntered(TabEnum tab)
		{
			CurrentTab = tab;

			// No tab start is sent for 学在其中; the tab is still recorded in CurrentTab.
			if (tab == TabEnum.学在其中)
			{
				return;
			}

			var action = GenerateTabAction(EventEnum.start);

			await Submit(action);
		}

		private async void WhenLearningUnitEntered(LearningUnitViewModel learningUnit)
		{
			if (learningUnit == null)
			{
				throw new ArgumentException("learningUnit");
			}

			CurrentLearningUnit = learningUnit;

			var action = GenerateLearningUnitAction(EventEnum.start);
			await Submit(action);
		}

		private async void WhenCoursewareEntered(CoursewareFolderViewModel courseware)
		{
			if (courseware == null)
			{
				throw new ArgumentException("courseware");
			}

			CurrentCourseware = courseware;
			// Reset before the start is sent, so ticks from the previous courseware do not carry
			// over.
			CoursewareDuration = 0;

			var action = GenerateCoursewareAction(EventEnum.start);
			await Submit(action);

			// The timer starts only after Submit completes. Submit catches its own errors, so the
			// timer starts even if the send failed.
			_timer.Start();
		}

		private async void WhenCoursewareLeft(CoursewareFolderViewModel courseware)
		{
			await LeftCourseware();
		}

		public async Task LeftCourseware()
		{
			// Does nothing when no courseware is open, so a second leave sends no second stop.
			if (CurrentCourseware != null)
			{
				// The stop action and its duration are taken before the state is cleared, because
				// GenerateCoursewareAction reads CurrentCourseware.
				var action = GenerateCoursewareAction(EventEnum.stop);

				var fillWithDuration = FillWithDuration(action, CoursewareDuration);
				CurrentCourseware = null;
				CoursewareDuration = 0;
				_timer.Stop();
				await Submit(fillWithDuration);
			}
		}

		private async void WhenActivityEntered(ActivityFolderViewModel activity)
		{
			// Unlike the other handlers, this one ignores a null activity instead of throwing.
			if (activity == null)
			{
				return;
			}

			CurrentActivity = activity;

			var action = GenerateActivityAction(EventEnum.start);

			await Submit(action);
		}

		public async Task Submit(MoocAction m)
		{
			try
			{
				// Prints the action as indented JSON to the console before sending it.
				Console.WriteLine(m.ToBsonDocument());
				await _behaviorWebApiService.Submit(m);
			}
			catch (Exception e)
			{
				// Send errors go to the exception collector and the log and are not rethrown, so
				// the awaiting handler continues.
				_exceptionCollectingService.Collect(e);
				LogCls.WriteLog(LogCls.LogPath, "<BehaviorReporter.Submit>__________" + e.Message);
			}
		}

		/// <summary>
		/// Created in SubscribeEvents, started on courseware entry and stopped in LeftCourseware.
		/// </summary>
		private DispatcherTimer _timer;
	}
}

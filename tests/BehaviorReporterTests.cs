/*
 * Drives the example Shell against Collector.Program.Serve on a loopback HttpListener and checks
 * the JSON actions the module posts. Record parses each accepted body on a server thread and
 * queues it in _received. Send executes commands and takes one queued action per command, failing
 * after ten seconds. The constructor runs once per test, so each test gets its own port, listener,
 * server thread and logged-in shell. Enum fields in the JSON are compared as integers.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Client.BehaviorReporter.Interface;
using Client.Host;
using Client.Infrastructure.GlobalEvent;
using Client.Infrastructure.ServiceInterface;
using Client.Infrastructure.ViewModel.Folder;
using Microsoft.Practices.Unity;
using Model;
using Model.Behavior;
using Newtonsoft.Json.Linq;
using PublishLogger;
using Xunit;

namespace Client.BehaviorReporter.Tests
{
    /// <summary>
    /// Each test loads the module into the example host's shell, logged in, posting to the collector stand-in on a
    /// free local port.
    /// </summary>
    public class BehaviorReporterTests
    {
        /// <summary>
        /// Filled by Record on server threads and drained by Send on the test thread.
        /// </summary>
        private readonly BlockingCollection<JObject> _received = new BlockingCollection<JObject>();
        private readonly string _url;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Shell _shell;
        /// <summary>
        /// When set, Record holds back stop actions for 1.5 seconds, which delays both their
        /// queuing and their HTTP response.
        /// </summary>
        private bool _stopsAnsweredLate;

        public BehaviorReporterTests()
        {
            // Port 0 lets the system pick a free port. The probe is stopped before the listener
            // binds that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(_url);
            _listener.Start();
            // One server thread answers requests one at a time.
            new Thread(() => Collector.Program.Serve(_listener, Record)) { IsBackground = true }.Start();
            _shell = new Shell(_url);
            // Logs in so that every action carries a user.
            _shell.Execute("login alice sjtu 学生");
        }

        private void Record(string body)
        {
            // Record runs before Serve sends the status, so any sleep here delays the reply the
            // poster awaits.
            var action = JObject.Parse(body);
            if (_stopsAnsweredLate && (int)action["EventType"] == (int)EventEnum.stop)
            {
                Thread.Sleep(1500);
            }
            _received.Add(action);
        }

        /// <summary>
        /// Cast to the concrete class to reach IsCurrentTabLearningPanel.
        /// </summary>
        private BehaviorReporter Reporter => (BehaviorReporter)_shell.Container.Resolve<IBehaviorReporter>();

        /// <summary>
        /// Executes each command, waiting for the action it sends; returns the last one.
        /// </summary>
        private JObject Send(params string[] commands)
        {
            JObject action = null;
            foreach (var command in commands)
            {
                _shell.Execute(command);
                // Takes exactly one action per command, so earlier ones are consumed and only the
                // last is returned.
                Assert.True(_received.TryTake(out action, TimeSpan.FromSeconds(10)), "nothing sent for " + command);
            }
            return action;
        }

        /// <summary>
        /// Proves that the commands sent nothing: the next action to arrive is the one this tab sends.
        /// </summary>
        private void AssertNothingSentBy(string command)
        {
            _shell.Execute(command);
            // If the command had sent an action, Send would take that one first, and its TabId
            // would not be 课程通知.
            Assert.Equal((int)TabEnum.课程通知, (int)Send("tab 课程通知")["EventContext"]["TabId"]);
        }

        [Fact]
        public void InitializeRegistersTheServicesAsSingletons()
        {
            var container = _shell.Container;
            Assert.Same(container.Resolve<IBehaviorReporter>(), container.Resolve<IBehaviorReporter>());
            Assert.Same(container.Resolve<ICheatingWatcher>(), container.Resolve<ICheatingWatcher>());
            Assert.Same(container.Resolve<IBehaviorWebApiService>(), container.Resolve<IBehaviorWebApiService>());
        }

        [Fact]
        public void EveryActionCarriesTheUserAndEachLoginANewSession()
        {
            // Replaces alice as the current user.
            _shell.Execute("login bob campus 教师");
            var first = Send("course c1 学生");
            Assert.Equal("bob", (string)first["UserId"]);
            Assert.Equal("campus", (string)first["UserDomain"]);
            Assert.Equal((int)UserSakaiRoleEnum.教师, (int)first["UserSystemRole"]);
            Assert.Equal(Process.GetCurrentProcess().ProcessName, (string)first["SysAppId"]);

            // The same user logging in again must get a new UserSession.
            _shell.Execute("login bob campus 教师");
            Assert.NotEqual((string)first["UserSession"], (string)Send("course c1 学生")["UserSession"]);
        }

        [Fact]
        public void EnteringACourseSendsItWithTheCourseRoleAndReturnsToTheLearningTab()
        {
            var action = Send("course c1 助教");
            Assert.Equal("c1", (string)action["EventContext"]["CourseId"]);
            Assert.Equal((int)UserSakaiRoleEnum.助教, (int)action["UserCourseRole"]);

            // After a non-learning tab, entering another course must reset to the learning tab.
            Send("tab 讨论交流", "course c2 学生");
            Assert.True(Reporter.IsCurrentTabLearningPanel());

            ((CourseCenterBusinessService)_shell.Container.Resolve<ICourseCenterBusinessService>()).CurrentCourse = null;
            Assert.Equal((int)UserSakaiRoleEnum.无, (int)Send("tab 讨论交流")["UserCourseRole"]);
        }

        [Fact]
        public void EnteringATabSendsItButTheLearningTabSendsNothing()
        {
            var context = Send("course c1 学生", "tab 作业考试")["EventContext"];
            Assert.Equal("c1", (string)context["CourseId"]);
            Assert.Equal((int)TabEnum.作业考试, (int)context["TabId"]);
            Assert.False(Reporter.IsCurrentTabLearningPanel());

            AssertNothingSentBy("tab 学在其中");
        }

        [Fact]
        public void EnteringALearningUnitSendsIt()
        {
            Assert.Equal("u1", (string)Send("course c1 学生", "unit u1")["EventContext"]["LearningUnitId"]);
        }

        [Fact]
        public void LeavingACoursewareSendsTheSecondsCountedWhileItWasOpen()
        {
            var start = Send("course c1 学生", "unit u1", "courseware w1");
            Assert.Equal((int)EventEnum.start, (int)start["EventType"]);
            // After 2.5 seconds the range 1 to 3 leaves room for timing and rounding.
            Thread.Sleep(2500);

            var stop = Send("leave");
            Assert.Equal((int)EventEnum.stop, (int)stop["EventType"]);
            Assert.Equal("w1", (string)stop["EventContext"]["CoursewareId"]);
            Assert.InRange((int)stop["EventParameter"]["Total"], 1, 3);

            // A second leave, with no courseware open, sends nothing.
            AssertNothingSentBy("leave");

            // w2's stop is answered, on one of two threads, after w3's start: the late answer must not halt w3's count.
            _stopsAnsweredLate = true;
            // A second server thread lets w3's start be answered while the first thread sleeps on
            // w2's stop.
            new Thread(() => Collector.Program.Serve(_listener, Record)) { IsBackground = true }.Start();
            Send("courseware w2");
            // Not Send: w2's stop reaches the queue only after its 1.5-second delay.
            _shell.Execute("leave");
            // Takes w3's start, which arrives through the other thread ahead of w2's stop.
            Send("courseware w3");
            Thread.Sleep(4000);
            // w2's stop has arrived during the four-second sleep.
            Assert.Equal("w2", (string)_received.Take()["EventContext"]["CoursewareId"]);
            // About four seconds elapse from w3's start until this leave, so 3 to 5 is expected.
            Assert.InRange((int)Send("leave")["EventParameter"]["Total"], 3, 5);
        }

        [Fact]
        public void EnteringAnActivitySendsItAndANullActivityIsIgnored()
        {
            Send("course c1 学生", "unit u1", "courseware w1");
            // A null activity must post nothing: the next action taken is a1's.
            _shell.Publish<ActivityEnterEvent, ActivityFolderViewModel>(null);

            var context = Send("activity a1")["EventContext"];
            Assert.Equal("w1", (string)context["CoursewareId"]);
            Assert.Equal("a1", (string)context["ActivityId"]);
        }

        [Fact]
        public void AFailedPostIsCollectedAndLogged()
        {
            var errors = new StringWriter();
            var standardError = Console.Error;
            // Captures standard error to see ExceptionCollectingService's output.
            Console.SetError(errors);
            try
            {
                // Deletes the log so that 404 lines from earlier runs cannot satisfy the check.
                File.Delete(LogCls.LogPath);
                // The record path becomes /missing/ubrApi/Behavior/Record, which Serve answers
                // with 404. This new shell has its own dispatcher.
                var shell = new Shell(_url + "missing/");
                shell.Execute("login alice sjtu 学生");
                shell.Execute("course c1 学生");
                var logged = "";
                // Polls up to 100 times at 100 ms, about ten seconds.
                for (var wait = 0; wait < 100 && !logged.Contains("404"); wait++)
                {
                    Thread.Sleep(100);
                    logged = File.Exists(LogCls.LogPath) ? File.ReadAllText(LogCls.LogPath) : "";
                }
                Assert.Contains("<BehaviorReporter.Submit>__________Response status code does not indicate success: 404", logged);
                Assert.Contains("Collected: Response status code does not indicate success: 404", errors.ToString());
            }
            finally
            {
                Console.SetError(standardError);
            }
        }

        [Fact]
        public void WhileAListedToolRunsTheCoursewareSecondsAreNotCounted()
        {
            // Copies /bin/sleep under the name QMacro, which yields a 30-second process with that
            // name.
            var tool = Path.Combine(Path.GetTempPath(), "QMacro");
            File.Copy("/bin/sleep", tool, true);
            var process = Process.Start(tool, "30");
            try
            {
                Assert.False(_shell.Container.Resolve<ICheatingWatcher>().CheatingCheck());
                Send("course c1 学生", "unit u1", "courseware w1");
                Thread.Sleep(2500);
                // Despite the 2.5-second wait, the test expects a Total of 0.
                Assert.Equal(0, (int)Send("leave")["EventParameter"]["Total"]);
            }
            finally
            {
                // Killed even when an assertion fails.
                process.Kill();
            }
        }

        [Fact]
        public void QuitAwaitsTheFinalizersWhichSendTheOpenCoursewaresStop()
        {
            // Execute returns from quit only after the finalizers, so their stop for w1 is the
            // last action posted.
            var stop = Send("course c1 学生", "unit u1", "courseware w1", "quit");
            Assert.Equal((int)EventEnum.stop, (int)stop["EventType"]);
            Assert.Equal("w1", (string)stop["EventContext"]["CoursewareId"]);

            // The shell still accepts commands after quit. A second quit, with no courseware open,
            // sends nothing.
            AssertNothingSentBy("quit");
        }
    }
}

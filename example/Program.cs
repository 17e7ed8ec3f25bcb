// A short host in place of the client shell, which is not in this repository. It does the shell's part and no
// more: registers the shell's services, loads Client.BehaviorReporter, publishes the navigation events typed on
// standard input on a running Dispatcher, and at quit awaits every IFinalizer.
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Client.BehaviorReporter;
using Client.Infrastructure.GlobalEvent;
using Client.Infrastructure.ServiceInterface;
using Client.Infrastructure.ViewModel;
using Client.Infrastructure.ViewModel.Folder;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Unity;
using Model;
using Model.Behavior;

namespace Client.Host
{
    /// <summary>
    /// LogIn stores the user before it raises NewUserLogIn, so any handler that reads CurrentUser
    /// sees the new user. Shell calls LogIn on the dispatcher thread, so the handlers run there
    /// too.
    /// </summary>
    public class LoginBusinessService : ILoginBusinessService
    {
        public UserViewModel CurrentUser { get; private set; }

        public event EventHandler NewUserLogIn;

        public void LogIn(UserViewModel user)
        {
            CurrentUser = user;
            NewUserLogIn?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The setter is public. Shell sets CurrentCourse before it publishes CourseEnteredEvent, and
    /// the tests set it to null directly.
    /// </summary>
    public class CourseCenterBusinessService : ICourseCenterBusinessService
    {
        public CourseViewModel CurrentCourse { get; set; }
    }

    /// <summary>
    /// Writes "Collected: " and the message to standard error. The tests redirect Console.Error and
    /// look for that prefix.
    /// </summary>
    public class ExceptionCollectingService : IExceptionCollectingService
    {
        public void Collect(Exception exception) => Console.Error.WriteLine("Collected: " + exception.Message);
    }

    /// <summary>
    /// Each call builds a new HttpClient.
    /// </summary>
    public class ClientTokenService : IClientTokenService
    {
        public HttpClient GetHttpClient() => new HttpClient();
    }

    public class HostConfigurationService : IHostConfigurationService
    {
        /// <summary>
        /// Holds the collector base URL that was passed to Shell's constructor.
        /// </summary>
        public string UserBehaviorCollectorWebApiBase { get; set; }
    }

    /// <summary>
    /// Posts continuations back to the dispatcher, as WPF's DispatcherSynchronizationContext does; Mono leaves that
    /// one unimplemented.
    /// </summary>
    public class DispatcherContext : SynchronizationContext
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherContext(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Queues the callback at Normal priority and returns at once, so a continuation captured
        /// on the dispatcher thread resumes later on that same thread.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object state)
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, callback, state);
        }
    }

    public class Shell
    {
        /// <summary>
        /// Printed at startup and again after any unknown command or command with missing or bad
        /// arguments.
        /// </summary>
        private const string Usage = "commands: login <user> <domain> <role> | course <id> <role> | tab <tab>"
            + " | unit <id> | courseware <id> | activity <id> | leave | quit";

        /// <summary>
        /// Public so that tests can resolve the module's services from the same container.
        /// </summary>
        public readonly UnityContainer Container = new UnityContainer();
        private readonly LoginBusinessService _login = new LoginBusinessService();
        private readonly CourseCenterBusinessService _courseCenter = new CourseCenterBusinessService();
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// The last courseware entered, which "leave" publishes. It stays null until a "courseware"
        /// command has run.
        /// </summary>
        private CoursewareFolderViewModel _courseware;

        public Shell(string collectorUrl)
        {
            // Hands the new thread's dispatcher back to the constructor.
            var started = new TaskCompletionSource<Dispatcher>();
            new Thread(() =>
            {
                // The context is installed before SetResult, so work queued from the constructor
                // onward already runs under it.
                SynchronizationContext.SetSynchronizationContext(new DispatcherContext(Dispatcher.CurrentDispatcher));
                started.SetResult(Dispatcher.CurrentDispatcher);
                // Mono's Dispatcher.Run shares one frame across the process; a frame of its own lets shells coexist.
                Dispatcher.PushFrame(new DispatcherFrame());
            }) { IsBackground = true }.Start();
            // Blocks until the thread has created its dispatcher. Work queued before PushFrame
            // starts simply waits in the queue.
            _dispatcher = started.Task.Result;

            // A single aggregator means the module's subscriptions and Publish below meet on the
            // same event objects.
            Container.RegisterType<IEventAggregator, EventAggregator>(new ContainerControlledLifetimeManager());
            // The registered instances are the very objects Shell mutates, so the module reads the
            // current user and course through them.
            Container.RegisterInstance<ILoginBusinessService>(_login);
            Container.RegisterInstance<ICourseCenterBusinessService>(_courseCenter);
            Container.RegisterInstance<IExceptionCollectingService>(new ExceptionCollectingService());
            Container.RegisterInstance<IClientTokenService>(new ClientTokenService());
            Container.RegisterInstance<IHostConfigurationService>(new HostConfigurationService { UserBehaviorCollectorWebApiBase = collectorUrl });
            // The module is resolved and initialized on the dispatcher thread, so its
            // subscriptions and captured contexts belong to that thread.
            OnDispatcher(() => Container.Resolve<BehaviorReporterModule>().Initialize());
        }

        /// <summary>
        /// Runs the action on the dispatcher's thread and waits for it; Mono's Dispatcher.Invoke from another thread
        /// never returns.
        /// </summary>
        public void OnDispatcher(Action action)
        {
            var done = new TaskCompletionSource<bool>();
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                action();
                done.SetResult(true);
            }));
            // Blocks the caller until the action has completed on the dispatcher thread.
            done.Task.Wait();
        }

        public void Publish<TEvent, TPayload>(TPayload payload) where TEvent : CompositePresentationEvent<TPayload>, new()
        {
            // Subscribers run synchronously on the dispatcher thread before Publish returns.
            OnDispatcher(() => Container.Resolve<IEventAggregator>().GetEvent<TEvent>().Publish(payload));
        }

        /// <summary>
        /// Carries out one typed command; false once quit has awaited every finalizer.
        /// </summary>
        public bool Execute(string line)
        {
            // An empty line yields [""], which matches no case and falls through to Usage.
            var words = line.Split(' ');
            try
            {
                // A missing word throws IndexOutOfRangeException and an unknown enum name throws
                // ArgumentException. For example, "tab" alone fails at words[1]; it prints Usage
                // and returns true.
                switch (words[0])
                {
                    case "login":
                        var user = new UserViewModel { UserName = words[1], Model = new UserModel { DomainId = words[2] }, UserCasRole = Parse<UserSakaiRoleEnum>(words[3]) };
                        OnDispatcher(() => _login.LogIn(user));
                        return true;
                    case "course":
                        // CurrentCourse is set before publishing, so subscribers reading the
                        // service see the course just entered.
                        _courseCenter.CurrentCourse = new CourseViewModel { Model = new CourseModel { Id = words[1] }, Role = Parse<UserSakaiRoleEnum>(words[2]) };
                        Publish<CourseEnteredEvent, CourseViewModel>(_courseCenter.CurrentCourse);
                        return true;
                    case "tab":
                        Publish<TabEnterEvent, TabEnum>(Parse<TabEnum>(words[1]));
                        return true;
                    case "unit":
                        Publish<LearningUnitEnterEvent, LearningUnitViewModel>(new LearningUnitViewModel { Model = new LearningUnitModel { Id = words[1] } });
                        return true;
                    case "courseware":
                        _courseware = new CoursewareFolderViewModel { Model = new FolderModel { Id = words[1] } };
                        Publish<CoursewareEnterEvent, CoursewareFolderViewModel>(_courseware);
                        return true;
                    case "activity":
                        Publish<ActivityEnterEvent, ActivityFolderViewModel>(new ActivityFolderViewModel { Model = new FolderModel { Id = words[1] } });
                        return true;
                    case "leave":
                        // Publishes the remembered courseware, which is null if none was entered.
                        Publish<CoursewareLeftEvent, CoursewareFolderViewModel>(_courseware);
                        return true;
                    case "quit":
                        Task finalizing = null;
                        // Only the task collection happens on the dispatcher. The wait below runs
                        // on the calling thread, which leaves the dispatcher free to run any
                        // continuation the finalizers post back to it.
                        OnDispatcher(() => finalizing = Task.WhenAll(Container.ResolveAll<IFinalizer>().Select(finalizer => finalizer.TaskToFinalize())));
                        finalizing.Wait();
                        return false;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException)
            {
            }
            // Reached for unknown words and for the caught argument errors.
            Console.WriteLine(Usage);
            return true;
        }

        /// <summary>
        /// Matches enum member names case-sensitively, e.g. "学生"; Enum.Parse also accepts numeric
        /// strings.
        /// </summary>
        private static T Parse<T>(string name) => (T)Enum.Parse(typeof(T), name);

        public static void Main(string[] args)
        {
            var shell = new Shell(args[0]);
            Console.WriteLine(Usage);
            // End of input (null) counts as quit, so the finalizers are still awaited.
            while (shell.Execute(Console.ReadLine() ?? "quit"))
            {
            }
        }
    }
}

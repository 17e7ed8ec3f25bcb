// Stand-in for the client shell's shared library (Client.Infrastructure), which is not in this repository: the
// service contracts, view models, navigation events and configuration this module uses, with only their called
// members. The shell implements the services.
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Client.Infrastructure.ViewModel;
using Client.Infrastructure.ViewModel.Folder;
using Microsoft.Practices.Prism.Events;
using Model;
using Model.Behavior;

namespace Client.Infrastructure.ServiceInterface
{
    public interface IBehaviorReporter
    {
        void SubscribeEvents();

        Task LeftCourseware();
    }

    /// <summary>
    /// The shell awaits every registered finalizer's task before it exits.
    /// </summary>
    public interface IFinalizer
    {
        Task TaskToFinalize();
    }

    public interface ICourseCenterBusinessService
    {
        CourseViewModel CurrentCourse { get; }
    }

    public interface ILoginBusinessService
    {
        UserViewModel CurrentUser { get; }

        event EventHandler NewUserLogIn;
    }

    public interface IExceptionCollectingService
    {
        void Collect(Exception exception);
    }

    public interface IClientTokenService
    {
        HttpClient GetHttpClient();
    }

    public interface IHostConfigurationService
    {
        string UserBehaviorCollectorWebApiBase { get; }
    }
}

namespace Client.Infrastructure.ViewModel
{
    public class UserViewModel
    {
        public string UserName { get; set; }
        public UserSakaiRoleEnum UserCasRole { get; set; }
        public UserModel Model { get; set; }
    }

    public class CourseViewModel
    {
        public CourseModel Model { get; set; }
        public UserSakaiRoleEnum Role { get; set; }
    }

    public class LearningUnitViewModel { public LearningUnitModel Model { get; set; } }
}

namespace Client.Infrastructure.ViewModel.Folder
{
    public class CoursewareFolderViewModel { public FolderModel Model { get; set; } }

    public class ActivityFolderViewModel { public FolderModel Model { get; set; } }
}

namespace Client.Infrastructure.GlobalEvent
{
    public class CourseEnteredEvent : CompositePresentationEvent<CourseViewModel> { }

    public class TabEnterEvent : CompositePresentationEvent<TabEnum> { }

    public class LearningUnitEnterEvent : CompositePresentationEvent<LearningUnitViewModel> { }

    public class CoursewareEnterEvent : CompositePresentationEvent<CoursewareFolderViewModel> { }

    public class CoursewareLeftEvent : CompositePresentationEvent<CoursewareFolderViewModel> { }

    public class ActivityEnterEvent : CompositePresentationEvent<ActivityFolderViewModel> { }
}

namespace Client.Infrastructure.Configurations
{
    public static class AppConfigurationManager
    {
        /// <summary>
        /// The version of the running client program.
        /// </summary>
        public static string ClientVersion
        {
            get { return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString(); }
        }
    }
}

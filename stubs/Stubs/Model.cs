// Stand-in for the client's shared data model (namespaces Model and Model.Behavior), which is not in this
// repository: the roles, the records the view models wrap, and the behaviour record with its contexts.
using MongoDB.Bson;

namespace Model
{
    public enum UserSakaiRoleEnum { 无, 学生, 助教, 教师 }

    public class UserModel { public string DomainId { get; set; } }

    public class CourseModel { public string Id { get; set; } }

    public class LearningUnitModel { public string Id { get; set; } }

    public class FolderModel { public string Id { get; set; } }
}

namespace Model.Behavior
{
    public enum EventEnum { start, stop }

    public enum TabEnum { 学在其中, 课程通知, 讨论交流, 作业考试 }

    /// <summary>
    /// One learner action as the behaviour collector records it.
    /// </summary>
    public class MoocAction
    {
        public ObjectId _id { get; set; }
        public string UserSession { get; set; }
        public string UserId { get; set; }
        public string UserDomain { get; set; }
        public UserSakaiRoleEnum UserSystemRole { get; set; }
        public UserSakaiRoleEnum UserCourseRole { get; set; }
        public string SysAppId { get; set; }
        public string SysAppVer { get; set; }
        public string SysOs { get; set; }
        public EventEnum EventType { get; set; }
        public Course EventContext { get; set; }
        public Duration EventParameter { get; set; }
    }

    /// <summary>
    /// The root of the event contexts: each narrower context adds its own id to the ids around it.
    /// </summary>
    public class Course { public string CourseId { get; set; } }

    public class Tab : Course { public TabEnum TabId { get; set; } }

    public class LearningUnit : Course { public string LearningUnitId { get; set; } }

    public class Courseware : LearningUnit { public string CoursewareId { get; set; } }

    public class Activity : Courseware { public string ActivityId { get; set; } }

    public class Duration { public int Total { get; set; } }
}

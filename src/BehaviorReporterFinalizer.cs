/*
 * Adapts the behavior reporter to IFinalizer: the finalizer's task is simply the reporter's
 * LeftCourseware call.
 */
using System.Threading.Tasks;
using Client.Infrastructure.ServiceInterface;

namespace Client.BehaviorReporter
{
    public class BehaviorReporterFinalizer : IFinalizer
    {
        private readonly IBehaviorReporter _behaviorReporter;

        public BehaviorReporterFinalizer(IBehaviorReporter behaviorReporter)
        {
            _behaviorReporter = behaviorReporter;
        }


        public Task TaskToFinalize()
        {
            // Returns the reporter's task without awaiting it, so whoever runs the finalizers
            // decides when to wait.
            return _behaviorReporter.LeftCourseware();
        }
    }
}

/*
 * Contract for a yes-or-no cheating check; CheatingWatcher returns true when no forbidden process
 * is running.
 */
namespace Client.BehaviorReporter.Interface
{
    public interface ICheatingWatcher
    {
        bool CheatingCheck();
    }
}

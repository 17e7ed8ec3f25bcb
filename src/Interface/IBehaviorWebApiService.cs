/*
 * Contract for sending one recorded user action to the behavior collection web API.
 */
using System.Threading.Tasks;
using Model.Behavior;

namespace Client.BehaviorReporter.Interface
{
    public interface IBehaviorWebApiService
    {
        Task Submit(MoocAction action);
    }    
}

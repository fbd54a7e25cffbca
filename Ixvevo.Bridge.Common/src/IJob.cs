/*
 * Defines a minimal contract: a unit of work started by one parameterless call.
 */
namespace Ixvevo.Bridge.Common.Job
{
    public interface IJob
    {
        void Run();
    }
}

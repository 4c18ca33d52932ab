// Stand-in for Unity.Jobs.JobHandle (Unity Jobs): type only, no jobs run.
namespace Unity.Jobs
{
    public struct JobHandle { }
}

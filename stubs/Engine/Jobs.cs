// Stand-in for the engine's Unity.Jobs types: a job interface whose producer runs a job through
// its static Execute.
using System;

namespace Unity.Jobs
{
    [AttributeUsage(AttributeTargets.Interface)]
    public class JobProducerTypeAttribute : Attribute
    {
        public JobProducerTypeAttribute(Type producerType)
        {
            ProducerType = producerType;
        }

        public Type ProducerType { get; }
    }

    [JobProducerType(typeof(JobProducer<>))]
    public interface IJob
    {
        void Execute();
    }

    public static class JobProducer<T> where T : struct, IJob
    {
        public static void Execute(ref T job)
        {
            job.Execute();
        }
    }
}

/*
 * Declares a disposable job modifier that reads job data and emits bytes through an async writer
 * callback, and the factory that creates and releases modifiers.
 */
using Contracts;
using System;
using System.IO;
using System.Threading.Tasks;

namespace JobDeliverer
{
    public interface IJobModifier : IDisposable
    {
        Task Modify(PrintRequest request, Stream jobData, Func<byte[], Task> writeOutput);
    }

    public interface IJobModifierFactory
    {
        IJobModifier Create(PrintRequest request, Job job, Common.IJobDeliveryProgressSource jobDeliveryProgressSource);
        void Release(IJobModifier component);
    }
}

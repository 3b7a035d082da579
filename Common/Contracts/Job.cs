/*
 * Pairs a job's metadata with the stream holding its data, both stored as given.
 */
using System.IO;

namespace Contracts
{
    public class Job
    {
        public Job(JobInfo jobInfo, Stream data)
        {
            JobInfo = jobInfo;
            Data = data;
        }

        public JobInfo JobInfo { get; }

        public Stream Data { get; }
    }
}

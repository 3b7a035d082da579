/*
 * Last write time in UTC and size of a stored document.
 */
using System;

namespace DocumentStore
{
    public class DocumentInfo
    {
        public DateTime LastModified { get; set; }
        public long Size { get; set; }
    }
}

/*
 * Settings shared by all parts of the program: culture name and two window timeouts.
 */
using System;

namespace Configuration
{
    public interface ICommonConfiguration : IConfigurationSection
    {
        string Culture { get; }
        TimeSpan NotificationWindowTimeout { get; }
        TimeSpan ProcessingFinishedWindowTimeout { get; }
    }
}

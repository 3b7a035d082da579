/*
 * Windsor installer for the job store components. The cron trigger file system and CronTrigger are
 * transient, so every component that resolves them gets its own instance. The cleaner, document
 * store factory and job store take Windsor's default singleton lifestyle.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace JobStores
{
    public class JobStoreInstaller : IWindsorInstaller
    {
        #region IWindsorInstaller Members

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<ICronTriggerFileSystem>().ImplementedBy<DefaultCronTriggerFileSystem>().LifestyleTransient());
            container.Register(Component.For<CronTrigger>().LifestyleTransient());
            container.Register(Component.For<IJobCleaner>().ImplementedBy<JobCleaner>());
            container.Register(Component.For<IDocumentStoreFactory>().ImplementedBy<DocumentStoreFactory>());
            container.Register(Component.For<IJobStore>().ImplementedBy<JobStore>());
        }

        #endregion
    }
}

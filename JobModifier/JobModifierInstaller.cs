/*
 * Registers the job modifiers with the Castle Windsor container. A typed factory for
 * IJobModifierFactory hands the choice of modifier to JobModifierSelector. The five modifiers and
 * the header modifier are transient, so each resolve gets a new instance. This matters because
 * JobModifier stores per-job state in fields.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using JobDeliverer;

namespace JobModifier
{
    public class JobModifierInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<IJobModifierFactory>()
                .AsFactory(c => c.SelectedWith(new JobModifierSelector()))
            );

            container.Register(Component.For<JobModifier>().LifestyleTransient());
            container.Register(Component.For<PclXpsJobModifier>().LifestyleTransient());
            container.Register(Component.For<PdfJobModifier>().LifestyleTransient());
            container.Register(Component.For<JobModifier3D>().LifestyleTransient());
            container.Register(Component.For<JobModifierHcprender>().LifestyleTransient());

            // This registration has no lifestyle, so Windsor's default singleton applies.
            // XcptModifier holds no per-job instance state, only a static logger.
            container.Register(Component.For<IXcptModifier>().ImplementedBy<XcptModifier>());
            // This is transient because each header modifier is initialized for one request and
            // driver.
            container.Register(Component.For<IHeaderModifier>().ImplementedBy<HeaderModifier>().LifestyleTransient());
            container.Register(Component.For<IHeaderModificationFactory>().ImplementedBy<HeaderModificationFactory>());
        }
    }
}

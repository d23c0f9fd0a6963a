using System.Linq;
using System.Reflection;
using Autofac;

namespace Calabash.Common
{
    /// <summary>
    /// Builds the [Inject] classes of the given assemblies, one instance each, registered as
    /// themselves and as every interface they implement.
    /// </summary>
    public static class InjectContainer
    {
        public static IContainer Build(params Assembly[] assemblies)
        {
            var builder = new ContainerBuilder();
            var types = assemblies.Append(typeof(EventBus).Assembly).Distinct()
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && t.GetCustomAttribute<InjectAttribute>() != null);
            foreach (var type in types)
            {
                builder.RegisterType(type).AsSelf().AsImplementedInterfaces().SingleInstance();
            }
            return builder.Build();
        }
    }
}

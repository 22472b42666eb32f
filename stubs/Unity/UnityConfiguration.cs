// Stand-in for the Unity configuration package (Microsoft.Practices.Unity.Configuration), which is
// not served. It holds only what the service calls: the <unity> section type and LoadConfiguration,
// which registers each <register type mapTo name> of the named <container> with the container.
using System;
using System.Configuration;
using System.Linq;
using System.Xml;

using Unity;

namespace Microsoft.Practices.Unity.Configuration
{
    /// <summary>
    /// The <unity> section: it is kept as XML and read when a container is loaded.
    /// </summary>
    public class UnityConfigurationSection : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            return section;
        }
    }

    public static class UnityContainerExtensions
    {
        public static IUnityContainer LoadConfiguration(this IUnityContainer container, string containerName)
        {
            var section = (XmlNode)ConfigurationManager.GetSection("unity");
            var registrations = section.SelectNodes($"container[@name='{containerName}']/register");
            foreach (XmlElement register in registrations)
            {
                var name = register.GetAttribute("name");
                container.RegisterType(FindType(register.GetAttribute("type")), FindType(register.GetAttribute("mapTo")),
                    name == string.Empty ? null : name);
            }

            return container;
        }

        /// <summary>
        /// Type names are full names without an assembly, so every loaded assembly is searched.
        /// </summary>
        private static Type FindType(string fullName)
        {
            var type = Type.GetType(fullName) ?? AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType(fullName)).FirstOrDefault(found => found != null);
            if (type == null)
            {
                throw new ConfigurationErrorsException($"The type {fullName} could not be found");
            }

            return type;
        }
    }
}

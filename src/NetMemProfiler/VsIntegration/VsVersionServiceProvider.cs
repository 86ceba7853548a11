using System;

using GaltaVan.Diagnostics;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    /// <summary>
    /// Creates helpers whose implementation depends on the Visual Studio version, by type name.
    /// All of them are in the package's own assembly.
    /// </summary>
    internal sealed class VsVersionServiceProvider
    {
        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("-GaltaVan.NetMemProfiler.VsIntegration.VsVersionServiceProvider");

        /// <summary>
        /// Creates the type named typeName (full name) through its parameterless constructor.
        /// Returns null when the type does not exist, is not a T, or cannot be created.
        /// </summary>
        internal T CreateService<T>(string typeName) where T : class
        {
            try
            {
                Type serviceType = typeof(VsVersionServiceProvider).Assembly.GetType(typeName, false);
                if (serviceType == null || !typeof(T).IsAssignableFrom(serviceType))
                {
                    dbgLogger.Warn("No service type '" + typeName + "' of type " + typeof(T).FullName + ".");
                    return null;
                }

                return (T)Activator.CreateInstance(serviceType, true);
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                dbgLogger.Warn("Failed to create service '" + typeName + "'.", ex);
                return null;
            }
        }
    }
}

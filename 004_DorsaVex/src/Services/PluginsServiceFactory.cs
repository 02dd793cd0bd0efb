/*
 * Chooses the IPluginsServiceManager implementation named by ConnectionPluginSettings.PluginName
 * and resolves it from the service provider.
 */
using DorsaVex.Interface;
using DorsaVex.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace DorsaVex.Services
{
    public class PluginsServiceFactory
    {
        private readonly IServiceProvider serviceProvider;
        private readonly ConnectionPluginSettings connectionPlugin;
        public PluginsServiceFactory(IServiceProvider p, ConnectionPluginSettings connectionPluginSettings) 
        {
            serviceProvider = p;
            connectionPlugin = connectionPluginSettings;
        }
        public IPluginsServiceManager GetPluginService()
        {
            // Matching ignores case, and a null or unknown name throws. The chosen service type
            // must be registered in the container, or GetRequiredService fails.
            switch (connectionPlugin.PluginName?.ToUpper())
            {
                case "NEXO":
                    return serviceProvider.GetRequiredService<NexoPluginService>();
                case "OPTIMA":
                    return serviceProvider.GetRequiredService<OptimaPluginService>();
                default:
                    throw new Exception("nieznany serwis");
            }
        }
    }
}

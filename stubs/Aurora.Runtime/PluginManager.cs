// Stand-in for the host application's plug-in manager: loads the plug-in assemblies that sit
// beside the running program and keys one instance of each IPlugin by its InternalName.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Aurora.Runtime.PluginManager
{
    public sealed class PluginManager
    {
        private static readonly Lazy<PluginManager> LazyInstance = new Lazy<PluginManager>(() => new PluginManager());
        private readonly Dictionary<string, IPlugin> _plugins = new Dictionary<string, IPlugin>(StringComparer.OrdinalIgnoreCase);

        private PluginManager()
        {
            foreach (string path in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(path).GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(type => type != null).ToArray();
                }
                catch (Exception ex) when (ex is BadImageFormatException || ex is FileLoadException)
                {
                    continue;
                }

                foreach (Type type in types.Where(IsPluginType))
                {
                    var plugin = (IPlugin)Activator.CreateInstance(type);
                    if (!_plugins.ContainsKey(plugin.InternalName))
                        _plugins.Add(plugin.InternalName, plugin);
                }
            }
        }

        public static PluginManager Instance => LazyInstance.Value;

        /// <summary>A type whose own dependencies cannot load here (a WPF control, say) is no plug-in.</summary>
        private static bool IsPluginType(Type type)
        {
            try
            {
                return typeof(IPlugin).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        public List<string> getPluginList()
        {
            return _plugins.Keys.ToList();
        }

        public List<string> PerformPluginAction(string pluginName, string methodName, string[] pars)
        {
            IPlugin plugin;
            if (!_plugins.TryGetValue(pluginName ?? string.Empty, out plugin))
                throw new KeyNotFoundException("Plugin not found: " + pluginName);
            return plugin.PerformPluginAction(methodName, pars);
        }
    }
}

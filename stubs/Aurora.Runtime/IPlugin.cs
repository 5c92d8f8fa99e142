// Stand-in for the host application's plug-in contract (Aurora.Runtime.IPlugin).
using System.Collections.Generic;

namespace Aurora.Runtime
{
    public interface IPlugin
    {
        string Name { get; }

        string InternalName { get; }

        string Description { get; }

        string Version { get; }

        List<string> PerformPluginAction(string methodName, string[] pars);
    }
}

// Example host for the plug-ins: does the host application's part.
//   mono PluginHost.exe                                 lists the loaded plug-ins
//   mono PluginHost.exe <InternalName> <action> [args]  prints each item of the returned list
using System;
using Aurora.Runtime.PluginManager;

namespace PluginHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                foreach (string name in PluginManager.Instance.getPluginList())
                    Console.WriteLine(name);
                return 0;
            }

            string[] pars = new string[args.Length - 2];
            Array.Copy(args, 2, pars, 0, pars.Length);
            var result = PluginManager.Instance.PerformPluginAction(args[0], args[1], pars);
            foreach (string item in result ?? new System.Collections.Generic.List<string>())
                Console.WriteLine(item);
            return result != null && result.Count > 0 && result[0] == "OK" ? 0 : 1;
        }
    }
}

using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace SPSSConnector
{
    /// <summary>
    /// One CoreWebView2Environment shared by every option tree, with a user-data folder of the
    /// connector's own. A failed creation is not kept, so the next tree tries again.
    /// </summary>
    internal static class WebView2EnvironmentProvider
    {
        private static readonly object SyncRoot = new object();
        private static Task<CoreWebView2Environment> _environment;

        public static Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            lock (SyncRoot)
            {
                if (_environment == null || _environment.IsFaulted || _environment.IsCanceled)
                {
                    string userDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Aurora",
                        "Plugins",
                        "SPSSConnector",
                        "WebView2");
                    _environment = CoreWebView2Environment.CreateAsync(null, userDataFolder);
                }

                return _environment;
            }
        }
    }
}

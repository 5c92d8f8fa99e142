/*
 * Console entry point that asks the runtime to remove its license and prints the outcome, exiting
 * with 0 on success or 1 on any exception.
 */
using System;

namespace ResetLicense
{
    static class ResetLicense
    {
        private static int Main(string[] args)
        {

            try
            {
                Aurora.Runtime.license.removeLicense();
                Console.WriteLine("License successfully removed.");
                return 0;
            }
            catch (Exception e)
            {
                // Only the exception message is printed, not its stack trace.
                Console.WriteLine("Error while removing license: " + e.Message);
                return 1;
            }
        }
    }
}

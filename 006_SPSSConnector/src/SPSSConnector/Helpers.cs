/*
 * Declares a static helper class nesting a two-member mode enum.
 */
namespace SPSSConnector
{
    public static class Helpers
    {
        public enum VarModes
        {
            /// <summary>
            /// Unassigned members get defaults: file is 0, text is 1.
            /// </summary>
            file,
            text
        }
    }
}

/*
 * Declares a single lookup that returns a string value for a given path.
 */
namespace Aurora.Core
{
    public interface IAuroraBridge
    {
        string GetVar(string path);
    }
}

/*
 * Issue severities, ordered so Error has the highest underlying value.
 */
namespace Aurora.Plugins.DataQualityInspector
{
    public enum DataQualitySeverity
    {
        Info,
        Warning,
        Error
    }
}

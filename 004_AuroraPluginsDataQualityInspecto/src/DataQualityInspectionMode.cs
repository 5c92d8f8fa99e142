/*
 * Names the inspection modes; Unknown comes first, so it is the enum's default value.
 */
namespace Aurora.Plugins.DataQualityInspector
{
    public enum DataQualityInspectionMode
    {
        Unknown,
        QuickScan,
        FullAudit,
        BeforeRunCheck
    }
}

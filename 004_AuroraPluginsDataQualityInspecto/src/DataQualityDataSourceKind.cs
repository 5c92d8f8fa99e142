/*
 * Names the two kinds of data source an inspection can read from.
 */
namespace Aurora.Plugins.DataQualityInspector
{
    public enum DataQualityDataSourceKind
    {
        DatFromJob,
        SavViaSpssConnector
    }
}

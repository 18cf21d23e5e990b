// Stand-in for the maker's AlarmWatchHealthMonitorSource library, which can't be had. The plug-in
// only constructs a MonitorSource and calls nothing on it, so the stand-in holds nothing.
namespace SelvoVan.AlarmWatchHealthMonitorSource
{
    public class MonitorSource
    {
    }
}

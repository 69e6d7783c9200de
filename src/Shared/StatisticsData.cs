/*
 * Plain holder for one statistics record: a serial number and product ID with side, subregion,
 * bandwidth and data strings.
 */
namespace Shared
{
    public class StatisticsData
    {
        public string SerialNumber { get; set; }

        public string Side { get; set; }

        public string Subregion { get; set; }

        public string Bandwidth { get; set; }

        public string ProductID { get; set; }

        public string Data { get; set; }
    }
}

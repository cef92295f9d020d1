using System.Windows;

namespace FennoLio
{
    public partial class HomeWindow : Window
    {
        /// <summary>
        /// Nested data shape for the status response; types of Maintenance and Restart come from
        /// elsewhere, and any of the three nested objects may be null when absent.
        /// </summary>
        public class ServerStatusResponse
        {
            public bool Success { get; set; }
            public string Expansion { get; set; }
            public string Name { get; set; }
            public string Realmlist { get; set; }
            public string Status { get; set; }
            public bool Auth_online { get; set; }
            public bool World_online { get; set; }
            public int Players_online { get; set; }

            public MaintenanceInfo Maintenance { get; set; }
            public RestartInfo Restart { get; set; }
            public EventInfo Event { get; set; }
        }

        public partial class EventInfo
        {
            /// <summary>
            /// Kept as a string, so parsing the start time is left to the reader.
            /// </summary>
            public string Starts_at { get; set; }
            public int Players_current { get; set; }
            public int Players_max { get; set; }
            public int Players_missing { get; set; }
            /// <summary>
            /// Nullable so a missing remaining time stays distinct from zero seconds.
            /// </summary>
            public double? Seconds_remaining { get; set; }
            public string Url { get; set; }
        }
    }
}

/*
 * Field bag for report filters: nullable start, end and register-date bounds, id arrays for each
 * filter kind, string arrays for log types, types and column names, an optional deactivated flag,
 * an inactive value and a filoMode string.
 */
namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class ReportParameters
    {
        public long? start;
        public long? end;
        public long[] areas;
        public long[] parkings;
        public long[] devices;
        public long[] departments;
        public long[] vehicles;
        public long[] users;
        public long[] userTypes;
        public long[] groups;
        public long[] schedules;
        public string[] accessLogs;
        public long[] creditTypes;
        public long[] operators;
        public long[] inspections;
        public long[] causes;
        public bool? showDeactivated;
        public string[] type;
        public string[] cols;
        public long[] cameras;
        public int? inactive;
        public long? registerDateStart;
        public long? registerDateEnd;
        public string filoMode;
    }
}

/*
 * Defines data holders, one class per report section, whose public fields are written out as JSON
 * with Newtonsoft.Json, each with a complete_code. The IsThereData properties are kept out of the
 * JSON by JsonIgnore. They tell whether a section received any value, judged from a fixed subset
 * of its fields.
 */
using WUApiLib;

namespace ElviRex
{
    public class WindowsUpdates
    {
        /// <summary>
        /// Nullable, so a count that was never filled can stay null rather than reading as zero.
        /// </summary>
        public ushort? total_count;
        public string complete_code;
        public string exception_message;

        [Newtonsoft.Json.JsonIgnore]
        public bool IsThereData
        {
            // True once any of the three fields is set. GetWindowsUpdates always assigns
            // complete_code, so after it runs this holds whenever that code is non-null.
            get
            {
                bool someData = false;
                if (this.total_count != null || this.total_count > 0)
                    someData = true;
                if (this.complete_code != null)
                    someData = true;
                if (this.exception_message != null)
                    someData = true;
                return someData;
            }
        }
    }

    public class DriveInformation
    {
        // fields for JSON output
        public string index;
        public string status;
        public string complete_code;
    }

    public class DiskSpaceInformation
    {
        // fields for JSON output
        public string name;
        /// <summary>
        /// Nullable, so either value can be left null when it was not read.
        /// </summary>
        public ulong? free_space;
        public ulong? size;
        public string complete_code;
    }

    public class CPUInformation
    {
        // fields for JSON output
        public string name;
        public uint? number_of_cores;
        public uint? max_clock_speed;
        public string processor_id;
        public string device_id;
        public string complete_code;
    }

    public class SystemInfomation
    {
        // fields for JSON output
        public short? current_time_zone;
        public string daylight_in_effect;
        public string description;
        public string domain;
        public string manufacturer;
        public string model;
        public uint? number_of_processors;
        public string system_type;
        public ulong? total_physical_memory;
        public string caption;
        public string os_architecture;
        public string version;
        /// <summary>
        /// Unlike the other numeric fields this one is not nullable, so it always carries a value,
        /// zero by default.
        /// </summary>
        public long uptime;
        public string last_boot_up_time;
        public string local_date_time;
        public ulong? size_stored_in_paging_files;
        public ushort? firewall_enabled;
        public string serialNumber;
        public string complete_code;

        [Newtonsoft.Json.JsonIgnore]
        public bool IsThereData
        {
            // Only five fields decide the answer: an object with, say, only domain and model
            // filled still reports false.
            get
            {
                bool someData = false;
                if (this.current_time_zone != null)
                    someData = true;
                if (this.manufacturer != null)
                    someData = true;
                if (this.number_of_processors != null || this.number_of_processors > 0)
                    someData = true;
                if (this.local_date_time != null)
                    someData = true;
                if (this.complete_code != null)
                    someData = true;

                return someData;
            }
        }
    }

    public class ScheduledTasks
    {
        // fields for JSON output
        public string task_name;
        public string status;
        public string last_run_time;
        public string last_result;
        public string complete_code;
    }

    public class BIOSInformation
    {
        // fields for JSON output
        public string serial_number;
        public string complete_code;
        [Newtonsoft.Json.JsonIgnore]
        public bool IsThereData
        {
            // True when either the serial number or the complete code has been set.
            get
            {
                bool someData = false;
                if (this.serial_number != null)
                    someData = true;
                if (this.complete_code != null)
                    someData = true;

                return someData;
            }
        }
}

    /// <summary>
    /// Carries the last update date as text, not as a date value.
    /// </summary>
    public class QFEUpdate
    {
        // fields for JSON output
        public string last_update_date;
        public string complete_code;
    }
}

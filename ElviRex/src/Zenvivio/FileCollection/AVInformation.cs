/*
 * Holds antivirus product details as public string fields that Newtonsoft.Json serializes, plus
 * two computed checks on virus_update_date: IsThereData, kept out of JSON, is false only when that
 * date is null or empty, and IsDate36HoursOld parses the date and compares it with the local
 * clock.
 */
using Newtonsoft.Json;
    
namespace ElviRex {
    public class AVInformation {
        
        public string product_name;
        
        public string edition_name;
        
        public string product_version;
        
        public string virus_update_id;
        
        public string virus_update_date;

        // service info
        public string service_status;
        public string complete_code;
        
        [JsonIgnore]
        public bool IsThereData {
            get {
                bool thereData = true;
                if ((virus_update_date == "") 
                            || (virus_update_date == null)) {
                    thereData = false;
                }
                return thereData;
            }
        }
        
        /// <summary>
        /// This property has no JsonIgnore, so serialization also reads it; a date exactly 36 hours
        /// before now counts as old.
        /// </summary>
        public bool IsDate36HoursOld {
            get {
                bool result = false;
                if (System.Convert.ToDateTime(virus_update_date)
                            <= System.DateTime.Now.AddHours(-36)) {
                    result = true;
                }
                return result;
            }
        }
    }
}

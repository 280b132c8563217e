using Newtonsoft.Json;

namespace ElviRex {
    // special class to collect XMLparts
    public class ZenvivioXMLData
    {
	/// <summary>
	/// If serialized with Newtonsoft.Json, these field names become the JSON keys.
	/// </summary>
	public string _zenvivio_package_version;
        public string _zenvivio_release_date;
    }
}

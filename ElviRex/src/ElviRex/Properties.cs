/*
 * Holds three public strings: compID, requestedComp and groupID.
 */
namespace ElviRex {
    public class Properties {
        public string compID;
        public string requestedComp;
        public string groupID;
    }
}

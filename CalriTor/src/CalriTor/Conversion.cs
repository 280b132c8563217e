/*
 * Turns Unix time_t seconds into a DateTime by adding them to the Unix epoch; for example, 86400
 * gives one day later.
 */
using System;

namespace CalriTor
{
    public class Conversion
    { 
        public DateTime Time_tToDateTime(long time_TDate)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(time_TDate);
        }
    }
}

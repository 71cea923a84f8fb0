/*
 * Shape of the JSON served at /data: a timestamp, its text form to the minute, and a list of
 * sensors, each with a display value and a chart percentage.
 */
using System;
using System.Collections.Generic;

namespace DrataNor.Viewer
{
    public class DataModel
    {
        public DateTime Updated { get; set; }
        public string Time
        {
            get
            {
                return Updated.ToString("yyyy-MM-dd HH:mm");
            }
        }

        public List<SensorModel> Sensors { get; set; }
    }

    public class SensorModel
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        public string Chart { get; set; }
    }
}

/*
 * Plain data holders with public fields and no logic: a timestamped log line, transfer rates with
 * running totals and a keyed object map, and a timestamped connection record with host, port and
 * route fields.
 */
using System;
using System.Collections.Generic;

namespace BrasaVel
{
    public class LogLine
    {
        public DateTime T;
        public string Level;
        public string Text;
    }

    public class Traffic
    {
        public double Down, Up;            // B/s
        public long TotalDown, TotalUp;
        public Dictionary<string, object> Observatory;
    }

    public class Flow
    {
        public DateTime T;
        public string Net, Host, Via, Route;
        public int Port;
    }
}

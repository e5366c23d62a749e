/*
 * Each method returns a fixed result and ignores its argument: get gives an empty list, while
 * serial_exist and add give true.
 */
using System.Collections.Generic;

namespace nordavik
{
    public class remote_database
    {
        public remote_database() { }

        public List<string> get(string filter)
        {
            return new List<string>();
        }

        public bool serial_exist(string serial)
        {
            return true;
        }

        public bool add(string query)
        {
            return true;
        }
    }
}

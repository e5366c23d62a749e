using System.Collections.Generic;

namespace GalneNo
{
    /// <summary>
    /// One print request of the local print server: the values of the server-bound fields by alias
    /// and the number of copies.
    /// </summary>
    public class ticket
    {
        public Dictionary<string, string> fields { get; set; } = new Dictionary<string, string>();
        public int copy { get; set; } = 1;
    }
}

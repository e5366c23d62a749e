using System;
using System.Collections.Generic;

namespace c_reader
{
    /// <summary>
    /// Marked serializable so the dictionary can be written with binary serialization.
    /// </summary>
    [Serializable()]
    public class MyDictionary : Dictionary<int, int>
    {
    }
    
}

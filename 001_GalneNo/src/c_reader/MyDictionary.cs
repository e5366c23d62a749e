using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace c_reader
{
    /// <summary>
    /// Marked serializable so the dictionary can be written with binary serialization; reading it
    /// back goes through the serialization constructor.
    /// </summary>
    [Serializable()]
    public class MyDictionary : Dictionary<int, int>
    {
        public MyDictionary()
        {
        }

#pragma warning disable SYSLIB0051 // Dictionary's serialization constructor, called by BinaryFormatter
        protected MyDictionary(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
#pragma warning restore SYSLIB0051
    }
    
}

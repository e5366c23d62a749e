/*
 * Keeps a process-wide list of local_license records in the static lics instance and writes or
 * reads object graphs as BinaryFormatter or Json.NET files. A successful load replaces lics as a
 * whole, and a binary load goes through the nested binder, which limits the types a stream may
 * name. The Elements setter raises the private static event rather than the instance
 * PropertyChanged. The ISerializable constructor and GetObjectData share the key "Elements".
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Json;
using System;
using Newtonsoft.Json;



namespace UL_LicenseManager
{
    [Serializable]
    public class Licenses : INotifyPropertyChanged, ISerializable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Reassigned by LoadFromBinaryFile only when loading succeeds, so a failed load leaves the
        /// earlier instance in place.
        /// </summary>
        public static Licenses lics = new();

        /// <summary>
        /// Assigning this property directly skips the notification that the Elements setter raises.
        /// </summary>
        public List<local_license> elements { get; set; } = new List<local_license>();
        public Licenses()
        {

        }

        /// <summary>
        /// Starting with an empty handler means the event can be invoked without a null check.
        /// </summary>
        private static event PropertyChangedEventHandler GlobalPropertyChanged = (x, y) => { return; };
        private static void OnGlobalPropertyChanged(string propertyName)
        {
            GlobalPropertyChanged(typeof(License), new PropertyChangedEventArgs(propertyName));
        }

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Field initializers run before this body, so Elements already holds an empty
        /// List&lt;local_license&gt; and GetType() yields that list type for the lookup. The
        /// assignment goes through the setter and so raises the global event.
        /// </summary>
        protected Licenses(SerializationInfo info, StreamingContext context)
        {
            Elements = (List<local_license>)info.GetValue("Elements", Elements.GetType());
        }

        /// <summary>
        /// The key must match the one read in the serialization constructor, or deserialization
        /// fails.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Elements", Elements);
        }

        public List<local_license> Elements
        {
            get { return this.elements; }
            set
            {
                elements = value;
                OnGlobalPropertyChanged("Elements");
            }
        }

        public List<local_license> free_license
        {
            // FindAll builds a new list on each read: entries whose lic_use is false, or an empty
            // list when there are none.
            get { return elements.FindAll(item => item.lic_use == false); }
        }

        public local_license license_by_guid(string guid)
        {
            // Returns the first entry whose guid_pc equals guid, or the default value when none
            // matches.
            return elements.Find(item => item.guid_pc == guid);
        }

        /// <summary>
        /// Any type value other than 0 writes JSON. Every exception is turned into false, and
        /// FileMode.Create may already have truncated the file by then.
        /// </summary>
        public static bool SaveBinaryFormat(object objGraph, string fileName, int type = 0) // 0=Binary, 1=Json
        {
            try
            {
                if (type == 0)
                {
                    var formatter = new BinaryFormatter();

                    using (Stream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        formatter.Serialize(stream, objGraph);
                    }
                }
                else
                {
                    var temp = new DataContractJsonSerializer(typeof(local_license));                    
                    File.WriteAllText(fileName, JsonConvert.SerializeObject(objGraph));
                }
                
            }
            catch (Exception)
            {                
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false on any exception, including a type the binder rejects.
        /// </summary>
        public static bool LoadFromBinaryFile(string fileName, int type = 0, bool rename = true) 
        {
            try
            {
                if (type == 0)
                {
                    var formatter = new BinaryFormatter();
                    formatter.Binder = new LicenseBinder();

                    using (Stream stream = File.OpenRead(fileName))
                    {
                        lics = (Licenses)formatter.Deserialize(stream);
                    }
                }
                else
                {
                    lics = JsonConvert.DeserializeObject<Licenses>(File.ReadAllText(fileName));                    
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private sealed class LicenseBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // An unresolvable name or a rejected type throws, which aborts the whole
                // Deserialize call.
                var type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsAllowed(type))
                    throw new SerializationException("Type not allowed: " + typeName);
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // Arrays and generics are checked through their element types, so local_license[]
                // or List<string> pass, while Dictionary<int,int> fails at the definition check.
                if (type.IsArray) return IsAllowed(type.GetElementType());
                if (type.IsGenericType)
                {
                    var definition = type.GetGenericTypeDefinition();
                    if (definition != typeof(List<>) && definition != typeof(Nullable<>)) return false;
                    return Array.TrueForAll(type.GetGenericArguments(), IsAllowed);
                }
                // Other types pass only if they come from this assembly, are primitive or enum, or
                // are one of the listed value types or string.
                return type.Assembly == typeof(Licenses).Assembly || type.IsPrimitive || type.IsEnum
                    || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal)
                    || type == typeof(Guid) || type == typeof(TimeSpan);
            }
        }
    }
}

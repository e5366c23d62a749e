/*
 * Data types for asking a license server for a license, plus a locally stored license record. The
 * server call posts a request holding the PC's guid and name as JSON and reads back a license, an
 * expiry and an error string. local_license holds one record, raises PropertyChanged from every
 * property setter so it can be bound, and serializes through ISerializable using the same key
 * names in GetObjectData and the protected constructor, which must stay in step.
 */
using System;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace UL_LicenseManager
{
    public class JsonToZaltaFenServer
    {
        /// <summary>
        /// JsonProperty fixes each field's JSON name even if the C# name changes.
        /// </summary>
        [JsonProperty("guid_pc")]
        public string guid_pc { get; set; }
        [JsonProperty("name_pc")]
        public string name_pc { get; set; }
    }

    public class JsonFromZaltaFenServerResp
    {
        [JsonProperty("license")]
        public string license { get; set; }
        [JsonProperty("date_exp")]
        public string date_exp { get; set; }
        [JsonProperty("err")]
        public string err { get; set; }
    }

    [Serializable]
    public class local_license : ISerializable, INotifyPropertyChanged
    {
        /// <summary>
        /// Public backing fields; writing them directly skips PropertyChanged.
        /// </summary>
        public string _guid_lic;
        public string _key;
        public uint _count;
        public string _guid_pc;
        public string _date;
        public string _date_exp;
        public string _name_pc;
        public bool _lic_use;
        public string _err;

        /// <summary>
        /// Static and writable, so every call uses whatever value is set at that moment.
        /// </summary>
        public static string GET_LICENSE_FROM_ZALTAFEN = @"http://localhost:8001/";

        /// <summary>
        /// Returns the deserialized response; any exception (connection failure, an error status
        /// thrown by GetResponse, bad JSON) returns null and puts its text in err, which is left
        /// untouched on success, so callers must test for null.
        /// </summary>
        public static JsonFromZaltaFenServerResp GetLicFromZaltaFenServer(JsonToZaltaFenServer message, ref string err)
        {
            try
            {
                string respone = null;
                string InterLic = JsonConvert.SerializeObject(message);
                System.Net.WebRequest reqGET = System.Net.WebRequest.Create(GET_LICENSE_FROM_ZALTAFEN);
                // A non-HTTP address makes this cast throw, which the catch below turns into a
                // null result.
                reqGET = (System.Net.HttpWebRequest)reqGET;
                reqGET.Method = "POST";
                reqGET.ContentType = "application/json";
                // The body is written and its stream closed before GetResponse, which sends the
                // request.
                using (Stream dataStream = reqGET.GetRequestStream())
                using (StreamWriter streamWriter = new StreamWriter(dataStream))
                {
                    streamWriter.Write(InterLic);
                }
                using (System.Net.WebResponse resp = reqGET.GetResponse())
                using (Stream stream = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(stream))
                {
                    respone = sr.ReadToEnd();
                }
                return (JsonFromZaltaFenServerResp)JsonConvert.DeserializeObject(respone, typeof(JsonFromZaltaFenServerResp));
            }
            catch (Exception ex)
            {
                err = ex.ToString();
                return null;
            }
        }

        public string guid_lic { get => _guid_lic; set { _guid_lic = value; OnPropertyChanged("guid_lic"); } }
        public string key { get => _key; set { _key = value; OnPropertyChanged("key"); } }
        public uint count { get => _count; set { _count = value; OnPropertyChanged("count"); } }
        public string guid_pc { get => _guid_pc; set { _guid_pc = value; OnPropertyChanged("guid_pc"); } }
        public string date { get => _date; set { _date = value; OnPropertyChanged("date"); } }
        public string date_exp { get => _date_exp; set { _date_exp = value; OnPropertyChanged("date_exp"); } }
        public string name_pc { get => _name_pc; set { _name_pc = value; OnPropertyChanged("name_pc"); } }
        public bool lic_use { get => _lic_use; set { _lic_use = value; OnPropertyChanged("lic_use"); } }
        public string err { get => _err; set { _err = value; OnPropertyChanged("err"); } }
        public event PropertyChangedEventHandler PropertyChanged;
        public local_license()
        {
        }
        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Every key must be present or the info getters throw; values go through the setters, so
        /// PropertyChanged is raised too.
        /// </summary>
        protected local_license(SerializationInfo info, StreamingContext context)
        {
            guid_lic = info.GetString("guid_lic");
            key = info.GetString("key");
            count = (uint)info.GetUInt32("count");
            guid_pc = info.GetString("guid_pc");
            date = info.GetString("date");
            date_exp = info.GetString("date_exp");
            name_pc = info.GetString("name_pc");
            lic_use = info.GetBoolean("lic_use");
            err = info.GetString("err");
        }
        /// <summary>
        /// Key names here must match those read in the protected constructor.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("guid_lic", guid_lic);
            info.AddValue("key", key);
            info.AddValue("count", count);
            info.AddValue("guid_pc", guid_pc);
            info.AddValue("date", date);
            info.AddValue("date_exp", date_exp);
            info.AddValue("name_pc", name_pc);
            info.AddValue("lic_use", lic_use);
            info.AddValue("err", err);
        }
    }
}

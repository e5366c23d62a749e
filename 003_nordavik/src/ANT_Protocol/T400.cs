/*
 * Builds and reads ASCII frames for a T400 device. Each outgoing frame is '@', '>', a type letter
 * (R read, W write, E execute), a two-digit uppercase hex code from the parameters or actions
 * enum, optional comma-separated fields and a closing '<'. The read, write and execute builders
 * differ only in the letter and the fields, and get_modem_info_commandset bundles ten reads for
 * queueing. parse_command splits an incoming frame back into type, code and payload. The parse_*
 * string helpers turn a status byte, a hardware code and a "Readings:" text reply into readable
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace nordavik.ANT_Protocol
{
    /// <summary>
    /// Holds no state, so an instance can be created on the spot to build or parse a frame, as the
    /// transceiver does.
    /// </summary>
    public class T400
    {
        public T400()
        {
        }

        /// <summary>
        /// The values are the ASCII letters found at index 2 of a frame. unknown and at_command
        /// share the space character, so a value cast from a byte cannot tell them apart.
        /// </summary>
        public enum message_type
        {
            unknown = ' ',
            receive = 'R',
            write = 'W',
            execute = 'E',
            at_command = ' '
        }

        /// <summary>
        /// Each code goes on the wire as two uppercase hex digits, so COMMUNICATION_TEXT_PARAMETERS
        /// (32) is sent as "20" and READ_WRITE_EEPROM (238) as "EE".
        /// </summary>
        public enum parameters
        {
            DATE_TIME = 1,
            LOGGING  = 2,
            HW_FW_INFORMATION = 3,
            TEMPERATURE = 4,
            ALARM = 5,
            USER_PASSWORD  = 6,
            STATUS = 7,
            GENERAL_OPTIONS = 8,
            VSUPPLY = 9,
            SINGLE_WAKEUP = 10,
            LOG_MEMORY_STATUS = 12,
            COMMUNICATION_TEXT_PARAMETERS = 32,
            COMMUNICATION_NUMERIC_PARAMETERS = 33,
            PROBES_CONFIGURATION  = 48,
            MEASURES_CONFIGURATION = 49,
            AVAILABLE_PROBES_TYPES = 50,
            STANDARD_PARAMETERS_NAMES = 51,
            STANDARD_UNITS_NAMES = 52,
            PROGRAMMED_PROBES_MEASURES = 53,
            CUSTOM_PARAMETERS_NAMES = 54,
            CUSTOM_UNITS_NAMES  = 55,
            LOCAL_INPUT_PARAMETERS = 64,
            MEASURE_MONITORING = 65,
            UARTS_BAUDRATES = 144,
            QUAMETEC_CUSTOM_SETTING_COMMANDS = 153,
            READ_WRITE_EEPROM = 238,
            SET_RESERVED_PARAMETERS = 239
        }

        /// <summary>
        /// Action codes for E frames, encoded like the parameter codes. EXTRACT_DATA_LOG (153)
        /// becomes "99", which the transceiver matches to give that frame a longer wait.
        /// </summary>
        public enum actions
        {
            RESET = 0,
            FIRMWARE_UPGRADE  = 1,
            LOGIN  = 2,
            START = 3,
            STOP = 4, 
            FACTORY_DEFAULT  = 5,
            SETTING_START = 6,
            SETTING_END  = 7,
            CLEAR_LOG_MEMORY = 13,
            CHECK_TASK_STATUS = 96,
            READ_SENSORS = 128,
            DEBUG_MODE  = 144,
            SWITCH_IO = 145,
            MODEM_SETUP_MODE = 146,
            MODEM_INIT  = 147,
            COMMUNICATION_TEST = 148,
            COMMUNICATION_TEST_IOT = 149,
            EXTRACT_DATA_LOG  = 153,
            KEEP_ALIVE = 170
        }

        /// <summary>
        /// Result of parse_command. On this struct, new command() zero-fills the fields instead of
        /// running the bool constructor, so data is null and type is 0 rather than unknown. Only an
        /// explicit call such as command(false) sets type to unknown and data to an empty list.
        /// </summary>
        public struct command
        {
            public message_type type;
            public int parameter;
            public List<byte> data;

            public command(bool x = false)
            {
                type = message_type.unknown;
                parameter = 0;
                data = new List<byte>();
            }
        }

        /// <summary>
        /// Ten read frames in a fixed order, meant for add_commands, which puts a login frame
        /// before them when the queue is empty.
        /// </summary>
        public List<byte[]> get_modem_info_commandset()
        {
            return new List<byte[]>()
            {
                read_parameter(parameters.HW_FW_INFORMATION),
                read_parameter(parameters.STATUS),
                read_parameter(parameters.DATE_TIME),
                read_parameter(parameters.TEMPERATURE),
                read_parameter(parameters.VSUPPLY),
                read_parameter(parameters.GENERAL_OPTIONS),
                read_parameter(parameters.LOGGING),
                read_parameter(parameters.LOG_MEMORY_STATUS),
                read_parameter(parameters.COMMUNICATION_TEXT_PARAMETERS),
                read_parameter(parameters.COMMUNICATION_NUMERIC_PARAMETERS),
            };
        }

        public byte[] read_parameter(parameters parameter)
        {
            List<byte> output = new List<byte>();
            output.Add((byte)'@');
            output.Add((byte)'>');
            output.Add((byte)'R');
            // BitConverter.ToString of one byte yields two uppercase hex digits, so STATUS (7)
            // gives "07" and the whole frame reads "@>R07<".
            output.AddRange(Encoding.ASCII.GetBytes(BitConverter.ToString(new byte[] { (byte)parameter })));
            output.Add((byte)'<');

            return output.ToArray();
        }

        /// <summary>
        /// Each entry in data is preceded by a comma and copied as raw bytes, and a null entry
        /// leaves an empty field. For example, DATE_TIME with entries "A" and "B" gives
        /// "@&gt;W01,A,B&lt;", and an empty list gives "@&gt;W01&lt;".
        /// </summary>
        public byte[] write_parameter(parameters parameter, List<byte[]> data)
        {
            List<byte> output = new List<byte>();
            output.Add((byte)'@');
            output.Add((byte)'>');
            output.Add((byte)'W');

            output.AddRange(Encoding.ASCII.GetBytes(BitConverter.ToString(new byte[] { (byte)parameter })));

            foreach(byte[] d in data)
            {
                output.Add((byte)',');
                if(d != null)
                    output.AddRange(d);
            }

            output.Add((byte)'<');

            return output.ToArray();
        }

        /// <summary>
        /// Always writes parameter 32 ("20"). N_par goes in the first field and must not be null,
        /// since Encoding.GetBytes throws on a null string. A null value leaves the second field
        /// empty, as in "@&gt;W20,3,&lt;".
        /// </summary>
        public byte[] write_text_parameter(string N_par, string value)
        {
            List<byte> output = new List<byte>();
            output.Add((byte)'@');
            output.Add((byte)'>');
            output.Add((byte)'W');

            output.AddRange(Encoding.ASCII.GetBytes(BitConverter.ToString(new byte[] { (byte)parameters.COMMUNICATION_TEXT_PARAMETERS })));

            output.Add((byte)',');
            output.AddRange(Encoding.ASCII.GetBytes(N_par));

            output.Add((byte)',');

            if (value != null)
                output.AddRange(Encoding.ASCII.GetBytes(value));
            output.Add((byte)'<');

            return output.ToArray();
        }

        /// <summary>
        /// Same layout as write_text_parameter but with code 153 ("99"), so the transceiver treats
        /// this write as a long message and keeps collecting reply frames after the first.
        /// </summary>
        public byte[] write_quametec_parameter(string Index, string value)
        {
            List<byte> output = new List<byte>();
            output.Add((byte)'@');
            output.Add((byte)'>');
            output.Add((byte)'W');

            output.AddRange(Encoding.ASCII.GetBytes(BitConverter.ToString(new byte[] { (byte)parameters.QUAMETEC_CUSTOM_SETTING_COMMANDS })));

            output.Add((byte)',');
            output.AddRange(Encoding.ASCII.GetBytes(Index));

            output.Add((byte)',');

            if (value != null)
                output.AddRange(Encoding.ASCII.GetBytes(value));
            output.Add((byte)'<');

            return output.ToArray();
        }

        public byte[] login_command()
        {
            // A fixed execute frame whose code 02 is the LOGIN action. The transceiver puts it at
            // the head of an empty queue.
            return Encoding.ASCII.GetBytes("@>E02,54,T0x190<");
        }

        /// <summary>
        /// When data is null or empty, the frame carries only the code; for example, START gives
        /// "@&gt;E03&lt;". Otherwise each entry follows a comma, as in write_parameter.
        /// </summary>
        public byte[] execute_command(actions parameter, List<byte[]> data = null)
        {
            List<byte> output = new List<byte>();
            output.Add((byte)'@');
            output.Add((byte)'>');
            output.Add((byte)'E');
            output.AddRange(Encoding.ASCII.GetBytes(BitConverter.ToString(new byte[] { (byte)parameter })));

            if (data != null)
            {
                foreach (byte[] d in data)
                {
                    output.Add((byte)',');
                    if (d != null)
                        output.AddRange(d);
                }
            }

            output.Add((byte)'<');

            return output.ToArray();
        }

        /// <summary>
        /// Changes the caller's list: it removes the bytes before the first '@', or before the
        /// first '#' if there is no '@'. An empty list, a second byte other than '&gt;', a missing
        /// final '&lt;' or a frame too short for its header all return new command(), which has
        /// data null and parameter 0.
        /// </summary>
        public command parse_command(List<byte> data)
        {
            if(data.Count == 0)
                return new command();
            
            command output = new command();
            output.data = new List<byte>();
            try
            {
                int start_index = data.IndexOf((byte)'@');
                int hash_index = data.IndexOf((byte)'#');
                if(start_index != -1)
                    data.RemoveRange(0, start_index);
                else if(hash_index != -1)
                    data.RemoveRange(0, hash_index);

                //T400 / #
                if ((data[0] != '@') && (data[0] != '#'))
                {
                    // No '@' or '#' was found anywhere, so the whole buffer is kept as payload and
                    // 9999 marks that no code was read.
                    output.parameter = 9999;
                    output.type = message_type.unknown;
                    output.data.AddRange(data);
                }
                else
                {
                    //address..
                    if(data[1] != '>')
                        return new command();

                    //read write or execute
                    output.type = (message_type)data[2];
                    // Characters 3 and 4 are read as hex, so "@>R07,1A<" gives parameter 7. A
                    // frame starting with '#' must follow the same layout.
                    output.parameter = Convert.ToByte(Encoding.Default.GetString(data.ToArray()).Substring(3, 2), 16);

                    //get data except for header and check..
                    // A frame without payload, e.g. "@>E03<", is six bytes and has none.
                    List<byte> payload = data.Count == 6 ? new List<byte>() : data.GetRange(6, (data.Count - 6 - 1));

                    // For "@>R07,1A<" (nine bytes), the range starts at index 6 and is 9 - 6 - 1 =
                    // 2 bytes long, giving "1A". This leaves out the comma at index 5 and the
                    // final '<'.
                    output.data.AddRange(payload);

                    //check end and control..
                    if (data[data.Count - 1] != '<')
                        return new command();
                }
            }
            catch
            {
                // A frame too short for its header and end byte is refused as well.
                return new command();
            }
            return output;
        }

        

        /// <summary>
        /// Maps a two-character hardware code to a label. Any other code is returned with "
        /// (unknown)" appended.
        /// </summary>
        public string parse_hardware_version(string version_number)
        {
            switch(version_number)
            {
                case "00": return version_number + " (T400)";
                case "01": return version_number + " (T400 Royal standard)";
                case "02": return version_number + " (T400 Royal Diver)";
                default: return version_number + " (unknown)";
            }
        }

        public string parse_status_tostring(string status_code)
        {
            // status_code is read as hex, and a non-hex string throws here. Only bits 0x02, 0x08,
            // 0x10 and 0x20 are tested. For example, "0A" sets 0x02 and 0x08, giving the started
            // text and the setup-modem text joined by " | ", while "00" gives only the stopped
            // text.
            byte code = byte.Parse(status_code, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            string output = "";

            if ((code & 0x02) > 0)
            {
                if (output.Length > 0) output += " | ";
                output += "Device “STARTED” (wakeup enabled)."; 
            }
            else
            {
                if (output.Length > 0) output += " | ";
                output += "Device “STOPPED”"; 
            }

            if ((code & 0x08) > 0) {
                if (output.Length > 0) output += " | ";
                output += "Mode “SETUP_MODEM” activated";
            }

            if ((code & 0x10) > 0)
            {
                if (output.Length > 0) output += " | ";
                output += "Platform update required"; 
            }

            if ((code & 0x20) > 0)
            {
                if (output.Length > 0) output += " | ";
                output += "General test started"; 
            }

            return output;
        }

        /// <summary>
        /// One parsed line of a sensor reading, with every field kept as text.
        /// </summary>
        public struct channel_reading
        {
            public string sensor_name, channel_number, channel_name, channel_value, channel_unit;
        }

        public List<channel_reading> parse_sensor_reading(List<byte> data)
        {
            List<channel_reading> output = new List<channel_reading>();

            //check response header..
            if (!(Encoding.Default.GetString(data.ToArray()).Contains("Readings:")))
                return output;

            // Only the text after the first "Readings:" is used. It is split on
            // Environment.NewLine, so a reply is only split into lines if it uses the line ending
            // of the platform the code runs on.
            string[] lines = Encoding.Default.GetString(data.ToArray()).Split(new string[] { "Readings:" }, StringSplitOptions.None)[1].Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                // Lines of 9 characters or fewer are skipped.
                if(line.Length > 9)
                {
                    channel_reading reading = new channel_reading();
                    // Fixed columns: characters 1–2 are the channel number, 4–6 the sensor name,
                    // and from index 9 comes "name:value(unit)". For example, " 01 ABC
                    // Temp:21.5(C)" gives channel 01, sensor ABC, name Temp, value 21.5 and unit
                    // C. A longer line with no ':' or '(' after index 9 throws out of this method.
                    reading.sensor_name = line.Substring(4, 3);
                    reading.channel_number = line.Substring(1, 2);
                    reading.channel_name = line.Substring(9).Split(':')[0];
                    reading.channel_value = line.Substring(9).Split(':')[1].Split('(')[0];
                    reading.channel_unit = line.Substring(9).Split(':')[1].Split('(')[1].Replace(")", "");

                    output.Add(reading);
                }
            }

            return output; 
        }
    }
}

/*
 * Reads a reference pressure from a serial device on a background task and keeps it as text in
 * static fields shared by all instances. start launches a read unless one is running or no port is
 * configured. Callers poll isReady, then check hasFailure and read the value as a string or a
 * double. Until a read succeeds, the value is the configured default plus " cmH2O". A failed read
 * replaces it with an error text.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using nordavik.Properties;

namespace nordavik.production_test
{
    class reference_baro
    {
        /// <summary>
        /// Starts true so the first start can run. It is cleared while a read is in flight, so
        /// overlapping start calls return at once.
        /// </summary>
        static private bool ready = true;
        static private bool failure = false;
        static private String baroValue = Settings.Default.reference_baro_pressure.ToString() + " cmH2O";

        public void start(bool forceFromRef = false)
        {
            if (!ready)
                return;
            failure = false;

            // With port "none" and no force, nothing is read and the previous value stays, though
            // failure has already been reset.
            if ((Properties.Settings.Default.cbBaroCOM != "none") || forceFromRef)
            {
                ready = false;
                Task thread_work = new Task(() => thread_ReadBaro(),TaskCreationOptions.LongRunning);
                thread_work.Start();
            }
        }
        public bool isReady()
        {
            return ready;
        }
        public bool hasFailure()
        {
            return failure;
        }
        public String getValueString()
        {
            return baroValue;
        }
        public void setValueString(String value)
        {
            baroValue = value;
        }
        public double getValueDouble()
        {
            double value = 0D;
            // Returns 0 when no number can be parsed, for example after "error", which getValue
            // reduces to an empty string.
            if (double.TryParse(getValue(baroValue), out value))
            {
                value = double.Parse(getValue(baroValue));
            }
            return value;
        }


        private void thread_ReadBaro()
        {
            String port = Properties.Settings.Default.cbBaroCOM;

            try
            {
                int port_number;
                // Accepts names like COM3: a COM prefix followed by an integer. A name under 3
                // characters makes Substring throw, which the catch turns into "error".
                if (string.IsNullOrEmpty(port) || (!port.Substring(0,3).Equals("COM")) || !int.TryParse(port.Substring(3, port.Length- 3), out port_number))
                {
                    failure = true;
                    ready = true;
                    baroValue = "COM error";
                    return;
                }

                // 9600 baud, 8 data bits, no parity. ReadLine throws TimeoutException after 5
                // seconds, and that is handled below.
                using (SerialPort sp = new SerialPort(port, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 5000 })
                {
                    sp.Open();
                    // WriteLine appends the port's own terminator after the Environment.NewLine
                    // already in the text.
                    sp.WriteLine("U," + 12 + ";G;R;" + Environment.NewLine);
                    baroValue = sp.ReadLine();
                    sp.Close();
                }
                // Keeps letters, digits, dots and spaces, so a trailing carriage return is
                // dropped: "1013.2 cmH2O\r" becomes "1013.2 cmH2O".
                baroValue = RemoveCharacters(baroValue);
                new app_logger("application").info("baro value = " + baroValue);
            }
            catch (Exception ex)
            {
                failure = true;
                baroValue = "error";
                new app_logger("application").error(String.Format("Exception: {0}\r\nStack: {1}", ex.Message, ex.StackTrace));
            }
            // Set after the value is stored, so a caller that sees isReady true reads the final
            // value. The COM-error path sets it itself before returning.
            ready = true;
        }


        /// <summary>
        /// Commas are dropped too, so a reply of "1013,2" becomes "10132".
        /// </summary>
        private string RemoveCharacters(string str)
        {
            StringBuilder stringBuilder = new StringBuilder();
            char[] charArray = str.ToCharArray();
            foreach (char c in charArray)
            {
                if (      (c >= '0' && c <= '9')
                       || (c >= 'A' && c <= 'Z')
                       || (c >= 'a' && c <= 'z')
                       || (c == '.' || c == ' ' ))
                {
                    stringBuilder.Append(c);
                }
            }
            return stringBuilder.ToString();
        }
        private string getValue(string str)
        {
            StringBuilder stringBuilder = new StringBuilder();

            // The unit is removed first because its digit 2 would otherwise end up in the number.
            str = str.Replace("cmH2O", "");

            // Makes the separator match the current culture so double.Parse reads it: on a comma
            // culture, "1013.2" becomes "1013,2".
            if (System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator == ".")
                str = str.Replace(',', '.');
            else
                str = str.Replace('.', ',');

            char[] charArray = str.ToCharArray();
            foreach (char c in charArray)
            {
                // Only digits and separators remain: "1013.2 cmH2O" ends as "1013.2" on a dot
                // culture.
                if ((c >= '0' && c <= '9') || (c =='.' || c == ','))
                {
                    stringBuilder.Append(c);
                }
            }
            return stringBuilder.ToString();
        }
    }
}

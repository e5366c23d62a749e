/*
 * Groups small stateless utilities used elsewhere in the program: turning hex text into colors,
 * brushes, floats and ints, and checking or creating files and folders, often relative to the
 * per-user local application data folder. It also lists files, saves a named application setting,
 * word-wraps text to a pixel width, turns strings into fixed or capped byte arrays, builds random
 * codes, tests flags and joins strings with separators. The class has no instance fields, so every
 * call stands alone; only RandomString touches shared state, the static generator that feeds its
 * seeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace nordavik.general
{
    class helper
    {
        /// <summary>
        /// Every '#' in the text is removed first, then only 6 or 8 hex digits are accepted; any
        /// other length throws ArgumentException, and a non-hex digit makes Convert.ToByte throw
        /// FormatException. Example: "#FF8000" gives alpha 255, red 255, green 128, blue 0, and
        /// "80FF8000" gives the same color at alpha 128.
        /// </summary>
        public Color GetColorFromHex(string hexColor)
        {
            // Remove '#' if present
            hexColor = hexColor.Replace("#", string.Empty);


            // Default alpha value is fully opaque
            byte a = 255;

            // Parse the color components
            byte r, g, b;

            if (hexColor.Length == 6)
            {
                // RGB format: #RRGGBB
                r = Convert.ToByte(hexColor.Substring(0, 2), 16);
                g = Convert.ToByte(hexColor.Substring(2, 2), 16);
                b = Convert.ToByte(hexColor.Substring(4, 2), 16);
            }
            else if (hexColor.Length == 8)
            {
                // ARGB format: #AARRGGBB
                a = Convert.ToByte(hexColor.Substring(0, 2), 16); // Alpha
                r = Convert.ToByte(hexColor.Substring(2, 2), 16); // Red
                g = Convert.ToByte(hexColor.Substring(4, 2), 16); // Green
                b = Convert.ToByte(hexColor.Substring(6, 2), 16); // Blue
            }
            else
            {
                throw new ArgumentException("Invalid hex color format.");
            }

            // Return the corresponding Color object
            return Color.FromArgb(a, r, g, b);
        }

        // SolidBrush
        public SolidBrush GetSolidBrushFromHex(string hexColor)
        {
            // Bad input throws the same exceptions as GetColorFromHex. The caller owns the
            // returned brush and must dispose it.
            Color color = GetColorFromHex(hexColor);
            return new SolidBrush(color);
        }

        /// <summary>
        /// Returns true when the folder already existed or was just created. Returns false when the
        /// folder is missing and create_if_not_exist is false, or when any exception is thrown,
        /// such as for an invalid path or missing permission, because the empty catch hides it.
        /// </summary>
        public bool directory_exist(string directory, bool create_if_not_exist = true)
        {
            try
            {
                // If dir is created there is no need to check if the directory exists
                if (!Directory.Exists(directory) && create_if_not_exist)
                {
                    Directory.CreateDirectory(directory);
                    return true;
                }
                // This is reached when the folder existed from the start or when creation was not
                // requested.
                if (Directory.Exists(directory))
                {
                    return true;

                }
            }
            catch { }

            return false;
        }
        public bool LocalApplicationData_directory_exist(string directory, bool create_if_not_exist = true)
        {
            string local_data_location = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The argument is joined with a backslash, so it must be relative, for example "a\b"
            // under the local data folder. With the default flag, Directory.CreateDirectory also
            // creates any missing parent folders.
            return directory_exist(local_data_location + "\\" + directory, create_if_not_exist);
        }

        /// <summary>
        /// extension is passed as the search pattern of Directory.GetFiles, so it needs a wildcard
        /// such as "*.xml"; a bare "xml" matches only a file named exactly that. Returns null
        /// rather than an empty array when the listing throws. An existing empty folder gives an
        /// empty array.
        /// </summary>
        public string[] get_files(string directory, string extension, bool name_only = true)
        {
            try
            {
                string[] files = Directory.GetFiles(directory, extension);
                List<string> found_files = new List<string>();
                foreach (string file in files)
                {
                    // Every match is printed to the console, whatever name_only is.
                    Console.WriteLine(Path.GetFileNameWithoutExtension(file) + " ->" + file);
                    if (name_only)
                    {
                        // The folder and extension are dropped, so "C:\x\a.xml" becomes "a". Two
                        // files that differ only in extension therefore give the same name twice.
                        found_files.Add(Path.GetFileNameWithoutExtension(file));
                    }
                    else
                    {
                        found_files.Add(file);

                    }
                }
                return found_files.ToArray();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            return null;
        }

        public bool file_exist(string file)
        {
            return File.Exists(file);
        }

        public bool LocalApplicationData_file_exist(string file)
        {
            string local_data_location = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The path is relative to the local data folder, the same way as in
            // LocalApplicationData_directory_exist.
            return file_exist(local_data_location + "\\" + file);
        }


        public string get_local_data_location()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        /// <summary>
        /// Each call writes through the settings indexer and saves at once. An unknown setting name
        /// or a value of the wrong type throws, and the empty catch drops that, so the caller gets
        /// no sign of failure.
        /// </summary>
        public void set_app_setting(string setting, object value)
        {
            try
            {
                Properties.Settings.Default[setting] = value;
                Properties.Settings.Default.Save();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Wraps greedily: words are added to the current line while its measured width stays
        /// within max_width. The first word that would overflow ends the line with "\n" and starts
        /// the next one. A word wider than max_width is never broken, and if the very first word
        /// overflows, an empty line comes first because the buffer is still empty. Splitting on
        /// single spaces turns double spaces into empty words.
        /// </summary>
        public string wrap_strings(string text, Font font, int max_width, Graphics graphics)
        {
            string[] words = text.Split(' ');
            string lines = "";
            string buffer = "";
            foreach (string word in words)
            {
                string extended = buffer + (buffer.Length > 0 ? " " : "") + word;
                if (graphics.MeasureString(extended, font).Width > max_width)
                {
                    lines += buffer + "\n";
                    buffer = word;
                }
                else
                {
                    buffer = extended;
                }
            }

            lines += buffer;

            return lines;
        }


        /// <summary>
        /// The hex digits are read as a 32-bit pattern, and those bits are reinterpreted as an IEEE
        /// 754 float rather than converted as a number. "0x3F800000" gives 1.0, while "1" gives the
        /// smallest positive subnormal. More than eight significant digits overflow uint and throw
        /// OverflowException.
        /// </summary>
        public float hexstring_to_float(string hex)
        {
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                hex = hex.Substring(2);
            }

            uint intValue = uint.Parse(hex, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture);
            return BitConverter.ToSingle(BitConverter.GetBytes(intValue), 0);
        }

        /// <summary>
        /// The text is parsed as unsigned, then the same 32 bits are read as signed: "FFFFFFFF"
        /// gives -1 and "7FFFFFFF" gives int.MaxValue.
        /// </summary>
        public int hexstring_to_int32(string hex)
        {
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                hex = hex.Substring(2);
            }

            uint intValue = uint.Parse(hex, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture);

            return BitConverter.ToInt32(BitConverter.GetBytes(intValue), 0);
        }

        /// <summary>
        /// With a positive exact_length, the UTF-8 bytes are cut or space-padded to exactly that
        /// length: "AB" with length 4 gives A, B, space, space. The cut counts bytes, so it can
        /// split a multi-byte character. Zero or a negative length returns the plain UTF-8 bytes.
        /// </summary>
        public byte[] string_to_bytes_exact(string input, int exact_length = -1)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(input);

            if (exact_length > 0)
            {
                byte[] result = new byte[exact_length];

                int length_to_copy = Math.Min(bytes.Length, exact_length);
                Array.Copy(bytes, result, length_to_copy);

                if (bytes.Length < exact_length)
                {
                    for (int i = bytes.Length; i < exact_length; i++)
                    {
                        result[i] = 0x20;
                    }
                }

                return result;
            }
            else
            {
                return bytes;
            }
        }

        /// <summary>
        /// max_length caps characters before encoding, so non-ASCII text can yield more bytes than
        /// max_length. An empty input returns null, not an empty array.
        /// </summary>
        public byte[] string_to_bytes(string input, int max_length = -1)
        {
            if (max_length > 0 && input.Length > max_length)
            {
                input = input.Substring(0, max_length);
            }

            // If the string is empty, return null
            if (input.Length == 0)
            {
                return null;
            }

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(input);

            return bytes;
        }

        private static Random random_seed = new Random();
        public string RandomString(int length)
        {
            // Each call seeds a new Random with the current millisecond plus a draw from the
            // shared static generator, so calls within the same millisecond usually get different
            // seeds. The output uses the 36 uppercase letters and digits; a length of 0 gives an
            // empty string.
            Random random = new Random(DateTime.Now.Millisecond + random_seed.Next());
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// True only when every bit of check_value is set in value: value 6 (binary 110) with check
        /// 2 gives true, and with check 3 (binary 011) gives false. A check_value of 0 is always
        /// true.
        /// </summary>
        public bool has_flag(int value, int check_value)
        {
            if ((value & check_value) == check_value)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends through ref and adds the separator only when input already holds text: "" plus
        /// "a" gives "a", then adding "b" gives "a | b". A null input throws on Length.
        /// </summary>
        public void add_string(ref string input, string addition, string separator = " | ")
        {
            if (input.Length > 0)
            {
                input += separator;
            }
            input += addition;
        }
    }

}

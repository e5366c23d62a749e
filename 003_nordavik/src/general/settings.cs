/*
 * Keeps a local SQLite database of programmed devices and of article, server, SIM and NTP presets,
 * stored in a file under the per-user local application data folder. Creating an instance prepares
 * the store: it makes the folder and file if they are missing, runs CREATE TABLE IF NOT EXISTS for
 * the five tables, and adds datetime_online to used_serialnumbers when that column is absent.
 * Writes go through add_item and update_row as parameterised statements run by execute_nonquery.
 * The readers open their own connection for each call. Every method catches and logs its
 * exceptions via app_logger, then returns an empty or partial list, false, null or -1. sync_remote
 * pushes rows not yet sent to remote_database, stamps them, then copies in remote rows whose
 * serials are not held locally.
 */
using Azure.Identity;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Reflection.Emit;
using System.Windows.Forms;
using static nordavik.general.settings;
using Azure.Security.KeyVault.Secrets;


namespace nordavik.general
{
    class settings
    {
        private static readonly string local_data_location = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// This must stay relative and end with a backslash. The constructor passes it to
        /// LocalApplicationData_directory_exist, which prefixes the same local data folder, and
        /// file_location appends the file name directly after it.
        /// </summary>
        private static readonly string settings_location = @"Royal_Quametec\DorviVia\settings\";
        private static readonly string file_location = "" + local_data_location + @"\" + settings_location + @"re_pro_settings.sqlite";
        /// <summary>
        /// Version=3 selects the SQLite 3 file format for every connection the class opens.
        /// </summary>
        private static readonly string connectionString = "Data Source=" + file_location + ";Version=3;";

        public settings()
        {
            // The folder is created first because SQLiteConnection.CreateFile does not create
            // missing folders. The boolean result is ignored, so a failure surfaces as CreateFile
            // throwing out of the constructor.
            new helper().LocalApplicationData_directory_exist(settings_location);
            if (!new helper().file_exist(file_location))
            {
                new app_logger("application", true).info("Create the settigs database");
                // This writes an empty database file. The tables are added by the create_table
                // calls that follow.
                SQLiteConnection.CreateFile(file_location);
            }


            // ID takes ordinal 0, so these columns take ordinals 1 to 18 in the order listed, from
            // serialnumber at 1 to datetime at 18. get_items reads them by those numbers, and
            // add_item binds @p0 to @p17 in this order.
            List<column> columns = new List<column>() { 
                new column() { name = "ID", type = "INTEGER PRIMARY KEY AUTOINCREMENT" },
                new column() {name = "serialnumber", type = "varchar(20)" },
                new column() {name = "pcb_number", type = "varchar(20)" },
                new column() {name = "sim_number", type = "varchar(20)" },
                new column() {name = "imei_number", type = "varchar(20)" },
                new column() {name = "fw_version", type = "varchar(20)" },
                new column() {name = "user", type = "varchar(50)" },
                new column() {name = "art_number", type = "varchar(50)" },
                new column() {name = "art_name", type = "varchar(50)" },
                new column() {name = "server_address", type = "varchar(50)" },
                new column() {name = "server_port", type = "varchar(20)" },
                new column() {name = "server_password", type = "varchar(20)" },
                new column() {name = "apn_server", type = "varchar(50)" },
                new column() {name = "ntp_server", type = "varchar(50)" },
                new column() {name = "wakeup_delay", type = "varchar(20)" },
                new column() {name = "QR_url", type = "varchar(100)" },
                new column() {name = "modem_module", type = "varchar(50)" },
                new column() {name = "rssi", type = "varchar(20)" },
                new column() {name = "datetime", type = "int" },
                };

            create_table(tables.used_serialnumbers, columns);
            // The column list above lacks datetime_online, so every file gets it here, through
            // ALTER TABLE with DEFAULT 0, as ordinal 19. Rows inserted by add_item never set it
            // and so start at 0. sync_remote treats 0 as not yet pushed.
            add_column(tables.table_items.used_serialnumbers, "datetime_online", "int");

            columns = new List<column>() {
                new column() { name = "ID", type = "INTEGER PRIMARY KEY AUTOINCREMENT" },
                new column() {name = "number", type = "varchar(20)" },
                new column() {name = "name", type = "varchar(20)" }
                };
            create_table(tables.articles, columns);

            columns = new List<column>() {
                new column() { name = "ID", type = "INTEGER PRIMARY KEY AUTOINCREMENT" },
                new column() {name = "address", type = "varchar(50)" },
                new column() {name = "username", type = "varchar(20)" },
                new column() {name = "password", type = "varchar(20)" },
                new column() {name = "sim_pin", type = "varchar(20)" }
                };
            create_table(tables.sim_settings, columns);

            columns = new List<column>() {
                new column() { name = "ID", type = "INTEGER PRIMARY KEY AUTOINCREMENT" },
                new column() {name = "address", type = "varchar(50)" },
                new column() {name = "port", type = "varchar(20)" },
                new column() {name = "password", type = "varchar(20)" }
                };
            create_table(tables.server_settings, columns);

            columns = new List<column>() {
                new column() { name = "ID", type = "INTEGER PRIMARY KEY AUTOINCREMENT" },
                new column() {name = "address", type = "varchar(50)" },
                new column() {name = "port", type = "varchar(20)" }
                };
            create_table(tables.ntp_settings, columns);
        }

        /// <summary>
        /// Holds a column name and its SQL type text; both are pasted verbatim into CREATE TABLE.
        /// </summary>
        private struct column
        {
            public string name;
            public string type;
        }

        /// <summary>
        /// Builds comma-joined "name type" pairs, for example "ID INTEGER PRIMARY KEY
        /// AUTOINCREMENT,number varchar(20)". IF NOT EXISTS leaves a table already in the file
        /// untouched, so editing a column list here does not change existing files; add_column does
        /// that.
        /// </summary>
        private void create_table(string table_name, List<column> columns)
        {
            string columns_str = "";
            foreach (column column in columns)
            {
                if (columns_str.Length > 0)
                {
                    columns_str += ",";
                }
                columns_str += column.name + " " + column.type;
            }

            execute_nonquery("CREATE TABLE IF NOT EXISTS " + table_name + " (" + columns_str + ")");
        }

        /// <summary>
        /// Names the same five tables three ways: as string constants, as an enum and as a name
        /// array.
        /// </summary>
        public class tables
        {
            public const string used_serialnumbers = "used_serialnumbers";
            public const string articles = "articles";
            public const string sim_settings = "sim_settings";
            public const string server_settings = "server_settings";
            public const string ntp_settings = "ntp_settings";

            /// <summary>
            /// The member names double as table names. add_item, update_row, serial_used and
            /// get_next_unused_serial concatenate the enum value into SQL, and its ToString gives
            /// the member name, such as "used_serialnumbers".
            /// </summary>
            public enum table_items
            {
                used_serialnumbers = 0,
                articles = 1,
                sim_settings = 2,
                server_settings = 3,
                ntp_settings = 4
            }

            /// <summary>
            /// Indexed by the enum's integer value, so the two must stay in the same order:
            /// table_names[(int)table_items.ntp_settings] is table_names[4], "ntp_settings".
            /// </summary>
            public static string[] table_names = { used_serialnumbers, articles, sim_settings, server_settings, ntp_settings };
        }

        /// <summary>
        /// items is read by position for each table: articles takes number and name;
        /// server_settings takes address, port and password; sim_settings takes address, username
        /// and password, leaving sim_pin unset; ntp_settings takes address and port. A list that is
        /// too short throws ArgumentOutOfRangeException, which is caught and logged, so nothing is
        /// inserted. conn is never opened here, because each execute_nonquery call opens its own
        /// connection.
        /// </summary>
        public void add_item(tables.table_items table, List<string> items)
        {
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                try
                {


                    if (table == tables.table_items.articles)
                    {
                        execute_nonquery("INSERT INTO " + tables.table_items.articles + " (number, name) VALUES(@p0, @p1);", items[0], items[1]);
                    }
                    else if (table == tables.table_items.server_settings)
                    {
                        execute_nonquery("INSERT INTO " + tables.table_items.server_settings + " (address, port, password) VALUES(@p0, @p1, @p2);", items[0], items[1], items[2]);
                    }
                    else if (table == tables.table_items.sim_settings)
                    {
                        execute_nonquery("INSERT INTO " + tables.table_items.sim_settings + " (address, username, password) VALUES(@p0, @p1, @p2);", items[0], items[1], items[2]);
                    }
                    else if (table == tables.table_items.used_serialnumbers)
                    {
                        // Make sure items[2] is not null
                        if (items[2] == null)
                        {
                            items[2] = "";
                        }


                        // The 18 column names pair by position with @p0 to @p17 and with items[0]
                        // to items[17], so a used_serialnumbers insert needs at least 18 entries.
                        string query = "";

                        query = "INSERT INTO " + tables.table_items.used_serialnumbers + " (";
                        query += "serialnumber,";
                        query += "pcb_number,";
                        query += "sim_number,";
                        query += "imei_number,";
                        query += "fw_version,";
                        query += "user,";
                        query += "art_number,";
                        query += "art_name,";
                        query += "server_address,";
                        query += "server_port,";
                        query += "server_password,";
                        query += "apn_server,";
                        query += "ntp_server,";
                        query += "wakeup_delay,";
                        query += "QR_url,";
                        query += "modem_module,";
                        query += "rssi,";
                        query += "datetime";
                        query += ") VALUES(";
                        query += "@p0,";
                        query += "@p1,";
                        query += "@p2,";
                        query += "@p3,";
                        query += "@p4,";
                        query += "@p5,";
                        query += "@p6,";
                        query += "@p7,";
                        query += "@p8,";
                        query += "@p9,";
                        query += "@p10,";
                        query += "@p11,";
                        query += "@p12,";
                        query += "@p13,";
                        query += "@p14,";
                        query += "@p15,";
                        query += "@p16,";
                        query += "@p17";
                        query += ");";

                        // items[4] has "Firmware Version: " removed, so "Firmware Version: 1.2" is
                        // stored as "1.2". A null items[4] throws here and is logged, instead of
                        // reaching the null-to-empty mapping in execute_nonquery. items[17] is
                        // bound as given into the int datetime column, whose integer affinity
                        // stores numeric text such as "12345" as a number.
                        execute_nonquery(query,
                            items[0],
                            items[1],
                            items[2],
                            items[3],
                            items[4].Replace("Firmware Version: ", ""),
                            items[5],
                            items[6],
                            items[7],
                            items[8],
                            items[9],
                            items[10],
                            items[11],
                            items[12],
                            items[13],
                            items[14],
                            items[15],
                            items[16],
                            items[17]);
                    }
                    else if (table == tables.table_items.ntp_settings)
                    {
                        execute_nonquery("INSERT INTO " + tables.table_items.ntp_settings + " (address, port) VALUES(@p0, @p1);", items[0], items[1]);
                    }
                }
                catch (Exception ex)
                {
                    new app_logger("application", true).exception("settings.cs", ex);
                }
            }
        }


        /// <summary>
        /// Stamps datetime_online with the current UTC time in Unix seconds on every row whose
        /// serialnumber matches. It returns false only when the statement failed (-1), so a serial
        /// that matches no row still returns true.
        /// </summary>
        public bool update_row(string serialnumber)
        {
            string exec_str = "";
            exec_str += "UPDATE " + tables.table_items.used_serialnumbers;
            exec_str += " SET datetime_online = " + new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString();
            exec_str += " WHERE serialnumber=@p0;";
            if (execute_nonquery(exec_str, serialnumber) == -1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Flattens each row to one string. Presets become fields joined by ";;", for example
        /// "1001;;Sensor" for articles. Each used_serialnumbers row becomes the column list and
        /// VALUES part of an INSERT statement, which sync_remote sends on and later parses. The
        /// filter is appended after WHERE as given. An exception on any row stops reading, but rows
        /// added before it are still returned because the catch sits outside the loop.
        /// </summary>
        public List<string> get_items(tables.table_items table, string filter = "")
        {
            List<string> items = new List<string>();
            string query = "SELECT * FROM " + settings.tables.table_names[(int)table];
            if (filter.Length > 0)
            {
                query += " where " + filter;
            }
            query += ";";


            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    {
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.HasRows)
                            {
                                while (rdr.Read())
                                {
                                    if (table == tables.table_items.articles)
                                    {
                                        // Ordinal 0 is ID, so presets start at ordinal 1.
                                        items.Add(rdr.GetString(1) + ";;" + rdr.GetString(2));
                                    }
                                    else if (table == tables.table_items.server_settings)
                                    {
                                        items.Add(rdr.GetString(1) + ";;" + rdr.GetString(2) + ";;" + rdr.GetString(3));
                                    }
                                    else if (table == tables.table_items.sim_settings)
                                    {
                                        items.Add(rdr.GetString(1) + ";;" + rdr.GetString(2) + ";;" + rdr.GetString(3));
                                    }
                                    else if (table == tables.table_items.used_serialnumbers)
                                    {
                                        string serialnumber = rdr.GetString(1);
                                        string pcb_number = rdr.GetString(2);
                                        string sim_number = rdr.GetString(3);
                                        string imei_number = rdr.GetString(4);
                                        string fw_version = rdr.GetString(5);
                                        string user = rdr.GetString(6);
                                        string art_number = rdr.GetString(7);
                                        string art_name = rdr.GetString(8);
                                        string server_address = rdr.GetString(9);
                                        string server_port = rdr.GetString(10);
                                        string server_password = rdr.GetString(11);
                                        string apn_server = rdr.GetString(12);
                                        string ntp_server = rdr.GetString(13);
                                        string wakeup_delay = rdr.GetString(14);
                                        string qrurl = rdr.GetString(15);
                                        string modem_module = rdr.GetString(16);
                                        string rssi = rdr.GetString(17);
                                        // datetime_online, at ordinal 19, is not read, so the
                                        // generated statement leaves that column to its default.
                                        int datetime = rdr.GetInt32(18);

                                        // Each value is quoted as SQL quotes a string (an apostrophe doubled), so a
                                        // name such as O'Neill stays one value of the statement.
                                        string[] values = { serialnumber, pcb_number, sim_number, imei_number, fw_version, user, art_number, art_name, server_address,
                                            server_port, server_password, apn_server, ntp_server, wakeup_delay, qrurl, modem_module, rssi, datetime.ToString() };
                                        string req = "";
                                        req += "(`serialnumber`,`pcb_number`,`sim_number`,`imei_number`,";
                                        req += "`fw_version`,`user`,`art_number`,`art_name`,`server_address`,`server_port`,`server_password`,`apn_server`,`ntp_server`,`wakeup_delay`,`QR_url`,`modem_module`,`rssi`,`datetime`) VALUES (";
                                        // The output looks like "(`serialnumber`,...,`datetime`)
                                        // VALUES ('1005', 'P2', ..., '12345');". sync_remote
                                        // depends on this exact ") VALUES (" text and on
                                        // serialnumber coming first.
                                        req += String.Join(", ", Array.ConvertAll(values, value => "'" + value.Replace("'", "''") + "'")) + ");";
                                        items.Add(req);
                                    }
                                    else if (table == tables.table_items.ntp_settings)
                                    {
                                        items.Add(rdr.GetString(1) + ";;" + rdr.GetString(2));
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    new app_logger("application", true).exception("settings.cs", ex);
                }
            }

            return items;
        }

        /// <summary>
        /// Selects the serialnumber column by name, so only used_serialnumbers works; for any other
        /// table the query fails, is logged, and an empty list is returned.
        /// </summary>
        public List<string> get_serials(tables.table_items table)
        {
            List<string> serials = new List<string>();
            string query = "SELECT serialnumber FROM " + settings.tables.table_names[(int)table] + ";";

            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    {
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.HasRows)
                            {
                                while (rdr.Read())
                                {
                                    serials.Add(rdr.GetString(0));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    new app_logger("application", true).exception("settings.cs", ex);
                }
            }

            return serials;
        }

        /// <summary>
        /// An empty serial counts as used, so callers never treat it as free. Otherwise a
        /// parameterised count decides: 0 means unused and 1 or more means used. If the query
        /// throws, the error is logged and false is returned, the same answer as for an unused
        /// serial.
        /// </summary>
        public bool serial_used(string serial)
        {
            if (serial.Length <= 0)
            {
                return true;
            }

            string query = "SELECT count(ID) FROM " + tables.table_items.used_serialnumbers + " WHERE serialnumber = @serial;";
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@serial", serial);
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.HasRows)
                            {
                                rdr.Read();
                                int value = rdr.GetInt32(0);
                                if (value == 0)
                                {
                                    return false;
                                }
                                else if (value >= 1)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    new app_logger("application", true).exception("settings.cs", ex);
                }
            }

            return false;
        }

        public string get_next_unused_serial()
        {
            string query = "";
            // Casts every stored serial to an integer, takes the largest and adds one; an empty
            // table yields 1 through IFNULL. Example: serials "7", "12" and "A3" give 13, because
            // SQLite casts text with no leading digits to 0.
            query += "SELECT IFNULL(MAX(CAST(serialnumber AS INTEGER)), 0) + 1 FROM " + tables.table_items.used_serialnumbers + ";";
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    {
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.HasRows)
                            {
                                rdr.Read();
                                return rdr.GetInt32(0).ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    new app_logger("application", true).exception("settings.cs", ex);
                }
            }
            // Returned only when the query throws, after logging.
            return null;
        }

        private int execute_nonquery(string query, params object[] values)
        {
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    SQLiteCommand cmd = new SQLiteCommand(query, conn);
                    for (int i = 0; i < values.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("@p" + i, values[i] ?? "");
                    }

                    return cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    new app_logger("application", true).exception("settings.cs", ex);
                }
            }

            // If the query was not successful, return -1
            return -1;
        }

        private void add_column(tables.table_items table, string column_name, string column_type)
        {
            bool found = false;
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    SQLiteDataReader rdr = new SQLiteCommand("PRAGMA table_info(" + tables.table_names[(int)table] + ");", conn).ExecuteReader();

                    while (rdr.Read())
                    {
                        if (rdr["name"].ToString().Equals(column_name, StringComparison.OrdinalIgnoreCase))
                        {
                            found = true;
                            break;
                        }
                    }
                    rdr.Close();
                    conn.Close();
                }
                catch (Exception ex)
                {
                    new app_logger("application", true).exception("settings.cs", ex);
                }
            }

            if (!found)
            {
                using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                {
                    try
                    {
                        string cmd = "";
                        conn.Open();
                        cmd = "ALTER TABLE " + tables.table_names[(int)table] + " ADD COLUMN " + column_name + " " + column_type;
                        // This check is case-sensitive: "int" gets DEFAULT 0 and "varchar(20)"
                        // gets DEFAULT '', so existing rows hold a value instead of NULL, but a
                        // type written "INTEGER" gets no default.
                        if (column_type.Contains("int"))
                        {
                            cmd += "  DEFAULT 0";
                        }
                        if (column_type.Contains("varchar"))
                        {
                            cmd += "  DEFAULT ''";
                        }

                        cmd += ";";

                        new SQLiteCommand(cmd, conn).ExecuteNonQuery();

                        conn.Close();
                    }
                    catch (Exception ex)
                    {
                        new app_logger("application", true).exception("settings.cs", ex);
                    }
                }
            }
        }

        /// <summary>
        /// First pushes each local used_serialnumbers row whose datetime_online is 0, as INSERT
        /// text from get_items. When database.add reports success, the serial is cut out of that
        /// text and the row is stamped, so it is not pushed again. A failed add is logged, and the
        /// row stays at 0 for the next run.
        /// </summary>
        private void sync_remote()
        {
            remote_database database = new remote_database();
            
            List<string> local_items = get_items(tables.table_items.used_serialnumbers, "datetime_online = 0");
            foreach (string item in local_items)
            {
                try
                {
                    if (database.add(item))
                    {
                        // Takes the text after ") VALUES (", keeps the first comma-separated value
                        // and strips its quotes: "... VALUES ('1005', 'P2', ...)" yields "'1005'"
                        // and then 1005.
                        string serial = item.Replace(") VALUES (", "^").Split('^')[1].Split(',')[0];
                        update_row(serial.Trim('\''));
                    }
                }
                catch (Exception ex)
                {
                    new app_logger("application", true).exception("settings.cs", ex);
                }

            }


            string filter = "";
            List<string> serials = get_serials(tables.table_items.used_serialnumbers);
            foreach (string serial in serials)
            {
                if (filter.Length > 0)
                {
                    filter += " AND ";
                }

                // Serials are joined unquoted, for example "serialnumber != 5 AND serialnumber !=
                // 7". With no local serials, the filter stays empty.
                filter += "serialnumber != " + serial;
            }

            List<string> items = database.get(filter);
            foreach (string item in items)
            {
                // Each remote item is appended directly after the table name, so it must already
                // have the "(columns) VALUES (...);" form that get_items produces.
                execute_nonquery("INSERT INTO " + tables.table_names[(int)tables.table_items.used_serialnumbers] + item);
            }
        }
    }
}

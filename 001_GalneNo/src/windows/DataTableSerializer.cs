using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalneNo.windows
{
    /// <summary>
    /// Each value is stored as its ToString text and parsed back by column type, so the round trip
    /// depends on the text form of the current culture. A DateTime is stored in its round-trip
    /// form and a byte array as Base64; earlier DateTime text is still read by the culture.
    /// </summary>
    public static class DataTableSerializer
    {
        public static byte[] Serialize(DataTable table)
        {
            using var ms = new MemoryStream();
            // Strings are written with a length prefix in UTF-8; the reader must use the same
            // encoding.
            using var writer = new BinaryWriter(ms, Encoding.UTF8);

            writer.Write(table.Columns.Count);
            foreach (DataColumn col in table.Columns)
            {
                writer.Write(col.ColumnName);
                // The type is stored by full name; Deserialize falls back to string when the name
                // cannot be resolved.
                writer.Write(col.DataType.FullName);
            }

            writer.Write(table.Rows.Count);
            foreach (DataRow row in table.Rows)
            {
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    var val = row[i];
                    // Each cell starts with a null flag: true means no value follows, false means
                    // a string follows.
                    if (val == null || val == DBNull.Value)
                    {
                        writer.Write(true);
                        continue;
                    }
                    writer.Write(false);
                    writer.Write(val is DateTime dt ? dt.ToString("o", CultureInfo.InvariantCulture)
                        : val is byte[] bytes ? Convert.ToBase64String(bytes) : val.ToString());
                }
            }

            return ms.ToArray();
        }

        public static DataTable Deserialize(byte[] data)
        {
            var table = new DataTable();

            using var ms = new MemoryStream(data);
            using var reader = new BinaryReader(ms, Encoding.UTF8);

            // The layout must be read in exactly the order Serialize wrote it, or later fields are
            // misread.
            int colCount = reader.ReadInt32();
            for (int i = 0; i < colCount; i++)
            {
                string name = reader.ReadString();
                string typeName = reader.ReadString();
                // Type.GetType resolves core types such as System.Int32 from their full name
                // alone; other types become string columns.
                Type type = Type.GetType(typeName) ?? typeof(string);
                table.Columns.Add(name, type);
            }

            int rowCount = reader.ReadInt32();
            for (int r = 0; r < rowCount; r++)
            {
                DataRow row = table.NewRow();
                for (int c = 0; c < colCount; c++)
                {
                    bool isNull = reader.ReadBoolean();
                    // A cell flagged null is left unset and stays DBNull in the new row.
                    if (!isNull)
                    {
                        string val = reader.ReadString();
                        Type colType = table.Columns[c].DataType;
                        // Guid, TimeSpan and byte[] are not IConvertible and are parsed by their own
                        // type; a DateTime not in the round-trip form goes to ChangeType.
                        if (colType == typeof(DateTime) && DateTime.TryParseExact(val, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dt))
                            row[c] = dt;
                        else if (colType == typeof(Guid))
                            row[c] = Guid.Parse(val);
                        else if (colType == typeof(TimeSpan))
                            row[c] = TimeSpan.Parse(val, CultureInfo.InvariantCulture);
                        else if (colType == typeof(byte[]))
                            row[c] = Convert.FromBase64String(val);
                        else
                            row[c] = Convert.ChangeType(val, colType);
                    }
                }
                table.Rows.Add(row);
            }

            return table;
        }
    }
}

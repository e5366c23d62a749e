using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using nordavik.labels.designs;
using nordavik.print;

namespace nordavik
{
    /// <summary>
    /// Checks printed stickers: the same labels are built again and every code on them is listed;
    /// the operator scans each printed code into the field. All codes found gives success; a scan
    /// that matches none of them, or closing before all are found, gives failure. The result goes
    /// to the callback once.
    /// </summary>
    public class Frm_CheckStickers : Form
    {
        private readonly production_test.production_test.CallbackSticker callback;
        private readonly List<string> expected = new List<string>();
        private readonly ListBox lb_codes = new ListBox();
        private readonly TextBox tb_scan = new TextBox();
        private bool reported = false;

        public Frm_CheckStickers(string serialnumber, string artnumber, string artname, string comment, string box_comment, string setting,
            production_test.production_test.CallbackSticker callback_, decimal qr_xdimension)
        {
            callback = callback_;

            stickerPrinter printer = new stickerPrinter();
            printer.get_DorviVia300_bitmaps(serialnumber, artnumber, artname, comment, box_comment, setting, qr_xdimension);
            foreach (object sticker in printer.get_label_objects())
            {
                foreach (string code in ((label)sticker).getStringList())
                {
                    if (!expected.Contains(code))
                    {
                        expected.Add(code);
                    }
                }
            }

            Text = "Check stickers";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(480, 300);
            Controls.Add(new Label() { Text = "Scan every code on the printed stickers:", Location = new Point(12, 12), Size = new Size(456, 20) });
            tb_scan.Location = new Point(12, 36);
            tb_scan.Size = new Size(456, 23);
            tb_scan.KeyDown += scan_keydown;
            lb_codes.Location = new Point(12, 66);
            lb_codes.Size = new Size(456, 220);
            foreach (string code in expected)
            {
                lb_codes.Items.Add("[ ] " + code);
            }
            Controls.Add(tb_scan);
            Controls.Add(lb_codes);
            FormClosed += (s, e) => report(false);
        }

        /// <summary>
        /// A scanner types the code and ends it with Enter.
        /// </summary>
        private void scan_keydown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
                return;
            e.SuppressKeyPress = true;
            check(tb_scan.Text);
            tb_scan.Clear();
        }

        public void check(string scanned)
        {
            int index = expected.IndexOf(scanned);
            if (index < 0)
            {
                report(false);
                Close();
                return;
            }

            lb_codes.Items[index] = "[x] " + scanned;
            foreach (object item in lb_codes.Items)
            {
                if (((string)item).StartsWith("[ ]"))
                    return;
            }
            report(true);
            Close();
        }

        private void report(bool success)
        {
            if (reported)
                return;
            reported = true;
            callback?.Invoke(success);
        }
    }
}

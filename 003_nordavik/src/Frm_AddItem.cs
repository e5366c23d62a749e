/*
 * Builds a fixed dialog with one label and text box per given label, 30 pixels apart. After OK it
 * joins the typed answers in label order: labels Name and Code with answers A and 1 give
 * Name=A;Code=1.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace nordavik
{
    /// <summary>
    /// Asks for one value per label it is given, for a new row of the master data (articles, APN,
    /// server, NTP). get_item returns the answers as "label=value;label=value".
    /// </summary>
    public class Frm_AddItem : Form
    {
        private readonly List<string> labels;
        private readonly List<TextBox> fields = new List<TextBox>();

        public Frm_AddItem(List<string> labels_)
        {
            labels = labels_;

            Text = "Add new";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            // The height is 80 plus 30 per label: two labels give 360 by 140, and an empty list
            // gives 360 by 80 with only the buttons.
            ClientSize = new Size(360, 40 + 30 * labels.Count + 40);

            int y = 20;
            foreach (string label in labels)
            {
                Controls.Add(new Label() { Text = label, Location = new Point(12, y + 3), Size = new Size(120, 20) });
                TextBox field = new TextBox() { Name = label, Location = new Point(140, y), Size = new Size(205, 23) };
                fields.Add(field);
                Controls.Add(field);
                y += 30;
            }

            // Each button closes the dialog with its result; as AcceptButton and CancelButton they
            // also answer Enter and Esc.
            Button ok = new Button() { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(189, y + 10), Size = new Size(75, 25) };
            Button cancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(270, y + 10), Size = new Size(75, 25) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string get_item()
        {
            string item = "";
            for (int i = 0; i < labels.Count; i++)
            {
                if (item.Length > 0)
                {
                    item += ";";
                }
                // fields[i] belongs to labels[i] since both were filled in the same loop; the text
                // is inserted as typed.
                item += labels[i] + "=" + fields[i].Text;
            }
            return item;
        }
    }
}

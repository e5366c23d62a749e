/*
 * Runs the production-test tab: it starts and stops a test run, picks which sensors and
 * accessories the test expects, and builds, previews, prints and checks stickers. A run starts
 * from the tab's fields and the stored sensor and accessory masks. productiontest and
 * productiontest_running are static so that the static productiontest_callback can clear the run
 * state on any callback type other than task_completed. The sensor menu turns its check marks back
 * into the two masks and passes them to sensor_interface_callback. The sticker jobs rebuild the
 * same bitmaps from the stickers tab fields, which are then scaled into the preview, sent to the
 * selected printer or checked by scanning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using nordavik.general;
using nordavik.print;
using ServiceTool.GUI_interactions;

namespace nordavik
{
    /// <summary>
    /// The production test, sensor and accessory selection and label controls.
    /// </summary>
    public partial class Frm_Main
    {
        /// <summary>
        /// It is static so that the static callback and a second click can reach the run; each
        /// start replaces it with a new instance.
        /// </summary>
        static production_test.production_test productiontest = null;
        /// <summary>
        /// It is set only when start returns true and cleared by any callback whose type is not
        /// task_completed.
        /// </summary>
        static bool productiontest_running = false;
        private ContextMenuStrip sensor_menu = null;

        /// <summary>
        /// Index i stands for bit 1 &lt;&lt; i of the stored mask, so SDI-12 is 0x02 and Analog (V)
        /// is 0x10.
        /// </summary>
        static readonly string[] sensor_names = { "Diver", "SDI-12", "Pulse", "Analog (mA)", "Analog (V)" };
        /// <summary>
        /// In the accessory mask, External power is 0x01 and GNSS is 0x02.
        /// </summary>
        static readonly string[] accessory_names = { "External power", "GNSS" };

        /// <summary>
        /// Runs the job of a control; false when the control has none here.
        /// </summary>
        bool on_click_production_job(object sender)
        {
            if (sender == bt_start_productiontest)
            {
                // A second click during a run stops it.
                if (productiontest_running)
                {
                    // Stopping changes neither the flag nor the button here; both change when the
                    // test's next non-completed callback arrives.
                    productiontest.stop();
                    return true;
                }

                production_test.production_test.modem_info info = new production_test.production_test.modem_info()
                {
                    serialnumber = tb_serialnumber_productiontest.Text,
                    article_number = cb_art_number_productiontest.Text,
                    article_name = cb_art_name_productiontest.Text,
                    apn_server = cb_apn_address_productiontest.Text,
                    mqtt_address = cb_mqtt_address_productiontest.Text,
                    mqtt_port = cb_mqtt_port_productiontest.Text,
                    ntp_server = cb_ntp_server_productiontest.Text,
                    QR_url = cb_qr_page_productiontest.Text,
                    connected_sensors = (production_test.production_test.sensors)Properties.Settings.Default.productiontest_sensortest,
                    connected_accessories = (production_test.production_test.accessories)Properties.Settings.Default.productiontest_optiontest,
                    test_user = Environment.UserName
                };

                productiontest = new production_test.production_test(productiontest_callback, this);
                productiontest.set_qr_xdimension(num_xdimension.Value);
                // If start returns false, nothing changes: earlier results stay listed and the
                // button keeps its label.
                if (productiontest.start(info))
                {
                    lv_productiontest_results.Items.Clear();
                    productiontest_running = true;
                    set_start_test_button(bt_start_productiontest, true, "Stop Productiontest");
                }
            }
            else if (sender == lbl_sensor_connections)
            {
                /* one checkable entry per sensor and accessory; a change is stored and shown at once */
                sensor_menu = new ContextMenuStrip();
                // A new menu is built from the stored masks on each click, so its checks match the
                // settings.
                add_sensor_items(sensor_names, Properties.Settings.Default.productiontest_sensortest);
                sensor_menu.Items.Add(new ToolStripSeparator());
                add_sensor_items(accessory_names, Properties.Settings.Default.productiontest_optiontest);
                sensor_menu.Show(lbl_sensor_connections, new Point(0, lbl_sensor_connections.Height));
            }
            else if (sender == bt_preview_stickers)
            {
                // The labels are shown one under the other, at a quarter of their size.
                List<Bitmap> labels = get_sticker_bitmaps();
                // For example, labels of 800×400 and 600×200 give a preview 200 wide and
                // 100+10+50+10 = 170 high.
                int width = 0, height = 0;
                foreach (Bitmap label in labels)
                {
                    width = Math.Max(width, label.Width / 4);
                    height += label.Height / 4 + 10;
                }
                Bitmap preview = new Bitmap(width, height);
                using (Graphics graph = Graphics.FromImage(preview))
                {
                    graph.Clear(Color.White);
                    int y = 0;
                    foreach (Bitmap label in labels)
                    {
                        graph.DrawImage(label, new Rectangle(0, y, label.Width / 4, label.Height / 4));
                        y += label.Height / 4 + 10;
                    }
                }
                pbx_sticker_preview.Image = preview;
            }
            else if (sender == bt_print_stickers)
            {
                // The bitmaps are built again from the current fields rather than taken from the
                // preview.
                new stickerPrinter().print(Properties.Settings.Default.SelectedPrinterName, get_sticker_bitmaps(), false);
            }
            else if (sender == bt_check_stickers)
            {
                bool stickers_ok = false;
                // The arguments are the same as in get_sticker_bitmaps, so the listed codes match
                // the printed ones. ShowDialog blocks until the form closes, and the form reports
                // once, so stickers_ok holds the result when the message appears.
                new Frm_CheckStickers(tb_stickers_serialnumber.Text, cb_stickers_artnumber.Text, cb_stickers_artname.Text, tb_stickers_comment.Text,
                    tb_stickers_comment.Text, tb_stickers_qrtext.Text, success => stickers_ok = success, num_xdimension.Value).ShowDialog(this);
                MessageBox.Show(stickers_ok ? "Stickers OK" : "Stickers failed", "Check stickers", MessageBoxButtons.OK,
                    stickers_ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The stickers of the fields of the stickers tab; the comment goes on the product and the
        /// box label.
        /// </summary>
        List<Bitmap> get_sticker_bitmaps()
        {
            return new stickerPrinter().get_DorviVia300_bitmaps(tb_stickers_serialnumber.Text, cb_stickers_artnumber.Text, cb_stickers_artname.Text,
                tb_stickers_comment.Text, tb_stickers_comment.Text, tb_stickers_qrtext.Text, num_xdimension.Value);
        }

        void add_sensor_items(string[] names, int mask)
        {
            for (int i = 0; i < names.Length; i++)
            {
                // Entry i is checked when bit 1 << i is set in the mask.
                ToolStripMenuItem item = new ToolStripMenuItem(names[i]) { CheckOnClick = true, Checked = new helper().has_flag(mask, 1 << i) };
                item.CheckedChanged += sensor_menu_changed;
                sensor_menu.Items.Add(item);
            }
        }

        /// <summary>
        /// The entries before the separator are the sensor bits, those after it the accessory bits,
        /// in the order of sensor_interface_callback.
        /// </summary>
        void sensor_menu_changed(object sender, EventArgs e)
        {
            int[] masks = { 0, 0 };
            int group = 0, bit = 0;
            // The menu is walked in order: the bit count rises from 0 in each group, and the
            // separator switches to the accessory mask. Checks on SDI-12 and GNSS give 0x02 and
            // 0x02.
            foreach (ToolStripItem item in sensor_menu.Items)
            {
                if (item is ToolStripSeparator)
                {
                    group = 1;
                    bit = 0;
                    continue;
                }
                if (((ToolStripMenuItem)item).Checked)
                    masks[group] |= 1 << bit;
                bit++;
            }
            CallbackSensorInterface callback = sensor_interface_callback;
            callback(masks[0], masks[1]);
        }

        /// <summary>
        /// Lists each step's result; a failure, an abort or the end of the test frees the start
        /// button.
        /// </summary>
        private static void productiontest_callback(production_test.production_test.callback_data data)
        {
            // Only task_fail and test_aborted are listed as FAIL, with state 2.
            bool failed = data.type == production_test.production_test.callback_type.task_fail || data.type == production_test.production_test.callback_type.test_aborted;
            new GUI().add_listview_item(It.lv_productiontest_results, data.message, failed ? "FAIL" : "OK", failed ? 2 : 1, true);

            // Every type except task_completed, not only the failures, clears the running flag and
            // resets the start button.
            if (data.type != production_test.production_test.callback_type.task_completed)
            {
                productiontest_running = false;
                set_start_test_button(It.bt_start_productiontest, false, "Start Productiontest");
            }
        }
    }
}

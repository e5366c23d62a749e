/*
 * Handles the main form's control events: selection changes, list drop-downs and text edits all go
 * through three shared handlers, which tell the sending control apart by reference comparison. The
 * handlers store each control's value as an application setting through helper and refill lists
 * from settings tables whose rows hold fields joined by ";;". Picking a production-test preset
 * reads an XML file, writes its values into the production-test boxes through GUI, and passes the
 * summed sensor and option flags to sensor_interface_callback, which stores them and shows them as
 * text. Editing any single production-test field sets the preset box back to index 0. The static
 * callbacks reach the form through It and report network tests, AT command results and log reads
 * into list views, rich text boxes and buttons.
 */
using Azure.Security.KeyVault.Secrets;
using nordavik.print;
using ServiceTool.GUI_interactions;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows.Forms;
using nordavik.general;
using nordavik.production_test;
using nordavik.modem;

namespace nordavik
{
    public partial class Frm_Main : Form
    {
        /// <summary>
        /// Shared SelectedIndexChanged handler. An unknown ComboBox throws, and the catch block
        /// logs it. A TabControl other than tbDataLog, or any other sender type, is ignored without
        /// logging.
        /// </summary>
        private void selected_index_changed(object sender, EventArgs e)
        {
            try
            {
                if (sender is TabControl)
                {
                    if ((TabControl)sender == tbDataLog)
                    {
                        helper help = new helper();
                        // Stores the tab index so the data-log tab can be selected again later.
                        help.set_app_setting("active_tab", ((TabControl)sender).SelectedIndex);
                    }
                }
                else if (sender is ComboBox)
                {
                    if ((ComboBox)sender == cbBaroCOM)
                    {
                        helper help = new helper();
                        // The setting key is the box's Name, so renaming the control changes the
                        // key under which the chosen port is stored.
                        help.set_app_setting(((ComboBox)sender).Name, ((ComboBox)sender).Text);
                    }
                    else if ((ComboBox)sender == cbPowerCOM)
                    {
                        helper help = new helper();
                        help.set_app_setting(((ComboBox)sender).Name, ((ComboBox)sender).Text);
                    }
                    else if ((ComboBox)sender == cbPrinterSelect)
                    {
                        helper help = new helper();
                        help.set_app_setting("SelectedPrinterName", cbPrinterSelect.Text);
                    }
                    else if ((ComboBox)sender == cb_art_number_productiontest || (ComboBox)sender == cb_art_name_productiontest)
                    {
                        // The index is read before the lists are rebuilt, because Items.Clear
                        // below drops the current selection.
                        int newindex = ((ComboBox)sender).SelectedIndex;
                        // Both handlers are removed from both article boxes so that clearing the
                        // items and setting SelectedIndex below do not re-enter this method or
                        // textchanged_event, which would store settings and reset the preset box.
                        cb_art_number_productiontest.TextChanged -= textchanged_event;
                        cb_art_number_productiontest.SelectedIndexChanged -= selected_index_changed;
                        cb_art_name_productiontest.TextChanged -= textchanged_event;
                        cb_art_name_productiontest.SelectedIndexChanged -= selected_index_changed;

                        List<string> articles;
                        settings sset = new settings();
                        // Each article row is "number;;name": field 0 fills the number box and
                        // field 1 fills the name box.
                        articles = sset.get_items(settings.tables.table_items.articles);

                        List<string> article_numbers = new List<string>();
                        List<string> article_names = new List<string>();
                        foreach (string article in articles)
                        {
                            // A row without ";;" makes index [1] throw; the catch block then logs
                            // the error and re-attaches the handlers.
                            article_numbers.Add(article.Split(new string[] { ";;" }, StringSplitOptions.None)[0]);
                            article_names.Add(article.Split(new string[] { ";;" }, StringSplitOptions.None)[1]);
                        }

                        cb_art_number_productiontest.Items.Clear();
                        cb_art_number_productiontest.Items.AddRange(article_numbers.ToArray());
                        // Both lists are built from the same rows in the same order, each ending
                        // with "add new", so index n means the same article in both boxes.
                        cb_art_number_productiontest.Items.Add("add new");

                        cb_art_name_productiontest.Items.Clear();
                        cb_art_name_productiontest.Items.AddRange(article_names.ToArray());
                        cb_art_name_productiontest.Items.Add("add new");

                        // The assignment runs right to left: the name box is set first, then the
                        // number box, both to newindex. Picking the third name (index 2) also
                        // selects the third number.
                        cb_art_number_productiontest.SelectedIndex = cb_art_name_productiontest.SelectedIndex = newindex;

                        cb_art_number_productiontest.TextChanged += textchanged_event;
                        cb_art_number_productiontest.SelectedIndexChanged += selected_index_changed;
                        cb_art_name_productiontest.TextChanged += textchanged_event;
                        cb_art_name_productiontest.SelectedIndexChanged += selected_index_changed;
                    }
                    else if ((ComboBox)sender == cb_default_atcommands)
                    {
                        // The box's index is used directly into at_interface.default_list, so the
                        // box items must be in the same order as that list. An index of -1 throws,
                        // and the error is logged.
                        tbRawATcommand.Text = at_interface.default_list[((ComboBox)sender).SelectedIndex].command;
                    }
                    else if ((ComboBox)sender == cb_productiontest_preconfig)
                    {
                        helper help = new helper();
                        // The chosen index is stored before any loading, including index 0.
                        help.set_app_setting("productiontest_preconfig_index", ((ComboBox)sender).SelectedIndex);

                        // Index 0 means no preset and loads nothing. Index n loads files[n - 1],
                        // so picking index 2 reads the second file returned by get_files.
                        if(cb_productiontest_preconfig.Text.Length > 0 && cb_productiontest_preconfig.SelectedIndex > 0)
                        {
                            // The handler is removed because filling the boxes below can run
                            // textchanged_event, which sets this box's index to 0. Without the
                            // removal, that would re-enter this method partway through a load.
                            cb_productiontest_preconfig.SelectedIndexChanged -= selected_index_changed;
                            // The index is kept because those resets to 0 happen while the preset
                            // loads; it is restored at the end.
                            int i = cb_productiontest_preconfig.SelectedIndex;

                            helper h = new helper();
                            // Preset files are the *.xml files in the settings folder under the
                            // local application data folder, read by their whole path.
                            string[] files = h.get_files(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Royal_Quametec\\DorviVia\\settings", "*.xml", false);
                            // The file order from get_files must match the box's item order,
                            // offset by one for the index-0 entry.
                            xml_reader reader = new xml_reader(files[cb_productiontest_preconfig.SelectedIndex-1]);
                            // Writes the parsed preset to the console for debugging.
                            reader.debug_consoleprint();

                            //set variables
                            GUI gui = new GUI();
                            // The APN and NTP values are joined with " / ", the same form
                            // dropdown_event lists for the production-test APN and NTP boxes. This
                            // lets the loaded text match a list entry.
                            string apn_address_productiontest_text = reader.get_attribute("APN/address") + " / " + reader.get_attribute("APN/username") + " / " + reader.get_attribute("APN/password");
                            string ntp_server_productiontest = reader.get_attribute("NTP/address") + " / " + reader.get_attribute("NTP/port");

                            // Values are written through the It form instance. If a write changes
                            // a box's Text, textchanged_event runs for that box and stores the
                            // value under that box's setting key.
                            gui.setText(It.cb_art_number_productiontest, reader.get_attribute("article_number"), It);
                            gui.setText(It.cb_art_name_productiontest, reader.get_attribute("article_name"), It);
                            gui.setText(It.cb_apn_address_productiontest, apn_address_productiontest_text, It);
                            gui.setText(It.cb_mqtt_address_productiontest, reader.get_attribute("broker_address"), It);
                            gui.setText(It.cb_mqtt_port_productiontest, reader.get_attribute("broker_port"), It);
                            gui.setText(It.cb_ntp_server_productiontest, ntp_server_productiontest, It);
                            gui.setText(It.cb_qr_page_productiontest, reader.get_attribute("QR_address"), It);

                            // Sensors and options are summed from enum values, one addition per
                            // attribute. Only the exact, case-sensitive text "Yes" sets a flag;
                            // any other value, or a missing attribute, leaves it out. For example,
                            // Diver and Rain set to "Yes" give Diver + pulse.
                            int sensors = 0;
                            if (reader.get_attribute("sensors/Diver") == "Yes")
                            {
                                sensors += (int)production_test.production_test.sensors.Diver;
                            }
                            if (reader.get_attribute("sensors/SDI12") == "Yes")
                                sensors += (int)production_test.production_test.sensors.SDI12;
                            if (reader.get_attribute("sensors/Rain") == "Yes")
                                sensors += (int)production_test.production_test.sensors.pulse;
                            if (reader.get_attribute("sensors/Voltage") == "Yes")
                                sensors += (int)production_test.production_test.sensors.analog_voltage;
                            if (reader.get_attribute("sensors/Current") == "Yes")
                                sensors += (int)production_test.production_test.sensors.analog_current;

                            int accessoires = 0;
                            if (reader.get_attribute("options/external_power") == "Yes")
                                accessoires += (int)production_test.production_test.accessories.External_power;
                            if (reader.get_attribute("options/GNSS") == "Yes")
                                accessoires += (int)production_test.production_test.accessories.GNSS;

                            // Stores both sums as settings and updates the connection label.
                            sensor_interface_callback(sensors, accessoires);

                            // Restores the preset index, which may have been reset to 0 while
                            // loading. Because the handler is still detached, this does not start
                            // another load.
                            cb_productiontest_preconfig.SelectedIndex = i;
                            cb_productiontest_preconfig.SelectedIndexChanged += selected_index_changed;
                        }
                    }
                    else throw new Exception();
                }
            }
            catch (Exception ex)
            {
                // Every failure in the branches above ends here and is logged under "Frm_Main.cs".
                new app_logger("application", true).exception("Frm_Main.cs", ex);
                // A throw between the detach and the re-attach above (a bad article row, a
                // missing or unreadable preset file) would leave the boxes without their
                // handlers; removing first keeps each handler attached exactly once.
                if ((sender as ComboBox) == cb_art_number_productiontest || (sender as ComboBox) == cb_art_name_productiontest)
                {
                    cb_art_number_productiontest.TextChanged -= textchanged_event;
                    cb_art_number_productiontest.TextChanged += textchanged_event;
                    cb_art_number_productiontest.SelectedIndexChanged -= selected_index_changed;
                    cb_art_number_productiontest.SelectedIndexChanged += selected_index_changed;
                    cb_art_name_productiontest.TextChanged -= textchanged_event;
                    cb_art_name_productiontest.TextChanged += textchanged_event;
                    cb_art_name_productiontest.SelectedIndexChanged -= selected_index_changed;
                    cb_art_name_productiontest.SelectedIndexChanged += selected_index_changed;
                }
                else if ((sender as ComboBox) == cb_productiontest_preconfig)
                {
                    cb_productiontest_preconfig.SelectedIndexChanged -= selected_index_changed;
                    cb_productiontest_preconfig.SelectedIndexChanged += selected_index_changed;
                }
            }
        }

        /// <summary>
        /// Shared DropDown handler: the list is rebuilt each time it opens, so rows added elsewhere
        /// show up. Lists fed from settings end with "add new", the entry textchanged_event watches
        /// for. Any other sender throws, and the error is logged.
        /// </summary>
        private void dropdown_event(object sender, EventArgs e)
        {
            try
            {
                if (sender is ComboBox)
                {
                    if ((ComboBox)sender == cbBaroCOM || (ComboBox)sender == cbPowerCOM)
                    {
                        ComboBox combo = (ComboBox)sender;
                        // Port names are read fresh from the system each time the list opens.
                        string[] pnames = SerialPort.GetPortNames();
                        // The chosen port, taken before the list is cleared, is selected again
                        // when it is still found.
                        string comname = combo.Text;
                        // Counting starts at 1 because item 0 is "none". With ports COM3 and COM5
                        // and text "COM5", the items become none, COM3, COM5, and index 2 is
                        // selected. If the old port is gone, no index is set.
                        int i = 1;
                        combo.Items.Clear();
                        combo.Items.Add("none");

                        foreach (string pname in pnames)
                        {
                            combo.Items.Add(pname);
                            if (pname == comname) combo.SelectedIndex = i;
                            i++;
                        }
                    }
                    else if ((ComboBox)sender == cbPrinterSelect)
                    {
                        ((ComboBox)sender).Items.Clear();
                        ((ComboBox)sender).Items.Add("None");
                        ((ComboBox)sender).Items.AddRange(new printer().getPrinters().Cast<object>().ToArray());
                    }
                    else if ((ComboBox)sender == cb_stickers_artnumber || (ComboBox)sender == cb_art_number_productiontest)
                    {
                        // Article numbers come from field 0 of each article row. Unlike
                        // selected_index_changed, this refills only the box being opened.
                        List<string> articles;
                        settings sset = new settings();
                        articles = sset.get_items(settings.tables.table_items.articles);
                        List<string> article_numbers = new List<string>();
                        foreach (string art in articles)
                        {
                            article_numbers.Add(art.Split(new string[] { ";;" }, StringSplitOptions.None)[0]);
                        }

                        ((ComboBox)sender).Items.Clear();
                        ((ComboBox)sender).Items.AddRange(article_numbers.ToArray());
                        ((ComboBox)sender).Items.Add("add new");
                    }
                    else if ((ComboBox)sender == cb_stickers_artname || (ComboBox)sender == cb_art_name_productiontest)
                    {
                        // Article names come from field 1 of each article row.
                        List<string> articles;
                        settings sset = new settings();
                        articles = sset.get_items(settings.tables.table_items.articles);
                        List<string> article_names = new List<string>();
                        foreach (string art in articles)
                        {
                            article_names.Add(art.Split(new string[] { ";;" }, StringSplitOptions.None)[1]);
                        }

                        ((ComboBox)sender).Items.Clear();
                        ((ComboBox)sender).Items.AddRange(article_names.ToArray());
                        ((ComboBox)sender).Items.Add("add new");
                    }
                    else if ((ComboBox)sender == cb_apn_address || (ComboBox)sender == cb_apn_address_productiontest)
                    {
                        // The production-test APN box shows each whole SIM row with " / " between
                        // its fields. The other APN box shows only field 0, the address.
                        List<string> apn_addresses;
                        settings sset = new settings();
                        apn_addresses = sset.get_items(settings.tables.table_items.sim_settings);
                        List<string> apn_addresses_production_test = new List<string>();
                        if ((ComboBox)sender == cb_apn_address_productiontest)
                        {
                            foreach (string address in apn_addresses)
                            {
                                apn_addresses_production_test.Add(address.Replace(";;", " / "));
                            }
                        }
                        else
                        {
                            foreach (string address in apn_addresses)
                            {
                                apn_addresses_production_test.Add(address.Split(new string[] { ";;" }, StringSplitOptions.None)[0]);
                            }
                        }

                        ((ComboBox)sender).Items.Clear();
                        ((ComboBox)sender).Items.AddRange(apn_addresses_production_test.ToArray());
                        ((ComboBox)sender).Items.Add("add new");
                    }
                    else if ((ComboBox)sender == cb_mqtt_address_productiontest)
                    {
                        // MQTT addresses come from field 0 of the server_settings rows.
                        List<string> server_addresses;
                        settings sset = new settings();
                        server_addresses = sset.get_items(settings.tables.table_items.server_settings);
                        List<string> server_addresses_production_test = new List<string>();
                        foreach (string address in server_addresses)
                        {
                            server_addresses_production_test.Add(address.Split(new string[] { ";;" }, StringSplitOptions.None)[0]);
                        }

                        ((ComboBox)sender).Items.Clear();
                        ((ComboBox)sender).Items.AddRange(server_addresses_production_test.ToArray());
                        ((ComboBox)sender).Items.Add("add new");
                    }
                    else if ((ComboBox)sender == cb_mqtt_port_productiontest)
                    {
                        // Ports come from field 1 of the same server_settings rows, so the address
                        // and port lists share row order. Selecting in one box does not change the
                        // other.
                        List<string> server_ports;
                        settings sset = new settings();
                        server_ports = sset.get_items(settings.tables.table_items.server_settings);
                        List<string> server_ports_production_test = new List<string>();
                        foreach (string port in server_ports)
                        {
                            server_ports_production_test.Add(port.Split(new string[] { ";;" }, StringSplitOptions.None)[1]);
                        }

                        ((ComboBox)sender).Items.Clear();
                        ((ComboBox)sender).Items.AddRange(server_ports_production_test.ToArray());
                        ((ComboBox)sender).Items.Add("add new");
                    }
                    else if ((ComboBox)sender == cb_ntp_server_productiontest)
                    {
                        // NTP rows are shown whole, with " / " in place of ";;", matching the text
                        // a preset writes into this box.
                        List<string> ntp_servers;
                        settings sset = new settings();
                        ntp_servers = sset.get_items(settings.tables.table_items.ntp_settings);
                        List<string> ntp_servers_production_test = new List<string>();
                        foreach (string server in ntp_servers)
                        {
                            ntp_servers_production_test.Add(server.Replace(";;", " / "));
                        }

                        ((ComboBox)sender).Items.Clear();
                        ((ComboBox)sender).Items.AddRange(ntp_servers_production_test.ToArray());
                        ((ComboBox)sender).Items.Add("add new");
                    }
                    else throw new Exception();
                }
                else throw new Exception();
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("Frm_Main.cs", ex);
            }
        }

        /// <summary>
        /// Shared TextChanged handler: stores the sending control's value under a fixed setting
        /// key. Selecting "add new" in a list box opens an entry dialog, saves the new row to its
        /// table, and replaces the box text with the new value in the form that box lists. Changing
        /// a production-test field also resets the preset box to index 0.
        /// </summary>
        private void textchanged_event(object sender, EventArgs e)
        {
            try
            {
                if (sender is TextBox)
                {
                    if ((TextBox)sender == tb_stickers_serialnumber)
                    {
                        helper help = new helper();
                        help.set_app_setting("stickers_serialnumber", tb_stickers_serialnumber.Text);
                    }
                    else if ((TextBox)sender == tb_stickers_comment)
                    {
                        helper help = new helper();
                        help.set_app_setting("stickers_comment", tb_stickers_comment.Text);
                    }
                    else if ((TextBox)sender == tb_stickers_qrtext)
                    {
                        helper help = new helper();
                        help.set_app_setting("stickers_qrtext", tb_stickers_qrtext.Text);
                    }
                    else if ((TextBox)sender == tb_serialnumber_productiontest)
                    {
                        helper help = new helper();
                        help.set_app_setting("serialnumber_productiontest", tb_serialnumber_productiontest.Text);
                    }
                    else throw new Exception("sender: " + ((TextBox)sender).Name + " value: " + ((TextBox)sender).Text);
                }
                else if (sender is ComboBox)
                {
                    // The current text is taken first and replaced only when a new row is added.
                    string new_value = ((ComboBox)sender).Text;
                    if ((ComboBox)sender == cb_stickers_artnumber || (ComboBox)sender == cb_art_number_productiontest)
                    {
                        // Matches the exact "add new" entry that dropdown_event and
                        // selected_index_changed append.
                        if(((ComboBox)sender).Text == "add new")
                        {
                            string[] values;
                            using (Frm_AddItem frm = new Frm_AddItem(new List<string>() { "Art. Number", "Art. Name" }))
                            {
                                frm.ShowDialog();
                                // The dialog result is split on ';' into fields, and each field's
                                // value is the text after its first '='. An item "Art.
                                // Number=A1;Art. Name=Pump" gives A1 and Pump. Values must
                                // therefore contain no ';' or '='.
                                values = frm.get_item().Split(';');
                            }
                            settings set = new settings();
                            set.add_item(settings.tables.table_items.articles, new List<string> { values[0].Split('=')[1], values[1].Split('=')[1] });
                            // Setting Text can raise TextChanged again. The nested call sees the
                            // new number rather than "add new", so it only stores the setting
                            // before this call continues.
                            new_value = ((ComboBox)sender).Text = values[0].Split('=')[1];
                        }

                        if ((ComboBox)sender == cb_stickers_artnumber)
                        {
                            helper help = new helper();
                            help.set_app_setting("stickers_artnumber", new_value);
                        }
                        else if ((ComboBox)sender == cb_art_number_productiontest)
                        {
                            helper help = new helper();
                            help.set_app_setting("art_number_productiontest", new_value);
                            // Index 0 is the no-preset entry: selected_index_changed stores it and
                            // loads nothing, so the box no longer shows a preset once one field
                            // has been edited.
                            cb_productiontest_preconfig.SelectedIndex = 0;
                        }
                    }
                    else if ((ComboBox)sender == cb_stickers_artname || (ComboBox)sender == cb_art_name_productiontest)
                    {
                        if(((ComboBox)sender).Text == "add new")
                        {
                            string[] values;
                            using (Frm_AddItem frm = new Frm_AddItem(new List<string>() { "Art. Number", "Art. Name" }))
                            {
                                frm.ShowDialog();
                                values = frm.get_item().Split(';');
                            }
                            settings set = new settings();
                            set.add_item(settings.tables.table_items.articles, new List<string> { values[0].Split('=')[1], values[1].Split('=')[1] });
                            // The name box takes the name field of the new article, while the
                            // article row stores both fields.
                            new_value = ((ComboBox)sender).Text = values[1].Split('=')[1];
                        }

                        if ((ComboBox)sender == cb_stickers_artname)
                        {
                            helper help = new helper();
                            help.set_app_setting("stickers_artname", new_value);
                        }
                        else if ((ComboBox)sender == cb_art_name_productiontest)
                        {
                            helper help = new helper();
                            help.set_app_setting("art_name_productiontest", new_value);
                            cb_productiontest_preconfig.SelectedIndex = 0;
                        }
                    }
                    else if ((ComboBox)sender == cb_apn_address || (ComboBox)sender == cb_apn_address_productiontest)
                    {
                        if (((ComboBox)sender).Text == "add new")
                        {
                            string[] values;
                            // APN rows have three fields (address, username and password), stored
                            // in that order in sim_settings.
                            using (Frm_AddItem frm = new Frm_AddItem(new List<string>() { "APN address", "APN Username", "APN password" }))
                            {
                                frm.ShowDialog();
                                values = frm.get_item().Split(';');
                            }
                            settings set = new settings();
                            set.add_item(settings.tables.table_items.sim_settings, new List<string> { values[0].Split('=')[1], values[1].Split('=')[1], values[2].Split('=')[1] });
                            // Each box takes the new row in the form it lists rows in (dropdown_event).
                            new_value = ((ComboBox)sender).Text = (ComboBox)sender == cb_apn_address_productiontest
                                ? values[0].Split('=')[1] + " / " + values[1].Split('=')[1] + " / " + values[2].Split('=')[1] : values[0].Split('=')[1];
                        }

                        if ((ComboBox)sender == cb_apn_address)
                        {
                            helper help = new helper();
                            help.set_app_setting("apn_address", new_value);
                        }
                        else if ((ComboBox)sender == cb_apn_address_productiontest)
                        {
                            helper help = new helper();
                            help.set_app_setting("apn_address_productiontest", new_value);
                            cb_productiontest_preconfig.SelectedIndex = 0;
                        }
                    }
                    else if ((ComboBox)sender == cb_server_address || (ComboBox)sender == cb_mqtt_address_productiontest)
                    {
                        if (((ComboBox)sender).Text == "add new")
                        {
                            string[] values;
                            using (Frm_AddItem frm = new Frm_AddItem(new List<string>() { "Server address", "Server port" }))
                            {
                                frm.ShowDialog();
                                values = frm.get_item().Split(';');
                            }
                            settings set = new settings();
                            // Server rows are stored with an empty third field after the address
                            // and port.
                            set.add_item(settings.tables.table_items.server_settings, new List<string> { values[0].Split('=')[1], values[1].Split('=')[1], "" });
                            new_value = ((ComboBox)sender).Text = values[0].Split('=')[1];
                        }

                        if ((ComboBox)sender == cb_server_address)
                        {
                            helper help = new helper();
                            help.set_app_setting("server_address", new_value);
                        }
                        else if ((ComboBox)sender == cb_mqtt_address_productiontest)
                        {
                            helper help = new helper();
                            help.set_app_setting("mqtt_address_productiontest", new_value);
                            cb_productiontest_preconfig.SelectedIndex = 0;
                        }
                    }
                    else if ((ComboBox)sender == cb_mqtt_port_productiontest)
                    {
                        if (((ComboBox)sender).Text == "add new")
                        {
                            string[] values;
                            using (Frm_AddItem frm = new Frm_AddItem(new List<string>() { "Server address", "Server port" }))
                            {
                                frm.ShowDialog();
                                values = frm.get_item().Split(';');
                            }
                            settings set = new settings();
                            set.add_item(settings.tables.table_items.server_settings, new List<string> { values[0].Split('=')[1], values[1].Split('=')[1], "" });
                            // The port box takes the port field of the new server row.
                            new_value = ((ComboBox)sender).Text = values[1].Split('=')[1];
                        }

                        //values stored as "address;;port" in database
                        helper help = new helper();
                        help.set_app_setting("mqtt_port_productiontest", new_value);
                        cb_productiontest_preconfig.SelectedIndex = 0;
                    }
                    else if ((ComboBox)sender == cb_ntp_server_productiontest)
                    {
                        if (((ComboBox)sender).Text == "add new")
                        {
                            string[] values;
                            using (Frm_AddItem frm = new Frm_AddItem(new List<string>() { "NTP address", "NTP port" }))
                            {
                                frm.ShowDialog();
                                values = frm.get_item().Split(';');
                            }
                            settings set = new settings();
                            // NTP rows are stored with an empty third field. The production-test
                            // box then shows "address / port", as in its list.
                            set.add_item(settings.tables.table_items.ntp_settings, new List<string> { values[0].Split('=')[1], values[1].Split('=')[1], "" });
                            // As the box lists the row: "address / port".
                            new_value = ((ComboBox)sender).Text = values[0].Split('=')[1] + " / " + values[1].Split('=')[1];
                        }

                        //values stored as "address;;port" in database
                        helper help = new helper();
                        help.set_app_setting("ntp_server_productiontest", new_value);
                        cb_productiontest_preconfig.SelectedIndex = 0;
                    }
                    else if ((ComboBox)sender == cb_qr_page_productiontest)
                    {
                        // The QR page text is stored as typed; this box has no "add new" entry.
                        helper help = new helper();
                        help.set_app_setting("qr_page_productiontest", new_value);
                        cb_productiontest_preconfig.SelectedIndex = 0;
                    }
                    else throw new Exception();
                }
                else if (sender is NumericUpDown)
                {
                    // The server port is stored as the control's text, while the X dimension is
                    // stored as its numeric Value.
                    string new_value = ((NumericUpDown)sender).Text;
                    if ((NumericUpDown)sender == nud_server_port)
                    {
                        helper help = new helper();
                        help.set_app_setting("server_port", new_value);
                    }
                    else if ((NumericUpDown)sender == num_xdimension)
                    {
                        helper help = new helper();
                        help.set_app_setting("QR_XDimension", num_xdimension.Value);
                    }
                    else throw new Exception();
                }
                else throw new Exception();

                // Repaints the form after a handled change. A throw skips this line and goes
                // straight to the log.
                this.Refresh();
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("Frm_Main.cs", ex);
            }
        }

        /// <summary>
        /// Standard form disposal: the designer's components are released only when disposing is
        /// true, then the base class disposes the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only the Return key stores a value. The text is parsed by reference_baro and saved as a
        /// double; other keys are ignored.
        /// </summary>
        private void txtBaroValue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                reference_baro barometer = new reference_baro();
                barometer.setValueString(((TextBox)sender).Text);
                helper help = new helper();
                help.set_app_setting("reference_baro_pressure", barometer.getValueDouble());
            }
        }

        /// <summary>
        /// Each message becomes a list-view row. A message containing "DONE" (case-sensitive) ends
        /// the run: the cursor is restored and all four test buttons get their labels back.
        /// </summary>
        private static void network_test_callback(string message)
        {
            new GUI().add_listview_item(It.lv_network_test_result, message, "", 0, true);
            if (message.Contains("DONE"))
            {
                Cursor.Current = Cursors.Default;
                set_start_test_button(It.bt_test_network, false, "TEST\nNetwork\nConnection");
                set_start_test_button(It.bt_set_2G, false, "SET 2G\nNetwork Access");
                set_start_test_button(It.bt_set_NBIOT, false, "SET LTE NB-IoT\nNetwork Access");
                set_start_test_button(It.bt_set_CATM1, false, "SET LTE CAT-M1\nNetwork Access");
            }
        }

        /// <summary>
        /// The status value is passed through to the list-view item and is 0 when the caller omits
        /// it.
        /// </summary>
        private static void at_interface_callback(string message, int status = 0)
        {
            new GUI().add_listview_item(It.lv_AT_command_result, message, "", status, true);
        }

        /// <summary>
        /// Stores both flag sums and builds the label text with add_string and " | ". The label
        /// order is fixed, Diver, SDI-12, Pulse, Analog (mA), Analog (V), whatever order the preset
        /// listed them in.
        /// </summary>
        private static void sensor_interface_callback(int sensors_connected, int accessoires_connected)
        {
            helper help = new helper();
            help.set_app_setting("productiontest_sensortest", sensors_connected);
            help.set_app_setting("productiontest_optiontest", accessoires_connected);

            string sensors = "";

            if (help.has_flag(sensors_connected, (int)production_test.production_test.sensors.Diver)) //int 1
            {
                help.add_string(ref sensors, "Diver", " | ");
            }
            if (help.has_flag(sensors_connected, (int)production_test.production_test.sensors.SDI12)) // int 2
            {
                help.add_string(ref sensors, "SDI-12", " | ");
            }
            if (help.has_flag(sensors_connected, (int)production_test.production_test.sensors.pulse)) //int 4
            {
                help.add_string(ref sensors, "Pulse", " | ");
            }
            if (help.has_flag(sensors_connected, (int)production_test.production_test.sensors.analog_current)) //int 8
            {
                help.add_string(ref sensors, "Analog (mA)", " | ");
            }
            if (help.has_flag(sensors_connected, (int)production_test.production_test.sensors.analog_voltage)) //int 16
            {
                help.add_string(ref sensors, "Analog (V)", " | ");
            }

            string accessoires = "";

            if (help.has_flag(accessoires_connected, (int)production_test.production_test.accessories.External_power))
            {
                help.add_string(ref accessoires, "External power", " | ");
            }
            if (help.has_flag(accessoires_connected, (int)production_test.production_test.accessories.GNSS))
            {
                help.add_string(ref accessoires, "GNSS", " | ");
            }

            // Sensors go on the first line and options on the second. With no flags set, both
            // lines are empty.
            It.lbl_sensor_connections.Text = sensors + Environment.NewLine + accessoires;
        }

        /// <summary>
        /// Appends log data to the given window: the modem log passes an extra true argument, while
        /// the data log does not. When done is true, the sending button is enabled again and
        /// relabelled, even if it is neither log button.
        /// </summary>
        private static void logger_interface_callback(string data, RichTextBox logwindow, Button sender, bool done)
        {
            try
            {
                if (sender == It.bt_read_data_log)
                {
                    new GUI(It).appendText(logwindow, data, -1);
                }
                else if (sender == It.bt_read_modem_log)
                {
                    new GUI(It).appendText(logwindow, data, -1, true);
                }
                if (done)
                {
                    new GUI(It).enable(sender);
                    new GUI(It).setText(sender, "READ\nLOG");
                }
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("Frm_Main.cs", ex);
            }
        }

        /// <summary>
        /// Runs azure.test on the thread pool so the UI thread is not held. The task is not
        /// awaited, so the click returns at once and any exception stays inside that task.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            Task.Run(async () =>
            {
                await azure.test("12345678", "abc");
            });
        }
    }
}

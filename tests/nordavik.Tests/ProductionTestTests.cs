using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using KeyVaultStandIn;
using nordavik.general;
using nordavik.labels.designs;
using nordavik.print;
using Xunit;
using ZXing;

namespace nordavik.Tests
{
    /// <summary>
    /// The production test, its presets, the sensor selection, the master data and the labels, used
    /// from the main window as an operator does; dialogs are answered where they open.
    /// </summary>
    [Collection("main window")]
    public class ProductionTestTests : IDisposable
    {
        /// <summary>
        /// Shared by every test in the "main window" collection, so the connected device and its
        /// Answers, Reply and Received outlive each test. This is why the constructor and Dispose
        /// set and reset them.
        /// </summary>
        readonly MainWindow window;
        readonly KeyVaultServer vault = new KeyVaultServer("tenant-5", "station-5", "station-secret-5");
        /// <summary>
        /// Every command cycle is answered with this reading, so 1013.2 is the reference value in
        /// the asserted "Ref Baro" lines. Each test instance opens its own terminal under the same
        /// COM42 link, which Dispose removes again.
        /// </summary>
        readonly PlayedBarometer barometer = new PlayedBarometer("1013.2 cmH2O");
        /// <summary>
        /// Where the files from the printer named PDF are counted. A print counts as done only when
        /// the number of files here goes up.
        /// </summary>
        static readonly string pdf_folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        /// <summary>
        /// xUnit builds this class again for every test, so this runs before each one, with the
        /// window shared across the collection.
        /// </summary>
        public ProductionTestTests(MainWindow window_)
        {
            window = window_;
            AzureTests.SignInTo(vault, "tenant-5", "station-5", "station-secret-5");
            // The program takes the barometer by its COM name, which resolves to the link in the
            // current folder.
            MainWindow.Setting("cbBaroCOM", barometer.PortName);
            MainWindow.Setting("SelectedPrinterName", "PDF");
            // Sensor and option tests start at zero. The selection test expects 2 and 2 after
            // picking one of each from this starting point.
            MainWindow.Setting("productiontest_sensortest", 0);
            MainWindow.Setting("productiontest_optiontest", 0);

            // The played device is the one connected (another test may have picked another).
            if (window.OnUi(() => window.Control<ToolStripStatusLabel>("status_label").Text) != window.Device.Name)
            {
                // Opens the device menu from the status label, then waits for the entry whose text
                // starts with the device name and a space.
                click("status_label");
                ToolStripMenuItem pick = null;
                Assert.True(window.Until(() => (pick = window.Control<ContextMenuStrip>("device_menu")?.Items.OfType<ToolStripMenuItem>()
                    .FirstOrDefault(i => i.Text.StartsWith(window.Device.Name + " "))) != null));
                // PerformClick must run on the window's thread. The lambda returns a value only
                // because OnUi takes a function.
                window.OnUi(() => { pick.PerformClick(); return true; });
                Assert.True(window.Until(() => window.Control<ToolStripStatusLabel>("status_label").Text == window.Device.Name));
            }

            // The modem is ready (status bit 08) and answers the AT commands of the test.
            window.Device.Answers["R07"] = "0A";
            // The sensor read answers 1013.5 against the reference 1013.2, a gap of 0.3. The
            // whole-test run asserts this passes.
            window.Device.Answers["E60"] = sensor_reading("1013.5");
            // Frames starting with "@>" get null here, so PlayedDevice falls back to its Answers
            // table. Only lines starting with AT get a text of their own.
            window.Device.Reply = text =>
            {
                if (!text.StartsWith("AT"))
                    return null;
                string command = text.TrimEnd('\r');
                // "+CSQ: 20,99" maps by the usual 3GPP rule to -113 + 2·20 = -73 dBm, the signal
                // asserted later. "+CREG: 0,1" reports registered on the home network. Any other
                // command gets null here.
                string answer = command == "ATI3" ? "HL7802.4.3.9.0" : command == "AT+WIMEI?" ? "+WIMEI: 351234567890123"
                    : command == "AT+CREG?" ? "+CREG: 0,1" : command == "AT+CSQ" ? "+CSQ: 20,99" : null;
                // A known command gets CR LF, its answer, a blank line and OK. Any other AT line
                // gets only CR LF and OK, so every AT command is acknowledged.
                return "\r\n" + (answer != null ? answer + "\r\n\r\n" : "") + "OK\r\n";
            };
        }

        public void Dispose()
        {
            // "0A" is status bits 08 and 02. Going back to "02" drops the modem-ready bit the
            // constructor added, and Reply goes back to null, so no AT answers remain for other
            // tests.
            window.Device.Answers["R07"] = "02";
            window.Device.Reply = null;
            barometer.Dispose();
            vault.Dispose();
        }

        static string sensor_reading(string pressure)
        {
            // The reply to E60 has its pressure in cmH2O on the first reading line. The other
            // parts stay the same in every test, so only the barometer comparison changes.
            return "02,00,00,OK,Readings:\n 01 BAR  Pressure:" + pressure + "(cmH2O)\n 02 BAR  Temperature:21.5(C)\n";
        }

        void click(string control)
        {
            // Only the start button waits. The private static state of production_test must read
            // done or idle before a new run begins.
            if (control == "bt_start_productiontest")
            {
                // A run that has reported its end may still be putting the device back.
                FieldInfo state = typeof(production_test.production_test).GetField("state", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.True(window.Until(() => state.GetValue(null).ToString() == "done" || state.GetValue(null).ToString() == "idle"));
                // Clearing the list makes ended() and results().Last() see only this run, not the
                // end line of a previous one.
                window.OnUi(() => { window.Control<ListView>("lv_productiontest_results").Items.Clear(); return true; });
            }
            // Not waited for: a click may open a dialog that waits for the test.
            window.Click(control, false);
        }

        void set_text(string control, string text)
        {
            window.OnUi(() => window.Control<Control>(control).Text = text);
        }

        /// <summary>The open window that matches, on whichever thread it runs.</summary>
        Form dialog(Func<Form, bool> match, int timeout_msec = 30000)
        {
            // Polls the open windows every 100 ms until timeout_msec has passed. The default gives
            // 300 tries over 30 s.
            for (int waited = 0; waited < timeout_msec; waited += 100)
            {
                try
                {
                    // OpenForms can change while it is enumerated if a dialog opens or closes on
                    // another thread. That throws InvalidOperationException, which just means
                    // trying again on the next poll.
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                    if (form != null)
                        return form;
                }
                catch (InvalidOperationException)
                {
                }
                Thread.Sleep(100);
            }
            // On timeout the message carries the results so far and the titles of all open
            // windows, to show where the run stopped.
            throw new TimeoutException("no such window; results: " + string.Join(" | ", results()) + "; open: "
                + string.Join(" | ", Application.OpenForms.Cast<Form>().Select(f => f.Text)));
        }

        static void on_dialog(Form form, Action<Form> act)
        {
            // Invoke runs the action on the thread that owns the dialog and blocks until it is
            // done. This is needed because dialogs may run on a thread other than the main
            // window's.
            form.Invoke((MethodInvoker)delegate { act(form); });
        }

        static void press(Form form, string button)
        {
            // Ampersands mark mnemonic keys in button text, so "&OK" matches "OK". First throws if
            // no button matches.
            on_dialog(form, f => f.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick());
        }

        static string message_of(Form box)
        {
            // Reads the text the message box form keeps in its private msgbox_text field, as the
            // shown message.
            return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        }

        static List<string> codes_in(Bitmap bitmap)
        {
            // Only the three code types used on the stickers are searched. TryHarder trades speed
            // for finding small or dense codes on a whole page.
            BarcodeReader reader = new BarcodeReader() { AutoRotate = false };
            reader.Options.TryHarder = true;
            reader.Options.PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.CODE_39, BarcodeFormat.QR_CODE, BarcodeFormat.DATA_MATRIX };
            // DecodeMultiple returns null when it finds nothing, which becomes an empty list.
            // Distinct removes a code found more than once.
            return (reader.DecodeMultiple(bitmap) ?? new Result[0]).Select(r => r.Text).Distinct().ToList();
        }

        /// <summary>
        /// The codes read off the pages the printer prints the labels on, printed into bitmaps
        /// through its own page handler; on the window's thread, as drawing must be.
        /// </summary>
        List<string> printed_codes()
        {
            // All of this runs on the window's thread. The bitmaps, the print document and the
            // private printer members are used there as drawing requires.
            return window.OnUi(() =>
            {
                printer printer = new printer();
                // Fills the printer's private printGraphics with fresh bitmaps of the current
                // sticker labels. This is the list its page handler draws from.
                typeof(printer).GetField("printGraphics", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(printer, new stickerPrinter().get_label_objects().Select(l => ((label)l).getBitmap()).ToList());
                PreviewPrintController pages = new PreviewPrintController();
                PrintDocument document = new PrintDocument { PrintController = pages };
                document.PrinterSettings.PrinterName = "PDF";
                // Hooks the printer's private printEvent handler to the document. Through
                // PreviewPrintController, each page is drawn into an image in memory and not sent
                // to the PDF printer.
                document.PrintPage += (PrintPageEventHandler)Delegate.CreateDelegate(typeof(PrintPageEventHandler), printer,
                    typeof(printer).GetMethod("printEvent", BindingFlags.NonPublic | BindingFlags.Instance));
                document.Print();
                // Decodes each page image, so one result covers all labels on all pages.
                return pages.GetPreviewPageInfo().SelectMany(page => codes_in((Bitmap)page.Image)).Distinct().ToList();
            });
        }

        List<string> results()
        {
            // Each entry is status then message: the second column (OK or FAIL) comes first,
            // followed by the item text, as in "OK Stickers OK".
            return window.OnUi(() => window.Control<ListView>("lv_productiontest_results").Items.Cast<ListViewItem>()
                .Select(i => i.SubItems[1].Text + " " + i.Text).ToList());
        }

        void fill_productiontest(string serial)
        {
            set_text("tb_serialnumber_productiontest", serial);
            set_text("cb_art_number_productiontest", "300-100");
            set_text("cb_art_name_productiontest", "Prime PRO 300");
            // The APN field holds address, user name and password joined by " / ". The APN test
            // later gives only the address, and the run must refuse that.
            set_text("cb_apn_address_productiontest", "iot.example / apnuser / apnpass");
            set_text("cb_mqtt_address_productiontest", "127.0.0.1");
            set_text("cb_mqtt_port_productiontest", "1883");
            set_text("cb_ntp_server_productiontest", "127.0.0.1 / 123");
            set_text("cb_qr_page_productiontest", "https://127.0.0.1/qr?id=");
        }

        /// <summary>Starts the test and answers the PCB and SIM number questions.</summary>
        void start_and_enter_numbers()
        {
            click("bt_start_productiontest");
            foreach (string prompt in new[] { "PCB", "SIM" })
            {
                // Each prompt is found by its label text. PCB is asked first, then SIM.
                Form input = dialog(f => f.Controls.OfType<Label>().Any(l => l.Text == "Please enter " + prompt + " number"));
                // Enters "PCB-0815" or "SIM-0815". The whole-test run later finds PCB-0815 in the
                // stored row.
                on_dialog(input, f => f.Controls.OfType<TextBox>().First().Text = prompt + "-0815");
                press(input, "OK");
            }
        }

        /// <summary>True once a run has ended: its last result is a failure or the end of the test.</summary>
        bool ended()
        {
            // Waits up to 90 s for both conditions at once: the start button shows its start text
            // again, and a FAIL line or the success line is in the list.
            return window.Until(() => window.Control<Button>("bt_start_productiontest").Text == "Start Productiontest"
                && window.Control<ListView>("lv_productiontest_results").Items.Cast<ListViewItem>()
                    .Any(i => i.SubItems[1].Text == "FAIL" || i.Text == "Test completed successfully"), 90000);
        }

        [Fact]
        public void A_whole_production_test_configures_the_device_records_it_and_prints_checked_stickers()
        {
            // Counts the PDF files before the run so a new print can be detected later, whatever
            // earlier tests left in the folder.
            int pdfs = Directory.Exists(pdf_folder) ? Directory.GetFiles(pdf_folder).Length : 0;
            // Received is filled from the device's serving threads under the same lock, so
            // clearing and reading it here also takes the lock.
            lock (window.Device.Received)
                window.Device.Received.Clear();
            fill_productiontest("51001");

            start_and_enter_numbers();
            // Right after the numbers are entered, the button reads Stop, which shows the run is
            // under way.
            Assert.Equal("Stop Productiontest", window.OnUi(() => window.Control<Button>("bt_start_productiontest").Text));

            // The operator scans every code on the printed stickers; the test reads them off the
            // pages the labels are printed on.
            Form check = dialog(f => f is Frm_CheckStickers, 90000);
            // The codes are read off newly drawn label pages, not off the PDF file. These are the
            // codes an operator would scan from the printout.
            List<string> codes = printed_codes();
            Assert.Contains("51001", codes);
            Assert.Contains("300-100", codes);
            Assert.Contains(codes, c => c.StartsWith("https://127.0.0.1/qr?id="));
            // Every code is handed to the check form one at a time, as one scan each.
            foreach (string code in codes)
                on_dialog(check, f => ((Frm_CheckStickers)f).check(code));

            Assert.True(ended(), "the test did not end: " + string.Join("\n", results()));
            List<string> lines = results();
            Assert.Equal("OK Test completed successfully", lines.Last());
            Assert.DoesNotContain(lines, l => l.StartsWith("FAIL"));
            Assert.Contains("OK Baro: 1013.5 ; Ref Baro: 1013.2", lines);
            Assert.Contains("OK Network OK, signal: -73 dBm", lines);
            Assert.Contains("OK Stickers OK", lines);
            // One command cycle on the barometer means one reference reading for the whole run.
            Assert.Equal(1, barometer.Commands);

            string password;
            lock (window.Device.Received)
            {
                // The serial number written in two places: parameter 09 of W20 and parameter 65 of
                // WEF.
                Assert.Contains("@>W20,09,51001<", window.Device.Received);
                Assert.Contains("@>WEF,65,51001<", window.Device.Received);
                // The last E03 frame must carry no payload, only the header.
                Assert.Equal("@>E03<", window.Device.Received.Last(f => f.StartsWith("@>E03")));
                // "@>W20,0A," is 9 characters, so Substring(9) leaves the value and the closing
                // "<", which is then trimmed. For example, "@>W20,0A,abc<" gives "abc".
                password = window.Device.Received.Last(f => f.StartsWith("@>W20,0A,")).Substring(9).TrimEnd('<');
            }

            // After a successful run the serial is marked used, and the stored row holds the PCB
            // number entered and the IMEI from the AT+WIMEI? answer.
            Assert.True(new settings().serial_used("51001"));
            Assert.Contains(new settings().get_items(settings.tables.table_items.used_serialnumbers), row => row.Contains("PCB-0815") && row.Contains("351234567890123"));
            SecretClient reader = new SecretClient(new Uri(vault.Url),
                new ClientSecretCredential("tenant-5", "station-5", "station-secret-5",
                    new ClientSecretCredentialOptions { AuthorityHost = new Uri(vault.Url), DisableInstanceDiscovery = true }),
                new SecretClientOptions { DisableChallengeResourceVerification = true });
            // Polls for up to 10 s. GetSecret throws while the secret is not there yet, and that
            // counts as not yet matching.
            Assert.True(window.Until(() => { try { return reader.GetSecret("51001").Value.Value == password; } catch (Exception) { return false; } }, 10000),
                "the password is not in the vault");

            // The modem log is kept per serial under the data folder. It holds the IMEI and the
            // baro result as a task_completed line.
            string log = File.ReadAllText(Path.Combine(window.DataFolder, "Royal_Quametec", "DorviVia", "modems", "51001.log"));
            Assert.Contains("IMEI:  351234567890123", log);
            Assert.Contains("task_completed: Baro: 1013.5 ; Ref Baro: 1013.2", log);
            Assert.True(window.Until(() => Directory.Exists(pdf_folder) && Directory.GetFiles(pdf_folder).Length > pdfs, 20000), "nothing was printed");
        }

        [Fact]
        public void Without_a_printer_the_test_stops_before_the_device_is_configured()
        {
            // With no printer name the run fails early. No write frame (@>W…) may reach the
            // device.
            MainWindow.Setting("SelectedPrinterName", "");
            lock (window.Device.Received)
                window.Device.Received.Clear();
            fill_productiontest("52001");

            click("bt_start_productiontest");

            Assert.True(ended(), "the test did not end: " + string.Join(" | ", results()));
            Assert.Equal("FAIL No printer selected", results().Last());
            // A frame starting with "@>W" would mean the device was configured before the printer
            // was checked.
            lock (window.Device.Received)
                Assert.DoesNotContain(window.Device.Received, f => f.StartsWith("@>W"));
        }

        [Fact]
        public void A_used_serial_number_is_refused_when_the_operator_keeps_it()
        {
            // A row of 18 values, one for each column of used_serialnumbers listed further down.
            // Only the serial and firmware version are filled, and this is enough for 53001 to
            // count as used.
            new settings().add_item(settings.tables.table_items.used_serialnumbers,
                new List<string> { "53001", "", "", "", "Firmware Version: 1.10", "", "", "", "", "", "", "", "", "", "", "", "", "0" });
            fill_productiontest("53001");

            click("bt_start_productiontest");
            Form question = dialog(f => f.Text == "Change serialnumber");
            // The program offers the next number, 53001 + 1 = 53002. Pressing No keeps the used
            // one, which must then fail the run.
            Assert.Equal("Serialnumber is used before. Switch to 53002?", message_of(question));
            press(question, "No");

            Assert.True(ended(), "the test did not end: " + string.Join(" | ", results()));
            Assert.Equal("FAIL Serialnumber used before: 53001", results().Last());
        }

        [Fact]
        public void A_barometer_out_of_tolerance_fails_the_test()
        {
            // 1017.3 against the reference 1013.2 is a gap of 4.1. This must fail, where the 0.3
            // gap of the default answer passes.
            window.Device.Answers["E60"] = sensor_reading("1017.3");
            fill_productiontest("54001");

            start_and_enter_numbers();

            Assert.True(ended(), "the test did not end: " + string.Join(" | ", results()));
            Assert.Equal("FAIL Baro: 1017.3 ; Ref Baro: 1013.2", results().Last());
            // A failed run does not mark its serial as used.
            Assert.False(new settings().serial_used("54001"));
        }

        /// <summary>Answers the frames that start with head with nothing (the device stays silent).</summary>
        void no_answer_to(string head)
        {
            // Keeps the current Reply so every other frame is still answered as before.
            Func<string, string> reply = window.Device.Reply;
            // An empty string is not null, so PlayedDevice skips its default answer and writes
            // nothing: the device stays silent for that frame.
            window.Device.Reply = text => text.StartsWith(head) ? "" : reply(text);
        }

        [Fact]
        public void An_unanswered_write_fails_the_step_though_the_one_before_had_the_same_reply()
        {
            // The device answers the first reserved parameter write and then nothing more, so the
            // second one gets no reply of its own.
            bool silent = false;
            // The constructor's Reply is captured so frames before the silence get their normal
            // answers.
            Func<string, string> reply = window.Device.Reply;
            window.Device.Reply = text =>
            {
                if (silent)
                    return "";
                // The first "@>WEF,BC," frame sets the flag and still gets its own answer. Every
                // frame after it gets the empty, silent reply, including the second such write.
                silent = text.StartsWith("@>WEF,BC,");
                return reply(text);
            };
            fill_productiontest("45001");

            start_and_enter_numbers();

            Assert.True(ended(), "the test did not end: " + string.Join(" | ", results()));
            Assert.Equal("FAIL Fail to set modem configuration", results().Last());
        }

        [Fact]
        public void A_stop_during_a_step_fails_it_and_puts_the_modem_back_into_setup_mode()
        {
            // The device stays silent on W20 parameter 07, which holds the run inside that step
            // until it is stopped.
            no_answer_to("@>W20,07,");
            lock (window.Device.Received)
                window.Device.Received.Clear();
            fill_productiontest("46001");

            start_and_enter_numbers();
            // Waits until the silenced frame has actually been sent, so the stop lands during that
            // step.
            Assert.True(window.Until(() => { lock (window.Device.Received) return window.Device.Received.Any(f => f.StartsWith("@>W20,07,")); }, 30000));
            // Calls window.Click directly, not click(): click() on this button would wait for done
            // or idle and clear the results of the run being stopped.
            window.Click("bt_start_productiontest", false);

            FieldInfo state = typeof(production_test.production_test).GetField("state", BindingFlags.NonPublic | BindingFlags.Static);
            // done (not idle) is the state reached once the run has finished putting the device
            // back.
            Assert.True(window.Until(() => state.GetValue(null).ToString() == "done"), "the run did not end: " + string.Join(" | ", results()));
            Assert.Contains("FAIL Test Aborted", results());
            Assert.DoesNotContain("OK Modem settings written", results());
            lock (window.Device.Received)
                Assert.Contains("@>E92,02,00<", window.Device.Received);
        }

        [Fact]
        public void A_module_type_missing_at_the_first_query_is_asked_again()
        {
            // Counts ATI3 queries. Queries 1 and 2 get ERROR and query 3 onward gets the normal
            // module answer.
            int queries = 0;
            Func<string, string> reply = window.Device.Reply;
            // The first query (two tries) gets ERROR; the network is then refused, which ends the run.
            window.Device.Reply = text => text == "ATI3\r" && ++queries <= 2 ? "\r\nERROR\r\n"
                : text == "AT+CREG?\r" ? "\r\n+CREG: 0,3\r\n\r\nOK\r\n" : reply(text);
            fill_productiontest("47001");

            start_and_enter_numbers();

            Assert.True(ended(), "the test did not end: " + string.Join(" | ", results()));
            Assert.Equal("FAIL Network registered denied", results().Last());
            // Reads the private static modem_settings and its modem_module field. The module text
            // must come from the later query that succeeded.
            object info = typeof(production_test.production_test).GetField("modem_settings", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The null-coalescing guard turns an unset module into an empty string, so the
            // assertion fails cleanly.
            Assert.Contains("HL7802.4.3.9.0", (string)info.GetType().GetField("modem_module").GetValue(info) ?? "");
        }

        [Fact]
        public void A_password_the_vault_refuses_fails_the_test()
        {
            // The vault refuses this station; the operator goes on without it.
            Environment.SetEnvironmentVariable("AZURE_CLIENT_SECRET", "wrong");
            fill_productiontest("48001");

            click("bt_start_productiontest");
            // The vault refuses the wrong secret, and the program asks whether to go on. Pressing
            // Yes continues.
            Form question = dialog(f => f.Text == "Azure");
            press(question, "Yes");
            foreach (string prompt in new[] { "PCB", "SIM" })
            {
                Form input = dialog(f => f.Controls.OfType<Label>().Any(l => l.Text == "Please enter " + prompt + " number"));
                // The number prompts are confirmed with empty fields. Here the run is expected to
                // fail at the vault write, not at the numbers.
                press(input, "OK");
            }

            Assert.True(ended(), "the test did not end: " + string.Join(" | ", results()));
            Assert.Equal("FAIL Fail to add modem to vault", results().Last());
        }

        [Fact]
        public void An_apn_without_username_and_password_parts_is_refused_before_the_device_is_configured()
        {
            lock (window.Device.Received)
                window.Device.Received.Clear();
            fill_productiontest("49001");
            // Only the address is given, without the " / user / password" parts, so the run must
            // stop before any write frame.
            set_text("cb_apn_address_productiontest", "iot.example");

            click("bt_start_productiontest");

            Assert.True(ended(), "the test did not end: " + string.Join(" | ", results()));
            Assert.Equal("FAIL Please fill APN address", results().Last());
            lock (window.Device.Received)
                Assert.DoesNotContain(window.Device.Received, f => f.StartsWith("@>W"));
        }

        [Fact]
        public void A_name_with_an_apostrophe_stays_one_value_of_the_remote_insert()
        {
            // The art number and art name sit at positions 7 and 8, matching the column order of
            // the table created below. The apostrophe in the name is what is under test.
            new settings().add_item(settings.tables.table_items.used_serialnumbers,
                new List<string> { "50001", "", "", "", "Firmware Version: 1.10", "", "300-100", "Children's logger", "", "", "", "", "", "", "", "", "", "0" });
            // The stored row is found by its quoted serial, as it appears in the row text.
            string item = new settings().get_items(settings.tables.table_items.used_serialnumbers).Single(row => row.Contains("'50001'"));

            // The statement the remote database is given, run as sync_remote runs such a row locally.
            using (SQLiteConnection remote = new SQLiteConnection("Data Source=:memory:;Version=3;"))
            {
                remote.Open();
                new SQLiteCommand("CREATE TABLE used_serialnumbers (serialnumber, pcb_number, sim_number, imei_number, fw_version, user, art_number, art_name, "
                    + "server_address, server_port, server_password, apn_server, ntp_server, wakeup_delay, QR_url, modem_module, rssi, datetime)", remote).ExecuteNonQuery();
                // The row text is appended straight after the table name. This SQL only runs if it
                // forms a complete values clause.
                new SQLiteCommand("INSERT INTO used_serialnumbers" + item, remote).ExecuteNonQuery();
                // The name comes back whole only if the apostrophe did not end its quoted value
                // early.
                Assert.Equal("Children's logger", new SQLiteCommand("SELECT art_name FROM used_serialnumbers", remote).ExecuteScalar());
            }
        }

        [Fact]
        public void A_preset_fills_the_production_test_fields_and_sensors()
        {
            string folder = Path.Combine(window.DataFolder, "Royal_Quametec", "DorviVia", "settings");
            // The preset file is named as the preset and read by that name. It sets two sensors
            // and one option to Yes.
            File.WriteAllText(Path.Combine(folder, "Prime PRO 300 Diver.xml"),
                "<Prime_PRO><article_number>300-200</article_number><article_name>Prime PRO 300 Diver</article_name>" +
                "<APN><address>iot.example</address><username>u1</username><password>p1</password></APN>" +
                "<broker_address>127.0.0.1</broker_address><broker_port>8883</broker_port>" +
                "<NTP><address>127.0.0.1</address><port>123</port></NTP><QR_address>https://127.0.0.1/q/</QR_address>" +
                "<sensors><Diver>Yes</Diver><SDI12>No</SDI12><Rain>No</Rain><Voltage>Yes</Voltage><Current>No</Current></sensors>" +
                "<options><external_power>Yes</external_power><GNSS>No</GNSS></options></Prime_PRO>");

            // Listed as the start lists the settings folder.
            window.OnUi(() =>
            {
                // Selecting the new entry is what makes the window load the preset into the
                // fields.
                ComboBox presets = window.Control<ComboBox>("cb_productiontest_preconfig");
                presets.Items.Add("Prime PRO 300 Diver");
                presets.SelectedIndex = presets.Items.Count - 1;
                return true;
            });

            Assert.Equal("300-200", window.OnUi(() => window.Control<ComboBox>("cb_art_number_productiontest").Text));
            Assert.Equal("iot.example / u1 / p1", window.OnUi(() => window.Control<ComboBox>("cb_apn_address_productiontest").Text));
            Assert.Equal("8883", window.OnUi(() => window.Control<ComboBox>("cb_mqtt_port_productiontest").Text));
            Assert.Equal("127.0.0.1 / 123", window.OnUi(() => window.Control<ComboBox>("cb_ntp_server_productiontest").Text));
            // Chosen sensors are joined by " | ", and options follow on a new line.
            Assert.Equal("Diver | Analog (V)" + Environment.NewLine + "External power", window.OnUi(() => window.Control<Label>("lbl_sensor_connections").Text));
            // The two sensors set to Yes are stored as 17 and the one option as 1.
            Assert.Equal(17, MainWindow.Setting("productiontest_sensortest"));
            Assert.Equal(1, MainWindow.Setting("productiontest_optiontest"));
        }

        [Fact]
        public void The_sensor_selection_stores_and_shows_the_chosen_sensors_and_accessories()
        {
            // Clicking the label opens sensor_menu. The test waits until it is visible before
            // clicking entries in it.
            click("lbl_sensor_connections");
            Assert.True(window.Until(() => window.Control<ContextMenuStrip>("sensor_menu")?.Visible == true));
            window.OnUi(() =>
            {
                ToolStripItemCollection items = window.Control<ContextMenuStrip>("sensor_menu").Items;
                items.Cast<ToolStripItem>().First(i => i.Text == "SDI-12").PerformClick();
                items.Cast<ToolStripItem>().First(i => i.Text == "GNSS").PerformClick();
                return true;
            });

            Assert.Equal("SDI-12" + Environment.NewLine + "GNSS", window.OnUi(() => window.Control<Label>("lbl_sensor_connections").Text));
            // Starting from zero, choosing only SDI-12 and only GNSS stores 2 for each.
            Assert.Equal(2, MainWindow.Setting("productiontest_sensortest"));
            Assert.Equal(2, MainWindow.Setting("productiontest_optiontest"));
        }

        [Fact]
        public void Add_new_asks_for_each_field_stores_the_row_and_lists_it()
        {
            // BeginInvoke and not OnUi: setting "add new" opens the modal Frm_AddItem, which does
            // not return until the dialog closes, so a call that waits would block.
            window.Form.BeginInvoke((MethodInvoker)delegate { window.Control<ComboBox>("cb_apn_address_productiontest").Text = "add new"; });
            Form add = dialog(f => f is Frm_AddItem);
            on_dialog(add, f =>
            {
                f.Controls["APN address"].Text = "m2m.example";
                f.Controls["APN Username"].Text = "m2muser";
                f.Controls["APN password"].Text = "m2mpass";
            });
            press(add, "OK");

            // The box holds the new row as it lists rows, the form the production test reads.
            Assert.True(window.Until(() => window.Control<ComboBox>("cb_apn_address_productiontest").Text == "m2m.example / m2muser / m2mpass"));
            // The store keeps the row with ";;" between its fields, while the box shows " / ".
            Assert.Contains("m2m.example;;m2muser;;m2mpass", new settings().get_items(settings.tables.table_items.sim_settings));
            // Calls the private dropdown_event the way opening the list does, so the items are
            // reloaded from the store.
            window.OnUi(() => typeof(Frm_Main).GetMethod("dropdown_event", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(window.Form, new object[] { window.Control<ComboBox>("cb_apn_address_productiontest"), EventArgs.Empty }));
            Assert.Contains("m2m.example / m2muser / m2mpass", window.OnUi(() => window.Control<ComboBox>("cb_apn_address_productiontest").Items.Cast<string>().ToList()));

            window.Form.BeginInvoke((MethodInvoker)delegate { window.Control<ComboBox>("cb_ntp_server_productiontest").Text = "add new"; });
            add = dialog(f => f is Frm_AddItem);
            on_dialog(add, f =>
            {
                f.Controls["NTP address"].Text = "ntp.example";
                f.Controls["NTP port"].Text = "123";
            });
            press(add, "OK");
            Assert.True(window.Until(() => window.Control<ComboBox>("cb_ntp_server_productiontest").Text == "ntp.example / 123"));
            window.OnUi(() => typeof(Frm_Main).GetMethod("dropdown_event", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(window.Form, new object[] { window.Control<ComboBox>("cb_ntp_server_productiontest"), EventArgs.Empty }));
            Assert.Contains("ntp.example / 123", window.OnUi(() => window.Control<ComboBox>("cb_ntp_server_productiontest").Items.Cast<string>().ToList()));
        }

        [Fact]
        public void The_stickers_are_previewed_with_readable_codes_printed_and_checked()
        {
            set_text("tb_stickers_serialnumber", "55001");
            set_text("cb_stickers_artnumber", "300-100");
            set_text("cb_stickers_artname", "Prime PRO 300");
            set_text("tb_stickers_comment", "Power 7-26 V");
            set_text("tb_stickers_qrtext", "https://127.0.0.1/qr?id=55001");

            click("bt_preview_stickers");
            Assert.True(window.Until(() => window.Control<PictureBox>("pbx_sticker_preview").Image != null, 30000));
            List<string> codes = window.OnUi(() => codes_in((Bitmap)window.Control<PictureBox>("pbx_sticker_preview").Image));
            // Ordinal sorting makes the order fixed whatever order the decoder found the codes in.
            Assert.Equal(new[] { "300-100", "55001", "https://127.0.0.1/qr?id=55001" }, codes.OrderBy(c => c, StringComparer.Ordinal));

            // Counted again before printing, since the preview itself may not add a file.
            int pdfs = Directory.Exists(pdf_folder) ? Directory.GetFiles(pdf_folder).Length : 0;
            click("bt_print_stickers");
            Assert.True(window.Until(() => Directory.Exists(pdf_folder) && Directory.GetFiles(pdf_folder).Length > pdfs, 30000), "nothing was printed");
            Assert.Equal(new[] { "300-100", "55001", "https://127.0.0.1/qr?id=55001" }, printed_codes().OrderBy(c => c, StringComparer.Ordinal));

            // The first pass scans every code of serial 55001 and must pass. The second pass scans
            // only "55002", which must fail.
            foreach (string scan in new[] { "55001", "55002" })
            {
                click("bt_check_stickers");
                Form check = dialog(f => f is Frm_CheckStickers);
                foreach (string code in scan == "55001" ? codes : new List<string> { scan })
                    on_dialog(check, f => ((Frm_CheckStickers)f).check(code));
                // The result box has the same title as the check form but is a different form, so
                // the check form is excluded.
                Form result = dialog(f => f.Text == "Check stickers" && !(f is Frm_CheckStickers));
                Assert.Equal(scan == "55001" ? "Stickers OK" : "Stickers failed", message_of(result));
                press(result, "OK");
            }
        }
    }
}

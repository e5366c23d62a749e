/*
 * Starts one Frm_Main, shared by every test, on its own STA thread, then drives and reads that
 * form from the test threads. MainWindow is an xUnit collection fixture. Before the form starts,
 * it points XDG_DATA_HOME and XDG_CONFIG_HOME at a fresh temporary folder, writes saved settings
 * and one preset file, and publishes a played device through NORDAVIK_BLE_DEVICES. It then runs
 * the form and waits until the status label shows the saved device. Tests reach private fields and
 * the private on_click_event handler by reflection. They read controls on the UI thread through
 * OnUi and poll with Until wherever the window fills itself later. Dispose closes the form,
 * disposes the device and deletes the temporary folder, ignoring any failure.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using nordavik.general;
using ServiceTool.GUI_interactions;
using Xunit;

namespace nordavik.Tests
{
    /// <summary>
    /// One main window for the tests, started as Program.Main starts it, on its own UI thread, with
    /// its data folder under a temporary folder. A device is played on loopback and was saved as
    /// the connected device, so the start reconnects it. The saved preset is the second, but the
    /// start finds only one preset file (the other was removed since).
    /// </summary>
    public sealed class MainWindow : IDisposable
    {
        /// <summary>
        /// A new Guid per fixture keeps runs apart; Dispose deletes the whole folder recursively.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "nordavik-tests-" + Guid.NewGuid().ToString("N"));
        public readonly PlayedDevice Device = new PlayedDevice("T400-0042");
        /// <summary>
        /// Filled on the UI thread, both by the ThreadException handler and by the catch around the
        /// form's start; tests assert it stays empty.
        /// </summary>
        public readonly List<Exception> Errors = new List<Exception>();
        /// <summary>
        /// Assigned on the UI thread inside the thread body; the constructor uses it only after the
        /// shown event has been set.
        /// </summary>
        public Frm_Main Form;
        public readonly string StartLog;
        /// <summary>The presets listed at the start, before its preset file was removed again.</summary>
        public readonly string[] StartPresets;
        readonly Thread ui;

        public MainWindow()
        {
            // Both variables are set before the form exists, because PresetFolder and Log build
            // their paths under DataFolder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataFolder);
            // Each answer is keyed by a command and returned by the played device; the values that
            // assert_dashboard expects depend on this set.
            Device.Answers["R03"] = "00,00,00,01,0A";
            Device.Answers["R07"] = "02";
            Device.Answers["R01"] = "19,0C,0D,0E,33,00";
            Device.Answers["R04"] = "41,AC,00,00";
            Device.Answers["R09"] = "40,66,66,66,41,40,00,00";
            // Publishes the device's setting so that the application's device listing includes it.
            Environment.SetEnvironmentVariable("NORDAVIK_BLE_DEVICES", Device.Setting);

            // The saved name, and the address computed as the listing computes it, are what make
            // the start reconnect this device.
            Setting("ble_device_name", Device.Name);
            Setting("ble_device_address", Address(Device.Name));
            // Creates the folder with exactly one minimal preset, so the start lists the entries
            // "" and "Start preset".
            Directory.CreateDirectory(PresetFolder);
            string start_preset = Path.Combine(PresetFolder, "Start preset.xml");
            File.WriteAllText(start_preset, "<Prime_PRO/>");
            // Index 2 lies past the two listed entries, at 0 and 1, so the start meets a saved
            // preset that no longer has a file.
            Setting("productiontest_preconfig_index", 2);

            // Set either when the form is first shown or when building or running it throws, so a
            // failed start ends the wait early instead of after the full timeout.
            ManualResetEventSlim shown = new ManualResetEventSlim();
            ui = new Thread(() =>
            {
                // CatchException sends exceptions from UI event handlers to ThreadException
                // instead of ending the thread, so they are collected in Errors.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => Errors.Add(e.Exception);
                try
                {
                    Form = new Frm_Main(true);
                    Form.Shown += (s, e) => shown.Set();
                    Application.Run(Form);
                }
                catch (Exception ex)
                {
                    Errors.Add(ex);
                    shown.Set();
                }
            });
            // WinForms needs an STA thread; IsBackground keeps a window that is still open from
            // holding the test process alive.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            // Fails the fixture when the form is not shown within 30 s or when any error was
            // caught; the message lists those errors.
            Assert.True(shown.Wait(30000) && Errors.Count == 0, "the window was not shown: " + string.Join("\n", Errors));
            // The log of the start alone: the tests share this window, and their runs log too.
            Until(() => Control<ToolStripStatusLabel>("status_label").Text == Device.Name);
            StartLog = Log();
            // Read on the UI thread before the file is deleted, so it keeps the start's list, with
            // names carrying no .xml.
            StartPresets = OnUi(() => Control<ComboBox>("cb_productiontest_preconfig").Items.Cast<string>().ToArray());
            // Deleting the file and relisting leaves the shared box holding only the blank entry
            // for later tests.
            File.Delete(start_preset);
            ListPresets();
        }

        public string PresetFolder
        {
            // The folder the start creates; tests write their preset XML here, and ListPresets
            // reads it.
            get { return Path.Combine(DataFolder, "Royal_Quametec", "DorviVia", "settings"); }
        }

        /// <summary>Lists the preset files in the preset box as the start lists them.</summary>
        public void ListPresets()
        {
            // Runs on the UI thread because it changes the ComboBox items; the leading "" entry
            // matches what the start lists.
            OnUi(() =>
            {
                ComboBox presets = Control<ComboBox>("cb_productiontest_preconfig");
                presets.Items.Clear();
                presets.Items.Add("");
                presets.Items.AddRange(new helper().get_files(PresetFolder, "*.xml", true));
                return true;
            });
        }

        public static void Setting(string name, object value)
        {
            // Gets the static Default instance by reflection from the form's assembly; Save
            // persists the value so the form finds it when it starts.
            ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(Frm_Main).Assembly.GetType("nordavik.Properties.Settings")
                .GetProperty("Default", BindingFlags.Public | BindingFlags.Static).GetValue(null);
            settings[name] = value;
            settings.Save();
        }

        /// <summary>
        /// Reads the same live Default instance, so values the form saves while running, such as a
        /// chosen device, show up here.
        /// </summary>
        public static object Setting(string name)
        {
            ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(Frm_Main).Assembly.GetType("nordavik.Properties.Settings")
                .GetProperty("Default", BindingFlags.Public | BindingFlags.Static).GetValue(null);
            return settings[name];
        }

        /// <summary>The address under which the BLE stand-in lists a device of this name.</summary>
        public static ulong Address(string name)
        {
            // Invokes the private static AddressOf in the form's assembly, so a saved address
            // matches the listed one.
            return (ulong)typeof(Frm_Main).Assembly.GetType("Windows.Devices.Bluetooth.LoopbackDevices")
                .GetMethod("AddressOf", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { name });
        }

        public T Control<T>(string name)
        {
            // Returns a private instance field of the form by name; a wrong name makes GetField
            // return null and the call throw. Touch the returned control only on the UI thread.
            return (T)typeof(Frm_Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        /// <summary>
        /// Clicks the control through the window's click handler, on the window's thread; without
        /// wait it returns at once, for a click that opens a dialog.
        /// </summary>
        public void Click(string name, bool wait = true)
        {
            // The field is read on the calling thread; only the handler call is marshalled.
            object control = typeof(Frm_Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
            MethodInvoker click = delegate
            {
                typeof(Frm_Main).GetMethod("on_click_event", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { control, EventArgs.Empty });
            };
            // Invoke blocks until the handler returns. BeginInvoke only queues it, so a modal
            // dialog opened by the handler does not block the test thread.
            if (wait)
                Form.Invoke(click);
            else
                Form.BeginInvoke(click);
        }

        public T OnUi<T>(Func<T> read)
        {
            // Runs the delegate synchronously on the UI thread and casts the boxed result it
            // returns.
            return (T)Form.Invoke(read);
        }

        /// <summary>Waits up to timeout_msec for the condition, read on the UI thread.</summary>
        public bool Until(Func<bool> condition, int timeout_msec = 20000)
        {
            // Checks every 50 ms, each time on the UI thread, so with the default 20000 ms it
            // makes about 400 checks. It returns false instead of throwing, so callers wrap it in
            // Assert.True.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeout_msec)
            {
                if (OnUi(condition))
                    return true;
                Thread.Sleep(50);
            }
            return false;
        }

        public string Log()
        {
            // Returns "" until the log file exists, so assertions on its text work even when
            // nothing has been logged yet.
            string file = Path.Combine(DataFolder, "Royal_Quametec", "DorviVia", "app_log", "application.log");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        public void Dispose()
        {
            try
            {
                // Closing on the UI thread ends Application.Run and with it the thread; any
                // failure here, such as a form that is already gone, is ignored.
                Form.Invoke((MethodInvoker)delegate { Form.Close(); });
            }
            catch (Exception)
            {
            }
            Device.Dispose();
            try
            {
                // A recursive delete; it is ignored when files are still held open.
                Directory.Delete(DataFolder, true);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// xUnit builds one MainWindow for the whole collection, runs its tests one after another
    /// rather than in parallel, and disposes it afterwards.
    /// </summary>
    [CollectionDefinition("main window")]
    public class MainWindowCollection : ICollectionFixture<MainWindow>
    {
    }

    [Collection("main window")]
    public class MainWindowTests
    {
        readonly MainWindow window;

        public MainWindowTests(MainWindow window_)
        {
            window = window_;
        }

        /// <summary>
        /// Waits on the external voltage first, because the dashboard is filled after the
        /// connection is made, then reads the other labels once.
        /// </summary>
        void assert_dashboard()
        {
            Assert.True(window.Until(() => window.Control<Label>("lbl_external_voltage").Text == "12.00 V"), "the dashboard was not filled");
            Assert.Equal("Firmware Version: 1.10", window.OnUi(() => window.Control<Label>("lbl_modem_status_1").Text));
            Assert.Equal("Hardware Version: 00 (T400)", window.OnUi(() => window.Control<Label>("lbl_modem_status_2").Text));
            Assert.Equal("Device “STARTED” (wakeup enabled).", window.OnUi(() => window.Control<Label>("lbl_modem_status").Text));
            Assert.Equal("2025-12-13 14:51:00", window.OnUi(() => window.Control<Label>("lbl_modem_time").Text));
            Assert.Equal("21.5 °C", window.OnUi(() => window.Control<Label>("lbl_temperature").Text));
            Assert.Equal("3.60 V", window.OnUi(() => window.Control<Label>("lbl_VSupply").Text));
        }

        [Fact]
        public void The_start_loads_the_window_and_reconnects_the_saved_device()
        {
            Assert.True(window.Until(() => window.Control<ToolStripStatusLabel>("status_label").Text == "T400-0042"), "the saved device was not reconnected");
            assert_dashboard();
            // TabPages[key] returns null when no page has that name, so the production tab must be
            // absent.
            Assert.Null(window.OnUi(() => window.Control<TabControl>("tbDataLog").TabPages["tpProduction"]));
            Assert.True(Directory.Exists(Path.Combine(window.DataFolder, "Royal_Quametec", "DorviVia", "settings")));
            Assert.Empty(window.Errors);
            // StartLog holds only the start's log, so logging from other tests cannot affect this
            // check.
            Assert.DoesNotContain("EXCEPT", window.StartLog);
        }

        [Fact]
        public void The_start_goes_on_past_a_saved_preset_whose_file_was_removed()
        {
            Assert.Equal(new[] { "", "Start preset" }, window.StartPresets);
            Assert.Empty(window.Errors);
            // A non-empty command list shows that the start carried on past the missing preset.
            Assert.NotEqual(0, window.OnUi(() => window.Control<ComboBox>("cb_default_atcommands").Items.Count));
        }

        [Fact]
        public void A_preset_that_fails_to_load_leaves_the_other_presets_loading()
        {
            // The root element is never closed, so this preset fails to load; the valid preset
            // selected after it must still fill the article number.
            File.WriteAllText(Path.Combine(window.PresetFolder, "Broken preset.xml"), "<Prime_PRO>");
            File.WriteAllText(Path.Combine(window.PresetFolder, "Prime PRO 500.xml"),
                "<Prime_PRO><article_number>500-100</article_number><article_name>Prime PRO 500</article_name>" +
                "<APN><address>iot.example</address><username>u5</username><password>p5</password></APN>" +
                "<broker_address>127.0.0.1</broker_address><broker_port>8883</broker_port>" +
                "<NTP><address>127.0.0.1</address><port>123</port></NTP><QR_address>https://127.0.0.1/q/</QR_address>" +
                "<sensors><Diver>Yes</Diver><SDI12>No</SDI12><Rain>No</Rain><Voltage>No</Voltage><Current>No</Current></sensors>" +
                "<options><external_power>No</external_power><GNSS>No</GNSS></options></Prime_PRO>");
            try
            {
                window.ListPresets();
                window.OnUi(() =>
                {
                    ComboBox presets = window.Control<ComboBox>("cb_productiontest_preconfig");
                    // Setting SelectedIndex raises the selection handler inside this same UI call,
                    // so the broken preset loads before the valid one.
                    presets.SelectedIndex = presets.Items.IndexOf("Broken preset");
                    presets.SelectedIndex = presets.Items.IndexOf("Prime PRO 500");
                    return true;
                });

                Assert.Equal("500-100", window.OnUi(() => window.Control<ComboBox>("cb_art_number_productiontest").Text));
            }
            finally
            {
                // Runs even when an assert fails: removing both files and relisting restores the
                // shared preset box.
                File.Delete(Path.Combine(window.PresetFolder, "Broken preset.xml"));
                File.Delete(Path.Combine(window.PresetFolder, "Prime PRO 500.xml"));
                window.ListPresets();
            }
        }

        [Fact]
        public void A_list_view_read_from_another_thread_gives_the_text_of_its_rows()
        {
            ListView list = window.OnUi(() =>
            {
                ListView created = new ListView();
                // Reading Handle creates the window handle on the UI thread, so the list belongs
                // to that thread while GUI is called from the test thread.
                IntPtr handle = created.Handle;
                return created;
            });
            GUI gui = new GUI(window.Form);
            gui.add_listview_item(list, "first", "OK", 1);
            gui.add_listview_item(list, "second", "");

            // The row texts are expected in the order they were added, joined by
            // Environment.NewLine.
            Assert.Equal("first" + Environment.NewLine + "second", gui.get_listview_items(list));
            window.OnUi(() => { list.Dispose(); return true; });
        }

        [Fact]
        public void Appended_text_with_the_newest_last_stays_when_the_limit_cuts()
        {
            TextBox box = window.OnUi(() => new TextBox { Multiline = true, Text = "first" });

            // "first" plus "second" is 11 characters, beyond the limit of 10; the assertion checks
            // only that the newest text remains at the end.
            new GUI(window.Form).appendText(box, "second", 10, false);

            Assert.EndsWith("second", window.OnUi(() => box.Text));
            window.OnUi(() => { box.Dispose(); return true; });
        }

        [Fact]
        public void The_value_of_a_progress_bar_is_its_position()
        {
            ProgressBar bar = window.OnUi(() => new ProgressBar { Maximum = 100, Value = 30 });

            Assert.Equal(30, new GUI(window.Form).getValue(bar));
            window.OnUi(() => { bar.Dispose(); return true; });
        }

        [Fact]
        public void Clicking_the_status_label_scans_and_the_chosen_device_fills_the_dashboard()
        {
            // A second played device, disposed when the using block ends.
            using (PlayedDevice other = new PlayedDevice("T400-0077"))
            {
                other.Answers["R03"] = "00,00,00,01,0A";
                other.Answers["R07"] = "02";
                other.Answers["R01"] = "19,0C,0D,0E,33,00";
                other.Answers["R04"] = "41,AC,00,00";
                other.Answers["R09"] = "40,66,66,66,41,40,00,00";
                // Lists both devices so that the scan can offer the second one.
                Environment.SetEnvironmentVariable("NORDAVIK_BLE_DEVICES", window.Device.Setting + ";" + other.Setting);
                Assert.True(window.Until(() => window.Control<ToolStripStatusLabel>("status_label").Text == "T400-0042"));
                // Resetting this label means the later dashboard wait can pass only once the
                // chosen device has filled it.
                window.OnUi(() => { window.Control<Label>("lbl_external_voltage").Text = "..."; return true; });

                window.Click("status_label");
                ContextMenuStrip menu = null;
                // The menu is polled because the scan fills it later; the lambda keeps the last
                // menu it read for the click below.
                Assert.True(window.Until(() =>
                {
                    menu = window.Control<ContextMenuStrip>("device_menu");
                    return menu.Items.Cast<ToolStripItem>().Any(i => i.Text.StartsWith("T400-0077"));
                }), "the scan did not list the device");
                window.OnUi(() =>
                {
                    // PerformClick runs on the UI thread, just as a user's menu choice would.
                    menu.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith("T400-0077")).PerformClick();
                    return true;
                });

                Assert.True(window.Until(() => window.Control<ToolStripStatusLabel>("status_label").Text == "T400-0077"), "the chosen device was not connected");
                assert_dashboard();
                // Choosing a device saves both its name and its address as the connected device.
                Assert.Equal("T400-0077", MainWindow.Setting("ble_device_name"));
                Assert.Equal(MainWindow.Address("T400-0077"), MainWindow.Setting("ble_device_address"));
                // The first message the chosen device received is read while holding a lock on its
                // Received list.
                lock (other.Received)
                {
                    Assert.Equal("@>E02,54,T0x190<", other.Received.First());
                }
            }
        }
    }
}

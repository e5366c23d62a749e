/*
 * Wraps the AT commands used for the modem on top of modem_module.send and turns the replies into
 * strings, enums and numbers. The queries pass the command name as the filter, so the "+NAME:"
 * prefix is removed from the reply, and the parsing ones strip the " <OK>" marker first. Like send
 * itself, they need the shared modem status to be started, and failed queries come back as null,
 * false, not_available, -999 or "<unknown>".
 */
using System;
using System.Linq;
using System.Threading;

using nordavik;
using nordavik.ANT_Protocol;
using static nordavik.Frm_Main;
using nordavik.AT_Interface;

namespace nordavik.modem
{
    class HL78xx : modem_module
    {
        public string get_devicetype()
        {
            // Uses a 5 s timeout with two tries and no filter, so any reply containing OK is
            // accepted.
            return send("ATI3", "", 5000, 2);
        }

        public string get_IMEI()
        {
            return send("AT+WIMEI?", "WIMEI");
        }

        public string get_pin_status()
        {
            return send("AT+CPIN?", "CPIN");
        }

        public string get_simcard_identification()
        {
            return send("AT+CCID", "CCID");
        }

        public string get_connected_network()
        {
            // The null-conditional keeps a failed send as null instead of throwing.
            return send("AT+COPS?", "COPS")?.Replace(" <OK>","");
        }

        public enum network_registration_status
        {
            not_registered = 0,
            registered_home = 1,
            searching = 2,
            denied = 3,
            unknown = 4,
            registered_roaming = 5,
            not_available = 6,
        }

        public network_registration_status get_network_registered()
        {
            try
            {
                // A reply of " 0,1 <OK>" becomes " 0,1" and splits into " 0" and "1". TryParse
                // allows the leading space, and 1 gives registered_home. A null reply, a field
                // count other than two, an unparsable value or a stat outside 0..5 all fall
                // through to not_available.
                string response = send("AT+CREG?", "CREG")?.Replace(" <OK>", "");
                if (response != null)
                {
                    string[] split_response = response.Split(',');
                    if (split_response.Length == 2)
                    {
                        if (int.TryParse(split_response[1], out int stat))
                        {
                            switch (stat)
                            {
                                case 0: return network_registration_status.not_registered;
                                case 1: return network_registration_status.registered_home;
                                case 2: return network_registration_status.searching;
                                case 3: return network_registration_status.denied;
                                case 4: return network_registration_status.unknown;
                                case 5: return network_registration_status.registered_roaming;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { new app_logger("application", true).exception("HL78xx.cs", ex); }
            return network_registration_status.not_available;
        }

        public int get_network_quality()
        {
            try
            {
                string response = send("AT+CSQ", "CSQ")?.Replace(" <OK>","");
                if (response != null)
                {
                    string[] split_response = response.Split(',');
                    if (split_response.Length == 2)
                    {
                        // Both fields must parse, but only rssi sets the result. 0 gives -113,
                        // 1..30 give -113 + 2 * rssi (10 gives -93), 31 gives -51, and anything
                        // above 31, such as 99, stays at -999.
                        if (int.TryParse(split_response[0], out int rssi))
                        {
                            if (int.TryParse(split_response[1], out int ber))
                            {
                                int return_value = -999;

                                if (rssi == 0)
                                {
                                    return_value = -113;
                                }
                                else if (rssi <= 30)
                                {
                                    return_value = -113 + (rssi * 2);
                                }
                                else if (rssi == 31)
                                {
                                    return_value = -51;
                                }
                                return return_value;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { new app_logger("application", true).exception("HL78xx.cs", ex); }
            return -999;
        }

        public bool set_PRL(string rat_setting)
        {
            // Sends AT+KSELACQ=0, followed by the given text, with no filter; true means only that
            // a reply was accepted.
            string response = send("AT+KSELACQ=0," + rat_setting);
            if (response == null) return false;
            return true;
        }
        
        public bool set_RAT(char rat_setting)
        {
            string response = send("AT+KSRAT="+rat_setting.ToString(),"",5000);
            if (response == null) return false;
            return true;
        }
            
        
        public string get_RAT()
        {
            // Checks for 0, then 1, then 2 anywhere in the reply, so " 1" gives NB-IoT and a reply
            // without these digits gives "<unknown>".
            string response = send("AT+KSRAT?", "KSRAT")?.Replace(" <OK>", "");
            if (response == null) return "<unknown>";

            if (response.Contains("0")) {
                return "CAT-M1";
            }
            else if (response.Contains("1"))
            {
                return "NB-IoT";
            }
            else if (response.Contains("2"))
            {
                return "GPRS";
            }
            else
            {
                return "<unknown>";
            }
        
        }
        
        public bool set_pdp_context(char cid, string PDP_type, string apn, int retries = 2)
        {
            for (int attempt = 0; attempt < retries; attempt++)
            {
                // For cid '1', type "IP" and apn "super" this sends AT+CGDCONT=1,"IP","super". The
                // first accepted reply returns true; false comes back after retries null replies.
                string response = send("AT+CGDCONT=" + cid + ",\"" + PDP_type + "\",\"" + apn + "\"");
                if (response == null)
                {
                    Thread.Sleep(1);
                    continue;
                }
                Thread.Sleep(1);
                return true;
            }
            return false;
        }
        public bool send_reset()
        {
            // A single try with a 30 s timeout; the reply is not checked, and the caller's
            // send_test decides whether the module answers.
            send("AT+CFUN=1,1", "",30000,1);
            return true;
        }

        public bool send_test()
        {
            string response = send("AT", "");
            if (response == null) return false;
            return true;
        }
    } 
}

/*
 * Loads an XML file once and keeps the nodes matching the root path /Prime_PRO. get_attribute
 * reads the text of a child path under the first of those nodes, and debug_consoleprint writes a
 * fixed set of fields to the console. Load errors from the constructor reach the caller, while
 * get_attribute turns any lookup failure into an empty string.
 */
using System;
using System.Xml;


namespace nordavik.general
{
    class xml_reader
    {
        private XmlNodeList nodes;

        public xml_reader(string file)
        {

            XmlDocument doc = new XmlDocument();

            doc.Load(file);           // Just enter your XML file as the only parameter

            // The path is absolute from the document root, so it matches at most the root element.
            // A file whose root has another name yields an empty list.
            nodes = doc.SelectNodes("/Prime_PRO");
        }
        /// <summary>
        /// attribute is an XPath relative to that element, such as "APN/address" or "broker_port".
        /// A missing node makes SelectSingleNode return null, and reading InnerText then throws. An
        /// empty node list ends the same way, because nodes[0] is null. Either case is caught,
        /// printed, and returned as "".
        /// </summary>
        public string get_attribute(string attribute)
        {
            try
            {
                string innerText = nodes[0].SelectSingleNode(attribute).InnerText;
                if (innerText != null) { return innerText; }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Nothing here is caught, so any listed path missing from the file throws to the caller.
        /// </summary>
        public void debug_consoleprint()
        {
            foreach (XmlNode node in nodes)
            {
                Console.WriteLine("article_number: " + node.SelectSingleNode("article_number").InnerText);
                Console.WriteLine("article_name: " + node.SelectSingleNode("article_name").InnerText);
                Console.WriteLine("APN/address: " + node.SelectSingleNode("APN/address").InnerText);
                Console.WriteLine("APN/username: " + node.SelectSingleNode("APN/username").InnerText);
                Console.WriteLine("APN/password: " + node.SelectSingleNode("APN/password").InnerText);
                Console.WriteLine("broker_address: " + node.SelectSingleNode("broker_address").InnerText);
                Console.WriteLine("broker_port: " + node.SelectSingleNode("broker_port").InnerText);
                Console.WriteLine("NTP/address: " + node.SelectSingleNode("NTP/address").InnerText);
                Console.WriteLine("NTP/port: " + node.SelectSingleNode("NTP/port").InnerText);
                Console.WriteLine("QR_address: " + node.SelectSingleNode("QR_address").InnerText);
                Console.WriteLine("sensors/Diver: " + node.SelectSingleNode("sensors/Diver").InnerText);
                Console.WriteLine("sensors/SDI12: " + node.SelectSingleNode("sensors/SDI12").InnerText);
                Console.WriteLine("sensors/Rain: " + node.SelectSingleNode("sensors/Rain").InnerText);
                Console.WriteLine("sensors/Voltage: " + node.SelectSingleNode("sensors/Voltage").InnerText);
                Console.WriteLine("sensors/Current: " + node.SelectSingleNode("sensors/Current").InnerText);
                Console.WriteLine("options/external_power: " + node.SelectSingleNode("options/external_power").InnerText);
                Console.WriteLine("options/GNSS: " + node.SelectSingleNode("options/GNSS").InnerText);
            }
        }
    }
}

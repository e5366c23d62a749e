/*
 * Builds sticker bitmaps from the label designs and hands them to printer. get_DorviVia300_bitmaps
 * makes a box, product, pcb and approved label in that order, each finished before the next
 * starts, and keeps the label objects in a static list. Callers can fetch them later for their
 * barcode coordinates and strings. testprint renders a fixed set of sample labels and prints them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using nordavik.labels.designs;

namespace nordavik.print
{
    class stickerPrinter
    {
        /// <summary>
        /// Static, so it is shared by every instance and replaced on each get_DorviVia300_bitmaps
        /// call.
        /// </summary>
        static List<object> sticker_objects = new List<object>();

        public void testprint(string printer_name)
        {
            List<Bitmap> bitmaps = new List<Bitmap>();
            printer printer = new printer();
            // All six labels start their tasks here, before any is awaited, so they render at the
            // same time.
            box_label label_box = new box_label("11.22.33AB","12345678", "test label");
            product_label label1 = new product_label("11.22.33AB Prime Pro 300", "12345678","Power Uin 7-26V max. 2W");
            product_label label2 = new product_label("11.22.33AB Prime Pro 300", "12345678","");
            // The same sample is used with QR module widths 2, 50 and 30.
            pcb_label label_pcb = new pcb_label("12345678", "www.royalquametec.example\nWelcome to our new modem. It is still in development, but we are working hard to get things up and running :)",2);
            pcb_label label_pcb2 = new pcb_label("12345678", "www.royalquametec.example\nWelcome to our new modem. It is still in development, but we are working hard to get things up and running :)",50);
            pcb_label label_pcb3 = new pcb_label("12345678", "www.royalquametec.example\nWelcome to our new modem. It is still in development, but we are working hard to get things up and running :)",30);

            // Busy-waits with no sleep or timeout. If a label's task threw, ready() stays false
            // and this never returns.
            while (label_box.ready() == false) { }
            while (label1.ready() == false) { }
            while (label2.ready() == false) { }
            while (label_pcb.ready() == false) { }
            while (label_pcb2.ready() == false) { }
            while (label_pcb3.ready() == false) { }

            bitmaps.Add(label_box.getBitmap());
            bitmaps.Add(label1.getBitmap());
            bitmaps.Add(label2.getBitmap());
            bitmaps.Add(label_pcb.getBitmap());
            bitmaps.Add(label_pcb2.getBitmap());
            bitmaps.Add(label_pcb3.getBitmap());

            // Six bitmaps were just added, so this is always true here.
            if (bitmaps.Count > 0)
                printer.print(bitmaps,printer_name);
        }

        public List<Bitmap> get_DorviVia300_bitmaps(String serialnumber, String artnumber, String artname, String comment, String box_comment, String setting, decimal qr_xdimension = 2)
        {
            // Each label renders on its own task; one is finished before the next starts, because
            // libgdiplus (Mono) can't draw text on several threads at once.
            box_label label_box = new box_label(artnumber,serialnumber,box_comment);
            // Polls every 100 ms with no timeout. A label whose task threw never turns ready, and
            // the loop then never ends.
            while(!label_box.ready()) { System.Threading.Thread.Sleep(100); }
            product_label label_product = new product_label(artname, serialnumber, comment);
            while (!label_product.ready()) { System.Threading.Thread.Sleep(100); }
            pcb_label label_pcb = new pcb_label(serialnumber,setting,(float)qr_xdimension);
            while (!label_pcb.ready()) { System.Threading.Thread.Sleep(100); }
            // The QR module width is 1.4 times the pcb one, so 2 becomes 2.8. The art text joins
            // the art number and name with a space.
            approved_label label_approved = new approved_label(serialnumber, setting, artnumber + " " + artname, (float)qr_xdimension * 1.4F);
            while (!label_approved.ready()) { System.Threading.Thread.Sleep(100); }

            // Replaced only after all four are ready, so get_label_objects returns the previous
            // set until then.
            sticker_objects.Clear();
            sticker_objects.Add(label_box);
            sticker_objects.Add(label_product);
            sticker_objects.Add(label_pcb);
            sticker_objects.Add(label_approved);

            List<Bitmap> bitmaps = new List<Bitmap>();

            // Same order as sticker_objects, so index i of each refers to the same label.
            bitmaps.Add(label_box.getBitmap());
            bitmaps.Add(label_product.getBitmap());
            bitmaps.Add(label_pcb.getBitmap());
            bitmaps.Add(label_approved.getBitmap());

            return bitmaps;
        }

        public List<object> get_label_objects()
        {
            return sticker_objects;
        }

        public void print(String printer_name, List<Bitmap> bitmaps, bool wait_till_done)
        {
            try
            {
                // A null list or name throws and is logged. An empty list or name returns without
                // printing.
                if (bitmaps.Count <= 0) return;
                if (printer_name.Length <= 0) return;

                // A new printer starts on the system default, but printer_name replaces it.
                printer printer = new printer();
                printer.print(bitmaps, printer_name, wait_till_done);
            }
            catch (Exception ex)
            {
                new app_logger("application").exception("stickerPrinter.cs", ex);
            }
        }
    }
}

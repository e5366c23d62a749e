/*
 * Base for label designs: subclasses draw into result on a background task and then set generated,
 * and readers poll ready() before calling getBitmap. The coordinate and string lists are filled in
 * step, so entry i of each describes the same barcode.
 */
using System.Collections.Generic;
using System.Drawing;

namespace nordavik.labels.designs
{
    class label
    {
        public struct barcode_coordinates
        {
            public int x, y;
        }

        /// <summary>
        /// A 1x1 placeholder until a subclass assigns its real bitmap. getBitmap returns it if
        /// called before ready().
        /// </summary>
        protected Bitmap result = new Bitmap(1,1);
        protected List<barcode_coordinates> barcode_coordinate_list = new List<barcode_coordinates>();
        protected List<string> string_list = new List<string>();

        protected bool generated = false;

        public bool ready()
        {
            return this.generated;
        }

        public Bitmap getBitmap()
        {
            return this.result;
        }
        public List<barcode_coordinates> getCoordsList()
        {
            return this.barcode_coordinate_list;
        }
        public List<string> getStringList()
        {
            return this.string_list;
        }
    }
}

/*
 * Gives TextBlock and TextBox a common GetLineCount call. TextBox reports its own LineCount, while
 * the TextBlock version reads a property named LineCount from TextBlock's non-public instance
 * properties through reflection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;

namespace GalneNo
{
    public static class TextBlockExtension
    {
        public static int GetLineCount(this TextBlock tb)
        {
            return (int)GetPrivatePropertyInfo(typeof(TextBlock), "LineCount").GetValue(tb);
        }

        public static int GetLineCount(this TextBox tb)
        {
            return tb.LineCount;
        }

        private static PropertyInfo GetPrivatePropertyInfo(System.Type type, string propertyName)
        {
            IEnumerable<PropertyInfo> piEnum = type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty);
            // The lookup is by exact name; FirstOrDefault yields null when nothing matches.
            return piEnum.FirstOrDefault(propInfo => propInfo.Name == propertyName);
        }
    }
}

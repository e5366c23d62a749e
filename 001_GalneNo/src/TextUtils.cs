using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;


namespace GalneNo
{
    /// <summary>
    /// Класс, содержащий утилиты расширения для работы с текстом
    /// </summary>
    public static class TextUtils
    {
        /// <summary>
        /// Возвращает список всех строчек текстового блока
        /// </summary>
        public static List<string> GetLines(this TextBlock source)
        {
            var text = source.Text;

            var startIndex = 0;
            var list = new List<string>();

            // Lines are taken as laid out on screen, so the result follows current wrapping.
            // Starting one symbol past ContentStart places the position inside the first run.
            // Offsets between line starts are then used as character counts into Text.
            var position = source.ContentStart.GetPositionAtOffset(1, LogicalDirection.Forward);

            do
            {
                // If GetLineStartPosition returns null it means we have
                // returned the last line
                var nextLinePosition = position?.GetLineStartPosition(1);
                // The last line has no next line start, so its length is whatever text remains
                // after startIndex.
                var lineLength = nextLinePosition != null
                    // We have next line start so we can calculate current line length directly
                    ? position.GetOffsetToPosition(nextLinePosition)
                    // We don't have next line start so we have reached last line
                    // and we get number of chars to the end of last line directly
                    : text.Length - startIndex;
                var line = text.Substring(startIndex, lineLength);
                list.Add(line);

                // Advancing by the measured length keeps the next Substring aligned with the next
                // laid-out line.
                startIndex += lineLength;
                position = nextLinePosition;
            }
            while (position != null);

            return list;
        }

        /// <summary>
        /// Returns the longest laid-out line. Empty text gives "".
        /// </summary>
        public static string GetMaxLine(this TextBlock source)
        {
            var text = source.Text;

            var startIndex = 0;
            string res = "";
            var position = source.ContentStart.GetPositionAtOffset(1, LogicalDirection.Forward);

            do
            {
                // If GetLineStartPosition returns null it means we have
                // returned the last line
                var nextLinePosition = position?.GetLineStartPosition(1);
                var lineLength = nextLinePosition != null
                    // We have next line start so we can calculate current line length directly
                    ? position.GetOffsetToPosition(nextLinePosition)
                    // We don't have next line start so we have reached last line
                    // and we get number of chars to the end of last line directly
                    : text.Length - startIndex;
                var line = text.Substring(startIndex, lineLength);

                // The strict comparison keeps the earliest of equally long lines.
                if (line.Length > res.Length)
                    res = line;

                startIndex += lineLength;
                position = nextLinePosition;
            }
            while (position != null);

            return res;
        }
    }
}

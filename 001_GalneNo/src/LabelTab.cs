/*
 * Holds the state of one editor tab: a title, active and unsaved-change flags, the document it
 * shows, and two linked lists of document snapshots for undo and redo. Title and IsDirty raise
 * PropertyChanged for themselves and also for DisplayTitle, which is computed from both and has no
 * setter of its own. Titles pass through CleanTitle on the way in and on the way out, so trailing
 * asterisks are stripped. RefreshTitle pulls the name from Document, and ApplyTitleToDocument
 * pushes the title back into it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using GalneNo.Utilites;

namespace GalneNo
{
    public class LabelTab : INotifyPropertyChanged
    {
        private string title;
        private bool isActive;
        private bool isDirty;

        public event PropertyChangedEventHandler PropertyChanged;

        public LinkedList<c_reader.PreviewElement> UndoHistory { get; set; } = new LinkedList<c_reader.PreviewElement>();
        public LinkedList<c_reader.PreviewElement> RedoHistory { get; set; } = new LinkedList<c_reader.PreviewElement>();
        public c_reader.PreviewElement Document { get; set; }

        public string Title
        {
            get { return title; }
            set
            {
                // The value is cleaned before the comparison, so setting "Report*" when the title
                // is already "Report" counts as no change and raises no event.
                string cleanedValue = CleanTitle(value);
                if (title != cleanedValue)
                {
                    title = cleanedValue;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
                    // DisplayTitle depends on Title, so bindings to it need their own
                    // notification.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayTitle)));
                }
            }
        }

        /// <summary>
        /// Example: Title "Report" with IsDirty true gives "Report*"; with IsDirty false it gives
        /// "Report".
        /// </summary>
        public string DisplayTitle { get { return Title + (IsDirty ? "*" : ""); } }

        public bool IsActive
        {
            get { return isActive; }
            set
            {
                if (isActive != value)
                {
                    isActive = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
                }
            }
        }

        public bool IsDirty
        {
            get { return isDirty; }
            set
            {
                if (isDirty != value)
                {
                    isDirty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDirty)));
                    // The asterisk in DisplayTitle follows IsDirty, so this flag must notify
                    // DisplayTitle as well.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayTitle)));
                }
            }
        }

        public void RefreshTitle()
        {
            // The document's name wins when it has text. Otherwise an existing title is kept, and
            // only an empty or whitespace title falls back to the localized new-label text.
            if (!string.IsNullOrWhiteSpace(Document?.Name))
            {
                Title = CleanTitle(Document.Name);
            }
            else if (string.IsNullOrWhiteSpace(Title))
            {
                Title = UiText.Get("label_new");
            }
        }

        /// <summary>
        /// Переносит заголовок вкладки в Document.Name.
        /// </summary>
        public void ApplyTitleToDocument()
        {
            // A blank title is never copied, so Document.Name keeps its previous value rather than
            // being cleared.
            if (Document != null && !string.IsNullOrWhiteSpace(Title))
            {
                Document.Name = CleanTitle(Title);
            }
        }

        private static string CleanTitle(string value)
        {
            // Null or whitespace comes back unchanged. Otherwise "  Report* " becomes "Report*"
            // after Trim, then "Report" after TrimEnd('*'), and the final TrimEnd removes any
            // space left before the asterisk.
            return string.IsNullOrWhiteSpace(value) ? value : value.Trim().TrimEnd('*').TrimEnd();
        }
    }
}

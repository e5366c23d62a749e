/*
 * Lets code on any thread read and change the controls of a Windows Forms form. Each method checks
 * InvokeRequired: off the UI thread it runs the same read or write through a synchronous Invoke,
 * and on the UI thread it runs it directly. The only shared state is the form given to the
 * constructor, which supplies the UI thread for most methods. Some methods accept a local_form
 * instead, and enable, three of the setVisible cases and the two list view methods marshal through
 * the control itself. Each method picks its action by testing the sender's runtime type in order
 * and ignores types it does not list. Except for the constructor and the list view methods, each
 * method catches any exception, logs it through app_logger and returns, so getters fall back to
 * -1, false or "error get".
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Drawing;

using nordavik;

namespace ServiceTool.GUI_interactions
{
    /// <summary>
    /// One instance is bound to one form, and most methods marshal through that form rather than
    /// through the sender, so the controls passed in are expected to belong to the same UI thread
    /// as that form.
    /// </summary>
    public class GUI
    {
        /// <summary>
        /// The form whose UI thread receives the marshalled calls; it is null when the constructor
        /// argument was not a Form.
        /// </summary>
        private Form form;
        /// <summary>
        /// The as cast turns any non-Form argument, including the default null, into null instead
        /// of throwing. Methods with a local_form parameter then return early unless a form is
        /// passed to them, while the rest fail on form.InvokeRequired, log the exception and leave
        /// the control unchanged.
        /// </summary>
        public GUI(object gui = null)
        {
            form = gui as Form;
        }
        /// <summary>
        /// Sets Text on the sender, marshalled through local_form or, when that is null, through
        /// form; with neither, it returns without touching the control.
        /// </summary>
        public void setText(Object sender, String text, Form local_form = null)
        {
            if (local_form == null)
            {
                local_form = form;
            }
            if(local_form == null)
            {
                return;
            }
            try
            {
                // Invoke is synchronous: the calling thread waits until the UI thread has run the
                // delegate, so a caller must not hold anything the UI thread is itself waiting on.
                if (local_form.InvokeRequired == true)
                {
                    local_form.Invoke(new MethodInvoker(() =>
                    {
                        // Types are tested in order and the first match wins. Any Control not
                        // listed above this branch, such as a Label or the form itself, is handled
                        // by the Control branch. ToolStripLabel needs its own branch because a
                        // ToolStripItem is not a Control. Senders of other types are ignored.
                        if (sender is TextBox)
                        {
                            (sender as TextBox).Text = text;
                        }
                        else if (sender is RichTextBox)
                        {
                            (sender as RichTextBox).Text = text;
                        }
                        else if (sender is ComboBox)
                        {
                            (sender as ComboBox).Text = text;
                        }
                        else if (sender is CheckBox)
                        {
                            (sender as CheckBox).Text = text;
                        }
                        else if (sender is Control)
                        {
                            (sender as Control).Text = text;
                        }
                        else if (sender is Button)
                        {
                            (sender as Button).Text = text;
                        }
                        else if (sender is ToolStripLabel)
                        {
                            (sender as ToolStripLabel).Text = text;
                        }
                    }));
                }
                else
                {
                    // Same type dispatch as the marshalled branch, run directly because the caller
                    // is already on the UI thread.
                    if (sender is TextBox)
                    {
                        (sender as TextBox).Text = text;
                    }
                    else if (sender is RichTextBox)
                    {
                        (sender as RichTextBox).Text = text;
                    }
                    else if (sender is ComboBox)
                    {
                        (sender as ComboBox).Text = text;
                    }
                    else if (sender is CheckBox)
                    {
                        (sender as CheckBox).Text = text;
                    }
                    else if (sender is Control)
                    {
                        (sender as Control).Text = text;
                    }
                    else if (sender is Button)
                    {
                        (sender as Button).Text = text;
                    }
                    else if (sender is ToolStripLabel)
                    {
                        (sender as ToolStripLabel).Text = text;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so the caller cannot tell that the text
                // was not set; every method in this class logs with the same source tag.
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }
        /// <summary>
        /// Adds a line to a TextBox or RichTextBox in three steps: it reads the current text on the
        /// UI thread, builds the new text on the calling thread, then writes it back on the UI
        /// thread. Only form is used for marshalling, and a sender of any other type ends up
        /// unchanged.
        /// </summary>
        public void appendText(Object sender, String text, int maxNmbrOfChars = -1, bool newest_first = true)
        {
            try
            {
                // This stays empty for unsupported senders, and the write step below then matches
                // no branch, so nothing is changed.
                string tmpText = "";

                // Reading Text must also happen on the UI thread, so the current contents are
                // fetched through the first of two Invoke calls.
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is TextBox)
                        {
                            tmpText = (sender as TextBox).Text;
                        }
                        else if (sender is RichTextBox)
                        {
                            tmpText = (sender as RichTextBox).Text;
                            (sender as RichTextBox).SelectionStart = (sender as RichTextBox).Text.Length;
                            (sender as RichTextBox).ScrollToCaret();
                        }
                    }));
                }
                else
                {
                    if (sender is TextBox)
                    {
                        tmpText = (sender as TextBox).Text;
                    }
                    else if (sender is RichTextBox)
                    {
                        tmpText = (sender as RichTextBox).Text;
                        (sender as RichTextBox).SelectionStart = (sender as RichTextBox).Text.Length;
                        (sender as RichTextBox).ScrollToCaret();
                    }
                }


                // newest_first puts the new line on top with the old text below it; otherwise the
                // new line goes at the bottom. For example, with "a" already present and text "b",
                // the results are "b\r\na" and "a\r\nb".
                if (newest_first == true)
                {
                    tmpText = text + Environment.NewLine + tmpText;
                }
                else
                {
                    tmpText = tmpText + Environment.NewLine + text;
                }

                // Deletes each run of empty or whitespace-only lines together with their line
                // breaks, so blank lines collapse, while a line break at the very end of the text
                // stays. Appending "b" below an empty box first gives "\r\nb", which this reduces
                // to "b"; a line of spaces between two lines of text also disappears.
                tmpText = Regex.Replace(tmpText, @"^\s*$[\r\n]*", String.Empty, RegexOptions.Multiline);

                // -1 means no limit. The cut keeps the newest maxNmbrOfChars characters: the
                // first ones with newest_first, otherwise the last ones. For example, with a limit
                // of 5, "new\r\nold" becomes "new\r\n", and "old\r\nnew" becomes "\r\nnew".
                if (maxNmbrOfChars != -1)
                {
                    if (tmpText.Length > maxNmbrOfChars)
                    {
                        tmpText = newest_first ? tmpText.Substring(0, maxNmbrOfChars) : tmpText.Substring(tmpText.Length - maxNmbrOfChars);
                    }
                }


                // The result is written back through a second Invoke, which replaces the whole
                // Text, so afterwards the box holds exactly the composed and trimmed string.
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {

                        if (sender is TextBox)
                        {
                            (sender as TextBox).Text = tmpText;
                        }
                        else if (sender is RichTextBox)
                        {
                            (sender as RichTextBox).Text = tmpText;
                        }
                    }));
                }
                else
                {
                    if (sender is TextBox)
                    {
                        (sender as TextBox).Text = tmpText;
                    }
                    else if (sender is RichTextBox)
                    {
                        (sender as RichTextBox).Text = tmpText;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }
        /// <summary>
        /// Reads Text from the sender on the UI thread. The value comes back through the captured
        /// returnText, which works because Invoke does not return until the delegate has run.
        /// </summary>
        public String getText(object sender)
        {
            // Returned unchanged when the sender matches no branch or the read fails, so callers
            // cannot tell that case from a control whose text is exactly this string.
            String returnText = "error get";
            try
            {
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        // Button is tested before Control because a Button is also a Control;
                        // every branch reads the same Text property, so the order only decides
                        // which branch runs.
                        if (sender is TextBox)
                        {
                            returnText = (sender as TextBox).Text;
                        }
                        else if (sender is RichTextBox)
                        {
                            returnText = (sender as RichTextBox).Text;
                        }
                        else if (sender is ComboBox)
                        {
                            returnText = (sender as ComboBox).Text;
                        }
                        else if (sender is Button)
                        {
                            returnText = (sender as Button).Text;
                        }
                        else if (sender is Control)
                        {
                            returnText = (sender as Control).Text;
                        }
                    }));
                }
                else
                {
                    if (sender is TextBox)
                    {
                        returnText = (sender as TextBox).Text;
                    }
                    else if (sender is RichTextBox)
                    {
                        returnText = (sender as RichTextBox).Text;
                    }
                    else if (sender is ComboBox)
                    {
                        returnText = (sender as ComboBox).Text;
                    }
                    else if (sender is Button)
                    {
                        returnText = (sender as Button).Text;
                    }
                    else if (sender is Control)
                    {
                        returnText = (sender as Control).Text;
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the exception is logged and the default from above is returned.
                new app_logger("application").exception("Frm_Main.cs", e);
            };

            return returnText;
        }

        public void enable(object sender, Form local_form = null)
        {
            enable(sender, true, local_form);
        }
        /// <summary>
        /// disable passes no local_form, so it depends on form; when the constructor got no Form,
        /// it changes nothing.
        /// </summary>
        public void disable(object sender)
        {
            enable(sender, false, null);
        }
        /// <summary>
        /// Sets Enabled on the sender. local_form, or form when it is null, only acts as a gate:
        /// with neither, nothing changes. The marshalling uses the sender's own InvokeRequired and
        /// Invoke, so each control is updated on the thread that created it. Senders other than the
        /// six listed types, such as a Panel or a Label, are left as they are.
        /// </summary>
        public void enable(object sender, bool value, Form local_form = null)
        {
            if (local_form == null)
            {
                local_form = form;
            }
            if (local_form == null)
            {
                return;
            }
            try
            {
                if (sender is TextBox)
                {
                    TextBox tb = sender as TextBox;
                    if (tb.InvokeRequired == true)
                    {
                        tb.Invoke(new MethodInvoker(() =>
                        {
                            tb.Enabled = value;
                        }));
                    }
                    else
                    {
                        tb.Enabled = value;
                    }
                }
                else if (sender is RichTextBox)
                {
                    RichTextBox tb = sender as RichTextBox;
                    if (tb.InvokeRequired == true)
                    {
                        tb.Invoke(new MethodInvoker(() =>
                        {
                            tb.Enabled = value;
                        }));
                    }
                    else
                    {
                        tb.Enabled = value;
                    }
                }
                else if (sender is ComboBox)
                {
                    ComboBox tb = sender as ComboBox;
                    if (tb.InvokeRequired == true)
                    {
                        tb.Invoke(new MethodInvoker(() =>
                        {
                            tb.Enabled = value;
                        }));
                    }
                    else
                    {
                        tb.Enabled = value;
                    }
                }
                else if (sender is Button)
                {
                    Button tb = sender as Button;
                    if (tb.InvokeRequired == true)
                    {
                        tb.Invoke(new MethodInvoker(() =>
                        {
                            tb.Enabled = value;
                        }));
                    }
                    else
                    {
                        tb.Enabled = value;
                    }
                }
                else if (sender is CheckBox)
                {
                    CheckBox tb = sender as CheckBox;
                    if (tb.InvokeRequired == true)
                    {
                        tb.Invoke(new MethodInvoker(() =>
                        {
                            tb.Enabled = value;
                        }));
                    }
                    else
                    {
                        tb.Enabled = value;
                    }
                }
                else if (sender is PictureBox)
                {
                    PictureBox tb = sender as PictureBox;
                    if (tb.InvokeRequired == true)
                    {
                        tb.Invoke(new MethodInvoker(() =>
                        {
                            tb.Enabled = value;
                        }));
                    }
                    else
                    {
                        tb.Enabled = value;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }
        /// <summary>
        /// Shows or hides the sender. Only the four types below are handled, and anything else,
        /// including a TextBox, is ignored.
        /// </summary>
        public void setVisible(object sender, bool value)
        {
            try
            {
                // A ToolStripProgressBar is a ToolStripItem, not a Control, so it has no
                // InvokeRequired of its own, and the check and the Invoke go through form. The
                // other three types are Controls and marshal through themselves.
                if (sender is ToolStripProgressBar)
                {
                    ToolStripProgressBar s = sender as ToolStripProgressBar;
                    if (form.InvokeRequired == true)
                    {
                        form.Invoke(new MethodInvoker(() =>
                        {
                            s.Visible = value;
                        }));
                    }
                    else
                    {
                        s.Visible = value;
                    }
                }
                else if (sender is Panel)
                {
                    Panel s = sender as Panel;
                    if (s.InvokeRequired == true)
                    {
                        s.Invoke(new MethodInvoker(() =>
                        {
                            s.Visible = value;
                        }));
                    }
                    else
                    {
                        s.Visible = value;
                    }
                }
                else if (sender is PictureBox)
                {
                    PictureBox s = sender as PictureBox;
                    if (s.InvokeRequired == true)
                    {
                        s.Invoke(new MethodInvoker(() =>
                        {
                            s.Visible = value;
                        }));
                    }
                    else
                    {
                        s.Visible = value;
                    }
                }
                else if (sender is ProgressBar)
                {
                    ProgressBar s = sender as ProgressBar;
                    if (s.InvokeRequired == true)
                    {
                        s.Invoke(new MethodInvoker(() =>
                        {
                            s.Visible = value;
                        }));
                    }
                    else
                    {
                        s.Visible = value;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }
        /// <summary>
        /// Only CheckBox senders are changed. Setting Checked from code raises the box's
        /// CheckedChanged handlers on the UI thread when the value actually changes, just as a
        /// click would.
        /// </summary>
        public void setChecked(object sender, bool value)
        {
            try
            {
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is CheckBox)
                        {
                            (sender as CheckBox).Checked = value;
                        }
                    }));
                }
                else
                {
                    if (sender is CheckBox)
                    {
                        (sender as CheckBox).Checked = value;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }
        /// <summary>
        /// Returns false both for an unchecked box and for any non-CheckBox sender or failed read,
        /// so false alone does not prove that a box exists and is unchecked.
        /// </summary>
        public bool getChecked(object sender)
        {
            bool returnvalue = false;
            try
            {
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is CheckBox)
                        {
                            returnvalue = (sender as CheckBox).Checked;
                        }
                    }));
                }
                else
                {
                    if (sender is CheckBox)
                    {
                        returnvalue = (sender as CheckBox).Checked;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
            return returnvalue;
        }

        /// <summary>
        /// Sets the position of a progress bar or track bar. A value above Maximum is skipped
        /// without error: with Maximum 100, a value of 120 leaves the bar where it was. A value
        /// below Minimum is not checked here, so the control throws, and the exception is logged
        /// and swallowed.
        /// </summary>
        public void setValue(object sender, int value, Form local_form = null)
        {
            if (local_form == null)
            {
                local_form = form;
            }
            if (local_form == null)
            {
                return;
            }
            try
            {
                // The Maximum check and the assignment run together inside one Invoke, so Maximum
                // is read on the UI thread right before Value is set.
                if (local_form.InvokeRequired == true)
                {
                    local_form.Invoke(new MethodInvoker(() =>
                    {
                        // ToolStripProgressBar is not a ProgressBar, so it needs its own branch;
                        // the ProgressBar branch covers ProgressBar and any type derived from it.
                        if (sender is ToolStripProgressBar)
                        {
                            if ((sender as ToolStripProgressBar).Maximum >= value)
                            {
                                (sender as ToolStripProgressBar).Value = value;
                            }
                        }
                        else if (sender is TrackBar)
                        {
                            if ((sender as TrackBar).Maximum >= value)
                            {
                                (sender as TrackBar).Value = value;
                            }
                        }
                        else if (sender is ProgressBar)
                        {
                            if ((sender as ProgressBar).Maximum >= value)
                            {
                                (sender as ProgressBar).Value = value;
                            }
                        }
                    }));
                }
                else
                {
                    if (sender is ToolStripProgressBar)
                    {
                        if ((sender as ToolStripProgressBar).Maximum >= value)
                        {
                            (sender as ToolStripProgressBar).Value = value;
                        }
                    }
                    else if (sender is TrackBar)
                    {
                        if ((sender as TrackBar).Maximum >= value)
                        {
                            (sender as TrackBar).Value = value;
                        }
                    }
                    else if (sender is ProgressBar)
                    {
                        if ((sender as ProgressBar).Maximum >= value)
                        {
                            (sender as ProgressBar).Value = value;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }
        /// <summary>
        /// The add is attempted only while Value is below Maximum, but the sum itself is not
        /// clamped. With Value 95, Maximum 100 and a step of 10, the result 105 throws and is
        /// logged, and Value stays at 95.
        /// </summary>
        public void addValue(object sender, int value, Form local_form = null)
        {
            if (local_form == null)
            {
                local_form = form;
            }
            if (local_form == null)
            {
                return;
            }
            try
            {
                // Same local_form gate as setText: with no form at all, the progress bar is left
                // unchanged.
                if (local_form.InvokeRequired == true)
                {
                    local_form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is ToolStripProgressBar)
                        {
                            if ((sender as ToolStripProgressBar).Value < (sender as ToolStripProgressBar).Maximum)
                            {
                                (sender as ToolStripProgressBar).Value += value;
                            }
                        }
                        else if (sender is ProgressBar)
                        {
                            if ((sender as ProgressBar).Value < (sender as ProgressBar).Maximum)
                            {
                                (sender as ProgressBar).Value += value;
                            }
                        }
                    }));
                }
                else
                {
                    if (sender is ToolStripProgressBar)
                    {
                        if ((sender as ToolStripProgressBar).Value < (sender as ToolStripProgressBar).Maximum)
                        {
                            (sender as ToolStripProgressBar).Value += value;
                        }
                    }
                    else if (sender is ProgressBar)
                    {
                        if ((sender as ProgressBar).Value < (sender as ProgressBar).Maximum)
                        {
                            (sender as ProgressBar).Value += value;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }
        /// <summary>
        /// For progress bars this reports the current position (Value). For NumericUpDown it
        /// truncates the decimal Value to int, so 3.9 becomes 3. It returns -1 for other senders or
        /// on error, and that is indistinguishable from a real -1.
        /// </summary>
        public int getValue(object sender)
        {
            int returnvalue = -1;
            try
            {
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is ToolStripProgressBar)
                        {
                            returnvalue = (sender as ToolStripProgressBar).Value;
                        }
                        else if (sender is ProgressBar)
                        {
                            returnvalue = (sender as ProgressBar).Value;
                        }
                        else if (sender is NumericUpDown)
                        {
                            // The decimal-to-int cast truncates toward zero, so -2.5 becomes -2. A
                            // Value outside the int range throws an OverflowException, which ends
                            // in the -1 fallback.
                            returnvalue = (int)(sender as NumericUpDown).Value;
                        }
                    }));
                }
                else
                {
                    if (sender is ToolStripProgressBar)
                    {
                        returnvalue = (sender as ToolStripProgressBar).Value;
                    }
                    else if (sender is ProgressBar)
                    {
                        returnvalue = (sender as ProgressBar).Value;
                    }
                    else if (sender is NumericUpDown)
                    {
                        returnvalue = (int)(sender as NumericUpDown).Value;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
            return returnvalue;
        }
        /// <summary>
        /// Sets Minimum on a progress bar, and any other sender, including a TrackBar, is ignored.
        /// A negative value makes the control throw, which is logged and leaves Minimum unchanged.
        /// </summary>
        public void setMinimum(object sender, int value)
        {
            try
            {
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is ToolStripProgressBar)
                        {
                            (sender as ToolStripProgressBar).Minimum = value;
                        }
                        else if (sender is ProgressBar)
                        {
                            (sender as ProgressBar).Minimum = value;
                        }
                    }));
                }
                else
                {
                    if (sender is ToolStripProgressBar)
                    {
                        (sender as ToolStripProgressBar).Minimum = value;
                    }
                    else if (sender is ProgressBar)
                    {
                        (sender as ProgressBar).Minimum = value;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }
        /// <summary>
        /// A progress bar never accepts a negative Minimum, so the -1 fallback can only mean an
        /// unsupported sender or a failed read.
        /// </summary>
        public int getMinimum(object sender)
        {
            int returnvalue = -1;
            try
            {
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is ToolStripProgressBar)
                        {
                            returnvalue = (sender as ToolStripProgressBar).Minimum;
                        }
                        // The two ifs never both match, since a ToolStripProgressBar is not a
                        // ProgressBar, so the result is the same as with else if.
                        if (sender is ProgressBar)
                        {
                            returnvalue = (sender as ProgressBar).Minimum;
                        }
                    }));
                }
                else
                {
                    if (sender is ToolStripProgressBar)
                    {
                        returnvalue = (sender as ToolStripProgressBar).Minimum;
                    }
                    if (sender is ProgressBar)
                    {
                        returnvalue = (sender as ProgressBar).Minimum;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
            return returnvalue;
        }

        /// <summary>
        /// Sets the Maximum of a progress bar, with the same local_form gate as setText. A negative
        /// value makes the control throw, which is logged and leaves Maximum unchanged.
        /// </summary>
        public void setMaximum(object sender, int value, Form local_form = null)
        {
            if (local_form == null)
            {
                local_form = form;
            }
            if (local_form == null)
            {
                return;
            }
            try
            {
                if (local_form.InvokeRequired == true)
                {
                    local_form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is ToolStripProgressBar)
                        {
                            (sender as ToolStripProgressBar).Maximum = value;
                        }
                        else if (sender is ProgressBar)
                        {
                            (sender as ProgressBar).Maximum = value;
                        }
                    }));
                }
                else
                {
                    if (sender is ToolStripProgressBar)
                    {
                        (sender as ToolStripProgressBar).Maximum = value;
                    }
                    else if (sender is ProgressBar)
                    {
                        (sender as ProgressBar).Maximum = value;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }
        /// <summary>
        /// As with getMinimum, a real Maximum is never negative, so the -1 fallback only ever
        /// signals an unsupported sender or a failed read.
        /// </summary>
        public int getMaximum(object sender)
        {
            int returnvalue = -1;
            try
            {
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is ToolStripProgressBar)
                        {
                            returnvalue = (sender as ToolStripProgressBar).Maximum;
                        }
                        if (sender is ProgressBar)
                        {
                            returnvalue = (sender as ProgressBar).Maximum;
                        }
                    }));
                }
                else
                {
                    if (sender is ToolStripProgressBar)
                    {
                        returnvalue = (sender as ToolStripProgressBar).Maximum;
                    }
                    if (sender is ProgressBar)
                    {
                        returnvalue = (sender as ProgressBar).Maximum;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e); 
            };
            return returnvalue;
        }
        /// <summary>
        /// Raises the Maximum of a ToolStripProgressBar by value, or lowers it when value is
        /// negative; a plain ProgressBar is ignored here, unlike in setMaximum. For example,
        /// Maximum 50 and value 25 give 75.
        /// </summary>
        public void addMaximum(object sender, int value)
        {
            try
            {
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is ToolStripProgressBar)
                        {
                            (sender as ToolStripProgressBar).Maximum += value;
                        }
                    }));
                }
                else
                {
                    if (sender is ToolStripProgressBar)
                    {
                        (sender as ToolStripProgressBar).Maximum += value;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }

        /// <summary>
        /// Replaces all items of a ComboBox with newList, in the given order. Clear runs first, so
        /// if AddRange throws, for instance on a null list, the box is left empty and the exception
        /// is logged.
        /// </summary>
        public void setNewRange(object sender, String[] newList)
        {
            try
            {
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is ComboBox)
                        {
                            (sender as ComboBox).Items.Clear();
                            (sender as ComboBox).Items.AddRange(newList);
                        }
                    }));
                }
                else
                {
                    if (sender is ComboBox)
                    {
                        (sender as ComboBox).Items.Clear();
                        (sender as ComboBox).Items.AddRange(newList);
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }

        /// <summary>
        /// Selects a tab or a ComboBox entry by index. For a ComboBox, -1 clears the selection, and
        /// an index past the last item throws, which is logged.
        /// </summary>
        public void setSelectedIndex(object sender, int value)
        {
            try
            {
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is TabControl)
                        {
                            (sender as TabControl).SelectedIndex = value;
                        }
                        else if (sender is ToolStripProgressBar)
                        {
                            (sender as TabControl).SelectedIndex = value;
                        }
                        else if (sender is ComboBox)
                        {
                            (sender as ComboBox).SelectedIndex = value;
                        }
                    }));
                }
                else
                {
                    if (sender is TabControl)
                    {
                        (sender as TabControl).SelectedIndex = value;
                    }
                    else if (sender is ToolStripProgressBar)
                    {
                        (sender as TabControl).SelectedIndex = value;
                    }
                    else if (sender is ComboBox)
                    {
                        (sender as ComboBox).SelectedIndex = value;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }
        /// <summary>
        /// Returns -1 for unsupported senders and for failed reads, which is also what a ComboBox
        /// reports when nothing is selected, so -1 alone does not tell those cases apart.
        /// </summary>
        public int getSelectedIndex(object sender)
        {
            int returnvalue = -1;
            try
            {
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is TabControl)
                        {
                            returnvalue = (sender as TabControl).SelectedIndex;
                        }
                        else if (sender is ToolStripProgressBar)
                        {
                            returnvalue = (sender as TabControl).SelectedIndex;
                        }
                        else if (sender is ComboBox)
                        {
                            returnvalue = (sender as ComboBox).SelectedIndex;
                        }
                    }));
                }
                else
                {
                    if (sender is TabControl)
                    {
                        returnvalue = (sender as TabControl).SelectedIndex;
                    }
                    else if (sender is ToolStripProgressBar)
                    {
                        returnvalue = (sender as TabControl).SelectedIndex;
                    }
                    else if (sender is ComboBox)
                    {
                        returnvalue = (sender as ComboBox).SelectedIndex;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
            return returnvalue;
        }

        /// <summary>
        /// MessageBox.Show blocks until the user closes the box, and when this is called from a
        /// worker thread, the Invoke makes that thread wait too. The owner is passed straight
        /// through, so the box is modal to that window, which need not be form.
        /// </summary>
        public void ShowModalDialog(IWin32Window owner,String text)
        {
            try
            {
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        MessageBox.Show(owner, text);
                    }));
                }
                else
                {
                    MessageBox.Show(owner, text);
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }

        /// <summary>
        /// Changes the text colour of a ToolStripLabel only, marshalled through form because a
        /// ToolStripItem has no Invoke of its own.
        /// </summary>
        public void setColor(object sender, Color color)
        {
            try
            {
                if (form.InvokeRequired == true)
                {
                    form.Invoke(new MethodInvoker(() =>
                    {
                        if (sender is ToolStripLabel)
                        {
                            (sender as ToolStripLabel).ForeColor = color;
                        }
                    }));
                }
                else
                {
                    if (sender is ToolStripLabel)
                    {
                        (sender as ToolStripLabel).ForeColor = color;
                    }
                }
            }
            catch (Exception e)
            {
                new app_logger("application").exception("Frm_Main.cs", e);
            };
        }

        /// <summary>
        /// Appends a two-column row to the ListView given as control: message becomes the item text
        /// and result its first subitem. result_type 1 colours the row green, 2 colours it red, and
        /// any other value keeps the default colour. Unlike the methods above, it has no try/catch,
        /// so an exception, such as an InvalidCastException when control is not a ListView, reaches
        /// the caller.
        /// </summary>
        public void add_listview_item(Control control, string message, string result, int result_type = 0, bool autoscroll = true)
        {
            // Returns quietly once the control is disposed or being disposed, since Invoke or
            // Items on it would fail.
            if (control.IsDisposed || control.Disposing)
            {
                return;
            }
            // Marshals by calling itself on the control's own thread, where InvokeRequired is
            // false and the row is added directly; the return keeps the calling thread from adding
            // the row a second time.
            if (control.InvokeRequired)
            {
                control.Invoke((UniversalVoidDelegate)delegate {
                    add_listview_item(control, message, result, result_type, true);
                });
                return;
            }

            switch (result_type)
            {
                case 1:
                    ((ListView)control).Items.Add(new ListViewItem(new[] { message, result }) { ForeColor = Color.Green });
                    break;
                case 2:
                    ((ListView)control).Items.Add(new ListViewItem(new[] { message, result }) { ForeColor = Color.Red });
                    break;
                default:
                    ((ListView)control).Items.Add(new ListViewItem(new[] { message, result }));
                    break;
            }
            ((ListView)control).Items[((ListView)control).Items.Count - 1].ToolTipText = message;
            // The row just added is always the last one, which is why Items.Count - 1 picks it for
            // the tooltip. That tooltip repeats the full message and appears only when the
            // ListView has ShowItemToolTips set. EnsureVisible scrolls the list until that row is
            // shown.
            if (autoscroll)
            {
                ((ListView)control).Items[((ListView)control).Items.Count - 1].EnsureVisible();
            }
        }
        /// <summary>
        /// Returns "" for a disposed or disposing control. Otherwise it returns the text of each
        /// row, one row per line.
        /// </summary>
        public string get_listview_items(Control control)
        {
            if (control.IsDisposed || control.Disposing)
            {
                return "";
            }
            // The recursive call runs on the control's thread and writes into the captured local;
            // because Invoke is synchronous, marshalled already holds the result when it is
            // returned.
            if (control.InvokeRequired)
            {
                string marshalled = "";
                control.Invoke((UniversalVoidDelegate)delegate {
                    marshalled = get_listview_items(control);
                });
                return marshalled;
            }
            // Only the item text, the message column written by add_listview_item, is collected,
            // and subitems such as the result column are left out. Two rows "a" and "b" give
            // "a\r\nb", and an empty list gives "".
            List<string> items = new List<string>();
            foreach (ListViewItem item in ((ListView)control).Items)
            {
                items.Add(item.Text);
            }
            return String.Join(Environment.NewLine, items);
        }
        /// <summary>
        /// A parameterless delegate type for Control.Invoke, which takes a Delegate and so cannot
        /// accept an anonymous method until it is cast to a concrete delegate type.
        /// </summary>
        private delegate void UniversalVoidDelegate();
    }
}

/*
 * Shows a data table in a grid, lets the user load another file, and on OK makes that table the
 * layout's shared data. It binds the element found by its GUID to the chosen column. It also
 * reloads the values of every element already bound to a column of that table, so grid edits reach
 * them.
 */
using System;
using System.Linq;
using System.Windows;
using c_reader;
using GalneNo.Utilites;
using Microsoft.Win32;

namespace GalneNo.windows
{
    /// <summary>
    /// Shows the label's data table (a spreadsheet or the marking codes) and binds the element
    /// with the given id to one of its columns: the element then prints the column's value of each
    /// row.
    /// </summary>
    public partial class dataExcel : Window
    {
        private readonly string elementGuid;
        private ExcelData data;

        public bool ReadOnly { get; }

        public dataExcel(string source, bool editable, string elementGuid)
        {
            InitializeComponent();
            this.elementGuid = elementGuid;
            // Inverse of editable, exposed for binding through DataContext.
            ReadOnly = !editable;
            DataContext = this;
            var current = PreviewElement.pelem.exceldata;
            try
            {
                // The layout's current table is reused when no source is given or the source is
                // the one already loaded; otherwise the file is read. No source and no current
                // table leave data null, and so does a load error after its message, so the grid
                // opens empty.
                data = current != null && (source == null || source == current.Source) ? current
                    : source != null ? new ExcelData(source) : null;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessageBox.Show(Application.Current.Resources["msgb_errsloadfile"] as string);
            }
            ShowData();
        }

        private void ShowData()
        {
            Grid.ItemsSource = data?.Table.DefaultView;
            SourceText.Text = data?.Source ?? "";
            ColumnBox.ItemsSource = data?.Columns;
            var element = PreviewElement.GetElementByUid(elementGuid, PreviewElement.pelem.elements);
            // Preselects the element's alias when the table has that column, otherwise the first
            // column; without a table nothing is selected.
            ColumnBox.SelectedItem = element?.alias != null && data?.Columns.Contains(element.alias) == true ? element.alias : data?.Columns.FirstOrDefault();
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx|CSV (*.csv;*.txt)|*.csv;*.txt|All files|*.*",
                InitialDirectory = start_page.dir
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // data is replaced only when the new file loads; on failure the previous table
                // stays in the grid.
                data = new ExcelData(dialog.FileName);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessageBox.Show(Application.Current.Resources["msgb_errsloadfile"] as string);
                return;
            }
            ShowData();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Without a table the dialog closes with false and nothing is changed.
            if (data == null)
            {
                DialogResult = false;
                return;
            }
            PreviewElement.pelem.exceldata = data;
            var element = PreviewElement.GetElementByUid(elementGuid, PreviewElement.pelem.elements);
            if (element != null && ColumnBox.SelectedItem is string column)
            {
                // A source equal to the selected marking-code file, ignoring case, binds as
                // marking codes; any other binds as table data.
                bool codes = string.Equals(data.Source, ChzCodeStore.SelectedPath, StringComparison.OrdinalIgnoreCase);
                element.dsource = data.Source;
                element.dexcel = !codes;
                element.dchz = codes;
                element.alias = column;
                element.values = data.ColumnValues(column);
                // Setting value marks the layout changed only when it differs, and the other
                // fields bypass change tracking, so the flag is set explicitly below.
                element.value = element.values.FirstOrDefault() ?? "";
                PreviewElement.pelem.changed = true;
            }
            // Every bound element takes its column again, so rows edited in the grid print as shown.
            foreach (var bound in PreviewElement.pelem.elements_ref_excel.Where(b => b.alias != null && data.Table.Columns.Contains(b.alias)))
                bound.values = data.ColumnValues(bound.alias);
            DialogResult = true;
        }
    }
}

/*
 * Displays an import's outcome: the number of newly registered operations, the number of changed
 * records, and one list entry for each changed-record label the caller passes in.
 */
using System.Collections.Generic;
using System.Windows;

namespace FenroTo
{
    public partial class ImportResultWindow : Window
    {
        public ImportResultWindow(int newOperationCount, List<string> updatedRecords)
        {
            InitializeComponent();

            txtNewCount.Text = $"{newOperationCount} 運行";
            txtUpdateCount.Text = $"{updatedRecords.Count} 件";

            foreach (var item in updatedRecords)
            {
                updateListBox.Items.Add(item);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

/*
 * Builds a one-page printable preview of a single operation's details and shows it in a document
 * viewer that can print it. The constructor stores the header values and the detail rows, then
 * calls LoadPreview, which lays out a title, two header lines and a read-only grid of the rows on
 * one fixed page. The viewer's find toolbar is hidden once the window loads. The print and close
 * buttons only forward to the viewer's Print and the window's Close.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Data;

namespace FenroTo
{
    public partial class PrintPreviewWindow : Window
    {
        private readonly string date;
        private readonly string driverName;
        private readonly string vehicleName;
        private readonly string operationId;
        private readonly IEnumerable detailItems;

        public PrintPreviewWindow(string date, string driverName, string vehicleName, string operationId, IEnumerable detailItems)
        {
            InitializeComponent();
            
            // The template parts exist only after the template is applied, so ApplyTemplate runs
            // before FindName. If the template has no such part, the pattern match fails and
            // nothing is hidden.
            Loaded += delegate
            {
                PrintDocumentViewer.ApplyTemplate();

                if (PrintDocumentViewer.Template.FindName("PART_FindToolBarHost", PrintDocumentViewer) is ContentControl findToolBarHost)
                {
                    findToolBarHost.Visibility = Visibility.Collapsed;
                }
            };
            
            // These fields must be set before LoadPreview runs, because it reads all five of them
            // when it builds the page.
            this.date = date;
            this.driverName = driverName;
            this.vehicleName = vehicleName;
            this.operationId = operationId;
            this.detailItems = detailItems;

            LoadPreview();
        }

        private void LoadPreview()
        {
            var document = new FixedDocument();

            // The paginator page size matches the FixedPage size set just below.
            document.DocumentPaginator.PageSize = new Size(793.7, 1122.5);

            var page = new FixedPage
            {
                Width = 793.7,
                Height = 1122.5
            };

            // The 40-unit margin on each side leaves 793.7 - 80 = 713.7 units of width, which the
            // grid also uses.
            var panel = new StackPanel
            {
                Margin = new Thickness(40),
                Width = 713.7
            };

            panel.Children.Add(new TextBlock
            {
                Text = "運行明細",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            });

            panel.Children.Add(new TextBlock
            {
                Text = $"日付：{date}　　乗務員：{driverName}",
                Margin = new Thickness(0, 0, 0, 8)
            });

            panel.Children.Add(new TextBlock
            {
                Text = $"車両名称：{vehicleName}　　運行ID：{operationId}",
                Margin = new Thickness(0, 0, 0, 15)
            });

            // The columns bind by property name on each item. The star column takes what the fixed
            // widths leave over: 713.7 - (140 + 140 + 110) = 323.7.
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                Width = 713.7,
                ItemsSource = detailItems,
                Columns =
                {
                    new DataGridTextColumn { Header = "到着時刻", Binding = new Binding("ArrivalTime"), Width = 140 },
                    new DataGridTextColumn { Header = "出発時刻", Binding = new Binding("DepartureTime"), Width = 140 },
                    new DataGridTextColumn { Header = "作業名称", Binding = new Binding("WorkName"), Width = 110 },
                    new DataGridTextColumn { Header = "作業場所", Binding = new Binding("WorkPlace"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) },
                }
            };

            panel.Children.Add(grid);

            FixedPage.SetLeft(panel, 0);
            FixedPage.SetTop(panel, 0);
            page.Children.Add(panel);

            // A FixedPage can only be added to the document through a PageContent, which is filled
            // using IAddChild.
            var content = new PageContent();
            ((IAddChild)content).AddChild(page);
            document.Pages.Add(content);

            PrintDocumentViewer.Document = document;
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            // Prints the document that LoadPreview built.
            PrintDocumentViewer.Print();
        }


        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

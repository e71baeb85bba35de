/*
 * Holds no logic; MainWindow shows it while an import runs and closes it afterwards.
 */
using System.Windows;

namespace LorsaTia
{
    /// <summary>
    /// ImportProgressWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ImportProgressWindow : Window
    {
        public ImportProgressWindow()
        {
            InitializeComponent();
        }
    }
}

/*
 * Shows a single operation. The constructor stores the database path and operation ID, then
 * LoadDetail reads every ITPData row with that ID in arrival-time order, filling the header labels
 * and one grid row per record. The print button hands the label texts and the grid's items to a
 * print preview window.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Windows;

namespace FenroTo
{
    public partial class OperationDetailWindow : Window
    {
        private readonly string dbPath;
        private readonly string operationId;

        public OperationDetailWindow(
            string dbPath,
            string operationId)
        {
            InitializeComponent();

            this.dbPath = dbPath;
            this.operationId = operationId;

            LoadDetail();
        }

        /// <summary>
        /// Each row overwrites the header labels, so they end up holding the last row's values, and
        /// the date label holds the last arrival time that parses. SUM ... OVER (PARTITION BY)
        /// repeats the operation's total distance on every row, so no second query is needed.
        /// </summary>
        private void LoadDetail()
        {
            using var connection =
                new SqliteConnection(
                    "Data Source=" + dbPath);

            connection.Open();

            using var command =
                connection.CreateCommand();

            command.CommandText =
            @"SELECT
                [運行ID],
                [乗務員名],
                [車両名称],
                [到着時刻],
                [出発時刻],
                [作業名称],
                [作業場所],
                [走行距離],
                SUM(CAST([走行距離] AS REAL))
                OVER (PARTITION BY [運行ID]) AS 合計距離
              FROM ITPData
              WHERE [運行ID] = $operationId
              ORDER BY [到着時刻]";

            command.Parameters.AddWithValue(
                "$operationId",
                operationId);

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                if (DateTime.TryParse(
                    reader["到着時刻"]?.ToString() ?? "",
                    out var dt))
                {
                    DateText.Text =
                        dt.ToString("yyyy/M/d");
                }

                DriverNameText.Text =
                    reader["乗務員名"]?.ToString() ?? "";

                VehicleNameText.Text =
                    reader["車両名称"]?.ToString() ?? "";

                OperationIdText.Text =
                    reader["運行ID"]?.ToString() ?? "";

                // The total is divided by 100, then floored to one decimal. A total of 12345 gives
                // 123.45; times 10 is 1234.5, floored to 1234, and divided by 10 gives 123.4Km.
                DistanceText.Text =
                    (Math.Floor(
                    Convert.ToDouble(reader["合計距離"]) /
                    100 * 10) /
                    10).ToString() + "Km";

                // Anonymous objects go straight into Items, so the grid's columns have to bind to
                // these property names to show them.
                var row =
                    new
                    {
                        ArrivalTime =
                            reader["到着時刻"]?.ToString() ?? "",

                        DepartureTime =
                            reader["出発時刻"]?.ToString() ?? "",

                        WorkName =
                            reader["作業名称"]?.ToString() ?? "",

                        WorkPlace =
                            reader["作業場所"]?.ToString() ?? ""
                    };

                DetailDataGrid.Items.Add(row);
            }
        }

        private void PrintButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            var printWindow =
                new PrintPreviewWindow(
                    DateText.Text,
                    DriverNameText.Text,
                    VehicleNameText.Text,
                    OperationIdText.Text,
                    DetailDataGrid.Items)
                {
                    Owner = this
                };

            printWindow.ShowDialog();
        }

        private void CloseButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}

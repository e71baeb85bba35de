/*
 * Backs a search window that queries the local SQLite table ITPData and shows the matches in
 * ResultDataGrid, in one of two modes chosen by OperationModeCheckBox. In the default mode, name,
 * place and loading/unloading filters are applied in SQL, the date range is applied in memory, and
 * each matching row becomes one SearchResult. In operation mode, SearchByOperation reads every row
 * and groups rows by operation ID. It applies the name filter to each row and the place filter to
 * the operation as a whole, then keeps operations whose overall time span overlaps the chosen
 * dates. Each mode rebuilds the grid columns before binding its list, and double-clicking a result
 * opens a detail window for that operation ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using System.IO;

namespace FenroTo;

public partial class SearchWindow : Window
{
    /// <summary>
    /// The database file lives under the current user's local application data folder, and both
    /// search modes and the detail window open it through this one path.
    /// </summary>
    private readonly string dbPath = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "LorsaTia",
    "ITPV3Data.db");

    public SearchWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Reads every filter control at click time and either hands off to SearchByOperation or runs
    /// the row-level search; in both cases the grid and the result count label are replaced.
    /// </summary>
    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        // Refuses to search when no condition is set at all; ticking operation mode alone counts
        // as a condition and lets every operation through.
        if (StartDatePicker.SelectedDate == null &&
            EndDatePicker.SelectedDate == null &&
            string.IsNullOrWhiteSpace(NameTextBox.Text) &&
            LoadingCheckBox.IsChecked != true &&
            UnloadingCheckBox.IsChecked != true &&
            string.IsNullOrWhiteSpace(PlaceTextBox.Text) &&
            OperationModeCheckBox.IsChecked != true)
        {
            MessageBox.Show(
            "検索条件を入力してください。",
            "検索",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

            return;
        }

        try
        {
            // This call sits inside the try block, so errors from the operation search reach the
            // same error dialog.
            if (OperationModeCheckBox.IsChecked == true)
            {
                SearchByOperation();
                return;
            }

            using var connection = new SqliteConnection($"Data Source={dbPath}");
            connection.Open();

            List<SearchResult> results = [];

            // WHERE 1 = 1 lets each optional filter below be appended as a plain "AND ..." clause,
            // whichever filters happen to be present.
            string sql = @"
                    SELECT
                        [運行ID],
                        [乗務員名],
                        [車両名称],
                        [作業名称],
                        [作業場所],
                        [到着時刻],
                        [出発時刻]
                    FROM ITPData
                    WHERE 1 = 1
                ";

            var parameters = new List<SqliteParameter>();

            // The trimmed text is wrapped in % and bound as a parameter, so it matches anywhere in
            // the driver name; for example, entering " ab " becomes the pattern %ab%.
            if (!string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                sql += @"
                        AND [乗務員名] LIKE $name";

                parameters.Add(
                    new SqliteParameter("$name", $"%{NameTextBox.Text.Trim()}%"));
            }

            if (!string.IsNullOrWhiteSpace(PlaceTextBox.Text))
            {
                sql += @"
                        AND [作業場所] LIKE $place";

                parameters.Add(
                    new SqliteParameter("$place", $"%{PlaceTextBox.Text.Trim()}%"));
            }

            // The loading and unloading filters are fixed patterns written directly into the SQL;
            // ticking both ORs them together rather than requiring both on one row.
            bool loading = LoadingCheckBox.IsChecked == true;
            bool unloading = UnloadingCheckBox.IsChecked == true;

            if (loading && unloading)
            {
                sql += @"
                        AND ([作業名称] LIKE '%荷積%' OR [作業名称] LIKE '%荷卸%')";
            }
            else if (loading)
            {
                sql += @"
                        AND [作業名称] LIKE '%荷積%'";
            }
            else if (unloading)
            {
                sql += @"
                        AND [作業名称] LIKE '%荷卸%'";
            }

            // Both keys are cast to INTEGER so that numeric text sorts by value, with 10 after 9,
            // rather than character by character.
            sql += @"
                     ORDER BY CAST([運行ID] AS INTEGER),CAST([レコードＩＤ] AS INTEGER)";

            using var command = connection.CreateCommand();

            command.CommandText = sql;

            // Only parameters whose filter was appended are added, so every $name or $place in the
            // SQL has exactly one bound value.
            foreach (var parameter in parameters)
            {
                command.Parameters.Add(parameter);
            }

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                // The date range is checked here in memory against the arrival time text, not in
                // SQL; when no date is picked, every row is kept whatever its arrival text.
                string arrivalTimeText =
        reader["到着時刻"]?.ToString() ?? "";

                // 日付範囲指定時
                if (StartDatePicker.SelectedDate != null ||
                    EndDatePicker.SelectedDate != null)
                {
                    // With a date bound set, a row whose arrival text does not parse as a DateTime
                    // is dropped.
                    if (!DateTime.TryParse(arrivalTimeText, out DateTime arrivalDate))
                    {
                        continue;
                    }

                    // Both bounds compare whole days and are inclusive, so any arrival time on the
                    // start or end day passes.
                    if (StartDatePicker.SelectedDate != null)
                    {
                        if (arrivalDate.Date <
                            StartDatePicker.SelectedDate.Value.Date)
                        {
                            continue;
                        }
                    }

                    if (EndDatePicker.SelectedDate != null)
                    {
                        if (arrivalDate.Date >
                            EndDatePicker.SelectedDate.Value.Date)
                        {
                            continue;
                        }
                    }
                }

                // Every field is shown as text, with a null value becoming an empty string;
                // Distance is left at 0 in this mode.
                results.Add(new SearchResult
                {
                    OperationId =
        reader["運行ID"]?.ToString() ?? "",

                    DriverName =
        reader["乗務員名"]?.ToString() ?? "",

                    VehicleName =
        reader["車両名称"]?.ToString() ?? "",

                    WorkName =
        reader["作業名称"]?.ToString() ?? "",

                    WorkPlace =
        reader["作業場所"]?.ToString() ?? "",

                    ArrivalTime =
        reader["到着時刻"]?.ToString() ?? "",

                    DepartureTime =
        reader["出発時刻"]?.ToString() ?? ""
                });
            }

            // The columns must be rebuilt before binding, because the other mode leaves a
            // different column set in the grid.
            SetNormalGridColumns();
            ResultDataGrid.ItemsSource = results;

            ResultCountText.Text =
        $"検索結果：{results.Count}件";
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing file or table, or a failed value conversion, is
            // reported with the exception message, and the grid keeps its previous contents.
            MessageBox.Show(
    "検索中にエラーが発生しました。\n\n" +
    ex.Message,
    "検索エラー",
    MessageBoxButton.OK,
    MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Turns rows into one result per operation ID. A first pass builds per-operation state in the
    /// dictionaries below, and a second pass applies the operation-level place and date filters and
    /// sorts the results. No row-level filters are added to the SQL; only the name condition is
    /// checked per row.
    /// </summary>
    private void SearchByOperation()
    {
        using var connection =
        new SqliteConnection($"Data Source={dbPath}");

        connection.Open();

        // All four dictionaries are keyed by operation ID and filled together in the read loop,
        // and the second loop reads them by that same key.
        Dictionary<string, SearchResult> operations = [];

        Dictionary<string, DateTime> earliestDates = [];
        Dictionary<string, DateTime> latestDates = [];
        Dictionary<string, bool> placeMatched = [];
        using var command = connection.CreateCommand();

        // The window SUM gives every row its operation's total distance, so the first row read for
        // an operation is enough to set Distance.
        command.CommandText =
        @"SELECT
                [運行ID],
                [乗務員名],
                [車両名称],
                [作業場所],
                [到着時刻],
                [出発時刻],
                SUM(CAST([走行距離] AS REAL))
                    OVER (PARTITION BY [運行ID]) AS 合計距離
                FROM ITPData
                ORDER BY CAST([運行ID] AS INTEGER),CAST([レコードＩＤ] AS INTEGER)";

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            string operationId =
        reader["運行ID"]?.ToString() ?? "";

            // Rows without an operation ID cannot be grouped and are skipped.
            if (string.IsNullOrWhiteSpace(operationId))
            {
                continue;
            }

            string driverName =
        reader["乗務員名"]?.ToString() ?? "";

            string vehicleName =
        reader["車両名称"]?.ToString() ?? "";

            string workPlace =
        reader["作業場所"]?.ToString() ?? "";

            string arrivalTimeText =
        reader["到着時刻"]?.ToString() ?? "";

            string departureTimeText =
        reader["出発時刻"]?.ToString() ?? "";

            // 氏名条件
            if (!string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                // The name filter works on each row: an operation appears only through rows whose
                // driver name contains the trimmed text, compared case-insensitively.
                if (!driverName.Contains(
                        NameTextBox.Text.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }

            // With no place text, every row matches; otherwise one matching row is enough to flag
            // the whole operation.
            bool isPlaceMatched =
            string.IsNullOrWhiteSpace(PlaceTextBox.Text) ||
            workPlace.Contains(
                PlaceTextBox.Text.Trim(),
                StringComparison.OrdinalIgnoreCase);

            // The flag is recorded before the date check, so a row with no parseable times still
            // counts toward its operation's place match.
            if (!placeMatched.ContainsKey(operationId))
            {
                placeMatched[operationId] = false;
            }

            if (isPlaceMatched)
            {
                placeMatched[operationId] = true;
            }

            // 作業場所条件は
            // 運行全体で一致判定

            // 日時範囲判定
            // 到着・出発のみ判定

            List<DateTime> validDates = [];

            // Arrival and departure times that parse both widen the operation's span; a row where
            // neither parses adds nothing to it.
            if (DateTime.TryParse(arrivalTimeText, out DateTime arrivalDate))
            {
                validDates.Add(arrivalDate);
            }

            if (DateTime.TryParse(departureTimeText, out DateTime departureDate))
            {
                validDates.Add(departureDate);
            }

            // Such a row is skipped before the result is created, so an operation with no
            // parseable time on any row that passed the name filter never appears in the results.
            if (validDates.Count == 0)
            {
                continue;
            }

            // The row's earliest and latest times extend the running first start and last end
            // stored for the operation.
            DateTime localMin =
            validDates.Min();

            DateTime localMax =
            validDates.Max();

            // 運行全体の開始・終了
            if (!earliestDates.ContainsKey(operationId) ||
                localMin < earliestDates[operationId])
            {
                earliestDates[operationId] = localMin;
            }

            if (!latestDates.ContainsKey(operationId) ||
                localMax > latestDates[operationId])
            {
                latestDates[operationId] = localMax;
            }

            // Only the first surviving row sets driver, vehicle and distance. The distance is
            // divided by 100 and truncated, not rounded, to one decimal: a total of 12345 gives
            // 123.45, then 1234.5, floored to 1234, shown as 123.4.
            if (!operations.ContainsKey(operationId))
            {
                operations[operationId] = new SearchResult
                {
                    OperationId = operationId,

                    DriverName = driverName,

                    VehicleName = vehicleName,

                    Distance = Math.Floor(Convert.ToDouble(reader["合計距離"]) / 100 * 10) / 10

                    // ArrivalTime と DepartureTime は
                    // 条件通過後に確定値を入れる

                    // WorkName / WorkPlace は未使用
                };
            }
        }

        var finalResults = new List<SearchResult>();

        // Every key in operations also has entries in earliestDates and latestDates, because all
        // three are written only after the date check passes. Operations whose rows never matched
        // the place text are dropped here.
        foreach (string operationId in
                 operations.Keys)
        {
            // 作業場所指定時は運行全体の作業場所で判定
            if (!string.IsNullOrWhiteSpace(
                    PlaceTextBox.Text) &&
                (!placeMatched.ContainsKey(operationId) ||
                 placeMatched[operationId] == false))
            {
                continue;
            }

            DateTime operationStart =
            earliestDates[operationId];

            DateTime operationEnd =
            latestDates[operationId];

            // 日付範囲条件
            if (StartDatePicker.SelectedDate != null ||
                EndDatePicker.SelectedDate != null)
            {
                // A missing bound becomes DateTime.MinValue or DateTime.MaxValue, so a range with
                // only one picked date is still open on the other side.
                DateTime inputStart =
                StartDatePicker.SelectedDate?.Date ??
                DateTime.MinValue;

                DateTime inputEnd =
                EndDatePicker.SelectedDate?.Date ??
                DateTime.MaxValue;

                // 終了日は23:59:59まで含める
                if (inputEnd != DateTime.MaxValue)
                {
                    // The end date becomes the last tick of that day; an operation starting at
                    // 18:00 on the end day therefore still falls inside the range.
                    inputEnd =
                        inputEnd.Date.AddDays(1).AddTicks(-1);
                }

                // 条件に重なる運行のみ

                if (operationEnd < inputStart ||
                    operationStart > inputEnd)
                {
                    // An operation is kept when its span overlaps the range at any point, even if
                    // it starts before the range or ends after it.
                    continue;
                }
            }

            // ArrivalTime and DepartureTime are reused to hold the operation's overall start and
            // end, which the operation columns label as start and end times.
            var result = operations[operationId];

            // 運行全体の開始・終了
            result.ArrivalTime =
                operationStart.ToString(
                    "yyyy/M/d H:mm");

            result.DepartureTime =
                operationEnd.ToString(
                    "yyyy/M/d H:mm");

            finalResults.Add(result);
        }

        // Operation IDs that parse as int sort numerically, and others go last; OrderBy is stable,
        // so ties keep the order in which the IDs were first read.
        finalResults =
        finalResults
        .OrderBy(x =>
        {
            return int.TryParse(
                x.OperationId,
                out int value)
                ? value
                : int.MaxValue;
        })
        .ToList();

        SetOperationGridColumns();

        ResultDataGrid.ItemsSource = finalResults;

        ResultCountText.Text =
        $"検索結果：{finalResults.Count}件";
    }

    /// <summary>
    /// Star widths share the grid width in proportion to the numbers given, so the 160-wide time
    /// columns get twice the share of the 80-wide ID column.
    /// </summary>
    private void SetOperationGridColumns()
    {
        ResultDataGrid.Columns.Clear();
        ResultDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "運行ID",
            Binding = new Binding("OperationId"),
            Width = new DataGridLength(80, DataGridLengthUnitType.Star)
        });

        ResultDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "氏名",
            Binding = new Binding("DriverName"),
            Width = new DataGridLength(100, DataGridLengthUnitType.Star)
        });

        ResultDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "車両名称",
            Binding = new Binding("VehicleName"),
            Width = new DataGridLength(110, DataGridLengthUnitType.Star)
        });

        ResultDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "開始時刻",
            Binding = new Binding("ArrivalTime"),
            Width = new DataGridLength(160, DataGridLengthUnitType.Star)
        });

        ResultDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "終了時刻",
            Binding = new Binding("DepartureTime"),
            Width = new DataGridLength(160, DataGridLengthUnitType.Star)
        });

        ResultDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "走行距離",
            Binding = new Binding("Distance"),
            Width = new DataGridLength(80, DataGridLengthUnitType.Star)
        });
    }

    /// <summary>
    /// Fixed pixel widths are used here, except for work place, which takes whatever width remains.
    /// </summary>
    private void SetNormalGridColumns()
    {
        ResultDataGrid.Columns.Clear();
        ResultDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "運行ID",
            Binding = new Binding("OperationId"),
            Width = 80
        });

        ResultDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "氏名",
            Binding = new Binding("DriverName"),
            Width = 100
        });

        ResultDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "車両名称",
            Binding = new Binding("VehicleName"),
            Width = 100
        });

        ResultDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "作業名称",
            Binding = new Binding("WorkName"),
            Width = 70
        });

        ResultDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "作業場所",
            Binding = new Binding("WorkPlace"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });

        ResultDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "到着時刻",
            Binding = new Binding("ArrivalTime"),
            Width = 130
        });

        ResultDataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "出発時刻",
            Binding = new Binding("DepartureTime"),
            Width = 130
        });
    }

    /// <summary>
    /// Both modes bind SearchResult items, so this works in either mode; the dialog gets the shared
    /// database path and the operation ID, and it blocks this window until it closes.
    /// </summary>
    private void ResultDataGrid_MouseDoubleClick(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ResultDataGrid.SelectedItem
            is not SearchResult selected)
        {
            return;
        }

        var detailWindow =
        new OperationDetailWindow(
            dbPath,
            selected.OperationId)
        {
            Owner = this
        };

        detailWindow.ShowDialog();
    }

    /// <summary>
    /// Choosing a start date resets the end date to the same day, which makes a one-day range by
    /// default; the end date can then be changed by hand.
    /// </summary>
    private void StartDatePicker_SelectedDateChanged(
    object sender,
    SelectionChangedEventArgs e)
    {
        if (StartDatePicker.SelectedDate != null)
        {
            EndDatePicker.SelectedDate =
                StartDatePicker.SelectedDate.Value;
        }
    }

    /// <summary>
    /// The loading and unloading filters do not apply in operation mode, so they are cleared and
    /// locked while it is on.
    /// </summary>
    private void OperationModeCheckBox_Checked(
    object sender,
    RoutedEventArgs e)
    {
        LoadingCheckBox.IsChecked = false;
        UnloadingCheckBox.IsChecked = false;

        LoadingCheckBox.IsEnabled = false;
        UnloadingCheckBox.IsEnabled = false;
    }

    /// <summary>
    /// Unchecking only re-enables the boxes; their earlier ticks are not restored.
    /// </summary>
    private void OperationModeCheckBox_Unchecked(
    object sender,
    RoutedEventArgs e)
    {
        LoadingCheckBox.IsEnabled = true;
        UnloadingCheckBox.IsEnabled = true;
    }
}

/// <summary>
/// Shared row type for both grid layouts. WorkName and WorkPlace are filled only by the row search,
/// and Distance only by the operation search.
/// </summary>
public class SearchResult
{
    public string OperationId { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string VehicleName { get; set; } = "";
    public string WorkName { get; set; } = "";
    public string WorkPlace { get; set; } = "";
    public string ArrivalTime { get; set; } = "";
    public string DepartureTime { get; set; } = "";
    /// <summary>
    /// Holds the total distance divided by 100 and truncated to one decimal in operation mode; it
    /// stays 0 in the row search.
    /// </summary>
    public double Distance { get; set; }
}

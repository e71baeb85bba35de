/*
 * Main window of the tool. On start it enforces a launch limit kept in a settings file, then shows
 * a summary of the local SQLite database and the last import time. Import reads a CSV the user
 * picks, and its header row becomes the ITPData column list. On a worker thread it inserts rows
 * with unseen keys and rewrites rows whose non-key values differ, keyed by 運行ID plus レコードＩＤ.
 * Afterwards the summary labels are refreshed, the import time is written to the settings file,
 * and a result window lists what changed.
 */
using LorsaTia;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace FenroTo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Database file under the user's local application data folder. The import creates the
        /// folder if needed, while the constructor and the search button only read the file when it
        /// already exists.
        /// </summary>
        private readonly string dbPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorsaTia", "ITPV3Data.db");

        /// <summary>
        /// Settings file in the same folder, holding LaunchCount= and LastImportDate= lines plus an
        /// [App] line added on import. CheckTrialLimit and SaveLastImportDate each rewrite it whole
        /// and keep the other lines.
        /// </summary>
        private readonly string settingsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorsaTia", "ITPV3Data.ini");

        /// <summary>
        /// The launch check runs first and exits the process when it refuses, so the database and
        /// settings reads below happen only on an allowed launch.
        /// </summary>
        public MainWindow()
        {
            // Registering the code page provider lets Encoding.GetEncoding(932) resolve in the CSV
            // import, so it has to run before any import starts.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            InitializeComponent();

            // ===== 起動回数チェック =====
            if (!CheckTrialLimit())
            {
                MessageBox.Show(
                    "試用回数が上限（10回）に達しました。",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                Environment.Exit(0);
                return;
            }
            // =========================

            if (File.Exists(dbPath))
            {
                using (var connection = new SqliteConnection("Data Source=" + dbPath))
                {
                    connection.Open();

                    // A failed import can leave the file without the table, so the summary is
                    // filled only when ITPData exists; a first launch leaves the labels as designed.
                    using var command = connection.CreateCommand();
                    command.CommandText =
                        "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'ITPData'";

                    if (Convert.ToInt64(command.ExecuteScalar()) > 0)
                        UpdateDatabaseInformation(connection);
                }
            }

            // Runs whether or not the database exists, because the last import time comes from the
            // settings file.
            LoadLastImportDate();
        }

        /// <summary>
        /// Returns false without writing once the stored count has reached 10; otherwise it stores
        /// the count plus one and returns true. A missing file, a missing line or an unparsable
        /// value counts as 0. Example: a stored 9 is read, passes the check, and 10 is written, so
        /// the next launch is refused and ten launches are allowed in total.
        /// </summary>
        private bool CheckTrialLimit()
        {
            // iniファイル読み込み
            var lines = File.Exists(settingsPath)
                ? File.ReadAllLines(settingsPath, new UTF8Encoding(false)).ToList()
                : new List<string>();

            int launchCount = 0;
            bool found = false;

            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].StartsWith("LaunchCount=", StringComparison.OrdinalIgnoreCase))
                {
                    // TryParse leaves launchCount at 0 on failure, so a malformed value restarts
                    // the count. found is still set, so that line is rewritten rather than
                    // duplicated.
                    int.TryParse(lines[i].Substring("LaunchCount=".Length), out launchCount);
                    found = true;
                    break;
                }
            }

            // 起動回数が10回以上ならエラー
            if (launchCount >= 10)
            {
                // Returning before the write leaves the file unchanged on a refused launch.
                return false;
            }

            // 起動回数を加算
            launchCount++;

            // ファイルに保存
            if (found)
            {
                // Only the first matching line is replaced, the same one that was read, and every
                // other line keeps its position.
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].StartsWith("LaunchCount=", StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = $"LaunchCount={launchCount}";
                        break;
                    }
                }
            }
            else
            {
                lines.Add($"LaunchCount={launchCount}");
            }

            // フォルダが存在しない場合は作成
            var dir = Path.GetDirectoryName(settingsPath);

            // The folder may not exist yet on a first launch, before any import has created it.
            if (!string.IsNullOrEmpty(dir) &&
                !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Written without a byte order mark; the whole file is replaced with the edited line
            // list.
            File.WriteAllLines(settingsPath, lines, new UTF8Encoding(false));

            return true;
        }


        /// <summary>
        /// Shows the stored import time exactly as written. Unlike the launch count, the prefix
        /// match here is case-sensitive, and only the first LastImportDate line is used. Without
        /// the file or the line, the label keeps its designed text.
        /// </summary>
        private void LoadLastImportDate()
        {
            if (!File.Exists(settingsPath))
                return;

            var lines = File.ReadAllLines(settingsPath, Encoding.UTF8);

            foreach (var line in lines)
            {
                if (line.StartsWith("LastImportDate="))
                {
                    var value = line.Substring("LastImportDate=".Length);
                    ImportDateText.Text = "最終更新日時：" + value;
                    break;
                }
            }
        }

        /// <summary>
        /// Import flow: pick a file and show the progress window. All parsing and database writes
        /// run inside Task.Run; then, back on the UI thread, the summary is refreshed, the import
        /// time saved and the result shown. Any exception, including one from the worker, reaches
        /// the catch below through await and is reported in a message box.
        /// </summary>
        private async void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "ITP-V3 CSVファイルを選択",
                Filter = "CSVファイル (*.csv)|*.csv|すべてのファイル (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool, so both Cancel and closing the dialog leave
            // without importing.
            if (dialog.ShowDialog() != true)
                return;

            string csvPath = dialog.FileName;
            // Created before the try so that the finally block can close it on every path.
            var progressWindow = new ImportProgressWindow
            {
                Owner = this
            };

            try
            {
                // 読み込み表示を開く
                progressWindow.Show();

                // ウィンドウ再描画待ち
                await Task.Delay(100);

                // The worker opens its own connection and touches no controls. It returns the
                // count of distinct operation IDs that received an inserted row, plus the labels
                // of updated rows.
                var importResult = await Task.Run(() =>
                {
                    // Creating the folder here covers the first import; opening the connection
                    // then creates the database file.
                    Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

                    using var connection = new SqliteConnection("Data Source=" + dbPath);
                    connection.Open();

                    // CSVヘッダー取得
                    string[] headers;

                    // This parser reads only the header row; the main loop below reopens the file
                    // and skips that row.
                    using (var headerParser = new TextFieldParser(
                        csvPath,
                        System.Text.Encoding.GetEncoding(932)))
                    {
                        headerParser.TextFieldType = FieldType.Delimited;
                        headerParser.SetDelimiters(",");
                        headerParser.HasFieldsEnclosedInQuotes = true;

                        // ReadFields returns null at end of file, so an empty file is caught by
                        // the check below.
                        headers = headerParser.ReadFields()!;
                    }

                    if (headers == null || headers.Length == 0)
                        throw new Exception("CSVのヘッダーを読み取れませんでした。");

                    // Header names must match exactly, including the full-width letters in レコードＩＤ.
                    // These two indexes locate the key in every data row.
                    int operationIdIndex =
                        Array.IndexOf(headers, "運行ID");

                    int recordIdIndex =
                        Array.IndexOf(headers, "レコードＩＤ");

                    if (operationIdIndex < 0 ||
                        recordIdIndex < 0)
                    {
                        throw new Exception(
                            "CSVに「運行ID」または「レコードＩＤ」がありません。");
                    }

                    // テーブル作成
                    CreateTable(connection, headers);

                    // 新規登録された運行IDを保存
                    var newOperationIds = new HashSet<string>();

                    // 更新された運行IDとレコードIDを保存
                    var updatedRecords = new List<string>();

                    // CSV本体
                    using (var parser = new TextFieldParser(
                        csvPath,
                        System.Text.Encoding.GetEncoding(932)))
                    {
                        parser.TextFieldType = FieldType.Delimited;
                        parser.SetDelimiters(",");
                        parser.HasFieldsEnclosedInQuotes = true;

                        // ヘッダー行スキップ
                        parser.ReadFields();

                        while (!parser.EndOfData)
                        {
                            var fields = parser.ReadFields();

                            if (fields == null)
                                continue;

                            // Rows whose field count differs from the header are dropped silently.
                            // This also keeps the index-based parameter numbering in InsertRecord
                            // and UpdateRecord aligned with the columns.
                            if (fields.Length != headers.Length)
                                continue;

                            // Both key parts are read by their header indexes. Rows where either
                            // part is blank or whitespace are skipped below, since the pair is the
                            // table's primary key.
                            var operationId = fields[operationIdIndex] ?? "";
                            var recordId = fields[recordIdIndex] ?? "";

                            // 主キーチェック
                            if (string.IsNullOrWhiteSpace(operationId) ||
                                string.IsNullOrWhiteSpace(recordId))
                            {
                                continue;
                            }

                            // 既存確認
                            bool exists = RecordExists(
                                connection,
                                operationId,
                                recordId);

                            // An existing key is rewritten only when some non-key value differs,
                            // so re-importing the same CSV reports no updates and inserts nothing.
                            if (exists)
                            {
                                // 差分確認
                                bool changed = RecordHasChanges(
                                    connection,
                                    headers,
                                    fields,
                                    operationId,
                                    recordId);

                                if (changed)
                                {
                                    UpdateRecord(
                                        connection,
                                        headers,
                                        fields,
                                        operationId,
                                        recordId);

                                    // Each changed row gets its own entry, so one operation ID can
                                    // appear several times in the result list.
                                    updatedRecords.Add(
                                        $"運行ID：{operationId}　レコードＩＤ：{recordId}");
                                }

                                continue;
                            }

                            // 新規登録
                            InsertRecord(connection, headers, fields);

                            // 新規登録された運行ID
                            newOperationIds.Add(operationId);
                        }
                    }

                    // The HashSet counts each operation ID once: inserting three rows for one ID
                    // and two for another yields 2. An ID that already existed but gained a new
                    // record is counted too.
                    return (newOperationIds.Count, updatedRecords);
                });

                // DB情報更新
                using (var connection = new SqliteConnection("Data Source=" + dbPath))
                {
                    // A fresh connection on the UI thread, because the worker's connection was
                    // disposed when Task.Run finished and the labels must be set on this thread.
                    connection.Open();
                    UpdateDatabaseInformation(connection);
                }

                // 取り込み日時
                SaveLastImportDate();

                // 読み込み表示を閉じる
                progressWindow.Close();

                // 取り込み結果表示
                var resultWindow = new ImportResultWindow(
                        importResult.Item1,
                        importResult.Item2)
                {
                    Owner = this
                };

                // Modal, so the handler ends only after the result window is closed.
                resultWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // When the worker fails, the summary labels and the stored import time are not
                // updated. Each statement committed on its own, though, so rows written before the
                // failure stay in the database.
                MessageBox.Show(
                    "データの取り込み中にエラーが発生しました。\n\n" + ex.Message,
                    "取り込みエラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Closes the progress window on the error path; on success it was already closed
                // above.
                progressWindow?.Close();
            }
        }

        /// <summary>
        /// Builds the table from the header names, with every column typed TEXT and 運行ID plus
        /// レコードＩＤ as a composite primary key. IF NOT EXISTS keeps an existing table as it is, so
        /// its columns come from the first imported CSV. Example: headers A, 運行ID, レコードＩＤ give
        /// CREATE TABLE IF NOT EXISTS ITPData ([A] TEXT,[運行ID] TEXT,[レコードＩＤ] TEXT, PRIMARY KEY
        /// (...)).
        /// </summary>
        private void CreateTable(
            SqliteConnection connection,
            string[] headers)
        {
            var columns = new List<string>();

            foreach (var header in headers)
            {
                string column = EscapeColumnName(header);

                columns.Add(column + " TEXT");
            }

            string sql =
                $"CREATE TABLE IF NOT EXISTS ITPData (" +
                string.Join(",", columns) +
                ", PRIMARY KEY ([運行ID], [レコードＩＤ]))";

            using var command = connection.CreateCommand();

            command.CommandText = sql;

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Counts rows with the given key pair, which the primary key limits to 0 or 1. A null or
        /// DBNull scalar is treated as 0.
        /// </summary>
        private bool RecordExists(
    SqliteConnection connection,
    string operationId,
    string recordId)
        {
            using var command = connection.CreateCommand();

            command.CommandText =
                "SELECT COUNT(*) FROM ITPData " +
                "WHERE [運行ID] = $operationId " +
                "AND [レコードＩＤ] = $recordId";

            command.Parameters.AddWithValue(
                "$operationId",
                operationId);

            command.Parameters.AddWithValue(
                "$recordId",
                recordId);

            object? result = command.ExecuteScalar();

            long count = (result == null || result == DBNull.Value)
                ? 0L
                : Convert.ToInt64(result);

            return count > 0;
        }

        /// <summary>
        /// Inserts one row, naming each column from its header and binding field i to $p{i}. This
        /// relies on the caller having checked that fields and headers have equal length. Null
        /// fields are stored as empty strings.
        /// </summary>
        private void InsertRecord(
        SqliteConnection connection,
        string[] headers,
        string[] fields)
        {
            var columns = new List<string>();
            var parameters = new List<string>();

            for (int i = 0; i < headers.Length; i++)
            {
                columns.Add(
                    EscapeColumnName(headers[i]));

                parameters.Add(
                    $"$p{i}");
            }

            string sql =
                $"INSERT INTO ITPData " +
                $"({string.Join(",", columns)}) " +
                $"VALUES ({string.Join(",", parameters)})";

            using var command = connection.CreateCommand();

            command.CommandText = sql;

            for (int i = 0; i < fields.Length; i++)
            {
                command.Parameters.AddWithValue(
                    $"$p{i}",
                    fields[i] ?? "");
            }

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Rewrites every non-key column of the row matching the key pair. Parameter names keep the
        /// original column index: with headers 運行ID, レコードＩＤ, A the statement is SET [A] = $p2, and
        /// $p0 and $p1 are bound below without appearing in the SQL.
        /// </summary>
        private void UpdateRecord(
            SqliteConnection connection,
            string[] headers,
            string[] fields,
            string operationId,
            string recordId)
        {
            var setParts = new List<string>();

            for (int i = 0; i < headers.Length; i++)
            {
                // The key columns are left out of SET because they identify the row in the WHERE
                // clause.
                if (headers[i] == "運行ID" ||
                    headers[i] == "レコードＩＤ")
                {
                    continue;
                }

                setParts.Add(
                    $"{EscapeColumnName(headers[i])} = $p{i}");
            }

            string sql =
                $"UPDATE ITPData SET " +
                $"{string.Join(",", setParts)} " +
                $"WHERE [運行ID] = $operationId " +
                $"AND [レコードＩＤ] = $recordId";

            using var command = connection.CreateCommand();

            command.CommandText = sql;

            for (int i = 0; i < fields.Length; i++)
            {
                command.Parameters.AddWithValue(
                    $"$p{i}",
                    fields[i] ?? "");
            }

            command.Parameters.AddWithValue(
                "$operationId",
                operationId);

            command.Parameters.AddWithValue(
                "$recordId",
                recordId);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Loads the stored row for the key and compares each non-key column as text against the
        /// CSV field, returning true at the first difference. A stored NULL compares as an empty
        /// string, matching how inserts store null fields. Returns false when no row is found.
        /// </summary>
        private bool RecordHasChanges(
    SqliteConnection connection,
    string[] headers,
    string[] fields,
    string operationId,
    string recordId)
        {
            using var command = connection.CreateCommand();

            command.CommandText =
                "SELECT * FROM ITPData " +
                "WHERE [運行ID] = $operationId " +
                "AND [レコードＩＤ] = $recordId";

            command.Parameters.AddWithValue(
                "$operationId",
                operationId);

            command.Parameters.AddWithValue(
                "$recordId",
                recordId);

            using var reader = command.ExecuteReader();

            if (!reader.Read())
                return false;

            for (int i = 0; i < headers.Length; i++)
            {
                // 運行ID・レコードＩＤは比較不要
                if (headers[i] == "運行ID" ||
                    headers[i] == "レコードＩＤ")
                {
                    continue;
                }

                // Columns are looked up by header name, so the comparison does not depend on the
                // table's column order. A header missing from the table makes GetOrdinal throw.
                int ordinal =
                    reader.GetOrdinal(headers[i]);

                string dbValue =
                    reader.IsDBNull(ordinal)
                        ? ""
                        : Convert.ToString(
                            reader.GetValue(ordinal)) ?? "";

                string csvValue =
                    fields[i] ?? "";

                // 1項目でも違えば更新対象
                if (dbValue != csvValue)
                {
                    return true;
                }
            }

            // すべて同じなら変更なし
            return false;
        }

        /// <summary>
        /// Writes the current local time as a LastImportDate line and mirrors it on the label. Old
        /// LastImportDate lines are removed first and the new one is appended, so the file holds
        /// exactly one. Other lines such as LaunchCount are kept, and an [App] line is put at the
        /// top when absent.
        /// </summary>
        private void SaveLastImportDate()
        {
            DateTime now = DateTime.Now;

            // 既存の設定（起動回数など）を残す
            var lines = File.Exists(settingsPath)
                ? File.ReadAllLines(settingsPath, Encoding.UTF8)
                    .Where(line => !line.StartsWith("LastImportDate="))
                    .ToList()
                : new List<string>();

            if (!lines.Contains("[App]"))
                lines.Insert(0, "[App]");

            lines.Add($"LastImportDate={now:yyyy/MM/dd HH:mm}");

            // Unlike CheckTrialLimit, this write uses Encoding.UTF8, which emits a byte order
            // mark; File.ReadAllLines strips it again on read.
            File.WriteAllLines(
                settingsPath,
                lines,
                Encoding.UTF8);

            ImportDateText.Text =
                $"最終更新日時：{now:yyyy/MM/dd HH:mm}";
        }

        /// <summary>
        /// Fills the three summary labels from ITPData. Callers must make sure the table exists,
        /// since every query below assumes it.
        /// </summary>
        private void UpdateDatabaseInformation(
            SqliteConnection connection)
        {
            // 運行回数
            using (var command = connection.CreateCommand())
            {
                // Counts distinct IDs, so an operation with many records counts once.
                command.CommandText =
                    "SELECT COUNT(DISTINCT [運行ID]) FROM ITPData";

                object? result = command.ExecuteScalar();

                long operationCount =
                    result == null || result == DBNull.Value
                        ? 0L
                        : Convert.ToInt64(result);

                ImportCountText.Text =
                    $"登録運行数：{operationCount}運行";
            }

            // 最新運行ID
            using (var command = connection.CreateCommand())
            {
                // IDs are stored as TEXT, so they are cast to compare numerically: 100 then ranks
                // above 99, which a text comparison would not do. SQLite casts text without a
                // leading number to 0.
                command.CommandText =
                    "SELECT MAX(CAST([運行ID] AS INTEGER)) " +
                    "FROM ITPData";

                object? result = command.ExecuteScalar();

                // MAX over an empty table yields NULL, which is shown as a dash.
                if (result != null &&
                    result != DBNull.Value)
                {
                    ImportOperationIdText.Text =
                        $"最新の運行ID：{result}";
                }
                else
                {
                    ImportOperationIdText.Text =
                        "最新の運行ID：－";
                }
            }

            // 期間
            using (var command = connection.CreateCommand())
            {
                // MIN and MAX compare the stored text, not parsed times. Empty strings are
                // excluded so they cannot become the minimum.
                command.CommandText =
                    @"SELECT
                        MIN([到着時刻]),
                        MAX([到着時刻])
                      FROM ITPData
                      WHERE [到着時刻] IS NOT NULL
                        AND [到着時刻] <> ''";

                using var reader = command.ExecuteReader();

                if (reader.Read())
                {
                    string firstDate =
                        reader.IsDBNull(0)
                        ? ""
                        : reader.GetString(0);

                    string lastDate =
                        reader.IsDBNull(1)
                        ? ""
                        : reader.GetString(1);

                    // An aggregate query always returns one row, so an empty table shows up as
                    // NULLs and falls through to the dash text.
                    if (!string.IsNullOrWhiteSpace(firstDate) &&
                        !string.IsNullOrWhiteSpace(lastDate))
                    {
                        // Keeps the text before the first space of each value, dropping a time
                        // part if one follows.
                        ImportPeriodText.Text =
                            "期間：" +
                            firstDate.Split(' ')[0] +
                            " ～ " +
                            lastDate.Split(' ')[0];
                    }
                    else
                    {
                        ImportPeriodText.Text =
                            "期間：－ ～ －";
                    }
                }
            }
        }

        /// <summary>
        /// Wraps a name in square brackets for SQLite and doubles any closing bracket inside it, so
        /// a header a]b becomes [a]]b]. The header text then cannot end the identifier early.
        /// </summary>
        private string EscapeColumnName(string columnName)
        {
            return "[" + columnName.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Opens the search window modally, and only once the database file exists.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(dbPath))
            {
                MessageBox.Show(
                    "データベースファイルが見つかりません。\nパス: " + dbPath,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            var searchWindow = new SearchWindow
            {
                Owner = this
            };

            searchWindow.ShowDialog();
        }
    }
}

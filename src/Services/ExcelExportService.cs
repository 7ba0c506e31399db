/*
 * Builds an xlsx report from collected device data. Export first loads everything per device from
 * the two repositories: the latest hardware summary, the assets, the latest software/CVE matches
 * and the CVE rows for each match. It then writes a summary sheet, a device list sheet and one
 * detail sheet per device, and saves. The sheet builders are static and read only the preloaded
 * DeviceData records. A shared set of used sheet names keeps device sheet names unique and
 * distinct from the two fixed sheets. String values taken from the data are passed through SafeStr
 * before being written to cells.
 */
using ClosedXML.Excel;
using AssetCollector.Models;
using AssetCollector.ViewModels;

namespace AssetCollector.Services;

/// <summary>
/// 集計データ（管理用 SQLite）を Excel に出力するサービス。
/// 全体サマリ / 保有PC一覧 / デバイス別詳細 の 3 層構成。
/// </summary>
internal sealed class ExcelExportService
{
    /// <summary>
    /// Passed to GetCvesForCpe as the per-match limit on how many CVE detail rows are loaded.
    /// </summary>
    private const int MaxCveRowsPerSoftware = 200;
    /// <summary>
    /// 1-based column index (G) of the CVE description in the detail sheet. It is used both to
    /// write the cell and to clamp the column width after auto-fit.
    /// </summary>
    private const int DescriptionColumnIndex = 7;
    /// <summary>
    /// Width cap for the description column; without it, AdjustToContents would widen the column to
    /// fit the longest description.
    /// </summary>
    private const int MaxDescriptionColumnWidth = 60;

    // ヘッダー配色
    private static readonly XLColor HeaderBg    = XLColor.FromHtml("#2563EB");
    private static readonly XLColor HeaderFg    = XLColor.White;
    private static readonly XLColor SectionBg   = XLColor.FromHtml("#DBEAFE");
    private static readonly XLColor SectionFg   = XLColor.FromHtml("#1E40AF");
    private static readonly XLColor AltRowBg    = XLColor.FromHtml("#F8FAFC");
    private static readonly XLColor CriticalBg  = XLColor.FromHtml("#FEF2F2");
    private static readonly XLColor HighBg      = XLColor.FromHtml("#FFF7ED");
    private static readonly XLColor MediumBg    = XLColor.FromHtml("#FFFBEB");

    /// <summary>
    /// Cves pairs each CVE row with the software name of the match that produced it, because
    /// CveMatchDetailRow is shown under that software name in the detail sheet.
    /// </summary>
    private sealed record DeviceData(DeviceEntry Device, HardwareSummary Hardware, IReadOnlyList<AssetRecord> Assets, IReadOnlyList<SoftwareCveMatchRow> Matches, IReadOnlyList<(string SoftwareName, CveMatchDetailRow Cve)> Cves);

    private readonly AssetRepository _assetRepo;
    private readonly SoftwareCveMatchRepository _cveRepo;

    public ExcelExportService(AssetRepository assetRepo, SoftwareCveMatchRepository cveRepo)
    {
        _assetRepo = assetRepo;
        _cveRepo = cveRepo;
    }

    /// <summary>全デバイスを指定パスに xlsx として出力する。</summary>
    public void Export(string filePath, IReadOnlyList<DeviceEntry> devices)
    {
        // Captured once, so the summary shows a single export time. It is local time, unlike the
        // UTC last-seen columns.
        DateTime exportedAt = DateTime.Now;

        // All repository reads happen here, before the workbook exists: per device, one match
        // query, one GetCvesForCpe per match, a hardware query and an asset query. ToList forces
        // these queries now instead of deferring them into sheet writing.
        List<DeviceData> dataList = devices.Select(d =>
        {
            IReadOnlyList<SoftwareCveMatchRow> matches = _cveRepo.GetLatestMatchesForDevice(d.DeviceId);
            // Flattens the per-match CVE lists in match order. For example, matches returning 3
            // and 5 CVEs give 8 pairs, the first 3 tagged with the first match's software name.
            List<(string SoftwareName, CveMatchDetailRow Cve)> cves = matches.SelectMany(m => _cveRepo.GetCvesForCpe(m.Cpe23Uri, m.SoftwareVersion, MaxCveRowsPerSoftware, m.SoftwareName).Select(c => (SoftwareName: m.SoftwareName, Cve: c))).ToList();
            return new DeviceData(
                d,
                _assetRepo.GetLatestHardwareSummaryForDevice(d.DeviceId),
                _assetRepo.GetAssetsForDevice(d.DeviceId),
                matches,
                cves);
        }).ToList();

        using XLWorkbook wb = new XLWorkbook();
        // Compares case-insensitively, as Excel does for sheet names. It is seeded with the two
        // fixed sheet names, so a device labelled "全体サマリ" gets "全体サマリ (2)".
        HashSet<string> usedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "全体サマリ", "保有PC一覧" };

        // Sheets appear in call order: summary, device list, then one sheet per device in input
        // order.
        BuildSummarySheet(wb, dataList, exportedAt);
        BuildDeviceListSheet(wb, dataList);

        foreach (DeviceData data in dataList)
        {
            BuildDeviceSheet(wb, data, usedSheetNames);
        }

        // Nothing is saved until every sheet is built, so an exception in any builder means no
        // file is written.
        wb.SaveAs(filePath);
    }

    // ------------------------------------------------------------------
    // 全体サマリ
    // ------------------------------------------------------------------
    private static void BuildSummarySheet(XLWorkbook wb, IReadOnlyList<DeviceData> dataList, DateTime exportedAt)
    {
        IXLWorksheet ws = wb.Worksheets.Add("全体サマリ");

        ws.Cell("A1").Value = "IT資産管理ツール エクスポートレポート";
        ws.Cell("A1").Style.Font.Bold = true;
        ws.Cell("A1").Style.Font.FontSize = 14;

        ws.Cell("A2").Value = $"集計日時: {exportedAt:yyyy/MM/dd HH:mm:ss}";
        ws.Cell("A3").Value = $"デバイス総数: {dataList.Count} 台";

        // Title, export time and device count fill rows 1–3, row 4 stays blank, headers go in row
        // 5, and data starts at row 6.
        int row = 5;
        string[] headers = ["ホスト名", "表示名", "場所", "シリアル番号", "マシンGUID", "最終確認 (UTC)", "資産件数", "CVEマッチ数"];
        WriteHeaderRow(ws, row, headers);
        row++;

        int totalCve = 0;
        foreach ((DeviceEntry device, _, IReadOnlyList<AssetRecord> assets, IReadOnlyList<SoftwareCveMatchRow> matches, _) in dataList)
        {
            // Sums CveCount over the device's matches rather than counting loaded CVE rows. It
            // therefore need not equal the number of rows in that device's CVE detail section,
            // which is capped per match.
            int cveCount = matches.Sum(m => m.CveCount);
            totalCve += cveCount;

            ws.Cell(row, 1).Value = SafeStr(device.Hostname);
            ws.Cell(row, 2).Value = SafeStr(device.DisplayName);
            ws.Cell(row, 3).Value = SafeStr(device.Location);
            ws.Cell(row, 4).Value = SafeStr(device.SerialNumber);
            ws.Cell(row, 5).Value = SafeStr(device.MachineGuid);
            ws.Cell(row, 6).Value = device.LastSeenUtc;
            ws.Cell(row, 7).Value = assets.Count;
            ws.Cell(row, 8).Value = cveCount;

            // Shading follows absolute sheet row numbers, so with data starting at row 6 the first
            // device row is shaded.
            if (row % 2 == 0)
            {
                ws.Row(row).Style.Fill.BackgroundColor = AltRowBg;
            }

            row++;
        }

        // 合計行
        ws.Cell(row, 1).Value = "合計";
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 8).Value = totalCve;
        ws.Cell(row, 8).Style.Font.Bold = true;

        ws.Columns().AdjustToContents();
        // Freezing five rows keeps the title block and the header row in view while scrolling.
        ws.SheetView.FreezeRows(5);
    }

    // ------------------------------------------------------------------
    // 保有PC一覧（管理用 SQLite の devices テーブルの 1 行 = 1 デバイス + 最新スナップショット型番情報）
    // ------------------------------------------------------------------
    private static void BuildDeviceListSheet(XLWorkbook wb, IReadOnlyList<DeviceData> dataList)
    {
        IXLWorksheet ws = wb.Worksheets.Add("保有PC一覧");

        int row = 1;
        string[] headers = ["管理No.", "種別", "メーカー", "型番", "モデル", "シリアルナンバー", "ホスト名", "場所", "最終確認 (UTC)"];
        WriteHeaderRow(ws, row, headers);
        row++;

        foreach ((DeviceEntry device, HardwareSummary hardware, _, _, _) in dataList)
        {
            // Example: "0123456789abcdef0123456789abcdef" is shown as
            // "01234567-89AB-CDEF-0123-456789ABCDEF".
            ws.Cell(row, 1).Value = SafeStr(FormatDeviceId(device.DeviceId));
            ws.Cell(row, 2).Value = SafeStr(hardware.DeviceType);
            ws.Cell(row, 3).Value = SafeStr(hardware.Manufacturer);
            ws.Cell(row, 4).Value = SafeStr(hardware.ModelNumber);
            ws.Cell(row, 5).Value = SafeStr(hardware.ModelName);
            ws.Cell(row, 6).Value = SafeStr(device.SerialNumber);
            ws.Cell(row, 7).Value = SafeStr(device.DisplayLabel);
            ws.Cell(row, 8).Value = SafeStr(device.Location);
            ws.Cell(row, 9).Value = device.LastSeenUtc;

            if (row % 2 == 0)
            {
                ws.Row(row).Style.Fill.BackgroundColor = AltRowBg;
            }

            row++;
        }

        ws.Columns().AdjustToContents();
        ws.SheetView.FreezeRows(1);
    }

    /// <summary>32 桁の GUID 文字列はハイフン区切りの大文字表記に整形し、それ以外はそのまま返す。</summary>
    private static string FormatDeviceId(string deviceId)
    {
        // The "N" format accepts only 32 hex digits with no hyphens. A hyphenated GUID, or any
        // other text, falls through and is returned unchanged.
        if (Guid.TryParseExact(deviceId, "N", out Guid guid))
        {
            return guid.ToString("D").ToUpperInvariant();
        }

        return deviceId;
    }

    // ------------------------------------------------------------------
    // デバイス別詳細シート
    // ------------------------------------------------------------------
    private static void BuildDeviceSheet(XLWorkbook wb, DeviceData data, HashSet<string> usedSheetNames)
    {
        string raw = data.Device.DisplayLabel;
        // Sanitizing comes first so forbidden characters and the 31-character limit are handled.
        // GetUniqueSheetName may then shorten the name again to make room for a numeric suffix.
        string sheetName = GetUniqueSheetName(SanitizeSheetName(raw), usedSheetNames);
        IXLWorksheet ws = wb.Worksheets.Add(sheetName);

        (DeviceEntry device, HardwareSummary hardware, IReadOnlyList<AssetRecord> assets, IReadOnlyList<SoftwareCveMatchRow> matches, IReadOnlyList<(string SoftwareName, CveMatchDetailRow Cve)> cves) = data;

        // Sections are stacked vertically, each as a title row, a header row and data rows, with
        // one blank row between sections. row always holds the next free row.
        int row = 1;

        // --- PC基本情報 ---
        row = WriteSectionTitle(ws, row, "PC基本情報");
        WriteHeaderRow(ws, row, ["項目", "値"]);
        row++;
        row = WriteInfoRow(ws, row, "ホスト名", SafeStr(device.Hostname));
        row = WriteInfoRow(ws, row, "表示名", SafeStr(device.DisplayName));
        row = WriteInfoRow(ws, row, "場所", SafeStr(device.Location));
        row = WriteInfoRow(ws, row, "シリアル番号", SafeStr(device.SerialNumber));
        row = WriteInfoRow(ws, row, "マシンGUID", SafeStr(device.MachineGuid));
        row = WriteInfoRow(ws, row, "最終確認 (UTC)", device.LastSeenUtc);
        row++;

        // --- 資産一覧 ---
        row = WriteSectionTitle(ws, row, $"資産一覧 ({assets.Count} 件)");
        WriteHeaderRow(ws, row, ["カテゴリ", "名前", "値"]);
        row++;
        foreach (AssetRecord asset in assets)
        {
            ws.Cell(row, 1).Value = SafeStr(asset.Category);
            ws.Cell(row, 2).Value = SafeStr(asset.Name);
            ws.Cell(row, 3).Value = SafeStr(asset.Value);

            // Shading uses absolute row numbers, so which rows of a section are shaded depends on
            // where the section starts.
            if (row % 2 == 0)
            {
                ws.Row(row).Style.Fill.BackgroundColor = AltRowBg;
            }

            row++;
        }

        row++;

        // --- ソフトウェア / CVE マッチ ---
        row = WriteSectionTitle(ws, row, $"ソフトウェア / CVE マッチ ({matches.Count} 件)");
        WriteHeaderRow(ws, row, ["ソフトウェア", "バージョン", "発行者", "マッチCPE", "CVE数"]);
        row++;
        foreach (SoftwareCveMatchRow match in matches)
        {
            ws.Cell(row, 1).Value = SafeStr(match.SoftwareName);
            ws.Cell(row, 2).Value = SafeStr(match.SoftwareVersion);
            ws.Cell(row, 3).Value = SafeStr(match.Publisher);
            ws.Cell(row, 4).Value = SafeStr(match.Cpe23Uri);
            ws.Cell(row, 5).Value = match.CveCount;

            if (row % 2 == 0)
            {
                ws.Row(row).Style.Fill.BackgroundColor = AltRowBg;
            }

            row++;
        }

        row++;

        // --- CVE 詳細 ---
        row = WriteSectionTitle(ws, row, $"CVE 詳細 ({cves.Count} 件)");
        WriteHeaderRow(ws, row, ["ソフトウェア", "CVE ID", "深刻度", "スコア", "公開日 (UTC)", "NVD URL", "説明"]);
        row++;
        foreach ((string softwareName, CveMatchDetailRow cve) in cves)
        {
            ws.Cell(row, 1).Value = SafeStr(softwareName);
            ws.Cell(row, 2).Value = SafeStr(cve.CveId);
            ws.Cell(row, 3).Value = SafeStr(cve.Severity);
            ws.Cell(row, 4).Value = cve.Score;
            ws.Cell(row, 5).Value = cve.PublishedUtc;
            ws.Cell(row, 6).Value = SafeStr(cve.NvdUrl);
            ws.Cell(row, DescriptionColumnIndex).Value = SafeStr(cve.Description);

            // ToUpperInvariant makes the severity match case-insensitive, and a null severity
            // falls to the default arm. Critical, high and medium colours override the alternating
            // shade; other severities get the alternating shade on even rows only.
            XLColor bg = cve.Severity?.ToUpperInvariant() switch
            {
                "CRITICAL" => CriticalBg,
                "HIGH" => HighBg,
                "MEDIUM" => MediumBg,
                _ => row % 2 == 0 ? AltRowBg : XLColor.NoColor
            };

            // Rows resolved to NoColor get no fill at all.
            if (bg != XLColor.NoColor)
            {
                ws.Row(row).Style.Fill.BackgroundColor = bg;
            }

            row++;
        }

        // 列幅を自動調整する
        ws.Columns().AdjustToContents();

        // 説明列（G 列）は最大 60 文字幅に抑える
        if (ws.Column(DescriptionColumnIndex).Width > MaxDescriptionColumnWidth)
        {
            ws.Column(DescriptionColumnIndex).Width = MaxDescriptionColumnWidth;
        }

        // Only row 1, the PC基本情報 title, is frozen; the later section headers scroll away.
        ws.SheetView.FreezeRows(1);
    }

    // ------------------------------------------------------------------
    // ユーティリティ
    // ------------------------------------------------------------------

    private static void WriteHeaderRow(IXLWorksheet ws, int row, IEnumerable<string> headers)
    {
        int col = 1;
        foreach (string h in headers)
        {
            // Post-increment places the first header in column A and each further header one
            // column to the right.
            IXLCell cell = ws.Cell(row, col++);
            cell.Value = h;
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = HeaderFg;
            cell.Style.Fill.BackgroundColor = HeaderBg;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        }
    }

    /// <summary>
    /// Returns the next free row so callers can chain section writes.
    /// </summary>
    private static int WriteSectionTitle(IXLWorksheet ws, int row, string title)
    {
        IXLCell cell = ws.Cell(row, 1);
        cell.Value = title;
        cell.Style.Font.Bold = true;
        cell.Style.Font.FontColor = SectionFg;
        cell.Style.Fill.BackgroundColor = SectionBg;
        return row + 1;
    }

    /// <summary>
    /// Returns the next free row, matching WriteSectionTitle, so info rows chain.
    /// </summary>
    private static int WriteInfoRow(IXLWorksheet ws, int row, string label, string value)
    {
        ws.Cell(row, 1).Value = label;
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 2).Value = value;
        return row + 1;
    }

    private static string SafeStr(string? value)
    {
        // CSV/Excel インジェクション防止: 数式文字から始まるセルをプレフィックス
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Null and empty input become "" above. Otherwise only the first character is checked:
        // "=SUM(A1)" becomes "'=SUM(A1)", and "-5" is prefixed the same way.
        char first = value[0];
        if (first is '=' or '+' or '-' or '@')
        {
            return "'" + value;
        }

        return value;
    }

    internal static string SanitizeSheetName(string? name)
    {
        // Null, empty or whitespace-only labels become "Unknown" before replacement.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Unknown";
        }

        // Excel シート名に使用不可の文字を _ に置換
        foreach (char c in new[] { ':', '/', '\\', '?', '*', '[', ']', '\'' })
        {
            // Example: "PC/01:A" becomes "PC_01_A"; the apostrophe is replaced too.
            name = name.Replace(c, '_');
        }

        // 31 文字以内に収める
        return name.Length > 31 ? name[..31] : name;
    }

    internal static string GetUniqueSheetName(string name, HashSet<string> usedNames)
    {
        // HashSet.Add returns false for an existing name, so checking and reserving happen in one
        // step.
        if (usedNames.Add(name))
        {
            return name;
        }

        int suffix = 2;
        while (true)
        {
            // Candidates are tried as " (2)", " (3)" and so on until one is unused.
            string suffixText = $" ({suffix})";
            // The base is recomputed from the original name on each try. A 31-character name with
            // " (2)" is cut to 27 characters, giving a 31-character candidate; " (10)" cuts one
            // more. Math.Max keeps the slice length at zero or more.
            string baseName = name.Length + suffixText.Length > 31 ? name[..Math.Max(0, 31 - suffixText.Length)] : name;
            string candidate = baseName + suffixText;
            if (usedNames.Add(candidate))
            {
                return candidate;
            }

            suffix++;
        }
    }
}

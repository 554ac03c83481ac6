/*
 * Builds a file name and writes an .xlsx workbook that lists violations, one row per violation,
 * using NPOI. The name comes from the distinct region and object codes of the listed violations
 * plus the current local time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace melrilor20xx.Violations.Services
{
    public static class ExportViolationService
    {
        /// <summary>
        /// Zero-padded parts joined by underscores; for example, a time of 9:05:03 ends in
        /// "_09_05_03".
        /// </summary>
        public static string FileNameFromDateTime(DateTime timestamp)
        {
            return timestamp.Year.ToString("D4") + "_" +
                   timestamp.Month.ToString("D2") + "_" +
                   timestamp.Day.ToString("D2") + "_" +
                   timestamp.Hour.ToString("D2") + "_" +
                   timestamp.Minute.ToString("D2") + "_" +
                   timestamp.Second.ToString("D2");
        }

        /// <summary>
        /// Violations missing a region or object id are left out. Each code is the region padded to
        /// two digits plus the object padded to four, so region "7" with object "12" gives
        /// "070012". Duplicates are dropped in first-seen order. With no codes the name is just the
        /// prefix and the time.
        /// </summary>
        public static string GetExportFileName(IReadOnlyList<Model.ViolationData> violationDataList)
        {
            return (
                       violationDataList
                       .Where(violation => !string.IsNullOrEmpty(violation.RegionId) && !string.IsNullOrEmpty(violation.ObjectId))
                       .Select(violation => violation.RegionId.PadLeft(2, '0') + violation.ObjectId.PadLeft(4, '0'))
                       .Distinct()
                       .Aggregate("cctv_markers_", (current, objectId) => current + objectId + "_")
                   ) + FileNameFromDateTime(DateTime.Now) + ".xlsx";
        }

        /// <summary>
        /// Errors are logged and thrown on, so the caller can tell the user the file was not written.
        /// </summary>
        public static void ExportViolationsToFile(IReadOnlyList<Model.ViolationData> violationDataList, string targetFileName)
        {
            System.IO.FileStream xlFileStream = null;

            try
            {
                var xlWorkbook = new NPOI.XSSF.UserModel.XSSFWorkbook();
                var activeSheet = xlWorkbook.CreateSheet("Нарушения");

                // Row 0 holds the eight column headers, and every data row writes the same number
                // of cells in the same order.
                var headerRow = activeSheet.CreateRow(0);
                var headers = new[] {"Дата и время", "Тип", "Регион", "Объект", "Аудитория и камера", "Место установки", "IP адрес", "Описание"};
                int i = 0;
                foreach (string header in headers)
                {
                    headerRow.CreateCell(i, NPOI.SS.UserModel.CellType.String).SetCellValue(header);
                    i++;
                }

                int rowNum = 1;
                foreach (var violation in violationDataList)
                {
                    var xlRow = (NPOI.XSSF.UserModel.XSSFRow)activeSheet.CreateRow(rowNum++);
                    var cells = new[]
                    {
                        violation.TimestampText,
                        Model.ViolationData.DecodeReason(violation.Reason),
                        violation.RegionName,
                        violation.ObjectText,
                        violation.PlaceName,
                        "",
                        "",
                        violation.ViolationText,
                    };
                    var c = 0;
                    foreach (var str in cells)
                    {
                        xlRow.CreateCell(c, NPOI.SS.UserModel.CellType.String).SetCellValue(str);
                        c++;
                    }
                }

                // Column widths are sized only after all rows exist, so they fit the data as well
                // as the headers.
                for (int l = 0; l < headers.Length; l++)
                {
                    activeSheet.AutoSizeColumn(l);
                }

                // The filter covers the header and all data rows. For example, 3 violations end
                // with rowNum 4, so rows 0–3 and columns 0–7 are covered; an empty list covers
                // only the header.
                activeSheet.SetAutoFilter(new NPOI.SS.Util.CellRangeAddress(0, Math.Max(rowNum - 1, 0), 0, headers.Length - 1));

                // FileMode.Create replaces an existing file of the same name.
                xlFileStream = new System.IO.FileStream(targetFileName, System.IO.FileMode.Create);
                xlWorkbook.Write(xlFileStream);
            }
            catch (Exception ex)
            {
                LoggerLib.LoggerCorewrap._LogDebug("Ошибка при создании файла excel: {0}", ex.Message);
                throw;
            }
            finally
            {
                // The stream is closed on both success and failure.
                xlFileStream?.Close();
            }
        }
    }
}

/*
 * Fills an Excel workbook, copied from a template, with text and prepares database values for it.
 * XlsxHelper writes the template to the output path, opens the copy for editing, finds the first
 * worksheet and puts strings into cells, creating any missing row or cell in sorted position. Its
 * Format methods turn raw values into date, time or text strings, using a non-breaking space when
 * a value is empty. DataRowHelper reads one field through a query, trims names and strings, and
 * drops characters XML forbids while escaping markup characters. The opened document is left to
 * the caller to save and dispose.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Linq;
using System.Data;
using System.IO;
using eeszt;


namespace lorrotro
{
    public static class XlsxHelper
    {
        // Constant for non-breaking space used in Excel cells
        private const string NBSP = "\u00A0";
        
        /// <summary>
        /// Overwrites any existing file at outputPath, so the template itself is never edited, then
        /// opens the copy editable.
        /// </summary>
        public static SpreadsheetDocument OpenTemplate(string templatePath, string outputPath)
        {
            File.Copy(templatePath, outputPath, true);
            return SpreadsheetDocument.Open(outputPath, true);
        }
        
        /// <summary>
        /// Same as OpenTemplate but takes the template as bytes, e.g. from an embedded resource; an
        /// existing output file is replaced.
        /// </summary>
        public static SpreadsheetDocument OpenTemplateFromBytes(byte[] templateBytes, string outputPath)
        {
            File.WriteAllBytes(outputPath, templateBytes);
            return SpreadsheetDocument.Open(outputPath, true);
        }
        
        /// <summary>
        /// Writes value as a string typed cell (t="str"), so the text sits in the cell's own value
        /// element and no shared string entry is added. An existing cell is reused and its text
        /// replaced.
        /// </summary>
        public static void SetCellValue(WorksheetPart worksheetPart, string columnName, uint rowIndex, string value)
        {
            var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
            string cellReference = columnName + rowIndex.ToString();
            // Rows must stay in ascending RowIndex order, so a new row goes before the first row
            // with a higher index, or at the end.
            var row = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex == rowIndex);
            if (row == null)
            {
                row = new Row() { RowIndex = rowIndex };
                var followingRow = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex > rowIndex);
                if (followingRow != null)
                    sheetData.InsertBefore(row, followingRow);
                else
                    sheetData.Append(row);
            }
            // Cells are matched by their full reference, e.g. "C7", so a second call for the same
            // column and row overwrites rather than duplicates.
            var cell = row.Elements<Cell>().FirstOrDefault(c => c.CellReference.Value == cellReference);
            if (cell == null)
            {
                cell = new Cell();
                cell.CellReference = cellReference;
                // Columns order by length first, so AA comes after Z.
                var refCell = row.Elements<Cell>().FirstOrDefault(c => c.CellReference.Value.Length > cellReference.Length || (c.CellReference.Value.Length == cellReference.Length && string.Compare(c.CellReference.Value, cellReference, StringComparison.OrdinalIgnoreCase) > 0));
                if (refCell != null)
                    row.InsertBefore(cell, refCell);
                else
                    row.Append(cell);
            }
            // A null value becomes an empty string, giving an empty cell rather than an exception.
            cell.CellValue = new CellValue(value ?? string.Empty);
            cell.DataType = new EnumValue<CellValues>(CellValues.String);
        }

        /// <summary>
        /// Shares the row and cell placement of SetCellValue; only the way the text is stored
        /// differs.
        /// </summary>
        public static void SetCellValueInline(WorksheetPart worksheetPart, string columnName, uint rowIndex, string value)
        {
            // Ez a metódus InlineString-ként írja be a cellákat. Az InlineString közvetlenül a cellában tárolja a szöveget,
            // így Excel nem igényli a sharedStrings.xml frissítését.
            var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
            string cellReference = columnName + rowIndex.ToString();
            var row = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex == rowIndex);
            if (row == null)
            {
                row = new Row() { RowIndex = rowIndex };
                var followingRow = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex > rowIndex);
                if (followingRow != null)
                    sheetData.InsertBefore(row, followingRow);
                else
                    sheetData.Append(row);
            }
            var cell = row.Elements<Cell>().FirstOrDefault(c => c.CellReference.Value == cellReference);
            if (cell == null)
            {
                cell = new Cell();
                cell.CellReference = cellReference;
                // Columns order by length first, so AA comes after Z.
                var refCell = row.Elements<Cell>().FirstOrDefault(c => c.CellReference.Value.Length > cellReference.Length || (c.CellReference.Value.Length == cellReference.Length && string.Compare(c.CellReference.Value, cellReference, StringComparison.OrdinalIgnoreCase) > 0));
                if (refCell != null)
                    row.InsertBefore(cell, refCell);
                else
                    row.Append(cell);
            }
            // Használjuk az InlineString típust, ami közvetlenül a cellában tárolja a szöveget
            cell.DataType = CellValues.InlineString;
            cell.InlineString = new InlineString(new DocumentFormat.OpenXml.Spreadsheet.Text(value ?? string.Empty));
            // Clearing CellValue leaves only the inline string element, so a value from an earlier
            // write cannot remain beside it.
            cell.CellValue = null;
        }
        
        /// <summary>
        /// Takes the first Sheet element in the workbook's sheet list and resolves its relationship
        /// id to the worksheet part.
        /// </summary>
        public static WorksheetPart GetFirstWorksheetPart(SpreadsheetDocument document)
        {
            var workbookPart = document.WorkbookPart;
            var sheet = workbookPart.Workbook.Sheets.GetFirstChild<Sheet>();
            return (WorksheetPart)workbookPart.GetPartById(sheet.Id);
        }
        
        /// <summary>
        /// Formázza a dátumot yyyy.MM.dd formátumba, vagy NBSP-t ad vissza ha null
        /// </summary>
        public static string FormatDate(object value)
        {
            // NBSP instead of an empty string lets the cell still hold visible content when the
            // value is missing.
            if (value == null || value == DBNull.Value)
                return NBSP;
            
            // TryParse below uses the current culture, so the same text can parse differently on
            // other machines.
            if (value is DateTime dt)
                return dt.ToString("yyyy.MM.dd");
                
            // Próbáljuk parse-olni ha string
            if (DateTime.TryParse(value.ToString(), out DateTime parsedDate))
                return parsedDate.ToString("yyyy.MM.dd");
                
            // Text that is not a date is returned unchanged rather than rejected.
            return value.ToString();
        }
        
        /// <summary>
        /// Formázza az időt hh:mm formátumba, vagy NBSP-t ad vissza ha null
        /// </summary>
        public static string FormatTime(object value)
        {
            if (value == null || value == DBNull.Value)
                return NBSP;
            
            // For a TimeSpan, hh is the hours part only, so a span of 1 day 2 hours 30 minutes
            // gives "02:30".
            if (value is TimeSpan ts)
                return ts.ToString("hh\\:mm");
                
            if (value is DateTime dt)
                return dt.ToString("HH:mm");
                
            // Próbáljuk parse-olni ha string
            string str = value.ToString();
            // TimeSpan parsing is tried first, so "14:30" is read as a time of day; text that also
            // carries a date part fails here and falls to the DateTime attempt.
            if (TimeSpan.TryParse(str, out TimeSpan parsedTime))
                return parsedTime.ToString("hh\\:mm");
                
            if (DateTime.TryParse(str, out DateTime parsedDateTime))
                return parsedDateTime.ToString("HH:mm");
                
            return str;
        }
        
        /// <summary>
        /// Egyszerű string érték beírása, vagy NBSP üres érték esetén
        /// </summary>
        public static string FormatString(object value)
        {
            if (value == null || value == DBNull.Value)
                return NBSP;
                
            string str = value.ToString();
            // An empty string is treated like null, so every blank result becomes NBSP.
            return string.IsNullOrEmpty(str) ? NBSP : str;
        }
    }
    
    public static class DataRowHelper
    {
        /// <summary>
        /// Builds the query from the given names, wrapping keyValue in double quotes after escaping
        /// backslashes and quotes inside it, and returns the valueField of the first matching row
        /// as text. When no row matches, "_" is returned instead of an empty string.
        /// </summary>
        public static string getValue(string keyField, string keyValue, string valueField, string connection, string table, myConn mc)
        {
            try
            {
                String query;
                getMyData gD;
                DataRow row;
                String result;

                string escapedKeyValue = (keyValue ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
                query = "SELECT "+valueField+" FROM "+table+" WHERE "+keyField+" = \"" + escapedKeyValue + "\"";
                gD = new getMyData(query, mc.mc);
                if (gD.dt.Rows.Count < 1) { return "_"; }
                row = gD.dt.Rows[0];
                // The column is read by valueField, so valueField must be a single column name as
                // it appears in the result set.
                result = row[valueField].ToString();

                return result;
            }
            catch (Exception ex)
            {
                // Any failure from the query is passed on to the caller; nothing is swallowed
                // here.
                throw ex;
            }
        }

        /// <summary>
        /// Removes '#', turns '-' into '_', then drops every character that is not an ASCII letter,
        /// digit, '$' or '_'. For example "Ár-#1" becomes "r_1".
        /// </summary>
        public static string fieldNameNormalize(string str)
        {
            string allowed = "0123456789" + "abcdefghijklmnopqrstuvwzxy" + "ABCDEFGHIJKLMNOPQRSTUVWZXY" + "$_";
            str = str.Replace("#", "");
            str = str.Replace("-", "_");
            // The loop walks the string as it was before the loop, so reassigning str inside it
            // does not disturb the iteration.
            foreach (char ch in str)
            {
                if (!allowed.Contains(ch))
                {
                    str = str.Replace(ch.ToString(), "");
                }
            }
            return str;
        }

        /// <summary>
        /// Backslash-escapes double and single quotes, e.g. O'Neil becomes O\'Neil.
        /// </summary>
        public static string strNormalize(string str)
        {
            return str.Replace("\"", "\\\"").Replace("'", "\\'");
        }

        // Xml-hez megfelelo karaktersorokra hozza a str-t
        public static string sanitizeForXml(string str)
        {
            // Null is passed through and surrounding whitespace is trimmed before filtering.
            if (str == null) return null;
            string t = str.Trim();
            
            if (t.Length == 0) return t;
            var sb = new System.Text.StringBuilder(t.Length);
            for (int i = 0; i < t.Length; i++)
            {
                // Characters outside the ranges XML 1.0 allows, such as control characters or an
                // unpaired surrogate, are left out.
                char c = t[i];
                // Both halves of a surrogate pair (a character beyond U+FFFF) are kept.
                bool isValid =
                    c == 0x9 ||
                    c == 0xA ||
                    c == 0xD ||
                    (c >= 0x20 && c <= 0xD7FF) ||
                    (c >= 0xE000 && c <= 0xFFFD) ||
                    char.IsSurrogatePair(t, i) || (i > 0 && char.IsSurrogatePair(t, i - 1));
                if (isValid)
                    sb.Append(c);
            }
            t = sb.ToString();    
            // '&' is replaced first; doing it later would turn the '&' of the entities added
            // afterwards into "&amp;".
            return t
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }

        /// <summary>
        /// Only string columns with a non-null value are touched, and a column is written back only
        /// when sanitizing changed it, which spares the row unneeded changes.
        /// </summary>
        public static void trimDataRowStrings(DataRow row)
        {
            if (row == null || row.Table == null)
                return;

            foreach (DataColumn column in row.Table.Columns)
            {
                if (column.DataType != typeof(string))
                    continue;

                if (row.IsNull(column))
                    continue;

                string value = row[column] as string;

                if (value == null)
                    continue;

                string sanitized = sanitizeForXml(value);

                if (value != sanitized)
                    row[column] = sanitized;
            }
        }


    }
}

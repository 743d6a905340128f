/*
 * Reads a pipe catalogue out of one drawing item's data cells into a shared static list, and
 * copies chosen values onto another item's data cells. Load finds the first item whose Data[1] is
 * "piss01", clears PipeTotalDataEntries and refills it from comma-separated cells 1001 to 5000.
 * ApplyPipeCatalogDataToItem and ClearPipeCatalogDataToItem write or blank the same four slots:
 * 12, 122, 123 and 361.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using OBLELIX.Models;

namespace OBLELIX.Utils
{
    public static class PipeCatalogHelper
    {
        /// <summary>
        /// A single list instance shared program-wide. Load empties and refills it in place, so
        /// references held elsewhere see the new contents.
        /// </summary>
        public static List<PipeTotalDataEntry> PipeTotalDataEntries { get; } = new();

        public static bool Load(List<DrawingItem> allItems, bool showMessage = false, bool ignoreSingleQuotes = false)
        {
            // The Data.Count > 1 test guards the Data[1] read.
            var mSheet = allItems.FirstOrDefault(x => x.Data.Count > 1 && x.Data[1] == "piss01");

            if (mSheet == null)
            {
                if (showMessage)
                    MessageBox.Show("Unable to find the 'piss01' shape.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                // On this failure path the list keeps whatever an earlier Load put in it.
                return false;
            }

            PipeTotalDataEntries.Clear();

            // Scanning stops at the end of the item's data, so an item with 1001 or fewer cells
            // yields an empty list but still returns true.
            for (int j = 1001; j <= 5000; j++)
            {
                if (j >= mSheet.Data.Count)
                    break;

                string cell = mSheet.Data[j];

                if (string.IsNullOrWhiteSpace(cell))
                    continue;

                // Cells pasted from a spreadsheet may carry text-marking single quotes.
                if (ignoreSingleQuotes)
                    cell = cell.Replace("'", "");

                // Cells with fewer than four comma-separated parts are skipped, and parts after
                // the fourth are ignored.
                var parts = cell.Split(',');
                if (parts.Length >= 4)
                {
                    PipeTotalDataEntries.Add(new PipeTotalDataEntry
                    {
                        Class = parts[0].Trim(),
                        Size = parts[1].Trim(),
                        Schedule = parts[2].Trim(),
                        Roughness = parts[3].Trim()
                    });
                }
            }

            return true;
        }

        /// <summary>
        /// Data must accept indexes up to 361. Example: an inside diameter of 2.067 stores 0.16536
        /// in slot 361.
        /// </summary>
        public static bool ApplyPipeCatalogDataToItem(DrawingItem targetItem, string size, string schedule, string roughness)
        {
            if (targetItem == null)
                return false;

            // 컬럼 13 (인덱스 12) = Schedule
            targetItem.Data[12] = schedule ?? "";

            // 컬럼 123 (인덱스 122) = IDInch (ID 계산)
            // LookupInsideDiameter는 string을 반환하므로 그대로 사용
            string insideDiameter = AppSettings.LookupInsideDiameter(size, schedule);
            targetItem.Data[122] = insideDiameter ?? "";

            // 컬럼 124 (인덱스 123) = Roughness
            // roughness는 이미 string 형태이므로 그대로 사용
            targetItem.Data[123] = roughness ?? "";

            // IDMicro_Prev = IDInch * 0.08
            // targetItem.Data[122]는 string이므로 double.TryParse로 변환
            if (double.TryParse(targetItem.Data[122], out double insideDiaDouble))
            {
                targetItem.Data[361] = (insideDiaDouble * 0.08).ToString();
            }
            else
            {
                targetItem.Data[361] = ""; // 변환 실패 시
            }

            return true;
        }

        /// <summary>
        /// 배관 카탈로그 데이터를 DrawingItem에서 지움 (클리어)
        /// </summary>
        public static void ClearPipeCatalogDataToItem(DrawingItem targetItem, string emptyValue = "<empty>")
        {
            // Writes the placeholder, "<empty>" by default, into the same four slots that
            // ApplyPipeCatalogDataToItem fills, including the derived slot 361.
            if (targetItem == null)
                return;

            targetItem.Data[12] = emptyValue;
            targetItem.Data[122] = emptyValue;
            targetItem.Data[123] = emptyValue;
            targetItem.Data[361] = emptyValue;
        }

        // === Each pipe catalog column entry ===
        public class PipeTotalDataEntry
        {
            public string Class { get; set; } = "";
            public string Size { get; set; } = "";
            public string Schedule { get; set; } = "";
            public string Roughness { get; set; } = "";
        }
    }
}

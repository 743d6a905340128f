/*
 * Reads and writes entries of a DrawingItem's Data string list by index. A missing list or a
 * negative index is treated as empty, and the list is padded with empty strings so the index
 * exists. Reads also pad, so SafeGet can grow the list as a side effect.
 */
using System;
using System.Linq;
using HelixToolkit.Wpf;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX.Helpers
{
    public static class DataUtils
    {
        public static string SafeGet(DrawingItem? item, int idx)
        {
            if (item?.Data == null)
            {
                return "";
            }

            if (idx < 0)
            {
                return "";
            }

            // Padding makes idx valid: for example, Count 2 and idx 4 appends three empty strings
            // before reading.
            while (item.Data.Count <= idx)
            {
                item.Data.Add("");
            }

            return item.Data[idx] ?? "";
        }

        public static void SafeSet(DrawingItem? item, int idx, string value)
        {
            if (item?.Data == null)
            {
                return;
            }

            if (idx < 0)
            {
                return;
            }

            while (item.Data.Count <= idx)
            {
                item.Data.Add("");
            }

            // A null value is stored as an empty string, so Data entries written here are never
            // null.
            item.Data[idx] = value ?? "";
        }


    }
}

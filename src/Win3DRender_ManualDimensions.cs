/*
 * Maps four-letter item type codes to integer indexes used for 3D name labels, so each type has
 * its own fixed slot in that global index range.
 */
using System;
using System.Windows;
using static OBLELIX.Helpers.TextBoxHelper;
using OBLELIX.Models;
using SharpDX;

namespace OBLELIX
{
    public partial class Win3DRender : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Lookups ignore case, so "PUMP" and "pump" both give 433. The 23 codes take consecutive
        /// values from 430 through 452, so a new code would continue at 453.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> NameLabel3DGlobalIndexByType =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["prli"] = 430,
                ["prnn"] = 431,
                ["batl"] = 432,
                ["pump"] = 433,
                ["bran"] = 434,
                ["vdru"] = 435,
                ["hdru"] = 436,
                ["colu"] = 437,
                ["comp"] = 438,
                ["hets"] = 439,
                ["hexr"] = 440,
                ["tank"] = 441,
                ["cvlv"] = 442,
                ["flow"] = 443,
                ["mvlv"] = 444,
                ["chek"] = 445,
                ["stra"] = 446,
                ["redu"] = 447,
                ["pits"] = 448,
                ["floo"] = 449,
                ["tlor"] = 450,
                ["wayp"] = 451,
                ["rack"] = 452,
            };
    }
}

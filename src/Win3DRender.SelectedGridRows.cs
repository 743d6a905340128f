/*
 * Fills the selected-item grid model with the property rows that match the kind of the current
 * drawing item. SelectedGridWAddRows clears selecteditemresultsR1VM.Rows, asks GetItemTypeKey for
 * a short key, and a switch on that key appends rows, so the order of calls in each case is the
 * order of Rows afterwards. Most rows go through AddRow with the key and a numeric id. Rows that
 * need a drop-down, a check box or a computed value are built as MatrixRow objects here and added
 * to Rows directly. Every row is handed the same AllItems collection, and the pipe cases also read
 * the pipe catalog in PipeCatalogHelper and a setting from AppSettings.GlobalProjectData.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using SharpDX;
using System.Data.SqlTypes;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Vector3 = SharpDX.Vector3;





namespace OBLELIX
{
    public partial class Win3DRender : Window
    {
        /// <summary>
        /// Rebuilds the row list for one item and returns nothing; the only output is the new
        /// content of selecteditemresultsR1VM.Rows, which callers read after the call. currentItem
        /// is used only to derive the type key, and every row is handed AllItems rather than
        /// currentItem.
        /// </summary>
        private void SelectedGridWAddRows(DrawingItem currentItem)
        {
            // Clearing first keeps repeated calls from stacking rows from an earlier selection.
            // The switch has no default branch, so a key that matches no case leaves Rows empty
            // rather than showing the previous item's rows.
            selecteditemresultsR1VM.Rows.Clear();
            // A C# string switch compares with ordinal equality, so the key must match a label
            // exactly: "BATL" or " batl" falls through every case. A null key also matches no
            // label and ends with the empty list.
            string type = GetItemTypeKey(currentItem);

            // Each case repeats its own key in every AddRow and MatrixRow call, and nothing here
            // checks that the key in a call agrees with the case label, so keep them equal when
            // adding or copying a case. The case, not the id, decides how a row is built: 994 is a
            // plain row for redu but a combo for hexr and tank, and 991 is a combo for redu, stra
            // and flow but a plain row for hexr and pump.
            switch (type)
            {
                // batl ends with 10 rows: seven plain rows (2, 201, 997, 998, 1001, 999, 1000),
                // the 995 combo, the plain 996 row and the 993 combo, in that order.
                case "batl":
                    selecteditemresultsR1VM.AddRow("batl", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("batl", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("batl", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("batl", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("batl", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("batl", 999, AllItems);
                    selecteditemresultsR1VM.AddRow("batl", 1000, AllItems);

                    // The object initializer sets UseCombo and then calls Add on the ComboSource
                    // that already exists after construction, once per listed entry, instead of
                    // assigning a new list. ComboSource must therefore be non-null once the
                    // constructor returns, or this line throws a NullReferenceException.
                    var orientationRowBatl = new MatrixRow("batl", 995, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Horizontal", "Vertical" }
                    };
                    // Rows.Add is used instead of AddRow so the row goes in exactly as configured
                    // above; its place, after 1000 and before 996, comes only from this call
                    // order.
                    selecteditemresultsR1VM.Rows.Add(orientationRowBatl);

                    selecteditemresultsR1VM.AddRow("batl", 996, AllItems);
                    // Same pattern as the orientation row, with a two-entry Normal/Flipped list;
                    // it is the last row for batl.
                    var flippedRowBatl = new MatrixRow("batl", 993, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Normal", "Flipped" }
                    };
                    selecteditemresultsR1VM.Rows.Add(flippedRowBatl);
                    break;

                    

                // bran matches batl up to the 996 row and stops there, so it has 9 rows and no 993
                // combo.
                case "bran":
                    selecteditemresultsR1VM.AddRow("bran", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("bran", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("bran", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("bran", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("bran", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("bran", 999, AllItems);
                    selecteditemresultsR1VM.AddRow("bran", 1000, AllItems);
                    var orientationRowBran = new MatrixRow("bran", 995, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Horizontal", "Vertical" }
                    };
                    selecteditemresultsR1VM.Rows.Add(orientationRowBran);
                    selecteditemresultsR1VM.AddRow("bran", 996, AllItems);
                    
                    break;

                // redu leaves out id 999, so after six plain rows the orientation combo follows
                // 1000 directly.
                case "redu":
                    selecteditemresultsR1VM.AddRow("redu", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("redu", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("redu", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("redu", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("redu", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("redu", 1000, AllItems);
                   
                    var orientationRow = new MatrixRow("redu", 995, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Horizontal", "Vertical" }
                    };
                    selecteditemresultsR1VM.Rows.Add(orientationRow);

                    selecteditemresultsR1VM.AddRow("redu", 996, AllItems);

                    // For redu, id 991 becomes a two-choice combo placed between the 996 row and
                    // the 993 combo.
                    var reduceTypeRow = new MatrixRow("redu", 991, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Concentric", "Eccentric" }
                    };
                    selecteditemresultsR1VM.Rows.Add(reduceTypeRow);
                    var flippedRow = new MatrixRow("redu", 993, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Normal", "Flipped" }
                    };
                    selecteditemresultsR1VM.Rows.Add(flippedRow);

                    // Here 994 stays a plain AddRow row and closes the list, giving redu 11 rows
                    // in total.
                    selecteditemresultsR1VM.AddRow("redu", 994, AllItems);
                    break;

                // mvlv uses the batl layout and then appends a plain 994 row, 11 rows in all.
                case "mvlv":
                    selecteditemresultsR1VM.AddRow("mvlv", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("mvlv", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("mvlv", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("mvlv", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("mvlv", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("mvlv", 999, AllItems);
                    selecteditemresultsR1VM.AddRow("mvlv", 1000, AllItems);
                    var orientationRowMoveVal = new MatrixRow("mvlv", 995, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Horizontal", "Vertical" }
                    };
                    selecteditemresultsR1VM.Rows.Add(orientationRowMoveVal);

                    selecteditemresultsR1VM.AddRow("mvlv", 996, AllItems);
                    var flippedRowMoveVal = new MatrixRow("mvlv", 993, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Normal", "Flipped" }
                    };
                    selecteditemresultsR1VM.Rows.Add(flippedRowMoveVal);

                    // The trailing plain 994 row is what separates mvlv, chek, cvlv, stra and flow
                    // from batl, which ends at the flip combo.
                    selecteditemresultsR1VM.AddRow("mvlv", 994, AllItems);
                    break;

                // chek has the same ids in the same order as mvlv; only the key and local names
                // differ. Each case is written out separately, so a change to one layout does not
                // carry over to the others.
                case "chek":
                    selecteditemresultsR1VM.AddRow("chek", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("chek", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("chek", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("chek", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("chek", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("chek", 999, AllItems);
                    selecteditemresultsR1VM.AddRow("chek", 1000, AllItems);

                    var orientationRowCheck = new MatrixRow("chek", 995, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Horizontal", "Vertical" }
                    };
                    selecteditemresultsR1VM.Rows.Add(orientationRowCheck);

                    selecteditemresultsR1VM.AddRow("chek", 996, AllItems);
                    var flipRowCheck = new MatrixRow("chek", 993, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Normal", "Flipped" }
                    };
                    selecteditemresultsR1VM.Rows.Add(flipRowCheck);
                    selecteditemresultsR1VM.AddRow("chek", 994, AllItems);
                    break;

                // stra is the mvlv layout with a 991 combo inserted after 996, 12 rows in all.
                case "stra":
                    selecteditemresultsR1VM.AddRow("stra", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("stra", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("stra", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("stra", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("stra", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("stra", 999, AllItems);
                    selecteditemresultsR1VM.AddRow("stra", 1000, AllItems);
                    var orientationRowStrain = new MatrixRow("stra", 995, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Horizontal", "Vertical" }
                    };
                    selecteditemresultsR1VM.Rows.Add(orientationRowStrain);

                    selecteditemresultsR1VM.AddRow("stra", 996, AllItems);
                    // Seven choices for 991; the list keeps the order written here, since the
                    // initializer adds them one by one and nothing sorts them.
                    var strainerTypeRow = new MatrixRow("stra", 991, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Y-Strainer", "Basket", "User1", "User2", "User3", "User4", "User5" }
                    };
                    selecteditemresultsR1VM.Rows.Add(strainerTypeRow);
                    // The flip combo comes after the 991 combo and before the closing 994 row, the
                    // same place it takes in redu and flow.
                    var flippedRowStrain = new MatrixRow("stra", 993, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Normal", "Flipped" }
                    };
                    selecteditemresultsR1VM.Rows.Add(flippedRowStrain);
                    selecteditemresultsR1VM.AddRow("stra", 994, AllItems);
                    break;

                // cvlv matches mvlv row for row: 11 rows with the 993 combo and then 994 at the
                // end.
                case "cvlv":
                    selecteditemresultsR1VM.AddRow("cvlv", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("cvlv", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("cvlv", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("cvlv", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("cvlv", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("cvlv", 999, AllItems);
                    selecteditemresultsR1VM.AddRow("cvlv", 1000, AllItems);
                    var orientationRowContavlv = new MatrixRow("cvlv", 995, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Horizontal", "Vertical" }
                    };
                    selecteditemresultsR1VM.Rows.Add(orientationRowContavlv);

                    selecteditemresultsR1VM.AddRow("cvlv", 996, AllItems);
                    var flippedRowContavlv = new MatrixRow("cvlv", 993, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Normal", "Flipped" }
                    };
                    selecteditemresultsR1VM.Rows.Add(flippedRowContavlv);
                    selecteditemresultsR1VM.AddRow("cvlv", 994, AllItems);
                    break;

                // flow has the stra layout, 12 rows, but the choices of its 991 combo are not
                // listed inline.
                case "flow":
                    selecteditemresultsR1VM.AddRow("flow", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("flow", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("flow", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("flow", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("flow", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("flow", 999, AllItems);
                    selecteditemresultsR1VM.AddRow("flow", 1000, AllItems);
                    var orientationRow_flow = new MatrixRow("flow", 995, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Horizontal", "Vertical" }
                    };
                    selecteditemresultsR1VM.Rows.Add(orientationRow_flow);
                    selecteditemresultsR1VM.AddRow("flow", 996, AllItems);
                    // The row is created with UseCombo set and no entries added to ComboSource;
                    // its choices come only from the helper call that follows.
                    var flowTypeRow = new MatrixRow("flow", 991, AllItems)
                    {
                        UseCombo = true,
                    };

                    // WinHelper.ApplyFlowTypeComboSource gets the row before it is added to Rows,
                    // so whatever the helper sets is already in place when the row enters the
                    // collection.
                    WinHelper.ApplyFlowTypeComboSource(flowTypeRow);

                    selecteditemresultsR1VM.Rows.Add(flowTypeRow);
                    var flippedRow_flow = new MatrixRow("flow", 993, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Normal", "Flipped" }
                    };
                    // The flip combo is built inline again here; only the 991 list is delegated to
                    // the helper.
                    selecteditemresultsR1VM.Rows.Add(flippedRow_flow);

                    selecteditemresultsR1VM.AddRow("flow", 994, AllItems);
                    break;

                // hets has only plain rows: the five shared opening ids, then 981, 982, 983 and
                // 996, nine in all, with no orientation or flip combo.
                case "hets":
                    selecteditemresultsR1VM.AddRow("hets", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("hets", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("hets", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("hets", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("hets", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("hets", 981, AllItems);
                    selecteditemresultsR1VM.AddRow("hets", 982, AllItems);
                    selecteditemresultsR1VM.AddRow("hets", 983, AllItems);
                    selecteditemresultsR1VM.AddRow("hets", 996, AllItems);

                    break;

                // hexr uses the five shared opening ids, then the 995 combo and 996, then a 994
                // combo followed by nine plain rows, 17 rows in total.
                case "hexr":
                    selecteditemresultsR1VM.AddRow("hexr", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("hexr", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("hexr", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("hexr", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("hexr", 1001, AllItems);

                    var orientationRowhexr = new MatrixRow("hexr", 995, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Horizontal", "Vertical" }
                    };
                    selecteditemresultsR1VM.Rows.Add(orientationRowhexr);

                    selecteditemresultsR1VM.AddRow("hexr", 996, AllItems);
                    // Unlike redu, where 994 is plain, hexr turns 994 into a three-choice combo
                    // placed right after 996.
                    var typeRowhexr = new MatrixRow("hexr", 994, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Shell and Tube", "Kettle", "Plate" }
                    };
                    selecteditemresultsR1VM.Rows.Add(typeRowhexr);
                    // The nine plain rows from here on end the list; 991 and 992 are plain rows
                    // for hexr, not combos.
                    selecteditemresultsR1VM.AddRow("hexr", 999, AllItems);
                    selecteditemresultsR1VM.AddRow("hexr", 1000, AllItems);
                    selecteditemresultsR1VM.AddRow("hexr", 991, AllItems);
                    selecteditemresultsR1VM.AddRow("hexr", 992, AllItems);
                    selecteditemresultsR1VM.AddRow("hexr", 971, AllItems);
                    selecteditemresultsR1VM.AddRow("hexr", 972, AllItems);

                    selecteditemresultsR1VM.AddRow("hexr", 981, AllItems);
                    selecteditemresultsR1VM.AddRow("hexr", 982, AllItems);
                    selecteditemresultsR1VM.AddRow("hexr", 983, AllItems);

                    break;

                // vdru has no orientation or flip combo: eight plain rows with 996 before 999 and
                // 1000, then the run 1003 to 1011, and the 994 combo last, 18 rows.
                case "vdru":
                    selecteditemresultsR1VM.AddRow("vdru", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 996, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 999, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 1000, AllItems);

                    // Nine consecutive ids, 1003 through 1011, one call each; the same block
                    // appears in tank, colu and hdru.
                    selecteditemresultsR1VM.AddRow("vdru", 1003, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 1004, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 1005, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 1006, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 1007, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 1008, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 1009, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 1010, AllItems);
                    selecteditemresultsR1VM.AddRow("vdru", 1011, AllItems);


                    // Like the flow 991 row, this combo starts with no entries added and takes its
                    // choices from the helper call below.
                    var headTypeRow = new MatrixRow("vdru", 994, AllItems)
                    {
                        UseCombo = true,
                    };

                    // WinHelper.ApplyComboSource receives WinHelper.DrumHeadTypes; colu passes the
                    // same list for its own 994 row, so both types offer the same choices.
                    WinHelper.ApplyComboSource(headTypeRow, WinHelper.DrumHeadTypes);
                    selecteditemresultsR1VM.Rows.Add(headTypeRow);
                    break;

                // tank puts its 994 combo right after 996, before 999 and 1000, while vdru and
                // colu put 994 last; tank totals 21 rows.
                case "tank":
                    selecteditemresultsR1VM.AddRow("tank", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 996, AllItems);



                    // The five roof choices are written inline, so they are independent of the
                    // DrumHeadTypes list used by vdru and colu.
                    var typeRow = new MatrixRow("tank", 994, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Cone Roof", "Dome Roof", "Flat Roof", "Floating Roof", "Rectangular" }
                    };
                    selecteditemresultsR1VM.Rows.Add(typeRow);
                    selecteditemresultsR1VM.AddRow("tank", 999, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 1000, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 981, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 982, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 983, AllItems);

                    // The same 1003 to 1011 block as vdru, here following 981, 982 and 983.
                    selecteditemresultsR1VM.AddRow("tank", 1003, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 1004, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 1005, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 1006, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 1007, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 1008, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 1009, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 1010, AllItems);
                    selecteditemresultsR1VM.AddRow("tank", 1011, AllItems);
                    break;

                    // colu builds the same 18 rows in the same order as vdru, including the 994
                    // combo filled from DrumHeadTypes.
                    case "colu":
                    selecteditemresultsR1VM.AddRow("colu", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 996, AllItems);



                    selecteditemresultsR1VM.AddRow("colu", 999, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 1000, AllItems);
                    
                    selecteditemresultsR1VM.AddRow("colu", 1003, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 1004, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 1005, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 1006, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 1007, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 1008, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 1009, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 1010, AllItems);
                    selecteditemresultsR1VM.AddRow("colu", 1011, AllItems);

                    var typeRow2 = new MatrixRow("colu", 994, AllItems)
                    {
                        UseCombo = true,
                    };
                    // The combo is filled before the Rows.Add below, the same order as in vdru.
                    WinHelper.ApplyComboSource(typeRow2, WinHelper.DrumHeadTypes);

                    selecteditemresultsR1VM.Rows.Add(typeRow2);
                    break;
                    
                    // hdru puts 999 and 1000 before 996 and has no 994 row, so it ends after 1011
                    // with 17 rows.
                    case "hdru":
                    selecteditemresultsR1VM.AddRow("hdru", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 999, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 1000, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 996, AllItems);

                    selecteditemresultsR1VM.AddRow("hdru", 1003, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 1004, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 1005, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 1006, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 1007, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 1008, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 1009, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 1010, AllItems);
                    selecteditemresultsR1VM.AddRow("hdru", 1011, AllItems);
                    break;

                // pump has nine plain rows and omits 1001; 991 and 992 follow 998 directly and
                // stay plain.
                case "pump":
                    selecteditemresultsR1VM.AddRow("pump", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("pump", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("pump", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("pump", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("pump", 991, AllItems);
                    selecteditemresultsR1VM.AddRow("pump", 992, AllItems);
                    selecteditemresultsR1VM.AddRow("pump", 999, AllItems);
                    selecteditemresultsR1VM.AddRow("pump", 1000, AllItems);
                    selecteditemresultsR1VM.AddRow("pump", 996, AllItems);
                    break;

                // comp has the same nine ids in the same order as hets, floo and tlor.
                case "comp":
                    selecteditemresultsR1VM.AddRow("comp", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("comp", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("comp", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("comp", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("comp", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("comp", 981, AllItems);
                    selecteditemresultsR1VM.AddRow("comp", 982, AllItems);
                    selecteditemresultsR1VM.AddRow("comp", 983, AllItems);
                    selecteditemresultsR1VM.AddRow("comp", 996, AllItems);
                    break;

                // prli adds two plain rows, two combos filled from the pipe catalog, a check-box
                // row, a fixed-choice combo, seven more plain rows and six computed coordinate
                // rows, 19 in all.
                case "prli":
                    selecteditemresultsR1VM.AddRow("prli", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("prli", 4, AllItems);
                    // The Class choices are computed from PipeCatalogHelper.PipeTotalDataEntries
                    // on each call: Distinct drops repeats, then OrderBy with the identity key
                    // sorts by the default comparer of the Class values. Example: classes B, A, B
                    // give A, B. This assigns a new list to ComboSource instead of adding to the
                    // existing one as the inline combos do.
                    var rowIC_10 = new MatrixRow("prli", 10, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = PipeCatalogHelper.PipeTotalDataEntries
                        .Select(p => p.Class)
                        .Distinct()
                        .OrderBy(x => x)
                        .ToList()
                    };

                    selecteditemresultsR1VM.Rows.Add(rowIC_10);

                    // Sizes are deduplicated and then ordered by the AppSettings.NpsSortKey
                    // selector rather than by their own value, so the combo order is whatever that
                    // key yields. ToList runs the query at once, so later changes to the catalog
                    // reach this row only on the next rebuild.
                    var rowIC_11 = new MatrixRow("prli", 11, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = PipeCatalogHelper.PipeTotalDataEntries
                        .Select(p => p.Size)
                        .Distinct()
                        .OrderBy(AppSettings.NpsSortKey)
                        .ToList()
                    };
                    selecteditemresultsR1VM.Rows.Add(rowIC_11);

                    // Only UseCheck is set, so this row is not a combo; 316 is the one check-box
                    // row in prli, and prnn has the same.
                    var rowIC_316 = new MatrixRow("prli", 316, AllItems)
                    {
                        UseCheck = true
                    };
                    selecteditemresultsR1VM.Rows.Add(rowIC_316);

                    // The entries are strings kept in the listed order, the text Fitting first and
                    // then the numeric values; nothing sorts them.
                    var rowIC_14 = new MatrixRow("prli", 14, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Fitting", "0", "0.25", "0.5", "1", "2", "4" }
                    };
                    selecteditemresultsR1VM.Rows.Add(rowIC_14);


                    // The remaining plain rows go in as 12, 17, 18, 13, 352, 353 and 15; they are
                    // not in numeric order, and the order written here is the order in Rows.
                    selecteditemresultsR1VM.AddRow("prli", 12, AllItems);

                    selecteditemresultsR1VM.AddRow("prli", 17, AllItems);
                    selecteditemresultsR1VM.AddRow("prli", 18, AllItems);

                    selecteditemresultsR1VM.AddRow("prli", 13, AllItems);
                    selecteditemresultsR1VM.AddRow("prli", 352, AllItems);
                    selecteditemresultsR1VM.AddRow("prli", 353, AllItems);

                    selecteditemresultsR1VM.AddRow("prli", 15, AllItems);
                    // These six rows use a constructor that takes a label, the text Length, a
                    // value and a delegate instead of a key and id. The value is read from
                    // UserSetItem.Data[1005] once per row as it is built and becomes an empty
                    // string when that entry is null, so a later change shows only after the next
                    // rebuild. Each delegate takes an item and forwards it to
                    // GetPipeFlangeCoordinateFrom509 with a fixed point name and axis letter.
                    selecteditemresultsR1VM.Rows.Add(new MatrixRow("Start Flange Coordinate X", "Length", AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? "", AllItems, (item) => GetPipeFlangeCoordinateFrom509(item, "startPoint", "x")));
                    selecteditemresultsR1VM.Rows.Add(new MatrixRow("Start Flange Coordinate Y", "Length", AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? "", AllItems, (item) => GetPipeFlangeCoordinateFrom509(item, "startPoint", "y")));
                    selecteditemresultsR1VM.Rows.Add(new MatrixRow("Start Flange Coordinate Z", "Length", AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? "", AllItems, (item) => GetPipeFlangeCoordinateFrom509(item, "startPoint", "z")));
                    selecteditemresultsR1VM.Rows.Add(new MatrixRow("End Flange Coordinate X", "Length", AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? "", AllItems, (item) => GetPipeFlangeCoordinateFrom509(item, "endPoint", "x")));
                    selecteditemresultsR1VM.Rows.Add(new MatrixRow("End Flange Coordinate Y", "Length", AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? "", AllItems, (item) => GetPipeFlangeCoordinateFrom509(item, "endPoint", "y")));
                    selecteditemresultsR1VM.Rows.Add(new MatrixRow("End Flange Coordinate Z", "Length", AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? "", AllItems, (item) => GetPipeFlangeCoordinateFrom509(item, "endPoint", "z")));

                    break;

                // prnn repeats the prli layout row for row under its own key, including the
                // catalog combos, the 316 check box and the six coordinate rows.
                case "prnn":
                    selecteditemresultsR1VM.AddRow("prnn", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("prnn", 4, AllItems);

                    // The same catalog query as the prli 10 row, run again from
                    // PipeCatalogHelper.PipeTotalDataEntries each time this case is reached.
                    var rowI_10 = new MatrixRow("prnn", 10, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = PipeCatalogHelper.PipeTotalDataEntries
                        .Select(p => p.Class)
                        .Distinct()
                        .OrderBy(x => x)
                        .ToList()
                    };
                    selecteditemresultsR1VM.Rows.Add(rowI_10);

                    // The sizes are ordered by AppSettings.NpsSortKey, exactly as in prli's 11
                    // row.
                    var rowI_11 = new MatrixRow("prnn", 11, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = PipeCatalogHelper.PipeTotalDataEntries
                        .Select(p => p.Size)
                        .Distinct()
                        .OrderBy(AppSettings.NpsSortKey)
                        .ToList()
                    };
                    selecteditemresultsR1VM.Rows.Add(rowI_11);

                    var rowI_316 = new MatrixRow("prnn", 316, AllItems)
                    {
                        UseCheck = true
                    };
                    selecteditemresultsR1VM.Rows.Add(rowI_316);

                    // A fixed list identical to prli's 14 row; edit both when changing the
                    // choices.
                    var rowI_14 = new MatrixRow("prnn", 14, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Fitting", "0", "0.25", "0.5", "1", "2", "4" }
                    };
                    selecteditemresultsR1VM.Rows.Add(rowI_14);

                    selecteditemresultsR1VM.AddRow("prnn", 12, AllItems);

                    selecteditemresultsR1VM.AddRow("prnn", 17, AllItems);
                    selecteditemresultsR1VM.AddRow("prnn", 18, AllItems);

                    selecteditemresultsR1VM.AddRow("prnn", 13, AllItems);
                    selecteditemresultsR1VM.AddRow("prnn", 352, AllItems);
                    selecteditemresultsR1VM.AddRow("prnn", 353, AllItems);

                    selecteditemresultsR1VM.AddRow("prnn", 15, AllItems);

                    // Same six computed rows as prli, with labels that carry no key; startPoint
                    // with x, y, z is followed by endPoint with x, y, z.
                    selecteditemresultsR1VM.Rows.Add(new MatrixRow("Start Flange Coordinate X", "Length", AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? "", AllItems, (item) => GetPipeFlangeCoordinateFrom509(item, "startPoint", "x")));
                    selecteditemresultsR1VM.Rows.Add(new MatrixRow("Start Flange Coordinate Y", "Length", AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? "", AllItems, (item) => GetPipeFlangeCoordinateFrom509(item, "startPoint", "y")));
                    selecteditemresultsR1VM.Rows.Add(new MatrixRow("Start Flange Coordinate Z", "Length", AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? "", AllItems, (item) => GetPipeFlangeCoordinateFrom509(item, "startPoint", "z")));
                    selecteditemresultsR1VM.Rows.Add(new MatrixRow("End Flange Coordinate X", "Length", AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? "", AllItems, (item) => GetPipeFlangeCoordinateFrom509(item, "endPoint", "x")));
                    selecteditemresultsR1VM.Rows.Add(new MatrixRow("End Flange Coordinate Y", "Length", AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? "", AllItems, (item) => GetPipeFlangeCoordinateFrom509(item, "endPoint", "y")));
                    selecteditemresultsR1VM.Rows.Add(new MatrixRow("End Flange Coordinate Z", "Length", AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? "", AllItems, (item) => GetPipeFlangeCoordinateFrom509(item, "endPoint", "z")));
                    break;

                // pits is the comp layout with id 805 added just before 996, ten rows.
                case "pits":
                    selecteditemresultsR1VM.AddRow("pits", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("pits", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("pits", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("pits", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("pits", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("pits", 981, AllItems);
                    selecteditemresultsR1VM.AddRow("pits", 982, AllItems);
                    selecteditemresultsR1VM.AddRow("pits", 983, AllItems);
                    selecteditemresultsR1VM.AddRow("pits", 805, AllItems);
                    selecteditemresultsR1VM.AddRow("pits", 996, AllItems);
                    break;

                    

                // floo uses exactly the comp id list, nine plain rows.
                case "floo":
                    selecteditemresultsR1VM.AddRow("floo", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("floo", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("floo", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("floo", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("floo", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("floo", 981, AllItems);
                    selecteditemresultsR1VM.AddRow("floo", 982, AllItems);
                    selecteditemresultsR1VM.AddRow("floo", 983, AllItems);
                    selecteditemresultsR1VM.AddRow("floo", 996, AllItems);
                    break;

                    // tlor also uses exactly the comp id list.
                    case "tlor":
                    selecteditemresultsR1VM.AddRow("tlor", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("tlor", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("tlor", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("tlor", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("tlor", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("tlor", 981, AllItems);
                    selecteditemresultsR1VM.AddRow("tlor", 982, AllItems);
                    selecteditemresultsR1VM.AddRow("tlor", 983, AllItems);
                    selecteditemresultsR1VM.AddRow("tlor", 996, AllItems);
                    break;
                    
                    // rack has 22 rows: eight shared plain rows, ten from the loop, then 984, 986,
                    // 987 and 996.
                    case "rack":
                    selecteditemresultsR1VM.AddRow("rack", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("rack", 201, AllItems);
                    selecteditemresultsR1VM.AddRow("rack", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("rack", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("rack", 1001, AllItems);
                    selecteditemresultsR1VM.AddRow("rack", 981, AllItems);
                    selecteditemresultsR1VM.AddRow("rack", 982, AllItems);
                    selecteditemresultsR1VM.AddRow("rack", 983, AllItems);
                    // The bound is inclusive, so the loop adds ids 1013, 1014 up to 1022, ten rows
                    // in ascending order, the same as ten separate AddRow calls.
                    for (int id = 1013; id <= 1022; id++)
                        selecteditemresultsR1VM.AddRow("rack", id, AllItems);
                    // These come after the loop rows, so in Rows they follow 1022 rather than
                    // sorting by value.
                    selecteditemresultsR1VM.AddRow("rack", 984, AllItems);
                    selecteditemresultsR1VM.AddRow("rack", 986, AllItems);
                    selecteditemresultsR1VM.AddRow("rack", 987, AllItems);
                    selecteditemresultsR1VM.AddRow("rack", 996, AllItems);
                    break;

                // wayp omits 201, 999 and 1000, giving seven rows: 2, 997, 998, 1001, the 995
                // combo, 996 and the 993 combo.
                case "wayp":
                    selecteditemresultsR1VM.AddRow("wayp", 2, AllItems);
                    selecteditemresultsR1VM.AddRow("wayp", 997, AllItems);
                    selecteditemresultsR1VM.AddRow("wayp", 998, AllItems);
                    selecteditemresultsR1VM.AddRow("wayp", 1001, AllItems);

                    var orientationRowWaypoint = new MatrixRow("wayp", 995, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Horizontal", "Vertical" }
                    };
                    selecteditemresultsR1VM.Rows.Add(orientationRowWaypoint);

                    selecteditemresultsR1VM.AddRow("wayp", 996, AllItems);
                    // The flip combo is the last row added for wayp; after this case the switch
                    // ends without a default branch.
                    var flippedRowWaypoint = new MatrixRow("wayp", 993, AllItems)
                    {
                        UseCombo = true,
                        ComboSource = { "Normal", "Flipped" }
                    };
                    selecteditemresultsR1VM.Rows.Add(flippedRowWaypoint);
                    break;
            }
        }
    }
}

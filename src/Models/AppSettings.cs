/*
 * Holds application-wide static state and helpers: it seeds default preset items into a caller's
 * DrawingItem list, loads JSON tables (pipe schedules, error messages, unit sets) from application
 * resources, and keeps shared project data. A preset item is a DrawingItem whose Data list is a
 * fixed-length list of strings addressed by slot number. Slot 0 holds a generated id and slot 1 a
 * type name, and the Ensure methods look at slot 1 to decide whether a preset already exists.
 * Configure3DRoutingGridFromProject reads slots 601 and 602 of GlobalProjectData.UserSetItem, so
 * that item must be assigned before the routing grid can be sized from it. EnsureCurrentHmbFile
 * creates a default HMB file when none is set and then always passes it through NormalizeHmbFile.
 */
using static OBLELIX.Helpers.Shape3DRenderer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace OBLELIX.Models
{
    /// <summary>
    /// Every member is static, so anything one caller assigns (PipeNPSList, the error dictionaries,
    /// GlobalProjectData) is seen by every other caller in the process.
    /// </summary>
    public static class AppSettings
    {
        //PHASER 버전  마스터
        public const string ReleaseVersion = "2.1";
        /// <summary>
        /// BuildVersion and BuildDate are copied into slots 2 and 3 of each newly created uass01
        /// item; items already in a list keep the values they were created with.
        /// </summary>
        public const string BuildVersion = "2.1.0";
        public const string BuildDate = "29-September-2026";

        public static bool DeveloperMode = false;
        /// <summary>
        /// Each palette must hold at least PaletteColorCount entries, because EnsureUserAppSettings
        /// indexes both arrays from 0 to PaletteColorCount - 1.
        /// </summary>
        public static readonly string[] DefaultStandardColorHexes = { "#FF000000", "#FF666666", "#FFC00000", "#FFED7D31", "#FFFFC000", "#FF2E8B57", "#FF0070C0", "#FF7030A0" };
        public static readonly string[] DefaultRecentColorHexes = { "#FF000000", "#FF808080", "#FFFF0000", "#FFFFA500", "#FFFFFF00", "#FF008000", "#FF0000FF", "#FF800080" };

        /// <summary>
        /// Standard colours fill slots 181–188 and recent colours fill 189–196.
        /// RecentColorStartIndex equals StandardColorStartIndex + PaletteColorCount, so raising the
        /// count above 8 would make the two ranges collide.
        /// </summary>
        public const int StandardColorStartIndex = 181;
        public const int RecentColorStartIndex = 189;
        public const int PaletteColorCount = 8;


        /// <summary>
        /// Adds one uass01 preset when the list has none. An existing uass01 item is left
        /// untouched, so slots written here appear only in items created by this call.
        /// </summary>
        public static void EnsureUserAppSettings(List<DrawingItem> targetList)
        {
            // 내부 로컬 함수: 해당 타입이 리스트에 있는지 체크
            bool HasType(string typeName) =>
                targetList.Any(by => by != null && by.Data != null && by.Data.Count > 1 && by.Data[1] == typeName);

            // HasType is declared above but first evaluated after this line. This check therefore
            // keeps Any from running on a null list, which would throw ArgumentNullException.
            // HasType matches on slot 1 and skips null items, items with null Data and lists with
            // fewer than two slots.
            if (targetList == null) return;

            // uass01 바랜치
            if (!HasType("uass01"))
            {
                // The id is 'UAS_' plus the first 8 of the 32 hex digits of a new GUID in "N"
                // format, e.g. 'UAS_3f2a9c1b'. It is stored both in Id and in slot 0.
                string newId = "UAS_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // Data starts as 5000 null entries so that any slot below 5000 can be assigned by
                // index. Slots not set below stay null, not '<empty>'.
                var newItem = new DrawingItem
                {
                    Id = newId,
                    Data = new List<string>(new string[5000])
                };

                // Every value in Data is a string, so numbers, booleans and colours below are
                // stored as text and must be parsed by whoever reads them.
                newItem.Data[0] = newId;
                newItem.Data[1] = "uass01";
                newItem.Data[2] = BuildVersion;                                // 버전
                newItem.Data[3] = BuildDate;                                // 날짜
                newItem.Data[11] = DateTime.Now.ToString("yyyy-MM-dd"); // created date
                newItem.Data[12] = DateTime.Now.ToString("HH:mm:ss");       // Created time
                newItem.Data[13] = Environment.UserName;
                newItem.Data[14] = Environment.MachineName;
                // Resolves the local host name and takes its first IPv4 address, falling back to
                // 'Unknown' when the entry lists none. This is a DNS lookup performed while the
                // preset is built.
                newItem.Data[15] = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName())
                                    .AddressList
                                    .FirstOrDefault(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    ?.ToString() ?? "Unknown"; // computer ip
                // Slot 44 starts as the text of an empty JSON array, not as an empty string.
                newItem.Data[44] = "[]";

                //common properties
                newItem.Data[51] = "10";
                newItem.Data[52] = "0.0001";
                newItem.Data[56] = "<empty>";

                //Screen
                newItem.Data[101] = "#FFFFFF";
                newItem.Data[102] = "true";
                newItem.Data[103] = "#E0E0E0";
                // Width and height go into separate slots (104 and 105) as the texts '1600' and
                // '1200'.
                newItem.Data[104] = "1600";
                newItem.Data[105] = "1200";

                //Default Color
                newItem.Data[111] = "0,100,#8FF98F,#055F05";
                // Slots 111 through 142, 32 slots in all, receive the same comma-separated default
                // string. Each is assigned explicitly because the list starts with nulls.
                newItem.Data[112] = "0,100,#8FF98F,#055F05";
                newItem.Data[113] = "0,100,#8FF98F,#055F05";
                newItem.Data[114] = "0,100,#8FF98F,#055F05";
                newItem.Data[115] = "0,100,#8FF98F,#055F05";
                newItem.Data[116] = "0,100,#8FF98F,#055F05";
                newItem.Data[117] = "0,100,#8FF98F,#055F05";
                newItem.Data[118] = "0,100,#8FF98F,#055F05";
                newItem.Data[119] = "0,100,#8FF98F,#055F05";
                newItem.Data[120] = "0,100,#8FF98F,#055F05";
                newItem.Data[121] = "0,100,#8FF98F,#055F05";
                newItem.Data[122] = "0,100,#8FF98F,#055F05";
                newItem.Data[123] = "0,100,#8FF98F,#055F05";
                newItem.Data[124] = "0,100,#8FF98F,#055F05";
                newItem.Data[125] = "0,100,#8FF98F,#055F05";
                newItem.Data[126] = "0,100,#8FF98F,#055F05";
                newItem.Data[127] = "0,100,#8FF98F,#055F05";
                newItem.Data[128] = "0,100,#8FF98F,#055F05";
                newItem.Data[129] = "0,100,#8FF98F,#055F05";
                newItem.Data[130] = "0,100,#8FF98F,#055F05";
                newItem.Data[131] = "0,100,#8FF98F,#055F05";
                newItem.Data[132] = "0,100,#8FF98F,#055F05";
                newItem.Data[133] = "0,100,#8FF98F,#055F05";
                newItem.Data[134] = "0,100,#8FF98F,#055F05";
                newItem.Data[135] = "0,100,#8FF98F,#055F05";
                newItem.Data[136] = "0,100,#8FF98F,#055F05";
                newItem.Data[137] = "0,100,#8FF98F,#055F05";
                newItem.Data[138] = "0,100,#8FF98F,#055F05";
                newItem.Data[139] = "0,100,#8FF98F,#055F05";
                newItem.Data[140] = "0,100,#8FF98F,#055F05";
                newItem.Data[141] = "0,100,#8FF98F,#055F05";
                newItem.Data[142] = "0,100,#8FF98F,#055F05";

                // Fills both palette ranges in one pass. With i = 0, slot 181 gets the first
                // standard colour and slot 189 the first recent colour; with i = 7 the writes end
                // at slots 188 and 196.
                for (int i = 0; i < PaletteColorCount; i++)
                {
                    newItem.Data[StandardColorStartIndex + i] = DefaultStandardColorHexes[i];
                    newItem.Data[RecentColorStartIndex + i] = DefaultRecentColorHexes[i];
                }

                //Default Font
                newItem.Data[201] = "Segoe UI";
                newItem.Data[202] = "12";
                newItem.Data[203] = "false"; //bold
                newItem.Data[204] = "false"; //italic
                newItem.Data[205] = "false"; //underline
                newItem.Data[206] = "#000000";
                newItem.Data[207] = "#FF808080";
                // Marks the eighteen slots 211 to 228 as 'visible'.
                for (int i = 211; i <= 228; i++)
                    newItem.Data[i] = "visible";

                newItem.Data[262] = "Default";
                newItem.Data[263] = "Default";
                newItem.Data[264] = "Default";

                //heat line preset
                newItem.Data[266] = "false";
                newItem.Data[267] = "0.25";
                newItem.Data[268] = "false";

                newItem.Data[301] = "Segoe UI";
                newItem.Data[302] = "12";
                newItem.Data[303] = "false"; //bold
                newItem.Data[304] = "false"; //italic
                newItem.Data[305] = "false"; //underline
                newItem.Data[306] = "#000000"; //color

                newItem.Data[311] = "Segoe UI";
                newItem.Data[312] = "12";
                newItem.Data[313] = "false"; //bold
                newItem.Data[314] = "false"; //italic
                newItem.Data[315] = "false"; //underline
                newItem.Data[316] = "#000000"; //color

                // 1. Scenario / Status 셋팅
                newItem.Data[320] = "Run Status";
                // The scenario block uses slots 320–323, and the report blocks that follow use 350
                // onward, so the ranges do not overlap.
                newItem.Data[321] = "2"; // Official
                newItem.Data[322] = "#000000"; // Border Color
                newItem.Data[323] = "Solid"; // Border Style

                // 2. Report Title 셋팅
                newItem.Data[350] = "Hydraulic Calculation Report";

                // 3. Project Info 셋팅 (351 ~ 362) -> "<empty>"로 초기화
                for (int i = 351; i <= 362; i++)
                    newItem.Data[i] = "<empty>";

                // 4. Table Max 셋팅 (371 ~ 376) -> 모두 "T" (True)
                for (int i = 371; i <= 376; i++)
                    newItem.Data[i] = "T";

                // 5. Enable Table 셋팅 (381 ~ 383) -> 모두 "T"
                for (int i = 381; i <= 383; i++)
                    newItem.Data[i] = "T";

                // Margin is kept as two comma-separated numbers in one slot rather than in two
                // slots.
                newItem.Data[411] = "40, 40"; // Margin
                newItem.Data[412] = "0";      // CornerRadius
                newItem.Data[413] = "Segoe UI"; // FontFamily
                newItem.Data[414] = "12";     // FontSize
                newItem.Data[415] = "false"; // IsBold
                newItem.Data[416] = "false"; // IsItalic
                newItem.Data[417] = "false"; // IsUnderline
                newItem.Data[418] = "#000000"; // TextColor
                newItem.Data[419] = "show";  // Page No. Visibility

                // Slots 430–450 (21 slots) become 'visible', while slot 451 right after them is
                // set to 'invisible'.
                for (int i = 430; i <= 450; i++)
                    newItem.Data[i] = "visible";

                newItem.Data[451] = "invisible";

                // Slots 500–521 and 600–621 get the same values in the same layout; gaps such as
                // 503–510 stay null.
                newItem.Data[500] = "300"; newItem.Data[501] = "100"; newItem.Data[502] = "100";
                newItem.Data[511] = "100"; newItem.Data[512] = "100";
                newItem.Data[513] = "20";
                newItem.Data[514] = "10";
                newItem.Data[515] = "0";
                newItem.Data[516] = "0";
                newItem.Data[517] = "0";
                newItem.Data[521] = "1000";

                // Configure3DRoutingGridFromProject reads slots 601 and 602 of
                // GlobalProjectData.UserSetItem as grid width and height in metres. In an item
                // created here both are '100', which gives 400 cells per side.
                newItem.Data[600] = "300"; newItem.Data[601] = "100"; newItem.Data[602] = "100";
                newItem.Data[611] = "100"; newItem.Data[612] = "100";
                newItem.Data[613] = "20";
                newItem.Data[614] = "10";
                newItem.Data[615] = "0";
                newItem.Data[616] = "0";
                newItem.Data[617] = "0";
                newItem.Data[621] = "1000";

                // ==========================================
                // Line Property Presets
                // ==========================================

                // 1. Line Color (Visibility)
                newItem.Data[700] = "invisible"; // No.701 Disabled
                // From 701 onward, settings come in blocks of 15 slots starting at 701 + 15k. A
                // block is two flag slots, one visibility slot, then ten value slots. Slot 700
                // lies outside every block, so the copy loop further down never reaches it.
                newItem.Data[701] = "true";      // No.702 Use Piping
                newItem.Data[702] = "true";      // No.703 Folding Color

                // 2. Way 1 (False)
                newItem.Data[703] = "invisible"; for (int i = 704; i <= 713; i++) newItem.Data[i] = "<empty>";
                // These assignments must follow the fill loop on the line above, which writes
                // '<empty>' to 704–713. Placed before it, they would be overwritten.
                newItem.Data[704] = "8";  // No.705 Watch Type
                newItem.Data[705] = "9";  // No.706 Rough
                                          // 707~713 are <empty> by default

                // 3. Way 2 (True)
                newItem.Data[716] = "true"; newItem.Data[717] = "true"; newItem.Data[718] = "invisible";
                // Same pattern as the first block, 15 slots later: fill the ten value slots with
                // '<empty>' first, then overwrite the leading ones.
                for (int i = 719; i <= 728; i++) newItem.Data[i] = "<empty>";
                newItem.Data[719] = "8";
                newItem.Data[720] = "9";

                // 4. Way 3
                newItem.Data[731] = "true"; newItem.Data[732] = "true"; newItem.Data[733] = "invisible";
                for (int i = 734; i <= 743; i++) newItem.Data[i] = "<empty>";
                // The existing comments on these three values match the labels written to slots
                // 1104, 1105 and 1106 further down.
                newItem.Data[734] = "1104"; // Pressure Drop
                newItem.Data[735] = "1105"; // Mass Flow Rate
                newItem.Data[736] = "1106"; // Length

                // 5. Way 4
                newItem.Data[746] = "true"; newItem.Data[747] = "true"; newItem.Data[748] = "invisible";
                for (int i = 749; i <= 758; i++) newItem.Data[i] = "<empty>";
                newItem.Data[749] = "1104";
                newItem.Data[750] = "1105";
                newItem.Data[751] = "1106";

                // 6. Way 5
                newItem.Data[761] = "true"; newItem.Data[762] = "true"; newItem.Data[763] = "invisible";
                for (int i = 764; i <= 773; i++) newItem.Data[i] = "<empty>";
                newItem.Data[764] = "1104";
                newItem.Data[765] = "1105";
                newItem.Data[766] = "1106";

                // 7. Hydraulic Source 1
                newItem.Data[776] = "true"; newItem.Data[777] = "true"; newItem.Data[778] = "invisible";
                for (int i = 779; i <= 788; i++) newItem.Data[i] = "<empty>";
                // Hydraulic Source blocks 1–3 set a single value slot, while blocks 4 and 5 set
                // three; the rest of each block keeps '<empty>'.
                newItem.Data[779] = "1109"; // Area

                // 8. Hydraulic Source 2
                newItem.Data[791] = "true"; newItem.Data[792] = "true"; newItem.Data[793] = "invisible";
                for (int i = 794; i <= 803; i++) newItem.Data[i] = "<empty>";
                newItem.Data[794] = "1109";

                // 9. Hydraulic Source 3
                newItem.Data[806] = "true"; newItem.Data[807] = "true"; newItem.Data[808] = "invisible";
                for (int i = 809; i <= 818; i++) newItem.Data[i] = "<empty>";
                newItem.Data[809] = "1109";

                // 10. Hydraulic Source 4
                newItem.Data[821] = "true"; newItem.Data[822] = "true"; newItem.Data[823] = "invisible";
                for (int i = 824; i <= 833; i++) newItem.Data[i] = "<empty>";
                newItem.Data[824] = "1104";
                newItem.Data[825] = "1105";
                newItem.Data[826] = "1106";

                // 11. Hydraulic Source 5
                newItem.Data[836] = "true"; newItem.Data[837] = "true"; newItem.Data[838] = "invisible";
                for (int i = 839; i <= 848; i++) newItem.Data[i] = "<empty>";
                newItem.Data[839] = "1104";
                newItem.Data[840] = "1105";
                newItem.Data[841] = "1106";

                // 12. Hydraulic Others 1
                newItem.Data[851] = "true"; newItem.Data[852] = "true"; newItem.Data[853] = "invisible";
                for (int i = 854; i <= 863; i++) newItem.Data[i] = "<empty>";
                newItem.Data[854] = "1104";
                newItem.Data[855] = "1105";
                newItem.Data[856] = "1106";
                // Hydraulic Others 1 sets six value slots (854–859), the most of any block in this
                // range; 860–863 keep '<empty>'.
                newItem.Data[857] = "1204";
                newItem.Data[858] = "1205";
                newItem.Data[859] = "1206";

                // 13. Hydraulic Others 2
                newItem.Data[866] = "true"; newItem.Data[867] = "true"; newItem.Data[868] = "invisible";
                for (int i = 869; i <= 878; i++) newItem.Data[i] = "<empty>";
                newItem.Data[869] = "1109";

                // 14. Hydraulic Others 3
                newItem.Data[881] = "true"; newItem.Data[882] = "true"; newItem.Data[883] = "invisible";
                for (int i = 884; i <= 893; i++) newItem.Data[i] = "<empty>";
                newItem.Data[884] = "1104";
                newItem.Data[885] = "1105";
                newItem.Data[886] = "1106";

                // 15. Hydraulic Others 4
                newItem.Data[896] = "true"; newItem.Data[897] = "true"; newItem.Data[898] = "invisible";
                for (int i = 899; i <= 908; i++) newItem.Data[i] = "<empty>";
                newItem.Data[899] = "1104";
                newItem.Data[900] = "1105";
                newItem.Data[901] = "1106";

                // 16. Hydraulic Others 5
                newItem.Data[911] = "true"; newItem.Data[912] = "true"; newItem.Data[913] = "invisible";
                for (int i = 914; i <= 923; i++) newItem.Data[i] = "<empty>";
                newItem.Data[914] = "1104";
                newItem.Data[915] = "1105";
                newItem.Data[916] = "1106";

                // 17. Hydraulic Others 6
                newItem.Data[926] = "true"; newItem.Data[927] = "true"; newItem.Data[928] = "invisible";
                for (int i = 929; i <= 938; i++) newItem.Data[i] = "<empty>";
                newItem.Data[929] = "1104";
                newItem.Data[930] = "1105";
                newItem.Data[931] = "1106";

                // 18. Analysis Source
                newItem.Data[941] = "true"; newItem.Data[942] = "true"; newItem.Data[943] = "invisible";
                for (int i = 944; i <= 953; i++) newItem.Data[i] = "<empty>";
                newItem.Data[944] = "1104";
                newItem.Data[945] = "1105";
                newItem.Data[946] = "1106";

                // 19. Analysis Target
                newItem.Data[956] = "true"; newItem.Data[957] = "true"; newItem.Data[958] = "invisible";
                for (int i = 959; i <= 968; i++) newItem.Data[i] = "<empty>";
                newItem.Data[959] = "1104";
                newItem.Data[960] = "1105";
                newItem.Data[961] = "1106";

                // 20. Analysis Result
                newItem.Data[971] = "true"; newItem.Data[972] = "false"; newItem.Data[973] = "invisible";
                for (int i = 974; i <= 983; i++) newItem.Data[i] = "<empty>";
                // The last block sets four value slots in one line; slots 978–983 keep '<empty>'
                // from the fill just before.
                newItem.Data[974] = "457"; newItem.Data[975] = "11"; newItem.Data[976] = "14"; newItem.Data[977] = "19";

                // 701번 이후부터 15개 단위로 반복되는 모든 항목의 설정들을 1000만큼 밀어서 복사
                for (int i = 701; i <= 971; i += 15)
                {
                    // The loop runs for i = 701, 716, …, 971, which is 19 blocks of 15 slots, and
                    // copies each block 1000 slots up. Example for i = 716: t = 1716, so 1716 and
                    // 1717 get 'true' and 'true', 1718 gets 'configured' instead of 'invisible',
                    // and 1719–1728 get '8', '9' and eight '<empty>'. The loop must run after
                    // every block up to 983 is filled, or it copies nulls. Copies land in
                    // 1701–1983, which no later assignment touches.
                    int t = i + 1000;
                    newItem.Data[t] = newItem.Data[i];
                    newItem.Data[t + 1] = newItem.Data[i + 1];

                    // The third slot of each copy is always 'configured' rather than a copy of its
                    // source, so the copy differs from the source block in that slot.
                    newItem.Data[t + 2] = "configured";

                    // k runs from 3 to 12, so each copy ends at t + 12; the last one ends at 1983,
                    // well inside the 5000-slot list.
                    for (int k = 3; k <= 12; k++)
                    {
                        newItem.Data[t + k] = newItem.Data[i + k];
                    }
                }

                // Slots 1001–1018 hold 18 unit names as plain text, including non-ASCII symbols
                // such as '³' and '²'.
                newItem.Data[1001] = "C"; //Temperature
                newItem.Data[1002] = "bar"; //Pressure(gauge)
                newItem.Data[1003] = "barg"; //Pressure(abs)
                newItem.Data[1004] = "kg/hr";
                newItem.Data[1005] = "m";
                newItem.Data[1006] = "kg/m³";
                newItem.Data[1007] = "m/s";
                newItem.Data[1008] = "m²";
                newItem.Data[1009] = "kW";
                newItem.Data[1010] = "m³/hr";
                newItem.Data[1011] = "m³/hr"; //Volume Flow Rate
                newItem.Data[1012] = "cP"; //Viscosity
                newItem.Data[1013] = "dyne/cm"; //Surface Tension
                newItem.Data[1014] = "mm";
                newItem.Data[1015] = "m";
                newItem.Data[1016] = "m";
                newItem.Data[1017] = "m"; //Wall Roughness
                newItem.Data[1018] = "m"; //Pipe Inside Diameter

                // Slots 1101–1137 each hold a label and a number separated by ', '. All 37 of them
                // use 5 as the number.
                newItem.Data[1101] = "Temperature, 5";
                newItem.Data[1102] = "Pressure(gauge), 5";
                newItem.Data[1103] = "Pressure(abs), 5";
                newItem.Data[1104] = "Pressure Drop, 5";
                newItem.Data[1105] = "Mass Flow Rate, 5";
                newItem.Data[1106] = "Length, 5";
                newItem.Data[1107] = "Density, 5";
                newItem.Data[1108] = "Velocity, 5";
                newItem.Data[1109] = "Area, 5";
                newItem.Data[1110] = "Power, 5";
                newItem.Data[1111] = "Volume Flow Rate, 5";
                newItem.Data[1112] = "Viscosity, 5";
                newItem.Data[1113] = "Surface Tension, 5";
                newItem.Data[1114] = "Reynolds No, 5";
                newItem.Data[1115] = "Friction Factor, 5";
                newItem.Data[1116] = "Mach. Number, 5";
                newItem.Data[1117] = "Wall Roughness, 5";
                newItem.Data[1118] = "Pipe Inside Diameter, 5";
                newItem.Data[1119] = "Elevation Change, 5"; // Elevation Change
                newItem.Data[1120] = "Level, 5"; // Level
                newItem.Data[1121] = "Size, 5"; //Size
                newItem.Data[1122] = "Molecular Weight, 5"; // Molecular Weight
                newItem.Data[1123] = "Opening, 5"; // Opening
                newItem.Data[1124] = "Control Valve Cv, 5"; // Control Valve Cv
                newItem.Data[1125] = "Compressibility, 5"; // Compressibility
                newItem.Data[1126] = "Fp, 5"; // Fp
                newItem.Data[1127] = "Max Xtp, 5"; // Max Xtp
                newItem.Data[1128] = "Ideal Cp/Cv Ratio, 5"; // Ideal Cp/Cv Ratio
                newItem.Data[1129] = "Shear Rate, 5";
                newItem.Data[1130] = "Power Law Index, 5";
                newItem.Data[1131] = "Consistency Index, 5";
                newItem.Data[1132] = "Pipe Consistency Index, 5";
                newItem.Data[1133] = "Kv Value, 5";
                newItem.Data[1134] = "Efficiency, 5";
                newItem.Data[1135] = "Polytropic Exponent, 5";
                newItem.Data[1136] = "Pressure Ratio, 5";
                newItem.Data[1137] = "Design Margin, 5";
                // Only the odd slots from 1201 to 1239 are set, twenty in all; the even slots
                // between them stay null.
                newItem.Data[1201] = "T"; newItem.Data[1203] = "T4WA"; newItem.Data[1205] = "T"; newItem.Data[1207] = "T"; newItem.Data[1209] = "T";
                newItem.Data[1211] = "T"; newItem.Data[1213] = "T"; newItem.Data[1215] = "T"; newItem.Data[1217] = "T"; newItem.Data[1219] = "T";
                newItem.Data[1221] = "T"; newItem.Data[1223] = "T"; newItem.Data[1225] = "T"; newItem.Data[1227] = "T"; newItem.Data[1229] = "T";
                newItem.Data[1231] = "T"; newItem.Data[1233] = "T"; newItem.Data[1235] = "T"; newItem.Data[1237] = "T"; newItem.Data[1239] = "T";
                newItem.Data[2101] = "false";

                // The item is added to the list only after every slot is written, so if any step
                // above throws, such as the DNS lookup, nothing is added.
                targetList.Add(newItem);
            }

        }

        /// <summary>
        /// Adds a piss01 item when the list has none. Only slots 0, 1 and 1001 are set; the other
        /// 4997 of its 5000 slots stay null.
        /// </summary>
        public static void EnsureUserPipeSettings(List<DrawingItem> targetList)
        {
            bool HasType(string typeName) =>
                targetList.Any(x => x != null && x.Data != null && x.Data.Count > 1 && x.Data[1] == typeName);

            // As in EnsureUserAppSettings, HasType is first evaluated after this null check, so a
            // null list returns without calling Any.
            if (targetList == null) return;

            if (!HasType("piss01"))
            {
                // Same id scheme as the app settings preset but with the 'PIS_' prefix, stored in
                // both Id and slot 0.
                string newId = "PIS_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var newItem = new DrawingItem
                {
                    Id = newId,
                    Data = new List<string>(new string[5000])
                };

                newItem.Data[0] = newId; // ID
                newItem.Data[1] = "piss01"; // Type Name
                // The default pipe class is stored as four comma-separated fields in a single
                // slot.
                newItem.Data[1001] = "New Class1, 1/8, STD, 0.04572"; // Parameter string
                targetList.Add(newItem);
            }
        }


        /// <summary>
        /// Adds a default annotation preset for each of text00, rect00, circ00, imag00 and line00
        /// that the list lacks. Each type is checked on its own, so a list holding only rect00
        /// receives the other four.
        /// </summary>
        public static void EnsureUserAnnoSettings(List<DrawingItem> targetList)
        {
            // 내부 로컬 함수: 해당 타입이 리스트에 있는지 체크
            bool HasType(string typeName) =>
                targetList.Any(x => x != null && x.Data != null && x.Data.Count > 1 && x.Data[1] == typeName);

            if (targetList == null) return;

            // The user name is read once and written to slot 3 of every preset created in this
            // call.
            string myWindowsUserName = Environment.UserName;

            if (!HasType("text00"))
            {
                string newId = "ANB_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // Annotation presets use 50-slot lists, so their slot numbers must stay below 50.
                // Slot 2 is not assigned in any of the five presets and stays null.
                var newItem = new DrawingItem
                {
                    Id = newId,
                    Data = new List<string>(new string[50])
                };
                newItem.Data[0] = newId;
                newItem.Data[1] = "text00";

                // [0]번은 "app이 일아서 생성해주는 id"
                // [1]번은 "DrawingItem의 type_name"
                // [2]번은 "DrawingItem의 id"
                // [3]번은 "소유자 계정명" 이다
                newItem.Data[3] = myWindowsUserName;


                newItem.Data[11] = "input text";     // Input Text
                newItem.Data[12] = "Segoe UI";      // Font Family
                newItem.Data[13] = "10";     // Font Size
                newItem.Data[14] = "0";     // ForeColor
                newItem.Data[15] = "false"; // IsBold
                newItem.Data[16] = "false"; // IsItalic
                newItem.Data[17] = "false"; // IsUnderline
                newItem.Data[18] = "#FF000000"; // Fore Color
                newItem.Data[19] = "Center, Center"; // Alignment
                newItem.Data[20] = "5, 5, 5, 5";     // Padding
                //21 주석높이
                newItem.Data[22] = "1"; // Border Thickness
                newItem.Data[23] = "Solid"; // Border Style
                newItem.Data[24] = "#FF000000"; // Border Color
                                                //25 오르쏘{직,평}
                                                //26 오르쏘{직,평}orNU 라인or분기선NS 라인or분기선NN
                                                //27 회전각3
                newItem.Data[28] = "0";
                // In ARGB notation '#00FFFFFF' has alpha 00, so the default background is fully
                // transparent.
                newItem.Data[31] = "#00FFFFFF"; // Background
                newItem.Data[32] = "0";

                targetList.Add(newItem);
            }

            if (!HasType("rect00"))
            {
                string newId = "ANB_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var newItem = new DrawingItem
                {
                    Id = newId,
                    Data = new List<string>(new string[50])
                };
                newItem.Data[0] = newId;
                newItem.Data[1] = "rect00";

                // [0]번은 "app이 일아서 생성해주는 id"
                // [1]번은 "DrawingItem의 type_name"
                // [2]번은 "DrawingItem의 id"
                // [3]번은 "소유자 계정명" 이다
                newItem.Data[3] = myWindowsUserName;


                // Apart from the empty input text, the rectangle preset writes the same slots with
                // the same values as the text preset.
                newItem.Data[11] = "";     // Input Text
                newItem.Data[12] = "Segoe UI";      // Font Family
                newItem.Data[13] = "10";     // Font Size
                newItem.Data[14] = "0";     // ForeColor
                newItem.Data[15] = "false"; // IsBold
                newItem.Data[16] = "false"; // IsItalic
                newItem.Data[17] = "false"; // IsUnderline
                newItem.Data[18] = "#FF000000"; // Fore Color
                newItem.Data[19] = "Center, Center"; // Alignment
                newItem.Data[20] = "5, 5, 5, 5";     // Padding
                //21 주석높이
                newItem.Data[22] = "1"; // Border Thickness
                newItem.Data[23] = "Solid"; // Border Style
                newItem.Data[24] = "#FF000000"; // Border Color
                                                //25 오르쏘{직,평}
                                                //26 오르쏘{직,평}orNU 라인or분기선NS 라인or분기선NN
                                                //27 회전각3
                newItem.Data[28] = "0";
                newItem.Data[31] = "#00FFFFFF"; // Background
                newItem.Data[32] = "0";

                targetList.Add(newItem);
            }

            if (!HasType("circ00"))
            {
                string newId = "ANB_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var newItem = new DrawingItem
                {
                    Id = newId,
                    Data = new List<string>(new string[50])
                };
                newItem.Data[0] = newId;
                newItem.Data[1] = "circ00";

                // [0]번은 "app이 일아서 생성해주는 id"
                // [1]번은 "DrawingItem의 type_name"
                // [2]번은 "DrawingItem의 id"
                // [3]번은 "소유자 계정명" 이다
                newItem.Data[3] = myWindowsUserName;


                // The circle preset is identical to the rectangle preset, including the empty
                // input text.
                newItem.Data[11] = "";     // Input Text
                newItem.Data[12] = "Segoe UI";      // Font Family
                newItem.Data[13] = "10";     // Font Size
                newItem.Data[14] = "0";     // ForeColor
                newItem.Data[15] = "false"; // IsBold
                newItem.Data[16] = "false"; // IsItalic
                newItem.Data[17] = "false"; // IsUnderline
                newItem.Data[18] = "#FF000000"; // Fore Color
                newItem.Data[19] = "Center, Center"; // Alignment
                newItem.Data[20] = "5, 5, 5, 5";     // Padding
                //21 주석높이
                newItem.Data[22] = "1"; // Border Thickness
                newItem.Data[23] = "Solid"; // Border Style
                newItem.Data[24] = "#FF000000"; // Border Color
                                                //25 오르쏘{직,평}
                                                //26 오르쏘{직,평}orNU 라인or분기선NS 라인or분기선NN
                                                //27 회전각3
                newItem.Data[28] = "0";
                newItem.Data[31] = "#00FFFFFF"; // Background
                newItem.Data[32] = "0";

                targetList.Add(newItem);
            }

            if (!HasType("imag00"))
            {
                string newId = "ANB_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var newItem = new DrawingItem
                {
                    Id = newId,
                    Data = new List<string>(new string[50])
                };
                newItem.Data[0] = newId;
                newItem.Data[1] = "imag00";

                // [0]번은 "app이 일아서 생성해주는 id"
                // [1]번은 "DrawingItem의 type_name"
                // [2]번은 "DrawingItem의 id"
                // [3]번은 "소유자 계정명" 이다
                newItem.Data[3] = myWindowsUserName;


                // The image preset sets no text, font or background slots, so 11–20 and 31 stay
                // null.
                newItem.Data[22] = "1"; // Border Thickness
                newItem.Data[23] = "Solid"; // Border Style
                newItem.Data[24] = "#FF000000"; // Border Color
                newItem.Data[28] = "0"; //Rotate Angle
                newItem.Data[32] = "0"; //Edit Mode

                targetList.Add(newItem);
            }

            if (!HasType("line00"))
            {
                string newId = "ANB_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var newItem = new DrawingItem
                {
                    Id = newId,
                    Data = new List<string>(new string[50])
                };
                newItem.Data[0] = newId;
                newItem.Data[1] = "line00";

                // [0]번은 "app이 일아서 생성해주는 id"
                // [1]번은 "DrawingItem의 type_name"
                // [2]번은 "DrawingItem의 id"
                // [3]번은 "소유자 계정명" 이다
                newItem.Data[3] = myWindowsUserName;


                // The line preset uses a border thickness of 2 where the other presets use 1, and
                // it leaves slot 32 unset.
                newItem.Data[22] = "2"; // Border Thickness
                newItem.Data[23] = "Solid"; // Border Style
                newItem.Data[24] = "#FF000000"; // Border Color
                // Slot 25 is set only for the line preset: the start's and end's arrow style (N: none),
                // which UpdateLineArrows draws.
                newItem.Data[25] = "NN";
                newItem.Data[28] = "0"; //Rotate Angle


                targetList.Add(newItem);
            }
        }

        /// <summary>
        /// 사용자가 설정한 UserSetItem의 배관 배라점(20m, 20m)을 3D 그리드 크기로 자동 반영합니다.
        /// </summary>
        public static void Configure3DRoutingGridFromProject(bool force = false)
        {
            // Sizes the 3D routing grid from slots 601 (width) and 602 (height) of the user
            // settings item, in metres, using fixed 0.25 m cells. A missing item, a short Data
            // list, empty or non-numeric text, or a value of zero or less each return without
            // changing the grid.
            if (AppSettings.GlobalProjectData.UserSetItem?.Data == null)
                return;

            // The Count > 601 check guards the index; a shorter list yields an empty string, which
            // the parse below rejects.
            string widthStr = AppSettings.GlobalProjectData.UserSetItem.Data.Count > 601
                ? AppSettings.GlobalProjectData.UserSetItem.Data[601]
                : "";

            string heightStr = AppSettings.GlobalProjectData.UserSetItem.Data.Count > 602
                ? AppSettings.GlobalProjectData.UserSetItem.Data[602]
                : "";

            // 문자열이 숫자가 아니면(빈칸, 잘못된 글자 등) 아예 작업을 멈춥니다.
            if (!double.TryParse(widthStr, out double widthM) || widthM <= 0)
                return;

            // Both checks return without any message. TryParse without a format provider follows
            // the current culture's decimal separator, unlike NpsSortKey, which parses with the
            // invariant culture.
            if (!double.TryParse(heightStr, out double heightM) || heightM <= 0)
                return;

            // Math.Ceiling rounds partial cells up: 100 m gives 400 cells, and 20.1 m gives 80.4,
            // which becomes 81 cells.
            int nextGridSizeX = (int)Math.Ceiling(widthM / 0.25);  // 20m / 0.25 = 80 셀
            int nextGridSizeY = (int)Math.Ceiling(heightM / 0.25); // 20m / 0.25 = 80 셀

            var (currentGridSizeX, currentGridSizeY) = ObstacleManager.GridSize;

            // Unless force is true, a grid whose positive size already matches is left alone, so
            // repeated calls with the same settings do not reconfigure. With force = true it is
            // reconfigured even when the size matches.
            if (!force &&
                currentGridSizeX == nextGridSizeX &&
                currentGridSizeY == nextGridSizeY &&
                currentGridSizeX > 0 &&
                currentGridSizeY > 0)
            {
                return;
            }

            // The 0.25f cell size must stay equal to the 0.25 divisor used above, or the cell
            // counts would no longer cover the requested width and height.
            ObstacleManager.Configure(nextGridSizeX, nextGridSizeY, 0.25f); // 1셀 0.25m로 세팅
        }

        public static void Ensure3DRoutingGridConfigured()
        {
            // Configures the grid only when either current dimension is zero or less. Once a
            // positive size is set, later edits to slots 601 and 602 take effect only through a
            // direct call to Configure3DRoutingGridFromProject.
            var (gridSizeX, gridSizeY) = ObstacleManager.GridSize;

            if (gridSizeX > 0 && gridSizeY > 0)
                return;

            // Called without force; because the grid is unset at this point, the equality shortcut
            // inside cannot apply.
            Configure3DRoutingGridFromProject();
        }

        /// <summary>
        /// On failure the message box is shown and PipeNPSList keeps whatever it held before, which
        /// is the empty initial list if nothing has been loaded yet.
        /// </summary>
        public static void LoadPipeScheduleTableFromDefault()
        {
            try
            {
                // ReadJsonResource throws both for a missing resource and for a JSON null, so both
                // cases land in the catch.
                PipeNPSList = ReadJsonResource<List<PipeInsideDiameterEntry>>("Data/pipedata.json");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Pipedata loading fail: " + ex.Message, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Takes the pipe table as JSON text. A null or empty result is turned into an exception so
        /// that it follows the same recovery path as a parse error.
        /// </summary>
        public static void LoadPipeScheduleTableFromPESfile(string json)
        {
            try
            {
                // JsonSerializer matches property names case-sensitively by default, so the JSON
                // keys must be spelled exactly 'NPS' and 'InsideDiameter'.
                var result = JsonSerializer.Deserialize<List<PipeInsideDiameterEntry>>(json);
                if (result == null || result.Count == 0)
                    throw new Exception("Error: pipedata.json content is empty or the format is invalid.");

                PipeNPSList = result;
            }
            catch (Exception ex)
            {
                // Recovery runs before the warning is shown. If the default resource also fails,
                // the user first sees its error box and then this warning.
                LoadPipeScheduleTableFromDefault(); // 파싱 실패 시 자동 복구

                System.Windows.MessageBox.Show(
                    $"Unable to read pipe data from the PES file, so the system default pipedata.json has been restored.\n\nReason: {ex.Message}",
                    "Pipe Data Recovery",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
        }

        /// <summary>
        /// Turns a nominal pipe size into a number for ordering by adding up its space-separated
        /// whole and fractional parts. For example, '1 1/2"' loses the quote, splits into '1' and
        /// '1/2', and gives 1 + 0.5 = 1.5, while '1/8' gives 0.125.
        /// </summary>
        public static double NpsSortKey(string nps)
        {
            // Null, empty or blank input maps to double.MaxValue, so it orders after every real
            // size.
            if (string.IsNullOrWhiteSpace(nps)) return double.MaxValue;
            // Only double quotes are removed; any other mark attached to a number makes that part
            // unparseable.
            nps = nps.Trim().Replace("\"", "");
            double sum = 0;
            foreach (var part in nps.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Contains('/'))
                {
                    var sp = part.Split('/');
                    // A fraction counts only when it has exactly two numeric sides and a non-zero
                    // denominator, so '3/0' and '1/2/3' add nothing.
                    if (sp.Length == 2 &&
                        double.TryParse(sp[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var n) &&
                        double.TryParse(sp[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var d) &&
                        d != 0)
                    {
                        sum += n / d;
                    }
                }
                else
                {
                    // Parts that fail to parse add 0, so text with no number at all, such as
                    // 'abc', returns 0 rather than MaxValue.
                    if (double.TryParse(part, NumberStyles.Number, CultureInfo.InvariantCulture, out var x))
                        sum += x;
                }
            }
            return sum;
        }

        /// <summary>
        /// Returns the inside diameter for a size and schedule as text, or null when the size is
        /// not in PipeNPSList or the schedule is not one of its keys. Both arguments must be
        /// non-null, because Trim is called on them.
        /// </summary>
        public static string? LookupInsideDiameter(string size, string schedule)
        {
            size = size.Trim();
            schedule = schedule.Trim();

            // Size matching is exact after trimming, so '1 1/2"' and '1-1/2"' are different keys,
            // and only the first entry with a given NPS is used.
            var pipe = PipeNPSList.FirstOrDefault(p => p.NPS == size);
            // The double is converted to text with the current culture's number format.
            if (pipe != null && pipe.InsideDiameter.TryGetValue(schedule, out var id))
                return id.ToString();

            return null;
        }

        /// <summary>
        /// Unlike the pipe loader, a failure here replaces ErrorMessages with an empty dictionary,
        /// so later lookups find nothing rather than stale entries.
        /// </summary>
        public static void LoadErrorMessages()
        {
            try
            {
                ErrorMessages = ReadJsonResource<Dictionary<string, string>>("Data/errorlist.json");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error list loading fail: " + ex.Message, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ErrorMessages = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Uses the same load-or-empty pattern as LoadErrorMessages, with its own resource and its
        /// own dictionary.
        /// </summary>
        public static void LoadErrorMessages3D()
        {
            try
            {
                ErrorMessages3D = ReadJsonResource<Dictionary<string, string>>("Data/errorlist3D.json");
            }
            catch (Exception ex)
            {
                MessageBox.Show("3D error list loading fail: " + ex.Message, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ErrorMessages3D = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Builds a file with one case, 'case01', holding streams numbered 1 to 100, each with
        /// empty value dictionaries. The capacities set here are the same defaults that
        /// NormalizeHmbFile restores.
        /// </summary>
        public static HmbFile CreateDefaultHmbFile()
        {
            var curFile = new HmbFile
            {
                Version = 1,
                CaseCapacity = 10,
                StreamCapacity = 1000,
                PropertyCapacity = 400
            };

            var firstCase = new HmbCase
            {
                CaseId = "case01",
                CaseName = "Case 1"
            };

            // 기본 골격만 생성: 빈 스트림 100개
            for (int i = 1; i <= 100; i++)
            {
                // Stream numbers start at 1, not 0.
                firstCase.Streams.Add(new HmbStream
                {
                    StreamNo = i,
                    UserValues = new Dictionary<int, string>(),
                    AbsoluteValues = new Dictionary<int, string>()
                });
            }

            curFile.Cases.Add(firstCase);
            return curFile;
        }

        /// <summary>
        /// Creates the default file only when none is set, then normalizes in either case, so a
        /// loaded file with gaps is repaired in place.
        /// </summary>
        public static void EnsureCurrentHmbFile()
        {
            if (GlobalProjectData.CurrentHmbFile == null)
                GlobalProjectData.CurrentHmbFile = CreateDefaultHmbFile();

            NormalizeHmbFile(GlobalProjectData.CurrentHmbFile);
        }

        /// <summary>
        /// Repairs an HmbFile in place: non-positive capacities get their defaults, an empty case
        /// list gets one case, and cases and streams are cut down to their capacities. Null input
        /// returns at once.
        /// </summary>
        public static void NormalizeHmbFile(HmbFile file)
        {
            if (file == null) return;

            // Capacities are fixed first because the truncation steps below depend on them; Take
            // with a negative count would return an empty sequence.
            if (file.Version <= 0) file.Version = 1;
            if (file.CaseCapacity <= 0) file.CaseCapacity = 10;
            if (file.StreamCapacity <= 0) file.StreamCapacity = 1000;
            if (file.PropertyCapacity <= 0) file.PropertyCapacity = 400;
            if (file.Cases == null) file.Cases = new List<HmbCase>();

            // The case added here has no streams, unlike CreateDefaultHmbFile, which adds 100.
            if (file.Cases.Count == 0)
            {
                file.Cases.Add(new HmbCase
                {
                    CaseId = "case01",
                    CaseName = "Case 1",
                    Streams = new List<HmbStream>()
                });
            }

            if (file.Cases.Count > file.CaseCapacity)
            {
                // Keeps the first CaseCapacity cases in list order; with the default of 10, a file
                // with 12 cases loses its last two.
                file.Cases = file.Cases.Take(file.CaseCapacity).ToList();
            }

            for (int i = 0; i < file.Cases.Count; i++)
            {
                // A null entry is replaced by a new case, which then takes its id and name from
                // its position in the list.
                var c = file.Cases[i] ?? new HmbCase();

                // Ids are zero-padded to two digits: i = 0 gives 'case01', i = 11 gives 'case12',
                // and i = 99 gives 'case100'.
                if (string.IsNullOrWhiteSpace(c.CaseId))
                    c.CaseId = $"case{i + 1:00}";

                if (string.IsNullOrWhiteSpace(c.CaseName))
                    c.CaseName = $"Case {i + 1}";

                // When a case exceeds StreamCapacity, the truncation below sorts by StreamNo and
                // keeps the lowest numbers, so that case also ends up in ascending order. A case
                // within capacity keeps its original order.
                if (c.Streams == null)
                    c.Streams = new List<HmbStream>();

                // 1000개 넘으면 잘라냄
                if (c.Streams.Count > file.StreamCapacity)
                    c.Streams = c.Streams.OrderBy(x => x.StreamNo).Take(file.StreamCapacity).ToList();

                // 딕셔너리 보정
                foreach (var row in c.Streams)
                {
                    // Missing dictionaries are replaced so that code using the rows can add values
                    // without null checks.
                    if (row.UserValues == null) row.UserValues = new Dictionary<int, string>();
                    if (row.AbsoluteValues == null) row.AbsoluteValues = new Dictionary<int, string>();
                }

                // The write-back matters for a null entry replaced above; for an existing case it
                // stores the same object again.
                file.Cases[i] = c;
            }
        }

        /// <summary>
        /// Returns a new list sorted by DisplayOrder, so callers can change it without affecting
        /// HmbPropertyCatalog.
        /// </summary>
        public static List<HmbPropertyDefinition> GetHmbPropertiesForGrid()
        {
            return HmbPropertyCatalog.OrderBy(x => x.DisplayOrder).ToList();
        }

        /// <summary>
        /// Loads a resource addressed by a relative URI through the WPF application's resource
        /// lookup. A null stream info becomes a FileNotFoundException that names the path.
        /// </summary>
        public static string ReadTextResource(string relativePath)
        {
            var info = System.Windows.Application.GetResourceStream(
                new Uri(relativePath, UriKind.Relative));

            if (info == null)
                throw new FileNotFoundException("Resource not found: " + relativePath);

            // Disposing the reader also closes the resource stream when the method returns.
            using var reader = new StreamReader(info.Stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Deserialization errors propagate to the caller, and a JSON null literal is turned into
        /// an exception, so a successful call never returns null.
        /// </summary>
        public static T ReadJsonResource<T>(string relativePath)
        {
            string text = ReadTextResource(relativePath);

            var result = JsonSerializer.Deserialize<T>(text);
            if (result == null)
                throw new Exception("Invalid or empty json: " + relativePath);

            return result;
        }

        public static Dictionary<string, Dictionary<string, Dictionary<string, double>>> ReadUnitSetResource()
        {
            // The unit-set table is three levels of dictionaries ending in double values. There is
            // no catch here, so a missing or invalid resource throws to the caller.
            return ReadJsonResource<Dictionary<string, Dictionary<string, Dictionary<string, double>>>>(
                "Data/unitset.json"
            );
        }

        /// <summary>
        /// Shape of one entry in the pipe data JSON: a nominal size string and a map from schedule
        /// name to inside diameter.
        /// </summary>
        public class PipeInsideDiameterEntry
        {
            public string NPS { get; set; }
            public Dictionary<string, double> InsideDiameter { get; set; }
        }

        /// <summary>
        /// Starts empty, so LookupInsideDiameter returns null for every size until a loader
        /// succeeds. The setter is public, so other code can also replace the list.
        /// </summary>
        public static List<PipeInsideDiameterEntry> PipeNPSList { get; set; } = new();
        /// <summary>
        /// The setters are private, so only the loaders in this class replace these dictionaries.
        /// </summary>
        public static Dictionary<string, string> ErrorMessages { get; private set; } = new();
        public static Dictionary<string, string> ErrorMessages3D { get; private set; } = new();

        /// <summary>
        /// Shared project state: Configure3DRoutingGridFromProject reads UserSetItem, and
        /// EnsureCurrentHmbFile fills CurrentHmbFile. Both start as null.
        /// </summary>
        public static class GlobalProjectData
        {
            public static DrawingItem UserSetItem { get; set; }
            public static HmbFile CurrentHmbFile { get; set; }
        }

        public class HmbFile
        {
            /// <summary>
            /// When JSON lacks one of these fields, System.Text.Json leaves the initializer value
            /// in place, so a deserialized file keeps these defaults.
            /// </summary>
            public int Version { get; set; } = 1;
            public int CaseCapacity { get; set; } = 10;
            public int StreamCapacity { get; set; } = 1000;
            public int PropertyCapacity { get; set; } = 400;
            public List<HmbCase> Cases { get; set; } = new();
        }

        public class HmbCase
        {
            public string CaseId { get; set; } = "";
            public string CaseName { get; set; } = "";
            public List<HmbStream> Streams { get; set; } = new();
        }

        public class HmbStream
        {
            public int StreamNo { get; set; }
            /// <summary>
            /// Stream values are held as strings keyed by int, in two separate dictionaries per
            /// stream.
            /// </summary>
            public Dictionary<int, string> UserValues { get; set; } = new();
            public Dictionary<int, string> AbsoluteValues { get; set; } = new();
        }

        public class HmbPropertyDefinition
        {
            public int Address { get; set; }
            public string Label { get; set; } = "";
            public string Category { get; set; } = "";
            public string DataType { get; set; } = "";
            public string UnitKey { get; set; } = "";
            public bool HasAbsoluteValue { get; set; }
            public int DisplayOrder { get; set; }
        }
        /// <summary>
        /// Eleven fixed properties grouped by hundreds: Common at 1–3, Liquid at 101–105 and Vapor
        /// at 201–205. Each entry's DisplayOrder equals its Address, so sorting by one also sorts
        /// by the other. The readonly modifier only stops the field from being reassigned; the list
        /// itself can still be changed.
        /// </summary>
        public static readonly List<HmbPropertyDefinition> HmbPropertyCatalog = new()
        {
            new HmbPropertyDefinition
            {
                Address = 1, Label = "Stream Name", Category = "Common",
                DataType = "string", UnitKey = "", HasAbsoluteValue = false, DisplayOrder = 1
            },
            new HmbPropertyDefinition
            {
                Address = 2, Label = "Service", Category = "Common",
                DataType = "string", UnitKey = "", HasAbsoluteValue = false, DisplayOrder = 2
            },
            new HmbPropertyDefinition
            {
                Address = 3, Label = "Temperature", Category = "Common",
                DataType = "number", UnitKey = "Temp", HasAbsoluteValue = true, DisplayOrder = 3
            },

            new HmbPropertyDefinition
            {
                Address = 101, Label = "Liquid Flow Rate", Category = "Liquid",
                DataType = "number", UnitKey = "Mflow", HasAbsoluteValue = true, DisplayOrder = 101
            },
            new HmbPropertyDefinition
            {
                Address = 103, Label = "Liquid Density", Category = "Liquid",
                DataType = "number", UnitKey = "Density", HasAbsoluteValue = true, DisplayOrder = 103
            },
            new HmbPropertyDefinition
            {
                Address = 104, Label = "Liquid Viscosity", Category = "Liquid",
                DataType = "number", UnitKey = "Viscosity", HasAbsoluteValue = true, DisplayOrder = 104
            },
            new HmbPropertyDefinition
            {
                Address = 105, Label = "Liquid Surface Tension", Category = "Liquid",
                DataType = "number", UnitKey = "Surface", HasAbsoluteValue = true, DisplayOrder = 105
            },

            new HmbPropertyDefinition
            {
                Address = 201, Label = "Vapor Flow Rate", Category = "Vapor",
                DataType = "number", UnitKey = "Mflow", HasAbsoluteValue = true, DisplayOrder = 201
            },
            new HmbPropertyDefinition
            {
                Address = 202, Label = "Vapor MW", Category = "Vapor",
                DataType = "number", UnitKey = "", HasAbsoluteValue = true, DisplayOrder = 202
            },
            new HmbPropertyDefinition
            {
                Address = 204, Label = "Vapor Viscosity", Category = "Vapor",
                DataType = "number", UnitKey = "Viscosity", HasAbsoluteValue = true, DisplayOrder = 204
            },
            new HmbPropertyDefinition
            {
                Address = 205, Label = "Vapor Z", Category = "Vapor",
                DataType = "number", UnitKey = "", HasAbsoluteValue = true, DisplayOrder = 205
            }
        };

        /// <summary>
        /// Folder paths under the user's local application data folder, in a 'PHASER' subfolder.
        /// They are computed once, when the class is first used, and this class creates no folders.
        /// </summary>
        public static class Paths
        {
            /// <summary>
            /// RootDirectory must stay first. Static initializers run in textual order and the
            /// properties below read it during initialization, so moving it down would pass null to
            /// Path.Combine, which throws.
            /// </summary>
            public static string RootDirectory { get; } =
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PHASER");

            public static string SettingsDirectory { get; } =
                Path.Combine(RootDirectory, "Settings");

            public static string LicenseDirectory { get; } =
                Path.Combine(RootDirectory, "License");

            public static string AiConnectionDirectory { get; } =
                Path.Combine(RootDirectory, "AI", "Connection");

            /// <summary>
            /// Nested locations are passed as separate segments, so Path.Combine inserts the
            /// platform's directory separator between them.
            /// </summary>
            public static string ApiChatCredentialsDirectory { get; } =
                Path.Combine(RootDirectory, "AI", "ApiChat", "Credentials");

            public static string ApiChatConversationsDirectory { get; } =
                Path.Combine(RootDirectory, "AI", "ApiChat", "Conversations");

            public static string AiLogDirectory { get; } =
                Path.Combine(RootDirectory, "Logs", "AI");

            public static string BackupDirectory { get; } =
                Path.Combine(RootDirectory, "Backup");

            public static string WebView2Directory { get; } =
                Path.Combine(RootDirectory, "Cache", "WebView2");

            public static string RuntimeDirectory { get; } =
                Path.Combine(RootDirectory, "Runtime");
        }
    }
}

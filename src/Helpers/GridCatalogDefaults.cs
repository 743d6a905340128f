
/*
 * Fills the shared GridCatalog with the fixed property rows of 24 grids, one Register call per
 * row. Each row is keyed by a lowercase grid code plus an integer property id. Each row also
 * carries a display label, a category string, and a unit that is given either as literal text or
 * as a numeric code. All of the work sits in the static constructor, so it runs once, at the first
 * touch of any member of this class; the empty EnsureLoaded method exists to make that first
 * touch. The same id often means different things in different grids, so a row is identified by
 * the pair of grid code and id, never by the id alone.
 */
namespace OBLELIX.Helpers;

/// <summary>
/// Built-in property catalogue for the pipe and equipment grids, baked into
/// a C# static class.
///
/// On app startup, EnsureLoaded() is invoked once. The static constructor
/// calls GridCatalog.Register() for every (grid_name, property_id) tuple.
/// </summary>
public static class GridCatalogDefaults
{
    /// <summary>
    /// Because this is an explicit static constructor, the runtime runs it exactly once, before the
    /// first access to any static member of the class. Threads that reach the class meanwhile wait,
    /// so these calls never run twice or in parallel from here. If any Register call throws, the
    /// exception surfaces as a TypeInitializationException at that first access, and every later
    /// access to the class throws again. A single failing row therefore leaves the whole class
    /// unusable for the rest of the process. Calls run strictly top to bottom.
    /// </summary>
    static GridCatalogDefaults()
    {
        // ─── BATL (Battery Limit) ─────────────
        GridCatalog.Register("batl", 2, "Name", "", "Unit");
        // 201 is the Service row here and in every equipment grid. The two process-line grids,
        // prli and prnn, register Service under id 4 instead and leave 201 unregistered. opcc has
        // no Service row at all, so code that wants a service value has to know which id its grid
        // uses.
        GridCatalog.Register("batl", 201, "Service", "", "");
        // 123 is the 3D transparency row with the literal unit text "%". The line grids prli and
        // prnn carry the same label under 501 instead. The waypoint and OPC connector grids
        // register no transparency row.
        GridCatalog.Register("batl", 123, "3D transparency", "", "%");
        // Ids 1101–1103 and 1104–1106 carry the same three labels, Pressure Inlet, Pressure Outlet
        // and Pressure Drop, with the same categories and codes. Only the id tells the two triples
        // apart. The same six-row block reappears, unchanged, in bran, redu, cvlv, mvlv, flow,
        // chek, stra and hets; pump, comp and hexr relabel parts of it.
        GridCatalog.Register("batl", 1101, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("batl", 1102, "Pressure Outlet", "Pressure(gauge)", 1003);
        // Wherever a row passes a numeric code as its last argument, that code stays tied to its
        // category across this file. Pressure(gauge) always comes with 1003, Pressure Drop with
        // 1002, Length with 1005, Elevation Change with 1016 and Size with 1018. A new row that
        // copies the category and code of an existing row keeps that pairing intact.
        GridCatalog.Register("batl", 1103, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("batl", 1104, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("batl", 1105, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("batl", 1106, "Pressure Drop", "Pressure Drop", 1002);
        // 993 Flip (3D Modeling) passes empty category and unit. batl registers it, but bran does
        // not. redu, cvlv, mvlv, flow, chek, stra and wayp reuse the same id and label.
        GridCatalog.Register("batl", 993, "Flip (3D Modeling)", "", "");
        // 997 and 998 are the X and Z plot coordinates, each with category Length and code 1005.
        // Every grid registers them except opcc, prli and prnn. The rack grid keeps these two ids
        // but relabels them as rack-center coordinates.
        GridCatalog.Register("batl", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("batl", 998, "Plot Z Coordinate", "Length", 1005);
        // 1001 is an Elevation Change row with code 1016 in every grid that registers it, but the
        // label follows what is measured. It is the pipe center here, Bottom TL for the vessels,
        // body center for the inline valves and meters, and skid bottom for heaters and
        // compressors. Elsewhere it is the platform bottom, the pit top, or the column base on the
        // rack.
        GridCatalog.Register("batl", 1001, "Elevation at Pipe Center", "Elevation Change", 1016);
        // 999 and 1000 give the item's size, but the category depends on the grid. The pipe spool
        // here, and the bodies of the valves, meter, check valve and strainer, use Pipe Inside
        // Diameter with 1015 for 999. Vessels, exchangers and pumps use Size with 1018. 1000 is
        // Size with 1018 in every grid that registers it.
        GridCatalog.Register("batl", 999, "Spool Pipe Diameter", "Pipe Inside Diameter", 1015);
        GridCatalog.Register("batl", 1000, "Spool Pipe Length", "Size", 1018);
        GridCatalog.Register("batl", 995, "Orientation", "", "");
        // 995 Orientation carries neither category nor unit. 996 Rotation in XZ Plane passes only
        // the literal degree text as its unit, as do the rotation rows registered under 994 on the
        // reducer and inline items.
        GridCatalog.Register("batl", 996, "Rotation in XZ Plane", "", "º");

        // ─── OPCC (OPC Connector) ─────────────
        GridCatalog.Register("opcc", 11, "Paired OPC", "", "");
        // The OPC connector rows have no geometry or process values: every call passes an empty
        // category and an empty unit. Ids 11–19 here overlap ids that mean nominal size, schedule
        // and diameters in the line grids, so these ids only make sense together with the opcc
        // code.
        GridCatalog.Register("opcc", 12, "To Sheet", "", "");
        GridCatalog.Register("opcc", 13, "From Sheet", "", "");
        // 14 is the connected flowsheet and 19 the connected item; they sit alongside the
        // directional pairs 12–13 and 17–18. Ids 15 and 16 are not registered for this grid.
        GridCatalog.Register("opcc", 14, "Connected Flowsheet", "", "");
        GridCatalog.Register("opcc", 17, "To Item", "", "");
        GridCatalog.Register("opcc", 18, "From Item", "", "");
        GridCatalog.Register("opcc", 19, "Connected Item", "", "");
        // Memo sits under 203, not 201. opcc is the one grid in this file with neither a Name row
        // under 2 nor any Service row.
        GridCatalog.Register("opcc", 203, "Memo", "", "");
        GridCatalog.Register("opcc", 457, "Role", "", "");
        // 458 and 459 hold the To and From sheet ids, next to the To Sheet and From Sheet rows
        // under 12 and 13. 457 holds the Role row. All three have empty category and unit.
        GridCatalog.Register("opcc", 458, "To Sheet ID", "", "");
        GridCatalog.Register("opcc", 459, "From Sheet ID", "", "");

        // ─── BRAN (Amalgamated Pipes) ─────────────
        GridCatalog.Register("bran", 2, "Name", "", "Unit");
        // bran registers the same rows as batl with the same labels, categories and units. Two
        // things differ: the transparency and Service rows come in the opposite order, and there
        // is no 993 Flip row.
        GridCatalog.Register("bran", 123, "3D transparency", "", "%");
        GridCatalog.Register("bran", 201, "Service", "", "");
        GridCatalog.Register("bran", 1101, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("bran", 1102, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("bran", 1103, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("bran", 1104, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("bran", 1105, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("bran", 1106, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("bran", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("bran", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("bran", 1001, "Elevation at Pipe Center", "Elevation Change", 1016);
        GridCatalog.Register("bran", 999, "Spool Pipe Diameter", "Pipe Inside Diameter", 1015);
        GridCatalog.Register("bran", 1000, "Spool Pipe Length", "Size", 1018);
        GridCatalog.Register("bran", 995, "Orientation", "", "");
        GridCatalog.Register("bran", 996, "Rotation in XZ Plane", "", "º");

        // ─── REDU (Reducers) ─────────────
        GridCatalog.Register("redu", 2, "Name", "", "Unit");
        // Compared with batl, the reducer grid adds 991 Reducer Type and 994 Eccentric Rotation.
        // It has no 999 diameter row, and it relabels 1000 as Reducer Length.
        GridCatalog.Register("redu", 123, "3D transparency", "", "%");
        GridCatalog.Register("redu", 201, "Service", "", "");
        GridCatalog.Register("redu", 1101, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("redu", 1102, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("redu", 1103, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("redu", 1104, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("redu", 1105, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("redu", 1106, "Pressure Drop", "Pressure Drop", 1002);
        // Ids 991 and 994 take other meanings elsewhere. 991 is the valve, flowmeter or strainer
        // type, the heater service type, a head length in hexr and the shaft level in pump. 994 is
        // a stem, indicator, cap or drain-port rotation, or a drum head, tank or exchanger type.
        GridCatalog.Register("redu", 991, "Reducer Type", "", "");
        GridCatalog.Register("redu", 993, "Flip (3D Modeling)", "", "");
        GridCatalog.Register("redu", 994, "Eccentric Rotation", "", "º");
        GridCatalog.Register("redu", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("redu", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("redu", 1001, "Elevation at Pipe Center", "Elevation Change", 1016);
        GridCatalog.Register("redu", 1000, "Reducer Length", "Size", 1018);
        GridCatalog.Register("redu", 995, "Orientation", "", "");
        GridCatalog.Register("redu", 996, "Rotation in XZ Plane", "", "º");

        // ─── PRLI (Lines) - PROCESS LINE PHASE - LIQUID/VAPOR ─────────────
        GridCatalog.Register("prli", 2, "Name", "", "Unit");
        // The liquid, vapor and two-phase process-line grid. Its Service row sits under 4, and 3
        // holds the stream number, so neither row shares an id with the equipment grids' Service
        // under 201.
        GridCatalog.Register("prli", 3, "Stream No in HMB", "", "");
        GridCatalog.Register("prli", 4, "Service", "", "");
        // 381 From and 382 To are registered only here and in prnn.
        GridCatalog.Register("prli", 381, "From", "", "");
        GridCatalog.Register("prli", 382, "To", "", "");
        // Temperature and the two pressures use ids 7–9 rather than the 1101 range the equipment
        // grids use, so a line's inlet pressure and an item's inlet pressure are different keys.
        // The pressures still share the Pressure(gauge) category and code 1003.
        GridCatalog.Register("prli", 7, "Temperature", "Temperature", 1001);
        GridCatalog.Register("prli", 8, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("prli", 9, "Pressure Outlet", "Pressure(gauge)", 1003);
        // 5 Phase is registered after 7–9. In this block, ids are grouped by topic rather than
        // sorted, and registration follows this source order.
        GridCatalog.Register("prli", 5, "Phase", "", "");
        GridCatalog.Register("prli", 10, "Piping Class", "", "");
        // Nominal Size under 11 and the downstream diameters of the reducer and enlarger rows use
        // the literal unit text "inch". By contrast, 17 Pipe Inside Diameter uses its own category
        // with code 1015, so the two notions of size are kept apart by both id and unit.
        GridCatalog.Register("prli", 11, "Nominal Size", "", "inch");
        GridCatalog.Register("prli", 12, "Pipe Schedule", "", "");
        GridCatalog.Register("prli", 216, "Line Type", "", "");
        // Four rows hold a length, all as Length with 1005. They are 13 for the user's input, 352
        // for the 3D-modelling value, 353 for the applied value, and 16 for the equivalent length.
        // Note that 353 is registered before 352.
        GridCatalog.Register("prli", 13, "Line Length (User Input)", "Length", 1005);
        GridCatalog.Register("prli", 14, "Fitting Calculation", 2, "");
        // 315 and 316 are the rows whose labels refer to taking elbow equivalent length and line
        // length from the 3D model. Both pass empty category and unit.
        GridCatalog.Register("prli", 315, "Add Eq. Length by elbows from 3D Modeling", "", "");
        GridCatalog.Register("prli", 316, "Estimate Line Length from 3D Modeling", "", "");
        GridCatalog.Register("prli", 353, "Line Length (Applied)", "Length", 1005);
        GridCatalog.Register("prli", 352, "Line Length (3D Modeling)", "Length", 1005);
        // 15 Net Elevation Change shares the Elevation Change category and code 1016 with the
        // equipment elevation rows under 1001.
        GridCatalog.Register("prli", 15, "Net Elevation Change", "Elevation Change", 1016);
        GridCatalog.Register("prli", 16, "Equivalent Length", "Length", 1005);
        // 17 and 18 each have a category named after the quantity, with their own codes: 1015 for
        // the inside diameter and 1014 for the roughness.
        GridCatalog.Register("prli", 17, "Pipe Inside Diameter", "Pipe Inside Diameter", 1015);
        GridCatalog.Register("prli", 18, "Wall Roughness", "Wall Roughness", 1014);
        // 54 holds the two-phase calculation model and passes no unit. prnn registers none of the
        // two-phase rows: 54, 341–342, 69, 321–326 and the regime rows 85–105 are all absent
        // there.
        GridCatalog.Register("prli", 54, "2 Phase Calculation Model", "", "");
        // 341 and 342 are the total flow rate, rated and plain. After them come the liquid rows
        // 20–33 and the vapor rows 35–53. Each side has its own mass flow, design margin and rated
        // mass flow, so a rated liquid flow is under 25 and a rated vapor flow under 41.
        GridCatalog.Register("prli", 341, "Total Flow Rate, Rated", "Mass Flow Rate", 1004);
        GridCatalog.Register("prli", 342, "Total Flow Rate", "Mass Flow Rate", 1004);
        GridCatalog.Register("prli", 20, "Liquid Mass Flow Rate", "Mass Flow Rate", 1004);
        // Design margins pass the category Design Margin with the literal unit "%" rather than a
        // numeric code. The pump margin under 1126 and the compressor margin under 1128 follow the
        // same form.
        GridCatalog.Register("prli", 21, "Liquid Mass Flow Rate Design Margin", "Design Margin", "%");
        GridCatalog.Register("prli", 25, "Liquid Mass Flow Rate rated", "Mass Flow Rate", 1004);
        // Liquid volume flow takes code 1010, but the vapor inlet volume flow under 42 takes 1011.
        // Volume Flow Rate is the one category in this file that appears with two different
        // numeric codes; the compressor volume flows also use 1011 while the pump's use 1010.
        GridCatalog.Register("prli", 26, "Liquid Volume Flow Rate", "Volume Flow Rate", 1010);
        GridCatalog.Register("prli", 23, "Liquid Viscosity", "Viscosity", 1012);
        // 22 Liquid Density shares Density and 1006 with three other sets of rows: the vessel
        // density rows 1111–1112, the stream-block densities 1136–1137 and 1155–1156, and the
        // vapor densities under 43 and 47.
        GridCatalog.Register("prli", 22, "Liquid Density", "Density", 1006);
        GridCatalog.Register("prli", 24, "Liquid Surface Tension", "Surface Tension", 1013);
        GridCatalog.Register("prli", 27, "Liquid Velocity", "Velocity", 1007);
        // Dimensionless quantities such as Reynolds number, friction factor, molecular weight,
        // compressibility and Mach number pass the literal text "[-]" instead of a numeric code.
        GridCatalog.Register("prli", 28, "Liquid Reynolds No", "Reynolds No", "[-]");
        GridCatalog.Register("prli", 29, "Liquid Friction Factor", "Friction Factor", "[-]");
        GridCatalog.Register("prli", 31, "Liquid Pressure Drop by Friction", "Pressure Drop", 1002);
        GridCatalog.Register("prli", 32, "Liquid Pressure Drop by Gravity", "Pressure Drop", 1002);
        GridCatalog.Register("prli", 33, "Liquid DP by Friction / 100 Length", "Pressure Drop", 1002);
        // Vapor rows run from 35 to 53. In prnn the ids 35–44 are reused for non-Newtonian
        // quantities, so 38 is vapor molecular weight here but the consistency index K there.
        GridCatalog.Register("prli", 35, "Vapor Mass Flow Rate", "Mass Flow Rate", 1004);
        GridCatalog.Register("prli", 36, "Vapor Mass Flow Rate Design Margin", "Design Margin", "%");
        GridCatalog.Register("prli", 41, "Vapor Mass Flow Rate rated", "Mass Flow Rate", 1004);
        GridCatalog.Register("prli", 42, "Vapor Volume Flow Rate Inlet", "Volume Flow Rate", 1011);
        GridCatalog.Register("prli", 40, "Vapor Viscosity", "Viscosity", 1012);
        GridCatalog.Register("prli", 38, "Vapor Molecular Weight", "Molecular Weight", "[-]");
        GridCatalog.Register("prli", 39, "Vapor Compressibility", "Compressibility", "[-]");
        GridCatalog.Register("prli", 43, "Vapor Density Inlet", "Density", 1006);
        GridCatalog.Register("prli", 44, "Vapor Velocity Inlet", "Velocity", 1007);
        GridCatalog.Register("prli", 45, "Vapor Reynolds No", "Reynolds No", "[-]");
        GridCatalog.Register("prli", 46, "Vapor Friction Factor", "Friction Factor", "[-]");
        // Vapor density and velocity each appear twice: inlet under 43–44 and outlet under 47–48.
        // Only the inlet side has a matching volume flow row, under 42.
        GridCatalog.Register("prli", 47, "Vapor Density Outlet", "Density", 1006);
        GridCatalog.Register("prli", 48, "Vapor Velocity Outlet", "Velocity", 1007);
        GridCatalog.Register("prli", 49, "Vapor Mach Number", "Mach. Number", "[-]");
        GridCatalog.Register("prli", 51, "Vapor Pressure Drop by Friction", "Pressure Drop", 1002);
        GridCatalog.Register("prli", 52, "Vapor Pressure Drop by Gravity", "Pressure Drop", 1002);
        GridCatalog.Register("prli", 53, "Vapor DP by Friction / 100 Length", "Pressure Drop", 1002);
        // 69 and 321–326 are the two-phase rows. They are not contiguous with the liquid and vapor
        // ranges, and 324 and 326 repeat the labels of 341 and 342 with a Two Phase prefix.
        GridCatalog.Register("prli", 69, "Two Phase Velocity (Homogeneous)", "Velocity", 1007);
        GridCatalog.Register("prli", 321, "Two Phase Density", "Density", 1006);
        GridCatalog.Register("prli", 322, "Two Phase Pressure Drop by Friction", "Pressure Drop", 1002);
        GridCatalog.Register("prli", 323, "Two Phase Pressure Drop by Gravity", "Pressure Drop", 1002);
        GridCatalog.Register("prli", 324, "Two Phase Total Flow Rate, Rated", "Mass Flow Rate", 1004);
        GridCatalog.Register("prli", 325, "Two Phase DP by Friction / 100 Length", "Pressure Drop", 1002);
        GridCatalog.Register("prli", 326, "Two Phase Total Flow Rate", "Mass Flow Rate", 1004);
        // 85, 88, 89, 102 and 105 are the flow-regime rows, one per named correlation, split into
        // vertical and horizontal. All five pass empty category and unit.
        GridCatalog.Register("prli", 85, "Two Flow Regime Vertical(Simpson)", "", "");
        GridCatalog.Register("prli", 88, "Two Flow Regime Vertical(Griffith & Wallies)", "", "");
        GridCatalog.Register("prli", 89, "Two Flow Regime Vertical(Taitel & Dukler)", "", "");
        GridCatalog.Register("prli", 102, "Two Flow Regime Horizontal(Taitel & Dukler)", "", "");
        GridCatalog.Register("prli", 105, "Two Flow Regime Horizontal(Baker)", "", "");
        // 223–261 are the fitting rows. Elbows, tees, valves, entrances, exits and the reducer and
        // enlarger counts use the literal unit "ea". The two downstream diameters use "inch", and
        // the two angles use the degree text.
        GridCatalog.Register("prli", 223, "Elbows: 90 deg STD (R/D=1), screwed", "", "ea");
        GridCatalog.Register("prli", 224, "Elbows: 90 deg STD (R/D=1), flg/wld", "", "ea");
        GridCatalog.Register("prli", 225, "Elbows: 90 deg LR (R/D=1.5), screwed", "", "ea");
        GridCatalog.Register("prli", 226, "Elbows: 90 deg LR (R/D=1.5), flg/wld", "", "ea");
        GridCatalog.Register("prli", 227, "Elbows: 45 deg STD (R/D=1), screwed", "", "ea");
        GridCatalog.Register("prli", 228, "Elbows: 45 deg STD (R/D=1), flg/wld", "", "ea");
        GridCatalog.Register("prli", 229, "Elbows: 45 deg LR (R/D=1.5), screwed", "", "ea");
        GridCatalog.Register("prli", 230, "Elbows: 45 deg LR (R/D=1.5), flg/wld", "", "ea");
        GridCatalog.Register("prli", 231, "Elbows: 180 deg STD (R/D=1), screwed", "", "ea");
        GridCatalog.Register("prli", 232, "Elbows: 180 deg STD (R/D=1), flg/wld", "", "ea");
        GridCatalog.Register("prli", 233, "Elbows: 180 deg LR (R/D=1.5), screwed", "", "ea");
        GridCatalog.Register("prli", 234, "Elbows: 180 deg LR (R/D=1.5), flg/wld", "", "ea");
        GridCatalog.Register("prli", 235, "Tees: As elbow STD, screwed", "", "ea");
        GridCatalog.Register("prli", 236, "Tees: As elbow LR, screwed", "", "ea");
        GridCatalog.Register("prli", 237, "Tees: As elbow STD, flg/wld", "", "ea");
        // Tee rows split into the As elbow group 235–238 and the Run through group 239–241. The
        // Stub-in-type branch variant appears in both groups.
        GridCatalog.Register("prli", 238, "Tees: As elbow Stub-in-type branch", "", "ea");
        GridCatalog.Register("prli", 239, "Tees: Run through Screwed", "", "ea");
        GridCatalog.Register("prli", 240, "Tees: Run through Flanged or welded", "", "ea");
        GridCatalog.Register("prli", 241, "Tees: Run through Stub-in-type branch", "", "ea");
        // The B= values exist only inside the label text; no separate row holds them, so each trim
        // size is its own row with its own id.
        GridCatalog.Register("prli", 242, "Valves Full Open: Gate/Ball/Plug Full line size, B=1", "", "ea");
        GridCatalog.Register("prli", 243, "Valves Full Open: Gate/Ball/Plug Reduced trim, B=0.9", "", "ea");
        GridCatalog.Register("prli", 244, "Valves Full Open: Gate/Ball/Plug Reduced trim, B=0.8", "", "ea");
        // Several valve, entrance, exit, reducer and enlarger labels end in a space, and the
        // string is passed exactly as written. The prnn copies of these rows use the same strings
        // character for character.
        GridCatalog.Register("prli", 245, "Valves Full Open: Globe, Standard ", "", "ea");
        GridCatalog.Register("prli", 246, "Valves Full Open: Globe, Angle or Y ", "", "ea");
        GridCatalog.Register("prli", 247, "Valves Full Open: Diaphragm, Dam type ", "", "ea");
        GridCatalog.Register("prli", 248, "Valves Full Open: Butterfly ", "", "ea");
        GridCatalog.Register("prli", 249, "Valves Full Open: Check Lift", "", "ea");
        GridCatalog.Register("prli", 250, "Valves Full Open: Check Swing", "", "ea");
        GridCatalog.Register("prli", 251, "Valves Full Open: Check Tilting-disk", "", "ea");
        GridCatalog.Register("prli", 252, "Entrance: Sharp-edged ", "", "ea");
        GridCatalog.Register("prli", 253, "Entrance: Inward projecting (Borda) ", "", "ea");
        GridCatalog.Register("prli", 254, "Entrance: Rounded ", "", "ea");
        GridCatalog.Register("prli", 255, "Exit: All types ", "", "ea");
        // The reducer group 256–258 and the enlarger group 259–261 follow the same order:
        // downstream diameter in "inch", then angle in degrees, then count in "ea".
        GridCatalog.Register("prli", 256, "Reducer: Down stream pipe diameter ", "", "inch");
        GridCatalog.Register("prli", 257, "Reducer: Angle of diameter change, degrees ", "", "º");
        GridCatalog.Register("prli", 258, "Reducer: No. of reducer ", "", "ea");
        GridCatalog.Register("prli", 259, "Enlarger: Down stream pipe diameter ", "", "inch");
        GridCatalog.Register("prli", 260, "Enlarger: Angle of diameter change, degrees ", "", "º");
        GridCatalog.Register("prli", 261, "Enlarger: No. of enlarger ", "", "ea");
        // The line grids register 3D transparency under 501, not 123, and register it last.
        GridCatalog.Register("prli", 501, "3D transparency", "", "%");

        // ─── PRNN (Lines) - PROCESS LINE NON-NEWTONIAN FLUIDS ─────────────
        GridCatalog.Register("prnn", 2, "Name", "", "Unit");
        // prnn begins with the same ids 2–33 as prli, with the same labels and units, except that
        // 23 is labelled as apparent viscosity. It skips prli's 54, 341 and 342.
        GridCatalog.Register("prnn", 3, "Stream No in HMB", "", "");
        GridCatalog.Register("prnn", 4, "Service", "", "");
        GridCatalog.Register("prnn", 381, "From", "", "");
        GridCatalog.Register("prnn", 382, "To", "", "");
        GridCatalog.Register("prnn", 7, "Temperature", "Temperature", 1001);
        GridCatalog.Register("prnn", 8, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("prnn", 9, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("prnn", 5, "Phase", "", "");
        GridCatalog.Register("prnn", 10, "Piping Class", "", "");
        GridCatalog.Register("prnn", 11, "Nominal Size", "", "inch");
        GridCatalog.Register("prnn", 12, "Pipe Schedule", "", "");
        GridCatalog.Register("prnn", 216, "Line Type", "", "");
        GridCatalog.Register("prnn", 13, "Line Length (User Input)", "Length", 1005);
        GridCatalog.Register("prnn", 14, "Fitting Calculation", 2, "");
        GridCatalog.Register("prnn", 315, "Add Eq. Length by elbows from 3D Modeling", "", "");
        GridCatalog.Register("prnn", 316, "Estimate Line Length from 3D Modeling", "", "");
        GridCatalog.Register("prnn", 353, "Line Length (Applied)", "Length", 1005);
        GridCatalog.Register("prnn", 352, "Line Length (3D Modeling)", "Length", 1005);
        GridCatalog.Register("prnn", 15, "Net Elevation Change", "Elevation Change", 1016);
        GridCatalog.Register("prnn", 16, "Equivalent Length", "Length", 1005);
        GridCatalog.Register("prnn", 17, "Pipe Inside Diameter", "Pipe Inside Diameter", 1015);
        GridCatalog.Register("prnn", 18, "Wall Roughness", "Wall Roughness", 1014);
        GridCatalog.Register("prnn", 20, "Liquid Mass Flow Rate", "Mass Flow Rate", 1004);
        GridCatalog.Register("prnn", 21, "Liquid Mass Flow Rate Design Margin", "Design Margin", "%");
        GridCatalog.Register("prnn", 25, "Liquid Mass Flow Rate rated", "Mass Flow Rate", 1004);
        GridCatalog.Register("prnn", 26, "Liquid Volume Flow Rate", "Volume Flow Rate", 1010);
        GridCatalog.Register("prnn", 23, "Liquid Viscosity (Apparent)", "Viscosity", 1012);
        GridCatalog.Register("prnn", 22, "Liquid Density", "Density", 1006);
        GridCatalog.Register("prnn", 24, "Liquid Surface Tension", "Surface Tension", 1013);
        GridCatalog.Register("prnn", 27, "Liquid Velocity", "Velocity", 1007);
        GridCatalog.Register("prnn", 28, "Liquid Reynolds No", "Reynolds No", "[-]");
        GridCatalog.Register("prnn", 29, "Liquid Friction Factor", "Friction Factor", "[-]");
        GridCatalog.Register("prnn", 31, "Liquid Pressure Drop by Friction", "Pressure Drop", 1002);
        GridCatalog.Register("prnn", 32, "Liquid Pressure Drop by Gravity", "Pressure Drop", 1002);
        GridCatalog.Register("prnn", 33, "Liquid DP by Friction / 100 Length", "Pressure Drop", 1002);
        // From 35 on, prnn registers power-law rows under ids that prli uses for vapor: shear
        // rate, index n, consistency indices K and K', a Reed-Metzner Reynolds number, and Fanning
        // friction factors. Their units are literal text, some with superscript characters. The
        // exception is 43, the effective viscosity, which uses Viscosity with 1012.
        GridCatalog.Register("prnn", 35, "Shear Rate", "Shear Rate", "sec⁻¹");
        GridCatalog.Register("prnn", 36, "Power Law index (n)", "Power Law Index", "[-]");
        // 37 Flow Regime passes "[-]" as its unit with an empty category, whereas the prli regime
        // rows pass empty for both.
        GridCatalog.Register("prnn", 37, "Flow Regime", "", "[-]");
        GridCatalog.Register("prnn", 38, "Consistency index (K)", "Consistency Index", "Nsⁿ/m²");
        GridCatalog.Register("prnn", 39, "Pipe Consistency index (K')", "Pipe Consistency Index", "Nsⁿ/m²");
        GridCatalog.Register("prnn", 40, "Reed-Metzner Re", "Reynolds No", "[-]");
        GridCatalog.Register("prnn", 41, "Fanning Friction Factor (Laminar)", "Friction Factor", "[-]");
        GridCatalog.Register("prnn", 42, "Fanning Friction Factor (Turbulent)", "Friction Factor", "[-]");
        // There are three Fanning friction factor rows: 41 for laminar, 42 for turbulent and 44
        // unqualified. All use the Friction Factor category with "[-]".
        GridCatalog.Register("prnn", 43, "Viscosity @PT (Effective, Calculated)", "Viscosity", 1012);
        GridCatalog.Register("prnn", 44, "Fanning Friction Factor", "Friction Factor", "[-]");
        // These fitting rows repeat prli 223–261 exactly, so an edit to one list has to be made in
        // the other for the two grids to stay alike.
        GridCatalog.Register("prnn", 223, "Elbows: 90 deg STD (R/D=1), screwed", "", "ea");
        GridCatalog.Register("prnn", 224, "Elbows: 90 deg STD (R/D=1), flg/wld", "", "ea");
        GridCatalog.Register("prnn", 225, "Elbows: 90 deg LR (R/D=1.5), screwed", "", "ea");
        GridCatalog.Register("prnn", 226, "Elbows: 90 deg LR (R/D=1.5), flg/wld", "", "ea");
        GridCatalog.Register("prnn", 227, "Elbows: 45 deg STD (R/D=1), screwed", "", "ea");
        GridCatalog.Register("prnn", 228, "Elbows: 45 deg STD (R/D=1), flg/wld", "", "ea");
        GridCatalog.Register("prnn", 229, "Elbows: 45 deg LR (R/D=1.5), screwed", "", "ea");
        GridCatalog.Register("prnn", 230, "Elbows: 45 deg LR (R/D=1.5), flg/wld", "", "ea");
        GridCatalog.Register("prnn", 231, "Elbows: 180 deg STD (R/D=1), screwed", "", "ea");
        GridCatalog.Register("prnn", 232, "Elbows: 180 deg STD (R/D=1), flg/wld", "", "ea");
        GridCatalog.Register("prnn", 233, "Elbows: 180 deg LR (R/D=1.5), screwed", "", "ea");
        GridCatalog.Register("prnn", 234, "Elbows: 180 deg LR (R/D=1.5), flg/wld", "", "ea");
        GridCatalog.Register("prnn", 235, "Tees: As elbow STD, screwed", "", "ea");
        GridCatalog.Register("prnn", 236, "Tees: As elbow LR, screwed", "", "ea");
        GridCatalog.Register("prnn", 237, "Tees: As elbow STD, flg/wld", "", "ea");
        GridCatalog.Register("prnn", 238, "Tees: As elbow Stub-in-type branch", "", "ea");
        GridCatalog.Register("prnn", 239, "Tees: Run through Screwed", "", "ea");
        GridCatalog.Register("prnn", 240, "Tees: Run through Flanged or welded", "", "ea");
        GridCatalog.Register("prnn", 241, "Tees: Run through Stub-in-type branch", "", "ea");
        GridCatalog.Register("prnn", 242, "Valves Full Open: Gate/Ball/Plug Full line size, B=1", "", "ea");
        GridCatalog.Register("prnn", 243, "Valves Full Open: Gate/Ball/Plug Reduced trim, B=0.9", "", "ea");
        GridCatalog.Register("prnn", 244, "Valves Full Open: Gate/Ball/Plug Reduced trim, B=0.8", "", "ea");
        GridCatalog.Register("prnn", 245, "Valves Full Open: Globe, Standard ", "", "ea");
        GridCatalog.Register("prnn", 246, "Valves Full Open: Globe, Angle or Y ", "", "ea");
        GridCatalog.Register("prnn", 247, "Valves Full Open: Diaphragm, Dam type ", "", "ea");
        GridCatalog.Register("prnn", 248, "Valves Full Open: Butterfly ", "", "ea");
        GridCatalog.Register("prnn", 249, "Valves Full Open: Check Lift", "", "ea");
        GridCatalog.Register("prnn", 250, "Valves Full Open: Check Swing", "", "ea");
        GridCatalog.Register("prnn", 251, "Valves Full Open: Check Tilting-disk", "", "ea");
        GridCatalog.Register("prnn", 252, "Entrance: Sharp-edged ", "", "ea");
        GridCatalog.Register("prnn", 253, "Entrance: Inward projecting (Borda) ", "", "ea");
        GridCatalog.Register("prnn", 254, "Entrance: Rounded ", "", "ea");
        GridCatalog.Register("prnn", 255, "Exit: All types ", "", "ea");
        GridCatalog.Register("prnn", 256, "Reducer: Down stream pipe diameter ", "", "inch");
        GridCatalog.Register("prnn", 257, "Reducer: Angle of diameter change, degrees ", "", "º");
        GridCatalog.Register("prnn", 258, "Reducer: No. of reducer ", "", "ea");
        GridCatalog.Register("prnn", 259, "Enlarger: Down stream pipe diameter ", "", "inch");
        GridCatalog.Register("prnn", 260, "Enlarger: Angle of diameter change, degrees ", "", "º");
        GridCatalog.Register("prnn", 261, "Enlarger: No. of enlarger ", "", "ea");
        GridCatalog.Register("prnn", 501, "3D transparency", "", "%");

        // ─── VDRU (Vertical Drum) ─────────────
        GridCatalog.Register("vdru", 2, "Name", "", "Unit");
        // The four vessel grids share one layout: transparency, service, rotation, plot
        // coordinates, inside diameter, length TL to TL, Bottom TL elevation, two
        // operating-pressure rows, vapor and liquid density, and nine level rows. vdru and colu
        // match row for row. tank adds the box dimensions 981–983 and labels 994 Tank Type, and
        // hdru registers no 994.
        GridCatalog.Register("vdru", 123, "3D transparency", "", "%");
        GridCatalog.Register("vdru", 201, "Service", "", "");
        GridCatalog.Register("vdru", 994, "Drum Head Type", "", "");
        GridCatalog.Register("vdru", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("vdru", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("vdru", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("vdru", 999, "Inside Diameter", "Size", 1018);
        GridCatalog.Register("vdru", 1000, "Length TL to TL", "Size", 1018);
        GridCatalog.Register("vdru", 1001, "Elevation at Bottom TL", "Elevation Change", 1016);
        // 1108 and 1109 both carry the label Operating Pressure at Top with the same category and
        // code, so only the id separates them. In the valve grids, these same ids are Rated Cv and
        // Fp; in pump and comp they are Differential Head and the Differential Pressure Calculated
        // by row.
        GridCatalog.Register("vdru", 1108, "Operating Pressure at Top", "Pressure(gauge)", 1003);
        GridCatalog.Register("vdru", 1109, "Operating Pressure at Top", "Pressure(gauge)", 1003);
        // 1111 and 1112 are vapor and liquid density here. In cvlv and mvlv they are Ideal Cp/Cv
        // Ratio and Characteristic, and in pump they are Upstream Design Pressure and Vapor
        // Pressure.
        GridCatalog.Register("vdru", 1111, "Vapor Density", "Density", 1006);
        GridCatalog.Register("vdru", 1112, "Liquid Density", "Density", 1006);
        // Level rows step one id per level, from 1003 for HHHH down to 1011 for LLLL, with N under
        // 1007 in the middle; all nine use Level with 1017.
        GridCatalog.Register("vdru", 1003, "Liquid Level HHHH", "Level", 1017);
        GridCatalog.Register("vdru", 1004, "Liquid Level HHH", "Level", 1017);
        GridCatalog.Register("vdru", 1005, "Liquid Level HH", "Level", 1017);
        GridCatalog.Register("vdru", 1006, "Liquid Level H", "Level", 1017);
        GridCatalog.Register("vdru", 1007, "Liquid Level N", "Level", 1017);
        GridCatalog.Register("vdru", 1008, "Liquid Level L", "Level", 1017);
        GridCatalog.Register("vdru", 1009, "Liquid Level LL", "Level", 1017);
        GridCatalog.Register("vdru", 1010, "Liquid Level LLL", "Level", 1017);
        GridCatalog.Register("vdru", 1011, "Liquid Level LLLL", "Level", 1017);

        // ─── TANK (Tank - Atmospheric) ─────────────
        GridCatalog.Register("tank", 2, "Name", "", "Unit");
        GridCatalog.Register("tank", 123, "3D transparency", "", "%");
        GridCatalog.Register("tank", 201, "Service", "", "");
        // tank is the only vessel grid with 981–983, whose labels say Rectangular. It also keeps
        // the 999 inside diameter and 1000 length TL to TL rows of the other vessel grids.
        GridCatalog.Register("tank", 981, "Depth (Rectangular)", "Size", 1018);
        GridCatalog.Register("tank", 982, "Width (Rectangular)", "Size", 1018);
        GridCatalog.Register("tank", 983, "Height (Rectangular)", "Size", 1018);
        GridCatalog.Register("tank", 994, "Tank Type", "", "");
        GridCatalog.Register("tank", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("tank", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("tank", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("tank", 999, "Inside Diameter", "Size", 1018);
        GridCatalog.Register("tank", 1000, "Length TL to TL", "Size", 1018);
        GridCatalog.Register("tank", 1001, "Elevation at Bottom TL", "Elevation Change", 1016);
        GridCatalog.Register("tank", 1108, "Operating Pressure at Top", "Pressure(gauge)", 1003);
        GridCatalog.Register("tank", 1109, "Operating Pressure at Top", "Pressure(gauge)", 1003);
        GridCatalog.Register("tank", 1111, "Vapor Density", "Density", 1006);
        GridCatalog.Register("tank", 1112, "Liquid Density", "Density", 1006);
        GridCatalog.Register("tank", 1003, "Liquid Level HHHH", "Level", 1017);
        GridCatalog.Register("tank", 1004, "Liquid Level HHH", "Level", 1017);
        GridCatalog.Register("tank", 1005, "Liquid Level HH", "Level", 1017);
        GridCatalog.Register("tank", 1006, "Liquid Level H", "Level", 1017);
        GridCatalog.Register("tank", 1007, "Liquid Level N", "Level", 1017);
        GridCatalog.Register("tank", 1008, "Liquid Level L", "Level", 1017);
        GridCatalog.Register("tank", 1009, "Liquid Level LL", "Level", 1017);
        GridCatalog.Register("tank", 1010, "Liquid Level LLL", "Level", 1017);
        GridCatalog.Register("tank", 1011, "Liquid Level LLLL", "Level", 1017);

        // ─── COLU (Columns) ─────────────
        GridCatalog.Register("colu", 2, "Name", "", "Unit");
        GridCatalog.Register("colu", 123, "3D transparency", "", "%");
        GridCatalog.Register("colu", 201, "Service", "", "");
        GridCatalog.Register("colu", 994, "Drum Head Type", "", "");
        GridCatalog.Register("colu", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("colu", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("colu", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("colu", 999, "Inside Diameter", "Size", 1018);
        GridCatalog.Register("colu", 1000, "Length TL to TL", "Size", 1018);
        GridCatalog.Register("colu", 1001, "Elevation at Bottom TL", "Elevation Change", 1016);
        GridCatalog.Register("colu", 1108, "Operating Pressure at Top", "Pressure(gauge)", 1003);
        GridCatalog.Register("colu", 1109, "Operating Pressure at Top", "Pressure(gauge)", 1003);
        GridCatalog.Register("colu", 1111, "Vapor Density", "Density", 1006);
        GridCatalog.Register("colu", 1112, "Liquid Density", "Density", 1006);
        GridCatalog.Register("colu", 1003, "Liquid Level HHHH", "Level", 1017);
        GridCatalog.Register("colu", 1004, "Liquid Level HHH", "Level", 1017);
        GridCatalog.Register("colu", 1005, "Liquid Level HH", "Level", 1017);
        GridCatalog.Register("colu", 1006, "Liquid Level H", "Level", 1017);
        GridCatalog.Register("colu", 1007, "Liquid Level N", "Level", 1017);
        GridCatalog.Register("colu", 1008, "Liquid Level L", "Level", 1017);
        GridCatalog.Register("colu", 1009, "Liquid Level LL", "Level", 1017);
        GridCatalog.Register("colu", 1010, "Liquid Level LLL", "Level", 1017);
        GridCatalog.Register("colu", 1011, "Liquid Level LLLL", "Level", 1017);

        // ─── HDRU (Horizontal Drum) ─────────────
        GridCatalog.Register("hdru", 2, "Name", "", "Unit");
        GridCatalog.Register("hdru", 123, "3D transparency", "", "%");
        GridCatalog.Register("hdru", 201, "Service", "", "");
        GridCatalog.Register("hdru", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("hdru", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("hdru", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("hdru", 999, "Inside Diameter", "Size", 1018);
        GridCatalog.Register("hdru", 1000, "Length TL to TL", "Size", 1018);
        GridCatalog.Register("hdru", 1001, "Elevation at Bottom TL", "Elevation Change", 1016);
        GridCatalog.Register("hdru", 1108, "Operating Pressure at Top", "Pressure(gauge)", 1003);
        GridCatalog.Register("hdru", 1109, "Operating Pressure at Top", "Pressure(gauge)", 1003);
        GridCatalog.Register("hdru", 1111, "Vapor Density", "Density", 1006);
        GridCatalog.Register("hdru", 1112, "Liquid Density", "Density", 1006);
        GridCatalog.Register("hdru", 1003, "Liquid Level HHHH", "Level", 1017);
        GridCatalog.Register("hdru", 1004, "Liquid Level HHH", "Level", 1017);
        GridCatalog.Register("hdru", 1005, "Liquid Level HH", "Level", 1017);
        GridCatalog.Register("hdru", 1006, "Liquid Level H", "Level", 1017);
        GridCatalog.Register("hdru", 1007, "Liquid Level N", "Level", 1017);
        GridCatalog.Register("hdru", 1008, "Liquid Level L", "Level", 1017);
        GridCatalog.Register("hdru", 1009, "Liquid Level LL", "Level", 1017);
        GridCatalog.Register("hdru", 1010, "Liquid Level LLL", "Level", 1017);
        GridCatalog.Register("hdru", 1011, "Liquid Level LLLL", "Level", 1017);

        // ─── CVLV (Control Valves) ─────────────
        GridCatalog.Register("cvlv", 2, "Name", "", "Unit");
        // Control-valve rows run in this order: the shared pressure block 1101–1106, the sizing
        // and estimation rows 1107–1125, the inlet block 1131–1142, the outlet block 1151–1160,
        // and then the type, exclusion and 3D placement rows. mvlv repeats this list with
        // identical labels, apart from 991 Control Valve Type and 1990, which it does not
        // register.
        GridCatalog.Register("cvlv", 123, "3D transparency", "", "%");
        GridCatalog.Register("cvlv", 201, "Service", "", "");
        GridCatalog.Register("cvlv", 1101, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("cvlv", 1102, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("cvlv", 1103, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("cvlv", 1104, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("cvlv", 1105, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("cvlv", 1106, "Pressure Drop", "Pressure Drop", 1002);
        // 1107 here is the calculated opening percent. In flow, chek, stra, hets and hexr the same
        // id is the Kv value, and in pump and comp it is a differential head.
        GridCatalog.Register("cvlv", 1107, "Flow Estimation : Cal. Opening %", "Opening", "%");
        // Rated Cv, C1 and the two calculated Cv rows all use the Control Valve Cv category with
        // "[-]". Fp, Max Xtp and the Cp/Cv ratio each have a category named after themselves.
        GridCatalog.Register("cvlv", 1108, "Rated Cv", "Control Valve Cv", "[-]");
        GridCatalog.Register("cvlv", 1109, "Fp", "Fp", "[-]");
        GridCatalog.Register("cvlv", 1110, "Max Xtp", "Max Xtp", "[-]");
        GridCatalog.Register("cvlv", 1111, "Ideal Cp/Cv Ratio", "Ideal Cp/Cv Ratio", "[-]");
        GridCatalog.Register("cvlv", 1112, "Characteristic", "", "");
        GridCatalog.Register("cvlv", 1113, "Gas Cv Method", "", "");
        GridCatalog.Register("cvlv", 1114, "C1", "Control Valve Cv", "[-]");
        // By their labels, the calculated rows form two groups. 1121–1122 belong to
        // opening-percent estimation. 1123–1125 belong to flow estimation, which gives liquid and
        // vapor flows separately as Mass Flow Rate with 1004.
        GridCatalog.Register("cvlv", 1121, "Open % Est. : Cal. Open %", "Opening", "%");
        GridCatalog.Register("cvlv", 1122, "Open % Est. : Cal. Cv", "Control Valve Cv", "[-]");
        GridCatalog.Register("cvlv", 1123, "Flow Est. : Cal. Liq. Flow", "Mass Flow Rate", 1004);
        GridCatalog.Register("cvlv", 1124, "Flow Est. : Cal. Vap. Flow", "Mass Flow Rate", 1004);
        GridCatalog.Register("cvlv", 1125, "Flow Est. : Cal. Cv", "Control Valve Cv", "[-]");
        // The inlet block runs from 1131 to 1142 with no 1132 row, and the outlet block 1151–1160
        // mirrors it without a total-flow row. Both blocks recur with the same ids and units in
        // mvlv, flow, chek, stra, pump and comp; pump and comp label 1133 and 1134 Inlet Flow Rate
        // instead of Inlet Nor Flow.
        GridCatalog.Register("cvlv", 1131, "Inlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("cvlv", 1133, "Inlet Nor Flow (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("cvlv", 1134, "Inlet Nor Flow (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("cvlv", 1135, "Inlet T", "Temperature", 1001);
        GridCatalog.Register("cvlv", 1136, "Inlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("cvlv", 1137, "Inlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("cvlv", 1138, "Inlet M.W", "Molecular Weight", "[-]");
        // Z under 1139 and 1158 uses the Compressibility category, and M.W under 1138 and 1157
        // uses Molecular Weight. These are the same categories as the prli vapor rows 39 and 38.
        GridCatalog.Register("cvlv", 1139, "Inlet Z", "Compressibility", "[-]");
        GridCatalog.Register("cvlv", 1140, "Inlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("cvlv", 1141, "Inlet Viscosity (Vapor)", "Viscosity", 1012);
        GridCatalog.Register("cvlv", 1142, "Inlet Total Flow", "Mass Flow Rate", 1004);
        // The outlet block starts at 1151. Of the ids between the blocks, only 1143 and 1144 are
        // used, by pump and comp for volume flows; no grid registers 1145–1150.
        GridCatalog.Register("cvlv", 1151, "Outlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("cvlv", 1152, "Outlet Nor Flow (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("cvlv", 1153, "Outlet Nor Flow (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("cvlv", 1154, "Outlet T", "Temperature", 1001);
        GridCatalog.Register("cvlv", 1155, "Outlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("cvlv", 1156, "Outlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("cvlv", 1157, "Outlet M.W", "Molecular Weight", "[-]");
        GridCatalog.Register("cvlv", 1158, "Outlet Z", "Compressibility", "[-]");
        GridCatalog.Register("cvlv", 1159, "Outlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("cvlv", 1160, "Outlet Viscosity (Vapor)", "Viscosity", 1012);
        GridCatalog.Register("cvlv", 991, "Control Valve Type", "", "");
        // 1990 is the design-criteria exclusion row, registered by cvlv, flow, hets and pump. In
        // hexr, 1990 is the tube-side exclusion and 1989 the shell-side one.
        GridCatalog.Register("cvlv", 1990, "Exclude from Design Criteria", "", "");
        GridCatalog.Register("cvlv", 993, "Flip (3D Modeling)", "", "");
        GridCatalog.Register("cvlv", 994, "Stem Rotation", "", "º");
        GridCatalog.Register("cvlv", 995, "Orientation", "", "");
        GridCatalog.Register("cvlv", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("cvlv", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("cvlv", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("cvlv", 999, "Body Diameter", "Pipe Inside Diameter", 1015);
        GridCatalog.Register("cvlv", 1000, "Length Flange to Flange", "Size", 1018);
        GridCatalog.Register("cvlv", 1001, "Elevation at Body Center", "Elevation Change", 1016);

        // ─── MVLV (Motorized Valves) ─────────────
        GridCatalog.Register("mvlv", 2, "Name", "", "Unit");
        GridCatalog.Register("mvlv", 123, "3D transparency", "", "%");
        GridCatalog.Register("mvlv", 201, "Service", "", "");
        GridCatalog.Register("mvlv", 1101, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("mvlv", 1102, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("mvlv", 1103, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("mvlv", 1104, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("mvlv", 1105, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("mvlv", 1106, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("mvlv", 1107, "Flow Estimation : Cal. Opening %", "Opening", "%");
        GridCatalog.Register("mvlv", 1108, "Rated Cv", "Control Valve Cv", "[-]");
        GridCatalog.Register("mvlv", 1109, "Fp", "Fp", "[-]");
        GridCatalog.Register("mvlv", 1110, "Max Xtp", "Max Xtp", "[-]");
        GridCatalog.Register("mvlv", 1111, "Ideal Cp/Cv Ratio", "Ideal Cp/Cv Ratio", "[-]");
        GridCatalog.Register("mvlv", 1112, "Characteristic", "", "");
        GridCatalog.Register("mvlv", 1113, "Gas Cv Method", "", "");
        GridCatalog.Register("mvlv", 1114, "C1", "Control Valve Cv", "[-]");
        GridCatalog.Register("mvlv", 1121, "Open % Est. : Cal. Open %", "Opening", "%");
        GridCatalog.Register("mvlv", 1122, "Open % Est. : Cal. Cv", "Control Valve Cv", "[-]");
        GridCatalog.Register("mvlv", 1123, "Flow Est. : Cal. Liq. Flow", "Mass Flow Rate", 1004);
        GridCatalog.Register("mvlv", 1124, "Flow Est. : Cal. Vap. Flow", "Mass Flow Rate", 1004);
        GridCatalog.Register("mvlv", 1125, "Flow Est. : Cal. Cv", "Control Valve Cv", "[-]");
        GridCatalog.Register("mvlv", 1131, "Inlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("mvlv", 1133, "Inlet Nor Flow (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("mvlv", 1134, "Inlet Nor Flow (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("mvlv", 1135, "Inlet T", "Temperature", 1001);
        GridCatalog.Register("mvlv", 1136, "Inlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("mvlv", 1137, "Inlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("mvlv", 1138, "Inlet M.W", "Molecular Weight", "[-]");
        GridCatalog.Register("mvlv", 1139, "Inlet Z", "Compressibility", "[-]");
        GridCatalog.Register("mvlv", 1140, "Inlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("mvlv", 1141, "Inlet Viscosity (Vapor)", "Viscosity", 1012);
        GridCatalog.Register("mvlv", 1142, "Inlet Total Flow", "Mass Flow Rate", 1004);
        GridCatalog.Register("mvlv", 1151, "Outlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("mvlv", 1152, "Outlet Nor Flow (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("mvlv", 1153, "Outlet Nor Flow (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("mvlv", 1154, "Outlet T", "Temperature", 1001);
        GridCatalog.Register("mvlv", 1155, "Outlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("mvlv", 1156, "Outlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("mvlv", 1157, "Outlet M.W", "Molecular Weight", "[-]");
        GridCatalog.Register("mvlv", 1158, "Outlet Z", "Compressibility", "[-]");
        GridCatalog.Register("mvlv", 1159, "Outlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("mvlv", 1160, "Outlet Viscosity (Vapor)", "Viscosity", 1012);
        GridCatalog.Register("mvlv", 993, "Flip (3D Modeling)", "", "");
        GridCatalog.Register("mvlv", 994, "Stem Rotation", "", "º");
        GridCatalog.Register("mvlv", 995, "Orientation", "", "");
        GridCatalog.Register("mvlv", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("mvlv", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("mvlv", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("mvlv", 999, "Body Diameter", "Pipe Inside Diameter", 1015);
        GridCatalog.Register("mvlv", 1000, "Length Flange to Flange", "Size", 1018);
        GridCatalog.Register("mvlv", 1001, "Elevation at Body Center", "Elevation Change", 1016);

        // ─── FLOW (Flow Meter) ─────────────
        GridCatalog.Register("flow", 2, "Name", "", "Unit");
        // The flow meter, check valve and strainer replace the valve sizing rows with a Kv group:
        // 1107 for the Kv value, 1109 for calculating pressure drop from Kv, and 1114–1115 for the
        // reference pressure drop and flow. Otherwise the three grids register the same rows. They
        // differ in whether 991 and 1990 are present and in the label of 994.
        GridCatalog.Register("flow", 123, "3D transparency", "", "%");
        GridCatalog.Register("flow", 201, "Service", "", "");
        GridCatalog.Register("flow", 1101, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("flow", 1102, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("flow", 1103, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("flow", 1104, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("flow", 1105, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("flow", 1106, "Pressure Drop", "Pressure Drop", 1002);
        // The Kv unit is literal text with a square-root sign rather than a numeric code. It is
        // the same string in all five grids with a Kv row, including both sides in hexr.
        GridCatalog.Register("flow", 1107, "Kv Value", "Kv Value", "m³/hr·√kPa");
        GridCatalog.Register("flow", 1109, "Calculate Pressure Drop by Kv Value", "Volume Flow Rate", "");
        GridCatalog.Register("flow", 1114, "Reference Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("flow", 1115, "Reference Flow", "Volume Flow Rate", 1010);
        GridCatalog.Register("flow", 1131, "Inlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("flow", 1133, "Inlet Nor Flow (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("flow", 1134, "Inlet Nor Flow (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("flow", 1135, "Inlet T", "Temperature", 1001);
        GridCatalog.Register("flow", 1136, "Inlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("flow", 1137, "Inlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("flow", 1138, "Inlet M.W", "Molecular Weight", "[-]");
        GridCatalog.Register("flow", 1139, "Inlet Z", "Compressibility", "[-]");
        GridCatalog.Register("flow", 1140, "Inlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("flow", 1141, "Inlet Viscosity (Vapor)", "Viscosity", 1012);
        GridCatalog.Register("flow", 1142, "Inlet Total Flow", "Mass Flow Rate", 1004);
        GridCatalog.Register("flow", 1151, "Outlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("flow", 1152, "Outlet Nor Flow (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("flow", 1153, "Outlet Nor Flow (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("flow", 1154, "Outlet T", "Temperature", 1001);
        GridCatalog.Register("flow", 1155, "Outlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("flow", 1156, "Outlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("flow", 1157, "Outlet M.W", "Molecular Weight", "[-]");
        GridCatalog.Register("flow", 1158, "Outlet Z", "Compressibility", "[-]");
        GridCatalog.Register("flow", 1159, "Outlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("flow", 1160, "Outlet Viscosity (Vapor)", "Viscosity", 1012);
        GridCatalog.Register("flow", 991, "Flowmeter Type", "", "");
        GridCatalog.Register("flow", 1990, "Exclude from Design Criteria", "", "");
        GridCatalog.Register("flow", 993, "Flip (3D Modeling)", "", "");
        GridCatalog.Register("flow", 994, "Indicator Rotation", "", "º");
        GridCatalog.Register("flow", 995, "Orientation", "", "");
        GridCatalog.Register("flow", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("flow", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("flow", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("flow", 999, "Body Diameter", "Pipe Inside Diameter", 1015);
        GridCatalog.Register("flow", 1000, "Length Flange to Flange", "Size", 1018);
        GridCatalog.Register("flow", 1001, "Elevation at Body Center", "Elevation Change", 1016);

        // ─── CHEK (Check Valves) ─────────────
        GridCatalog.Register("chek", 2, "Name", "", "Unit");
        // The check valve registers no 991 type row and no 1990 exclusion row; its 994 is Cap
        // Rotation.
        GridCatalog.Register("chek", 123, "3D transparency", "", "%");
        GridCatalog.Register("chek", 201, "Service", "", "");
        GridCatalog.Register("chek", 1101, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("chek", 1102, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("chek", 1103, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("chek", 1104, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("chek", 1105, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("chek", 1106, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("chek", 1107, "Kv Value", "Kv Value", "m³/hr·√kPa");
        GridCatalog.Register("chek", 1109, "Calculate Pressure Drop by Kv Value", "Volume Flow Rate", "");
        GridCatalog.Register("chek", 1114, "Reference Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("chek", 1115, "Reference Flow", "Volume Flow Rate", 1010);
        GridCatalog.Register("chek", 1131, "Inlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("chek", 1133, "Inlet Nor Flow (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("chek", 1134, "Inlet Nor Flow (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("chek", 1135, "Inlet T", "Temperature", 1001);
        GridCatalog.Register("chek", 1136, "Inlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("chek", 1137, "Inlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("chek", 1138, "Inlet M.W", "Molecular Weight", "[-]");
        GridCatalog.Register("chek", 1139, "Inlet Z", "Compressibility", "[-]");
        GridCatalog.Register("chek", 1140, "Inlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("chek", 1141, "Inlet Viscosity (Vapor)", "Viscosity", 1012);
        GridCatalog.Register("chek", 1142, "Inlet Total Flow", "Mass Flow Rate", 1004);
        GridCatalog.Register("chek", 1151, "Outlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("chek", 1152, "Outlet Nor Flow (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("chek", 1153, "Outlet Nor Flow (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("chek", 1154, "Outlet T", "Temperature", 1001);
        GridCatalog.Register("chek", 1155, "Outlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("chek", 1156, "Outlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("chek", 1157, "Outlet M.W", "Molecular Weight", "[-]");
        GridCatalog.Register("chek", 1158, "Outlet Z", "Compressibility", "[-]");
        GridCatalog.Register("chek", 1159, "Outlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("chek", 1160, "Outlet Viscosity (Vapor)", "Viscosity", 1012);
        GridCatalog.Register("chek", 993, "Flip (3D Modeling)", "", "");
        GridCatalog.Register("chek", 994, "Cap Rotation", "", "º");
        GridCatalog.Register("chek", 995, "Orientation", "", "");
        GridCatalog.Register("chek", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("chek", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("chek", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("chek", 999, "Body Diameter", "Pipe Inside Diameter", 1015);
        GridCatalog.Register("chek", 1000, "Length Flange to Flange", "Size", 1018);
        GridCatalog.Register("chek", 1001, "Elevation at Body Center", "Elevation Change", 1016);

        // ─── STRA (Strainers) ─────────────
        GridCatalog.Register("stra", 2, "Name", "", "Unit");
        GridCatalog.Register("stra", 123, "3D transparency", "", "%");
        GridCatalog.Register("stra", 201, "Service", "", "");
        GridCatalog.Register("stra", 1101, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("stra", 1102, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("stra", 1103, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("stra", 1104, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("stra", 1105, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("stra", 1106, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("stra", 1107, "Kv Value", "Kv Value", "m³/hr·√kPa");
        GridCatalog.Register("stra", 1109, "Calculate Pressure Drop by Kv Value", "Volume Flow Rate", "");
        GridCatalog.Register("stra", 1114, "Reference Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("stra", 1115, "Reference Flow", "Volume Flow Rate", 1010);
        GridCatalog.Register("stra", 1131, "Inlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("stra", 1133, "Inlet Nor Flow (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("stra", 1134, "Inlet Nor Flow (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("stra", 1135, "Inlet T", "Temperature", 1001);
        GridCatalog.Register("stra", 1136, "Inlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("stra", 1137, "Inlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("stra", 1138, "Inlet M.W", "Molecular Weight", "[-]");
        GridCatalog.Register("stra", 1139, "Inlet Z", "Compressibility", "[-]");
        GridCatalog.Register("stra", 1140, "Inlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("stra", 1141, "Inlet Viscosity (Vapor)", "Viscosity", 1012);
        GridCatalog.Register("stra", 1142, "Inlet Total Flow", "Mass Flow Rate", 1004);
        GridCatalog.Register("stra", 1151, "Outlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("stra", 1152, "Outlet Nor Flow (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("stra", 1153, "Outlet Nor Flow (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("stra", 1154, "Outlet T", "Temperature", 1001);
        GridCatalog.Register("stra", 1155, "Outlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("stra", 1156, "Outlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("stra", 1157, "Outlet M.W", "Molecular Weight", "[-]");
        GridCatalog.Register("stra", 1158, "Outlet Z", "Compressibility", "[-]");
        GridCatalog.Register("stra", 1159, "Outlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("stra", 1160, "Outlet Viscosity (Vapor)", "Viscosity", 1012);
        // The strainer has 991 Strainer Type but no 1990 row; its 994 is Drain Port Rotation.
        GridCatalog.Register("stra", 991, "Strainer Type", "", "");
        GridCatalog.Register("stra", 993, "Flip (3D Modeling)", "", "");
        GridCatalog.Register("stra", 994, "Drain Port Rotation", "", "º");
        GridCatalog.Register("stra", 995, "Orientation", "", "");
        GridCatalog.Register("stra", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("stra", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("stra", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("stra", 999, "Body Diameter", "Pipe Inside Diameter", 1015);
        GridCatalog.Register("stra", 1000, "Length Flange to Flange", "Size", 1018);
        GridCatalog.Register("stra", 1001, "Elevation at Body Center", "Elevation Change", 1016);

        // ─── HETS (Fired Heaters & Hot Oil) ─────────────
        GridCatalog.Register("hets", 2, "Name", "", "Unit");
        // The heater grid has the pressure block and the Kv group but no inlet or outlet stream
        // blocks. Its body is a box given by 981–983 in Size with 1018. It uses 991 for Service
        // Type and measures elevation at the skid bottom.
        GridCatalog.Register("hets", 123, "3D transparency", "", "%");
        GridCatalog.Register("hets", 201, "Service", "", "");
        GridCatalog.Register("hets", 1101, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("hets", 1102, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("hets", 1103, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("hets", 1104, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("hets", 1105, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("hets", 1106, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("hets", 1107, "Kv Value", "Kv Value", "m³/hr·√kPa");
        GridCatalog.Register("hets", 1109, "Calculate Pressure Drop by Kv Value", "Volume Flow Rate", "");
        GridCatalog.Register("hets", 1114, "Reference Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("hets", 1115, "Reference Flow", "Volume Flow Rate", 1010);
        GridCatalog.Register("hets", 981, "Depth", "Size", 1018);
        GridCatalog.Register("hets", 982, "Width", "Size", 1018);
        GridCatalog.Register("hets", 983, "Height", "Size", 1018);
        GridCatalog.Register("hets", 991, "Service Type", "", "");
        GridCatalog.Register("hets", 1990, "Exclude from Design Criteria", "", "");
        GridCatalog.Register("hets", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("hets", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("hets", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("hets", 1001, "Elevation at Heater Skid Bottom", "Elevation Change", 1016);

        // ─── HEXR (Heat Exchangers) ─────────────
        GridCatalog.Register("hexr", 2, "Name", "", "Unit");
        // The exchanger uses the 11xx ids for the shell side and a parallel 12xx set for the tube
        // side. 1201–1206 mirror 1101–1106, and 1207, 1209, 1214 and 1215 mirror the Kv group.
        // Registration interleaves the two sides, so call order does not follow id order.
        GridCatalog.Register("hexr", 123, "3D transparency", "", "%");
        GridCatalog.Register("hexr", 201, "Service", "", "");
        GridCatalog.Register("hexr", 1101, "Pressure Inlet (Shell)", "Pressure(gauge)", 1003);
        GridCatalog.Register("hexr", 1102, "Pressure Outlet (Shell)", "Pressure(gauge)", 1003);
        GridCatalog.Register("hexr", 1103, "Pressure Drop (Shell)", "Pressure Drop", 1002);
        GridCatalog.Register("hexr", 1201, "Pressure Inlet (Tube)", "Pressure(gauge)", 1003);
        GridCatalog.Register("hexr", 1202, "Pressure Outlet (Tube)", "Pressure(gauge)", 1003);
        GridCatalog.Register("hexr", 1203, "Pressure Drop (Tube)", "Pressure Drop", 1002);
        GridCatalog.Register("hexr", 1104, "Pressure Inlet (Shell)", "Pressure(gauge)", 1003);
        GridCatalog.Register("hexr", 1105, "Pressure Outlet (Shell)", "Pressure(gauge)", 1003);
        GridCatalog.Register("hexr", 1106, "Pressure Drop (Shell)", "Pressure Drop", 1002);
        GridCatalog.Register("hexr", 1204, "Pressure Inlet (Tube)", "Pressure(gauge)", 1003);
        GridCatalog.Register("hexr", 1205, "Pressure Outlet (Tube)", "Pressure(gauge)", 1003);
        GridCatalog.Register("hexr", 1206, "Pressure Drop (Tube)", "Pressure Drop", 1002);
        GridCatalog.Register("hexr", 1107, "Kv Value (Shell)", "Kv Value", "m³/hr·√kPa");
        GridCatalog.Register("hexr", 1109, "Calculate Pressure Drop by Kv Value (Shell)", "Volume Flow Rate", "");
        GridCatalog.Register("hexr", 1114, "Reference Pressure Drop (Shell)", "Pressure Drop", 1002);
        // 1115 and 1215 both carry the plain label Reference Flow, with no shell or tube suffix,
        // so only the id tells them apart.
        GridCatalog.Register("hexr", 1115, "Reference Flow", "Volume Flow Rate", 1010);
        GridCatalog.Register("hexr", 1207, "Kv Value (Tube)", "Kv Value", "m³/hr·√kPa");
        GridCatalog.Register("hexr", 1209, "Calculate Pressure Drop by Kv Value (Tube)", "Volume Flow Rate", "");
        GridCatalog.Register("hexr", 1214, "Reference Pressure Drop (Tube)", "Pressure Drop", 1002);
        GridCatalog.Register("hexr", 1215, "Reference Flow", "Volume Flow Rate", 1010);
        GridCatalog.Register("hexr", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("hexr", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("hexr", 1001, "Elevation at Shell Bottom TL", "Elevation Change", 1016);
        GridCatalog.Register("hexr", 995, "Orientation", "", "");
        GridCatalog.Register("hexr", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("hexr", 994, "Heat Exchanger Type", "", "");
        // The geometry labels divide by exchanger form. 999–1000 and 991–992 cover the shell and
        // heads, 971–972 a kettle shell, and 981–983 a plate unit. All use Size with 1018.
        GridCatalog.Register("hexr", 999, "Shell Diameter", "Size", 1018);
        GridCatalog.Register("hexr", 1000, "Tube Length", "Size", 1018);
        GridCatalog.Register("hexr", 991, "Front Head Length", "Size", 1018);
        GridCatalog.Register("hexr", 992, "Rear Head Length", "Size", 1018);
        GridCatalog.Register("hexr", 971, "Kettle Shell Rear Diameter", "Size", 1018);
        GridCatalog.Register("hexr", 972, "Kettle Transition Length", "Size", 1018);
        GridCatalog.Register("hexr", 981, "Depth (Plate)", "Size", 1018);
        GridCatalog.Register("hexr", 982, "Width (Plate)", "Size", 1018);
        GridCatalog.Register("hexr", 983, "Height (Plate)", "Size", 1018);
        // Service type and design-criteria exclusion come in one pair per side: 1993 and 1989 for
        // the shell, 1994 and 1990 for the tube.
        GridCatalog.Register("hexr", 1993, "Service Type (Shell)", "", "");
        GridCatalog.Register("hexr", 1989, "Exclude from Design Criteria (Shell)", "", "");
        GridCatalog.Register("hexr", 1994, "Service Type (Tube)", "", "");
        GridCatalog.Register("hexr", 1990, "Exclude from Design Criteria (Tube)", "", "");

        // ─── PUMP (Pumps) ─────────────
        GridCatalog.Register("pump", 2, "Name", "", "Unit");
        // The pump registers placement rows first, then the pressure block. In that block,
        // 1104–1106 are relabelled Suction, Discharge and Differential Pressure instead of
        // repeating the labels of 1101–1103.
        GridCatalog.Register("pump", 123, "3D transparency", "", "%");
        GridCatalog.Register("pump", 201, "Service", "", "");
        // 991 and 992 are elevations here, shaft level and pump bottom, using Elevation Change
        // with 1016; other grids use these ids for type or head-length rows.
        GridCatalog.Register("pump", 991, "Shaft Level", "Elevation Change", 1016);
        GridCatalog.Register("pump", 992, "Elevation at Pump Bottom", "Elevation Change", 1016);
        GridCatalog.Register("pump", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("pump", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("pump", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("pump", 999, "Pump Casing Diameter", "Size", 1018);
        GridCatalog.Register("pump", 1000, "Pump Length", "Size", 1018);
        GridCatalog.Register("pump", 1001, "Elevation at Impeller Center", "Elevation Change", 1016);
        GridCatalog.Register("pump", 1101, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("pump", 1102, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("pump", 1103, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("pump", 1104, "Suction Pressure", "Pressure(gauge)", 1003);
        GridCatalog.Register("pump", 1105, "Discharge Pressure", "Pressure(gauge)", 1003);
        GridCatalog.Register("pump", 1106, "Differential Pressure", "Pressure Drop", 1002);
        // 1107 and 1108 both read Differential Head with Elevation Change and 1016; comp has the
        // same pair.
        GridCatalog.Register("pump", 1107, "Differential Head", "Elevation Change", 1016);
        GridCatalog.Register("pump", 1108, "Differential Head", "Elevation Change", 1016);
        GridCatalog.Register("pump", 1109, "Differential Pressure Calculated by", "", "");
        // 1110 Max. Static Head uses Elevation Change, whereas in the valve grids 1110 is Max Xtp.
        GridCatalog.Register("pump", 1110, "Max. Static Head", "Elevation Change", 1016);
        GridCatalog.Register("pump", 1111, "Upstream Design Pressure", "Pressure(gauge)", 1003);
        GridCatalog.Register("pump", 1112, "Vapor Pressure", "Pressure(abs)", 1002);
        // The NPSH rows 1113–1115 use the Elevation Change category with 1016 rather than a
        // pressure category.
        GridCatalog.Register("pump", 1113, "NPSH Allowance", "Elevation Change", 1016);
        GridCatalog.Register("pump", 1114, "NPSH Available", "Elevation Change", 1016);
        GridCatalog.Register("pump", 1115, "Estimated NPSH Required", "Elevation Change", 1016);
        GridCatalog.Register("pump", 1116, "Max. Suction Pressure", "Pressure(gauge)", 1003);
        // The three shut-off pressure estimates sit under 1117–1119, the third labelled Max. All
        // three are Pressure(gauge) with 1003.
        GridCatalog.Register("pump", 1117, "Estimated Shut Off Pressure 1", "Pressure(gauge)", 1003);
        GridCatalog.Register("pump", 1118, "Estimated Shut Off Pressure 2", "Pressure(gauge)", 1003);
        GridCatalog.Register("pump", 1119, "Estimated Shut Off Pressure Max", "Pressure(gauge)", 1003);
        // The efficiency, margin and power rows are registered in the order 1125, 1126, 1124,
        // 1121, 1122, 1123, not by id. Anything in GridCatalog that depends on call order sees
        // this order.
        GridCatalog.Register("pump", 1125, "Estimated Efficiency", "Efficiency", "%");
        GridCatalog.Register("pump", 1126, "Flow Rate Design Margin", "Design Margin", "%");
        GridCatalog.Register("pump", 1124, "Adiabatic Efficiency", "Efficiency", "%");
        // Horsepower rows use the Power category with 1009. In comp, 1122 is labelled Horsepower
        // (HP), whereas here it is Hydraulic Horsepower (HHP).
        GridCatalog.Register("pump", 1121, "Estimated Brake Horsepower (BHP)", "Power", 1009);
        GridCatalog.Register("pump", 1122, "Hydraulic Horsepower (HHP)", "Power", 1009);
        GridCatalog.Register("pump", 1123, "Suction Operating Pressure", "Pressure(gauge)", 1003);
        GridCatalog.Register("pump", 1131, "Inlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("pump", 1133, "Inlet Flow Rate (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("pump", 1134, "Inlet Flow Rate (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("pump", 1135, "Inlet T", "Temperature", 1001);
        GridCatalog.Register("pump", 1136, "Inlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("pump", 1137, "Inlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("pump", 1138, "Inlet M.W", "Molecular Weight", "[-]");
        GridCatalog.Register("pump", 1139, "Inlet Z", "Compressibility", "[-]");
        GridCatalog.Register("pump", 1140, "Inlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("pump", 1141, "Inlet Viscosity (Vapor)", "Viscosity", 1012);
        GridCatalog.Register("pump", 1142, "Inlet Total Flow", "Mass Flow Rate", 1004);
        // The pump's volume flows under 1143 and 1144 take code 1010, while the compressor's rows
        // under the same ids take 1011.
        GridCatalog.Register("pump", 1143, "Volume Flow Rate, Normal", "Volume Flow Rate", 1010);
        GridCatalog.Register("pump", 1144, "Volume Flow Rate, Rated", "Volume Flow Rate", 1010);
        GridCatalog.Register("pump", 1151, "Outlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("pump", 1152, "Outlet Nor Flow (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("pump", 1153, "Outlet Nor Flow (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("pump", 1154, "Outlet T", "Temperature", 1001);
        GridCatalog.Register("pump", 1155, "Outlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("pump", 1156, "Outlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("pump", 1157, "Outlet M.W", "Molecular Weight", "[-]");
        GridCatalog.Register("pump", 1158, "Outlet Z", "Compressibility", "[-]");
        GridCatalog.Register("pump", 1159, "Outlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("pump", 1160, "Outlet Viscosity (Vapor)", "Viscosity", 1012);
        GridCatalog.Register("pump", 1990, "Exclude from Design Criteria", "", "");

        // ─── COMP (Compressors) ─────────────
        GridCatalog.Register("comp", 2, "Name", "", "Unit");
        // The compressor shares the pump's relabelled pressure block and stream blocks, but its
        // body is a skid box, 981–983. It adds 1126 Polytropic Exponent and 1127 Pressure Ratio,
        // so its flow design margin sits under 1128, where the pump's sits under 1126. It
        // registers no NPSH, shut-off or 1990 rows.
        GridCatalog.Register("comp", 123, "3D transparency", "", "%");
        GridCatalog.Register("comp", 201, "Service", "", "");
        GridCatalog.Register("comp", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("comp", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("comp", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("comp", 981, "Depth", "Size", 1018);
        GridCatalog.Register("comp", 982, "Width", "Size", 1018);
        GridCatalog.Register("comp", 983, "Height", "Size", 1018);
        GridCatalog.Register("comp", 1001, "Elevation at Compressor Skid Bottom", "Elevation Change", 1016);
        GridCatalog.Register("comp", 1101, "Pressure Inlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("comp", 1102, "Pressure Outlet", "Pressure(gauge)", 1003);
        GridCatalog.Register("comp", 1103, "Pressure Drop", "Pressure Drop", 1002);
        GridCatalog.Register("comp", 1104, "Suction Pressure", "Pressure(gauge)", 1003);
        GridCatalog.Register("comp", 1105, "Discharge Pressure", "Pressure(gauge)", 1003);
        GridCatalog.Register("comp", 1106, "Differential Pressure", "Pressure Drop", 1002);
        GridCatalog.Register("comp", 1107, "Differential Head", "Elevation Change", 1016);
        GridCatalog.Register("comp", 1108, "Differential Head", "Elevation Change", 1016);
        GridCatalog.Register("comp", 1109, "Differential Pressure Calculated by", "", "");
        GridCatalog.Register("comp", 1125, "Estimated Efficiency", "Efficiency", "%");
        GridCatalog.Register("comp", 1124, "Adiabatic Efficiency", "Efficiency", "%");
        GridCatalog.Register("comp", 1121, "Estimated Brake Horsepower (BHP)", "Power", 1009);
        GridCatalog.Register("comp", 1122, "Horsepower (HP)", "Power", 1009);
        GridCatalog.Register("comp", 1126, "Polytropic Exponent", "Polytropic Exponent", "[-]");
        GridCatalog.Register("comp", 1127, "Pressure Ratio", "Pressure Ratio", "[-]");
        GridCatalog.Register("comp", 1128, "Flow Rate Design Margin", "Design Margin", "%");
        GridCatalog.Register("comp", 1131, "Inlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("comp", 1133, "Inlet Flow Rate (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("comp", 1134, "Inlet Flow Rate (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("comp", 1135, "Inlet T", "Temperature", 1001);
        GridCatalog.Register("comp", 1136, "Inlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("comp", 1137, "Inlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("comp", 1138, "Inlet M.W", "Molecular Weight", "[-]");
        GridCatalog.Register("comp", 1139, "Inlet Z", "Compressibility", "[-]");
        GridCatalog.Register("comp", 1140, "Inlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("comp", 1141, "Inlet Viscosity (Vapor)", "Viscosity", 1012);
        GridCatalog.Register("comp", 1142, "Inlet Total Flow", "Mass Flow Rate", 1004);
        GridCatalog.Register("comp", 1143, "Volume Flow Rate, Normal", "Volume Flow Rate", 1011);
        GridCatalog.Register("comp", 1144, "Volume Flow Rate, Rated", "Volume Flow Rate", 1011);
        GridCatalog.Register("comp", 1151, "Outlet P", "Pressure(gauge)", 1003);
        GridCatalog.Register("comp", 1152, "Outlet Nor Flow (Liquid)", "Mass Flow Rate", 1004);
        GridCatalog.Register("comp", 1153, "Outlet Nor Flow (Vapor)", "Mass Flow Rate", 1004);
        GridCatalog.Register("comp", 1154, "Outlet T", "Temperature", 1001);
        GridCatalog.Register("comp", 1155, "Outlet Density (Liquid)", "Density", 1006);
        GridCatalog.Register("comp", 1156, "Outlet Density (Vapor)", "Density", 1006);
        GridCatalog.Register("comp", 1157, "Outlet M.W", "Molecular Weight", "[-]");
        GridCatalog.Register("comp", 1158, "Outlet Z", "Compressibility", "[-]");
        GridCatalog.Register("comp", 1159, "Outlet Viscosity (Liquid)", "Viscosity", 1012);
        GridCatalog.Register("comp", 1160, "Outlet Viscosity (Vapor)", "Viscosity", 1012);

        // ─── PITS (Pit - Underground) ─────────────
        GridCatalog.Register("pits", 2, "Name", "", "Unit");
        // The pit, platform deck and tunnel grids are boxes: dimensions 981–983, rotation, plot
        // coordinates and one elevation row. Pits and platform decks add 805 Wall Thickness, but
        // the tunnel grid does not.
        GridCatalog.Register("pits", 123, "3D transparency", "", "%");
        GridCatalog.Register("pits", 201, "Service", "", "");
        GridCatalog.Register("pits", 805, "Wall Thickness", "Size", 1018);
        GridCatalog.Register("pits", 981, "Depth", "Size", 1018);
        GridCatalog.Register("pits", 982, "Width", "Size", 1018);
        GridCatalog.Register("pits", 983, "Height", "Size", 1018);
        GridCatalog.Register("pits", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("pits", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("pits", 998, "Plot Z Coordinate", "Length", 1005);
        // For pits, the elevation under 1001 is taken at the top rather than at a bottom.
        GridCatalog.Register("pits", 1001, "Elevation at Pit Top", "Elevation Change", 1016);

        // ─── FLOO (Platform Deck) ─────────────
        GridCatalog.Register("floo", 2, "Name", "", "Unit");
        GridCatalog.Register("floo", 123, "3D transparency", "", "%");
        GridCatalog.Register("floo", 201, "Service", "", "");
        GridCatalog.Register("floo", 805, "Wall Thickness", "Size", 1018);
        GridCatalog.Register("floo", 981, "Depth", "Size", 1018);
        GridCatalog.Register("floo", 982, "Width", "Size", 1018);
        GridCatalog.Register("floo", 983, "Height", "Size", 1018);
        GridCatalog.Register("floo", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("floo", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("floo", 998, "Plot Z Coordinate", "Length", 1005);
        GridCatalog.Register("floo", 1001, "Elevation at Platform Bottom", "Elevation Change", 1016);

        // ─── TLOR (Tunnel and Corridor) ─────────────
        GridCatalog.Register("tlor", 2, "Name", "", "Unit");
        GridCatalog.Register("tlor", 123, "3D transparency", "", "%");
        GridCatalog.Register("tlor", 201, "Service", "", "");
        GridCatalog.Register("tlor", 981, "Depth", "Size", 1018);
        GridCatalog.Register("tlor", 982, "Width", "Size", 1018);
        GridCatalog.Register("tlor", 983, "Height", "Size", 1018);
        GridCatalog.Register("tlor", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("tlor", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("tlor", 998, "Plot Z Coordinate", "Length", 1005);
        // tlor uses the same elevation label as floo, Elevation at Platform Bottom.
        GridCatalog.Register("tlor", 1001, "Elevation at Platform Bottom", "Elevation Change", 1016);

        // ─── RACK (Pipe Rack) ─────────────
        GridCatalog.Register("rack", 2, "Name", "", "Unit");
        // The rack reuses the box ids 981–983 with its own labels. It adds 984 for bay spacing and
        // 986–987 for member section depth and width, and registers no 985 row.
        GridCatalog.Register("rack", 123, "3D transparency", "", "%");
        GridCatalog.Register("rack", 201, "Service", "", "");
        GridCatalog.Register("rack", 981, "Overall Rack Depth", "Size", 1018);
        GridCatalog.Register("rack", 982, "Overall Rack Length", "Size", 1018);
        GridCatalog.Register("rack", 983, "Main Top Tier Height", "Size", 1018);
        GridCatalog.Register("rack", 984, "Bay Spacing", "Size", 1018);
        GridCatalog.Register("rack", 986, "Member Section Depth", "Size", 1018);
        GridCatalog.Register("rack", 987, "Member Section Width", "Size", 1018);
        // The rack relabels 996 as Plan Rotation Angle and 997–998 as rack-center coordinates. It
        // keeps the ids that every other placed grid uses for rotation and plot position.
        GridCatalog.Register("rack", 996, "Plan Rotation Angle", "", "°");
        GridCatalog.Register("rack", 997, "Rack Center X Coordinate", "Length", 1005);
        GridCatalog.Register("rack", 998, "Rack Center Z Coordinate", "Length", 1005);
        GridCatalog.Register("rack", 1001, "Column Base Elevation", "Elevation Change", 1016);
        // Tier n sits under id 1012 + n, so Tier 1 is 1013 and Tier 10 is 1022. No row registers
        // 1023 or above, so ten tiers is the limit of this catalog. All tiers use Elevation Change
        // with 1016, not Size.
        GridCatalog.Register("rack", 1013, "Tier 1 Height", "Elevation Change", 1016);
        GridCatalog.Register("rack", 1014, "Tier 2 Height", "Elevation Change", 1016);
        GridCatalog.Register("rack", 1015, "Tier 3 Height", "Elevation Change", 1016);
        GridCatalog.Register("rack", 1016, "Tier 4 Height", "Elevation Change", 1016);
        GridCatalog.Register("rack", 1017, "Tier 5 Height", "Elevation Change", 1016);
        GridCatalog.Register("rack", 1018, "Tier 6 Height", "Elevation Change", 1016);
        GridCatalog.Register("rack", 1019, "Tier 7 Height", "Elevation Change", 1016);
        GridCatalog.Register("rack", 1020, "Tier 8 Height", "Elevation Change", 1016);
        GridCatalog.Register("rack", 1021, "Tier 9 Height", "Elevation Change", 1016);
        GridCatalog.Register("rack", 1022, "Tier 10 Height", "Elevation Change", 1016);

        // ─── WAYP (Waypoint) ─────────────
        GridCatalog.Register("wayp", 2, "Name", "", "Unit");
        // The waypoint has name, service and placement rows only. It has no transparency row and
        // no 999 or 1000 size rows, and its 994 is labelled Stem Rotation, as on the control and
        // motorized valves.
        GridCatalog.Register("wayp", 201, "Service", "", "");
        GridCatalog.Register("wayp", 993, "Flip (3D Modeling)", "", "");
        GridCatalog.Register("wayp", 994, "Stem Rotation", "", "º");
        GridCatalog.Register("wayp", 995, "Orientation", "", "");
        GridCatalog.Register("wayp", 996, "Rotation in XZ Plane", "", "º");
        GridCatalog.Register("wayp", 997, "Plot X Coordinate", "Length", 1005);
        GridCatalog.Register("wayp", 998, "Plot Z Coordinate", "Length", 1005);
        // This is the last call. Once it returns, the static constructor is complete and the
        // access that triggered it goes ahead.
        GridCatalog.Register("wayp", 1001, "Elevation at Pipe Center", "Elevation Change", 1016);
    }

    /// <summary>
    /// Calling this static method is a first access that forces the static constructor above to
    /// run; later calls return at once without registering again. Code that reads GridCatalog
    /// before any member of this class has been used will not yet see the rows registered here, so
    /// this call has to come before the first lookup that needs them.
    /// </summary>
    public static void EnsureLoaded()
    {
        // No-op; explicit call site for visibility.
    }
}

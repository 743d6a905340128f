/*
 * Draws a local coordinate frame over a selected drawing item in the 3D view: an outline of its
 * shape, axis arrows and axis letters. ShowLocalCoordinateSystemForItem reads the type code and
 * the kind and orientation fields from the item's Data string list. From these it picks a
 * vertical-cylinder, horizontal-cylinder or box layout. It then asks the matching TryGet method
 * for an origin, unit directions and sizes, all turned about the vertical axis by the angle in
 * field 996. Those values go to the Add methods, which build line or billboard-text models under
 * one shared tag and record them in _localCoordinateModels or _localCoordinateTextModels.
 */
using HelixToolkit.Wpf.SharpDX;
using SharpDX;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace OBLELIX
{

    public partial class Win3DRender : Window
    {
        /// <summary>
        /// Draws nothing and returns early when there is no view, when the item is not one of the
        /// recognised shapes, or when the matching TryGet method fails. Cylinder layouts and box
        /// layouts exit through separate branches, so only one set of geometry is ever added per
        /// call.
        /// </summary>
        private void ShowLocalCoordinateSystemForItem(OBLELIX.Models.DrawingItem item)
        {
            // Fields up to index 2001 are read by direct indexing further down, so a Data list
            // with 2001 or fewer entries would throw rather than fall back.
            if (view1 == null || item?.Data == null || item.Data.Count <= 2001) return;

            // A null field becomes an empty string, and the StartsWith tests below are then false
            // for it, so it does not throw.
            string scodeBase = (item.Data[1] ?? "").Trim();
            string hexKind = (item.Data[994] ?? "").Trim();
            string hexOrient = (item.Data[995] ?? "").Trim();
            // The three flags cannot both be true for one item. Tank splits on whether the kind
            // starts with "rectangular", and hexr shell-and-tube splits on vertical versus
            // horizontal. Branch items are shown only when the orientation field starts with
            // "vertical" or "horizontal"; any other value leaves all three flags false.
            bool isCylindricalVertical =
                (scodeBase.StartsWith("tank", StringComparison.OrdinalIgnoreCase) && !hexKind.StartsWith("rectangular", StringComparison.OrdinalIgnoreCase)) ||
                (scodeBase.StartsWith("hexr", StringComparison.OrdinalIgnoreCase) && hexKind.StartsWith("Shell and Tube", StringComparison.OrdinalIgnoreCase) && hexOrient.StartsWith("vertical", StringComparison.OrdinalIgnoreCase)) ||
                scodeBase.StartsWith("vdru", StringComparison.OrdinalIgnoreCase) ||
                scodeBase.StartsWith("colu", StringComparison.OrdinalIgnoreCase) ||
                (scodeBase.StartsWith("bran", StringComparison.OrdinalIgnoreCase) && hexOrient.StartsWith("vertical", StringComparison.OrdinalIgnoreCase));
            bool isCylindricalHorizontal =
                (scodeBase.StartsWith("bran", StringComparison.OrdinalIgnoreCase) && hexOrient.StartsWith("horizontal", StringComparison.OrdinalIgnoreCase));
            bool isCubeType =
                (scodeBase.StartsWith("tank", StringComparison.OrdinalIgnoreCase) && hexKind.StartsWith("rectangular", StringComparison.OrdinalIgnoreCase)) ||
                (scodeBase.StartsWith("hexr", StringComparison.OrdinalIgnoreCase) && hexKind.StartsWith("Shell and Tube", StringComparison.OrdinalIgnoreCase) && hexOrient.StartsWith("horizontal", StringComparison.OrdinalIgnoreCase)) ||
                (scodeBase.StartsWith("hexr", StringComparison.OrdinalIgnoreCase) && hexKind.StartsWith("kettle", StringComparison.OrdinalIgnoreCase)) ||
                (scodeBase.StartsWith("hexr", StringComparison.OrdinalIgnoreCase) && hexKind.StartsWith("plate", StringComparison.OrdinalIgnoreCase)) ||
                scodeBase.StartsWith("comp", StringComparison.OrdinalIgnoreCase) ||
                scodeBase.StartsWith("hdru", StringComparison.OrdinalIgnoreCase) ||
                scodeBase.StartsWith("hets", StringComparison.OrdinalIgnoreCase);

            // Unrecognised type codes and branch items with no usable orientation end here without
            // drawing anything.
            if (!isCylindricalVertical && !isCylindricalHorizontal && !isCubeType) return;

            // Every model added for this item carries this tag, which is built from field 2 plus
            // the shared suffix, so the whole overlay can be found by the tag.
            var axisTag = $"{item.Data[2]}{LocalCoordinateTagSuffix}";

            // 円柱系は円柱の外形を重ね、R/H(W)/A を表示する。
            if (isCylindricalVertical || isCylindricalHorizontal)
            {
                // The horizontal variant accepts only branch items, while the vertical variant
                // handles every cylindrical code. Both return the same out values, so the drawing
                // code below works for either.
                bool ok = isCylindricalHorizontal
                    ? TryGetCylindricalLocalCoordinateHorizontal(item, out var origin, out var rDir, out var hDir, out var aDir, out var radius, out var height)
                    : TryGetCylindricalLocalCoordinateVertical(item, out origin, out rDir, out hDir, out aDir, out radius, out height);
                if (!ok) return;

                // The radial arrow runs the full radius, and the axial arrow runs the full height
                // or length.
                float wLen = radius;
                float hLen = height;
                // The R label sits halfway along the radial arrow, so it does not collide with the
                // arc-end A label placed near the rim.
                float rLen = radius * 0.5f;
                // Keeps the H/W label at least 0.15 past the arrow tip. With height 4, 4×1.15=4.6
                // beats 4.15. With height 0.5, 0.5+0.15=0.65 beats 0.575.
                float tip = Math.Max(hLen * 1.15f, hLen + 0.15f);

                AddLocalCylindricalWireMesh(axisTag, origin, rDir, hDir, aDir, radius, height, LocalCoordMeshColor);

                // Both straight arrows share one head-size basis, so their heads match. With
                // radius 0.5 and height 3 the basis is 0.5.
                float commonHeadLen = Math.Min(wLen, hLen);
                AddLocalAxisLineArrow(axisTag, origin, rDir, wLen, LocalCoordWColor, commonHeadLen);
                AddLocalAxisLineArrow(axisTag, origin, hDir, hLen, LocalCoordHColor, commonHeadLen);
                // Returns the point just beyond the arc's end, which is where the A label goes.
                var angleTextPos = AddLocalAngleLineArrow(axisTag, origin, rDir, hDir, aDir, radius, LocalCoordAColor);

                // For horizontal cylinders hDir lies along the cylinder axis, so its label reads W
                // instead of H.
                AddLocalAxisText(axisTag, "R", origin + rDir * rLen, LocalCoordTextColor);
                if (isCylindricalHorizontal)
                {
                    AddLocalAxisText(axisTag, "W", origin + hDir * tip, LocalCoordTextColor);
                }
                else
                {
                    AddLocalAxisText(axisTag, "H", origin + hDir * tip, LocalCoordTextColor);
                }
                AddLocalAxisText(axisTag, "A", angleTextPos, LocalCoordTextColor);
                return;
            }

            // 四角系は、直方体全体外形そのものをDWHローカル座標系で線表示する。
            {
                // axisLen is produced by the box method but the layout below sizes everything from
                // the three local sizes.
                if (!TryGetCubeLocalCoordinate(item, out var origin, out var xDir, out var yDir, out var zDir, out var axisLen, out var localSizeX, out var localSizeY, out var localSizeZ))
                {
                    return;
                }

                // Draws the full box outline spanning W along xDir, H along yDir and D along zDir
                // from the corner origin.
                AddLocalDwhWireMesh(axisTag, origin, xDir, yDir, zDir, localSizeX, localSizeY, localSizeZ, LocalCoordMeshColor);

                // One head basis for all three arrows, taken from the smallest box side. A 4×2×1
                // box gives heads sized from 1.
                float commonHeadLen = Math.Min(localSizeX, Math.Min(localSizeY, localSizeZ));
                AddLocalAxisLineArrow(axisTag, origin, xDir, localSizeX, LocalCoordWColor, commonHeadLen);
                AddLocalAxisLineArrow(axisTag, origin, yDir, localSizeY, LocalCoordHColor, commonHeadLen);
                AddLocalAxisLineArrow(axisTag, origin, zDir, localSizeZ, LocalCoordDColor, commonHeadLen);

                // Each letter sits a fixed 0.15 beyond its arrow tip, whatever the box size.
                float labelOffset = 0.15f;
                AddLocalAxisText(axisTag, "W", origin + xDir * (localSizeX + labelOffset), LocalCoordTextColor);
                AddLocalAxisText(axisTag, "H", origin + yDir * (localSizeY + labelOffset), LocalCoordTextColor);
                AddLocalAxisText(axisTag, "D", origin + zDir * (localSizeZ + labelOffset), LocalCoordTextColor);
            }
        }

        /// <summary>
        /// Builds a vertical cylinder frame. rDir is the horizontal radial axis turned by the angle
        /// field, hDir is straight up, and aDir completes them by cross product. Radius is half the
        /// diameter field and height comes from the length fields, both kept at 0.05 or above. It
        /// returns false only when Data is null or too short; unknown type codes still succeed,
        /// with diameter 1 and height 1.
        /// </summary>
        private bool TryGetCylindricalLocalCoordinateVertical(
            OBLELIX.Models.DrawingItem item,
            out Vector3 origin,
            out Vector3 rDir,
            out Vector3 hDir,
            out Vector3 aDir,
            out float radius,
            out float height)
        {
            // Out parameters are set before the guard, so callers get a unit frame even when false
            // is returned.
            origin = Vector3.Zero;
            rDir = Vector3.UnitX;
            hDir = Vector3.UnitY;
            aDir = Vector3.UnitZ;
            radius = 1f;
            height = 1f;
            if (item?.Data == null || item.Data.Count <= 2001) return false;

            string scodeBase = item.Data[1] ?? "";
            float diaOneRaw = 0f;
            float diaTwoRaw = 0f;
            // World coordinates are mapped as (1997, 2001, 1998) into (X, Y, Z). Field 2001
            // therefore supplies the vertical Y component, and 1998 supplies depth along Z.
            float cx = TryGetFloat(item, 1997, 0f);
            float cz = TryGetFloat(item, 2001, 0f);
            float cy = TryGetFloat(item, 1998, 0f);
            float yieRaw = 1f;
            float yi2Raw = 1f;

            // In every branch, yieRaw becomes the cylinder height and yi2Raw the full diameter.
            // The diaOneRaw and diaTwoRaw values only serve as defaults when a field is blank or
            // unparsable.
            if (scodeBase.StartsWith("tank", StringComparison.OrdinalIgnoreCase))
            {
                diaOneRaw = 2f; // IDIA(2000) default
                diaTwoRaw = 4f; // BL(1999) default
                yieRaw = TryGetFloat(item, 2000, diaOneRaw);
                yi2Raw = TryGetFloat(item, 1999, diaTwoRaw);
            }
            else if (scodeBase.StartsWith("vdru", StringComparison.OrdinalIgnoreCase))
            {
                diaOneRaw = 2f; // ODIA(2000) default
                diaTwoRaw = 1f; // WALLTN(1999) default
                yieRaw = TryGetFloat(item, 2000, diaOneRaw);
                yi2Raw = TryGetFloat(item, 1999, diaTwoRaw);
            }
            else if (scodeBase.StartsWith("colu", StringComparison.OrdinalIgnoreCase))
            {
                diaOneRaw = 2f; // IDIA(2000) default
                diaTwoRaw = 1f; // SHELLTHK(1999) default
                yieRaw = TryGetFloat(item, 2000, diaOneRaw);
                yi2Raw = TryGetFloat(item, 1999, diaTwoRaw);
            }
            else if (scodeBase.StartsWith("hexr", StringComparison.OrdinalIgnoreCase))
            {
                // heat-exchanger-basics: 鉛直・多管式は C/G + ヘッド厚(1991) + 蓋厚(1992) を全高として扱う
                float hexDia = 1f;
                float hexCG = 2f;
                float hexHeadThk = 1f;
                float hexCoverThk = 1f;
                // Default height is 2+1+1=4 when fields 2000, 1991 and 1992 are all blank. The
                // diameter defaults to 1, giving radius 0.5.
                yieRaw = TryGetFloat(item, 2000, hexCG) + TryGetFloat(item, 1991, hexHeadThk) + TryGetFloat(item, 1992, hexCoverThk);
                yi2Raw = TryGetFloat(item, 1999, hexDia);
            }
            else if (scodeBase.StartsWith("bran", StringComparison.OrdinalIgnoreCase))
            {
                // This parse uses the current culture and does not treat "<empty>" specially,
                // unlike TryGetFloat. Any parsable value, including zero, counts as a length.
                bool hasLen = float.TryParse(item.Data[2000], out float lenRaw);
                float fallbackLocalLength = hasLen ? lenRaw : float.NaN;

                bool hasDiameter = float.TryParse(item.Data[1999], out float dOuterRaw) && dOuterRaw > 0f;
                float fallbackDr = 0.1f;
                var bxSizes = new List<(float dr, OBLELIX.Models.DrawingItem it)>(8);
                // Data slots 3 through 22 hold ids of connected items. Each resolved item whose
                // field 122 parses to a positive number adds a candidate diameter.
                for (int li = 3; li <= 22; li++)
                {
                    var ch = GetItemById(item.Data[li]);
                    if (ch != null && float.TryParse(ch.Data[122], out float chDr) && chDr > 0f)
                    {
                        bxSizes.Add((chDr, ch));
                    }
                }
                // The largest connected diameter wins, or 0.1 when none is found. It is used only
                // when field 1999 has no positive diameter.
                float bxRefDr = bxSizes.Count > 0 ? bxSizes.Max(x => x.dr) : fallbackDr;
                float localDiameter = hasDiameter ? dOuterRaw : bxRefDr;
                if (!hasLen)
                {
                    // With no length, the cylinder is drawn three diameters long. For example, a
                    // 0.2 diameter gives 0.6.
                    fallbackLocalLength = 3f * localDiameter;
                }

                diaOneRaw = fallbackLocalLength;
                diaTwoRaw = localDiameter;
                // Only branch items lower the vertical coordinate by half the length. With field
                // 2001 = 5 and length 0.6 the origin sits at 4.7, so the cylinder runs from 4.7 to
                // 5.3.
                cz = TryGetFloat(item, 2001, 0f) - TryGetFloat(item, 2000, diaOneRaw) / 2f;
                yieRaw = TryGetFloat(item, 2000, diaOneRaw);
                yi2Raw = TryGetFloat(item, 1999, diaTwoRaw);
            }

            float localH = yi2Raw * 0.5f;
            float localHeight = yieRaw;
            // The angle is in degrees and is negated before rotating, so a positive field value
            // turns the axes clockwise when seen from above.
            float aNorm = -TryGetFloat(item, 996, 0f) * (float)Math.PI / 180f;
            float cosY = (float)Math.Cos(aNorm);
            float sinY = (float)Math.Sin(aNorm);
            // Rotates about the Y axis only. With field 996 = 90, aNorm is -π/2, and UnitX maps to
            // (0,0,1).
            Vector3 RotY(Vector3 v) => new Vector3(v.X * cosY + v.Z * sinY, v.Y, -v.X * sinY + v.Z * cosY);

            rDir = Vector3.Normalize(RotY(Vector3.UnitX));
            hDir = Vector3.UnitY;
            // aDir is the horizontal direction at right angles to rDir. At angle 0 it is
            // UnitY×UnitX = -UnitZ, and the arc is drawn in the rDir–aDir plane.
            aDir = Vector3.Normalize(Vector3.Cross(hDir, rDir));

            origin = new Vector3(cx, cz, cy);
            // The 0.05 floor keeps arrows and outlines visible when fields are zero or negative.
            radius = Math.Max(localH, 0.05f);
            height = Math.Max(localHeight, 0.05f);
            return true;
        }

        /// <summary>
        /// Builds a horizontal cylinder frame for branch items only. hDir runs along the cylinder
        /// axis, turned by the angle field, and rDir is straight up. The origin is placed at one
        /// end of the axis, so an arrow of the full length along hDir reaches the other end.
        /// </summary>
        private bool TryGetCylindricalLocalCoordinateHorizontal(
            OBLELIX.Models.DrawingItem item,
            out Vector3 origin,
            out Vector3 rDir,
            out Vector3 hDir,
            out Vector3 aDir,
            out float radius,
            out float height)
        {
            // Defaults are assigned before any early return so every out parameter is set.
            origin = Vector3.Zero;
            rDir = Vector3.UnitY;
            hDir = Vector3.UnitX;
            aDir = Vector3.UnitZ;
            radius = 1f;
            height = 1f;
            if (item?.Data == null || item.Data.Count <= 2001) return false;

            string scodeBase = item.Data[1] ?? "";
            // Any type code other than a branch is refused here, even though
            // ShowLocalCoordinateSystemForItem only routes branch items to this method.
            if (!scodeBase.StartsWith("bran", StringComparison.OrdinalIgnoreCase)) return false;

            float fallbackDr = 0.1f;
            var bxDrs = new List<float>(8);
            // Connected item ids sit in Data slots 3 through 22. A positive field 122 on a
            // connected item supplies a candidate diameter.
            for (int li = 3; li <= 22; li++)
            {
                var ch = GetItemById(item.Data[li]);
                if (ch != null && float.TryParse(ch.Data[122], out float chDr) && chDr > 0f)
                {
                    bxDrs.Add(chDr);
                }
            }

            // A positive field 1999 overrides the largest connected diameter. Otherwise the
            // connected maximum is used, or 0.1 when there are no candidates.
            float localDiameter = bxDrs.Count > 0 ? bxDrs.Max() : fallbackDr;
            float odia = TryGetFloat(item, 1999, 0f);
            if (odia > 0f) localDiameter = odia;

            // A blank, unparsable, zero or negative length falls back to three diameters. A 0.1
            // diameter gives 0.3.
            float localLength = TryGetFloat(item, 2000, 0f);
            if (localLength <= 0f) localLength = 3f * localDiameter;

            float cx = TryGetFloat(item, 1997, 0f);
            float cz = TryGetFloat(item, 2001, 0f);
            float cy = TryGetFloat(item, 1998, 0f);
            float aNorm = -TryGetFloat(item, 996, 0f) * (float)Math.PI / 180f;
            float cosY = (float)Math.Cos(aNorm);
            float sinY = (float)Math.Sin(aNorm);
            Vector3 RotYHorizontalCylinder(Vector3 v) => new Vector3(v.X * cosY + v.Z * sinY, v.Y, -v.X * sinY + v.Z * cosY);

            // At angle 0 the cylinder axis is world X. At 90 degrees it becomes (0,0,1), the same
            // turn as the vertical variant's rDir.
            hDir = Vector3.Normalize(RotYHorizontalCylinder(Vector3.UnitX));
            rDir = Vector3.UnitY;
            // aDir = hDir×UnitY is the horizontal direction across the axis. At angle 0 it is
            // UnitX×UnitY = UnitZ.
            aDir = Vector3.Normalize(Vector3.Cross(hDir, rDir));

            var center = new Vector3(cx, cz, cy);
            // The center comes from fields 1997/2001/1998. Stepping back half the length gives the
            // start of the axis: a center at x=2 with length 4 along X gives an origin at x=0.
            origin = center - hDir * (localLength * 0.5f);
            radius = Math.Max(localDiameter * 0.5f, 0.05f);
            height = Math.Max(localLength, 0.05f);
            return true;
        }

        /// <summary>
        /// Builds a box frame with W along the rotated X axis, H straight up and D along the
        /// rotated Z axis. Sizes are picked from different fields per type code, and blank fields
        /// fall back to per-type defaults. The origin is the corner with the lowest local W and D
        /// at the item's vertical coordinate. It returns false only when Data is null or too short;
        /// unmatched codes get a 1×1×1 box.
        /// </summary>
        private bool TryGetCubeLocalCoordinate(
            OBLELIX.Models.DrawingItem item,
            out Vector3 origin,
            out Vector3 xDir,
            out Vector3 yDir,
            out Vector3 zDir,
            out float axisLength,
            out float localSizeX,
            out float localSizeY,
            out float localSizeZ)
        {
            // Every out parameter is given a unit value first, so the early return still leaves
            // them set.
            origin = Vector3.Zero;
            xDir = Vector3.UnitX;
            yDir = Vector3.UnitY;
            zDir = Vector3.UnitZ;
            axisLength = 1f;
            localSizeX = 1f;
            localSizeY = 1f;
            localSizeZ = 1f;
            // Direct reads of fields up to 2001 below need Data to have more than 2001 entries.
            if (item?.Data == null || item.Data.Count <= 2001) return false;

            string scodeBase = item.Data[1] ?? "";
            string hexKind = item.Data[994] ?? "";
            float cx = TryGetFloat(item, 1997, 0f);
            float cz = TryGetFloat(item, 2001, 0f);
            float cy = TryGetFloat(item, 1998, 0f);

            float localSizeX01 = 1f;
            float localSizeY01 = 1f;
            float localSizeZ01 = 1f;
            float localW = 1f;
            float localH = 1f;
            float localD = 1f;

            // hets, comp, tank and the hexr fallback all map fields 1981/1982/1983 to D/W/H. Only
            // the tank defaults differ, at 2 instead of 1.
            if (scodeBase.StartsWith("hets", StringComparison.OrdinalIgnoreCase))
            {
                // header-config-hets: 内径(1981)=D, 内径(1982)=W, 内径(1983)=H
                localSizeX01 = 1f; localSizeY01 = 1f; localSizeZ01 = 1f;
                localD = TryGetFloat(item, 1981, localSizeX01);
                localW = TryGetFloat(item, 1982, localSizeY01);
                localH = TryGetFloat(item, 1983, localSizeZ01);
            }
            else if (scodeBase.StartsWith("comp", StringComparison.OrdinalIgnoreCase))
            {
                // header-config-comp: 内径(1981/1982/1983)
                localSizeX01 = 1f; localSizeY01 = 1f; localSizeZ01 = 1f;
                localD = TryGetFloat(item, 1981, localSizeX01);
                localW = TryGetFloat(item, 1982, localSizeY01);
                localH = TryGetFloat(item, 1983, localSizeZ01);
            }
            else if (scodeBase.StartsWith("tank", StringComparison.OrdinalIgnoreCase))
            {
                // tank(tank-basics): サイズ(1981/1982/1983)
                localSizeX01 = 2f; localSizeY01 = 2f; localSizeZ01 = 2f;
                localD = TryGetFloat(item, 1981, localSizeX01);
                localW = TryGetFloat(item, 1982, localSizeY01);
                localH = TryGetFloat(item, 1983, localSizeZ01);
            }
            else if (scodeBase.StartsWith("hdru", StringComparison.OrdinalIgnoreCase))
            {
                // hdru: T1(1999)=depth, T2(2000)=width, (1999)=height
                localSizeX01 = 1f;
                localSizeY01 = 2f;
                localSizeZ01 = 1f;
                localD = TryGetFloat(item, 1999, localSizeX01);
                localW = TryGetFloat(item, 2000, localSizeY01);
                localH = TryGetFloat(item, 1999, localSizeZ01);
                cx = TryGetFloat(item, 1997, 0f);
                cz = TryGetFloat(item, 2001, 0f);
                cy = TryGetFloat(item, 1998, 0f);
            }
            else if (scodeBase.StartsWith("bran", StringComparison.OrdinalIgnoreCase))
            {
                // W = 定義長(2000), H = 外径(1999), D = 外径(1999)
                bool hasLen = float.TryParse(item.Data[2000], out float lenRaw);
                float fallbackLocalLength = hasLen ? lenRaw : float.NaN;

                bool hasDiameter = float.TryParse(item.Data[1999], out float dOuterRaw) && dOuterRaw > 0f;
                float fallbackDr = 0.1f;
                var bxSizes = new List<(float dr, OBLELIX.Models.DrawingItem it)>(8);
                for (int li = 3; li <= 22; li++)
                {
                    var ch = GetItemById(item.Data[li]);
                    if (ch != null && float.TryParse(ch.Data[122], out float chDr) && chDr > 0f)
                    {
                        bxSizes.Add((chDr, ch));
                    }
                }
                float bxRefDr = bxSizes.Count > 0 ? bxSizes.Max(x => x.dr) : fallbackDr;
                float localDiameter = hasDiameter ? dOuterRaw : bxRefDr;
                if (!hasLen)
                {
                    fallbackLocalLength = 3f * localDiameter;
                }

                // For branch items, depth and height both come from field 1999, defaulting to 0.1.
                // The width comes from field 2000, defaulting to the derived length, which is
                // three diameters when no length parses.
                localSizeX01 = 0.1f;
                localSizeY01 = fallbackLocalLength;
                localSizeZ01 = 0.1f;

                localD = TryGetFloat(item, 1999, localSizeX01);
                localW = TryGetFloat(item, 2000, localSizeY01);
                localH = TryGetFloat(item, 1999, localSizeZ01);
                cx = TryGetFloat(item, 1997, 0f);
                // The vertical coordinate drops by half the height. With field 2001 = 1 and H =
                // 0.2, the box runs from 0.9 to 1.1.
                cz = TryGetFloat(item, 2001, 0f) - localH / 2f;
                cy = TryGetFloat(item, 1998, 0f);
            }
            else if (scodeBase.StartsWith("hexr", StringComparison.OrdinalIgnoreCase))
            {
                localSizeX01 = 1f;
                localSizeY01 = 1f;
                localSizeZ01 = 1f;

                // Shell and Tube: 長さ(2000) + 1991 + 1992 をW、胴径(1999)をD/Hとする
                if (hexKind.StartsWith("shell and tube", StringComparison.OrdinalIgnoreCase))
                {
                    // Depth and height are both the shell diameter. The width is the length plus
                    // the two end-part fields, which defaults to 2+1+1=4.
                    float hexDiameter = TryGetFloat(item, 1999, localSizeX01); // 胴径 (1999)
                    float hexLength = TryGetFloat(item, 2000, 2f) + TryGetFloat(item, 1991, 1f) + TryGetFloat(item, 1992, 1f);
                    float hexHeight = TryGetFloat(item, 1999, localSizeZ01); // 胴径 (1999)
                    localD = hexDiameter;
                    localW = hexLength;
                    localH = hexHeight;
                }
                // Kettle は 1971 も考慮して D/H を広げる。
                else if (hexKind.StartsWith("kettle", StringComparison.OrdinalIgnoreCase))
                {
                    // The larger of fields 1999 and 1971 sets both D and H. With 1999=0.8 and
                    // 1971=1.2, the box is 1.2 deep and 1.2 high.
                    float hexDiameter = Math.Max(TryGetFloat(item, 1999, localSizeX01), TryGetFloat(item, 1971, localSizeX01));
                    float hexLength = TryGetFloat(item, 2000, 2f) + TryGetFloat(item, 1991, 1f) + TryGetFloat(item, 1992, 1f);
                    float hexHeight = Math.Max(TryGetFloat(item, 1999, localSizeZ01), TryGetFloat(item, 1971, localSizeZ01));
                    localD = hexDiameter;
                    localW = hexLength;
                    localH = hexHeight;
                }
                // plate / それ以外: 1981/1982/1983 を使う
                else
                {
                    localD = TryGetFloat(item, 1981, localSizeX01);
                    localW = TryGetFloat(item, 1982, localSizeY01);
                    localH = TryGetFloat(item, 1983, localSizeZ01);
                }
            }

            // Same Y-axis rotation as the cylinder methods, with the angle in degrees and negated,
            // so box and cylinder overlays turn the same way for the same field value.
            float aNorm = -TryGetFloat(item, 996, 0f) * (float)Math.PI / 180f;
            float cosY = (float)Math.Cos(aNorm);
            float sinY = (float)Math.Sin(aNorm);
            Vector3 RotY(Vector3 v) => new Vector3(v.X * cosY + v.Z * sinY, v.Y, -v.X * sinY + v.Z * cosY);

            // 物理(元座標系) → ローカル座標系への変換用基底ベクトル
            // Wは水平(X), Hは垂直(Y), Dは水平(Z)。X/Zは回転角(996)で回す
            xDir = Vector3.Normalize(RotY(Vector3.UnitX));        // W方向 = X軸
            yDir = Vector3.UnitY;                                 // H方向 = Y軸
            // zDir is the rotated world Z axis, so at 90 degrees it becomes (-1,0,0). The origin
            // below then steps back half W along xDir and half D along zDir, so the box is
            // centered in the horizontal plane but rises by H from the vertical coordinate. For
            // example, center (0,0,0) with W=4, D=2 at angle 0 gives the corner (-2,0,-1).
            zDir = Vector3.Normalize(RotY(Vector3.UnitZ));        // D方向 = Z軸

            // 直方体の中心座標から、DWH座標系の原点(0,0,0)の位置(コーナー)まで移動する
            origin = new Vector3(cx, cz, cy) - xDir * (localW * 0.5f) - zDir * (localD * 0.5f);

            // 描画サイズ (x,z は XZ平面の値、y は高さ値) をDWH座標系のW/H/Dにセット
            localSizeX = localW;  // W = X方向の値
            // The output names X/Y/Z match the rotated world directions, not the field order: W
            // goes along xDir, H along yDir, and D along zDir.
            localSizeY = localH;  // H = Y方向の値
            localSizeZ = localD;  // D = Z方向の値
            // Half of the larger of depth and height. With D=2 and H=3 the result is 1.5.
            axisLength = Math.Max(localD, localH) * 0.5f;
            return true;
        }

        /// <summary>
        /// Shared numeric reader for Data fields. It returns defaultValue for a null item, an index
        /// past the end, a null or blank string, the literal "&lt;empty&gt;", or text neither
        /// culture can parse. Parsed values are returned unclamped, so zero and negatives come
        /// through.
        /// </summary>
        private static float TryGetFloat(OBLELIX.Models.DrawingItem item, int index, float defaultValue)
        {
            if (item?.Data == null || item.Data.Count <= index) return defaultValue;
            string raw = item.Data[index] ?? "";
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>") return defaultValue;
            // The invariant culture is tried first, so "1.5" always reads as 1.5.
            // NumberStyles.Float allows no thousands separator, so "1,5" fails here and goes on to
            // the current culture, where a comma-decimal locale reads it as 1.5.
            if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return v;
            if (float.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out v)) return v;
            return defaultValue;
        }

        /// <summary>
        /// Draws the angle arrow as an arc of the given radius around origin in the rDir–aDir
        /// plane, with a two-line arrowhead at its end. It returns the position for the A label;
        /// when nothing can be drawn, origin is returned instead.
        /// </summary>
        private Vector3 AddLocalAngleLineArrow(string axisTag, Vector3 origin, Vector3 rDir, Vector3 hDir, Vector3 aDir, float radius, System.Windows.Media.Color color)
        {
            // A zero or negative radius would give a degenerate arc, so nothing is added and the
            // caller places its label at the origin.
            if (view1 == null || radius <= 0f) return origin;

            rDir = Vector3.Normalize(rDir);
            hDir = Vector3.Normalize(hDir);
            aDir = Vector3.Normalize(aDir);

            // The arc runs from 355° down to 5°, because endRad minus startRad is -350°. It covers
            // 350° in 72 steps of about 4.86° each, leaving a 10° gap centered on rDir.
            const int segments = 72;
            const float startDeg = 355f;
            const float sweepDeg = 5f;
            var startRad = startDeg * MathF.PI / 180f;
            var endRad = sweepDeg * MathF.PI / 180f;

            // Angle 0 lies on rDir, and positive angles turn toward aDir.
            Vector3 GetArcPoint(float rad) => origin + rDir * (MathF.Cos(rad) * radius) + aDir * (MathF.Sin(rad) * radius);

            var lb = new LineBuilder();
            var p0 = GetArcPoint(startRad);
            var previous = p0;
            var current = p0;
            // Each step joins the previous point to the next. previous and current end up as the
            // last two points, which give the direction of travel at the arc's end.
            for (int s = 1; s <= segments; s++)
            {
                float t = s / (float)segments;
                var next = GetArcPoint(startRad + (endRad - startRad) * t);
                lb.AddLine(p0, next);
                previous = current;
                current = next;
                p0 = next;
            }

            // 矢印先端は実際の円弧終端ベクトルから決める。
            var tangent = current - previous;
            // If the last two points coincide, the radial direction is used instead, so Normalize
            // is never given a zero vector.
            if (tangent.LengthSquared() < 0.0001f) tangent = Vector3.Normalize(current - origin);
            tangent = Vector3.Normalize(tangent);

            // The arrowhead scales with the radius: radius 2 gives wings 0.28 long, spread 0.14
            // either side.
            float wingLen = radius * 0.14f;
            float wingHalf = radius * 0.07f;
            // tangent×hDir lies in the arc plane, pointing radially, so the wings open within that
            // plane. If tangent is parallel to hDir, the cross with rDir is used instead.
            var wingSide1 = Vector3.Cross(tangent, hDir);
            if (wingSide1.LengthSquared() < 0.0001f) wingSide1 = Vector3.Cross(tangent, rDir);
            wingSide1 = Vector3.Normalize(wingSide1);

            var w1 = current - tangent * wingLen + wingSide1 * wingHalf;
            var w2 = current - tangent * wingLen - wingSide1 * wingHalf;
            lb.AddLine(current, w1);
            lb.AddLine(current, w2);

            // The negative DepthBias pulls the arc toward the camera so it is not hidden by the
            // item's own surfaces. Hit testing is off so the overlay does not catch picks.
            var model = new LineGeometryModel3D
            {
                Geometry = lb.ToLineGeometry3D(),
                Color = color,
                Thickness = 2.5,
                DepthBias = -90000,
                Tag = axisTag,
                IsHitTestVisible = false
            };
            view1.Items.Add(model);
            _localCoordinateModels.Add(model);

            // The label sits at least 0.05 beyond the arc end along the radial direction. Radius 2
            // gives a 0.2 offset.
            var arrowOffset = Math.Max(radius * 0.1f, 0.05f);
            var textDir = Vector3.Normalize(current - origin);
            return current + textDir * arrowOffset;
        }

        /// <summary>
        /// Draws one straight arrow from origin along dir for the given length, with two wing lines
        /// at its tip. The head size comes from headBasisLength rather than length, so arrows drawn
        /// with the same basis get identical heads.
        /// </summary>
        private void AddLocalAxisLineArrow(string axisTag, Vector3 origin, Vector3 dir, float length, System.Windows.Media.Color color, float headBasisLength)
        {
            if (view1 == null) return;

            dir = Vector3.Normalize(dir);
            var start = origin;
            var end = origin + dir * length;
            // A tiny or zero basis is raised to 0.05. A basis of 2 gives wings 0.24 long, spread
            // 0.1 either side.
            float headLen = Math.Max(headBasisLength, 0.05f);

            // ヘッドサイズは3方向で同一値を使用する（共通の headBasisLength を使用）。
            float wingLen = headLen * 0.12f;
            float wingHalf = headLen * 0.05f;

            Vector3 side;
            string axisName = "";
            // Only tags starting with a MOVE_GIZMO_X:/Y:/Z: prefix consult
            // TryGetMoveModeArrowSide. Every other tag uses the computed side below.
            if (axisTag.StartsWith("MOVE_GIZMO_X:", StringComparison.OrdinalIgnoreCase))
                axisName = "X";
            else if (axisTag.StartsWith("MOVE_GIZMO_Y:", StringComparison.OrdinalIgnoreCase))
                axisName = "Y";
            else if (axisTag.StartsWith("MOVE_GIZMO_Z:", StringComparison.OrdinalIgnoreCase))
                axisName = "Z";

            // When the move-mode lookup succeeds, its vector is used as the wing direction as
            // returned, without normalizing here.
            if (!string.IsNullOrEmpty(axisName) && TryGetMoveModeArrowSide(axisName, out var moveModeSide))
            {
                side = moveModeSide;
            }
            else
            {
                // The wings spread horizontally, across the arrow. A vertical dir makes dir×UnitY
                // zero, so UnitZ is used instead; for dir=UnitY that gives UnitX.
                side = Vector3.Cross(dir, Vector3.UnitY);
                if (side.LengthSquared() < 0.0001f) side = Vector3.Cross(dir, Vector3.UnitZ);
                side = Vector3.Normalize(side);
            }

            // Both wings start wingLen back from the tip and sit on opposite sides, forming a V.
            var w1 = end - dir * wingLen + side * wingHalf;
            var w2 = end - dir * wingLen - side * wingHalf;

            var lb = new LineBuilder();
            lb.AddLine(start, end);
            lb.AddLine(end, w1);
            lb.AddLine(end, w2);

            // The shaft and head are one model at thickness 2.5, set without a DepthBias, unlike
            // the arc and wire-box models.
            var model = new LineGeometryModel3D
            {
                Geometry = lb.ToLineGeometry3D(),
                Color = color,
                Thickness = 2.5,
                Tag = axisTag,
                IsHitTestVisible = false
            };

            view1.Items.Add(model);
            _localCoordinateModels.Add(model);
        }

        /// <summary>
        /// Adds one camera-facing text label. It goes to _localCoordinateTextModels, kept apart
        /// from the line models in _localCoordinateModels.
        /// </summary>
        private void AddLocalAxisText(string axisTag, string label, Vector3 position, Color4 color)
        {
            if (view1 == null || string.IsNullOrWhiteSpace(label)) return;

            // The text keeps a fixed 18-point size at scale 1, whatever the item's size.
            var billboard = new BillboardSingleText3D
            {
                TextInfo = new HelixToolkit.Wpf.SharpDX.TextInfo(label, position)
                {
                    Foreground = color,
                    Scale = 1.0f
                },
                FontSize = 18,
                FontFamily = "Segoe UI"
            };

            // A DepthBias of -100000 is stronger than the lines' -90000, so labels are drawn in
            // front of the overlay lines as well as the item.
            var model = new BillboardTextModel3D
            {
                Geometry = billboard,
                DepthBias = -100000,
                Tag = axisTag,
                IsHitTestVisible = false
            };

            view1.Items.Add(model);
            _localCoordinateTextModels.Add(model);
        }

        /// <summary>
        /// Draws the twelve edges of the box spanned by the three scaled directions from the corner
        /// origin, as one thin line model.
        /// </summary>
        private void AddLocalDwhWireMesh(string axisTag, Vector3 origin, Vector3 xDir, Vector3 yDir, Vector3 zDir, float sizeX, float sizeY, float sizeZ, System.Windows.Media.Color color)
        {
            if (view1 == null) return;
            // Any zero or negative side skips the box entirely rather than drawing a flat or
            // inverted outline.
            if (sizeX <= 0f || sizeY <= 0f || sizeZ <= 0f) return;

            xDir = Vector3.Normalize(xDir);
            yDir = Vector3.Normalize(yDir);
            zDir = Vector3.Normalize(zDir);

            // Corner names give which sizes are added, in x/y/z order. p101, for example, is
            // origin + xDir·sizeX + zDir·sizeZ.
            var p000 = origin;
            var p100 = origin + xDir * sizeX;
            var p010 = origin + yDir * sizeY;
            var p001 = origin + zDir * sizeZ;
            var p110 = origin + xDir * sizeX + yDir * sizeY;
            var p101 = origin + xDir * sizeX + zDir * sizeZ;
            var p011 = origin + yDir * sizeY + zDir * sizeZ;
            var p111 = origin + xDir * sizeX + yDir * sizeY + zDir * sizeZ;

            // 隠線なし直方体線群（W/H/D相当の外郭）
            var lb = new LineBuilder();
            // Three edges leave p000, three meet at p111, and the other six join the mixed
            // corners. Every edge connects two corners whose names differ in exactly one digit.
            lb.AddLine(p000, p100);
            lb.AddLine(p000, p010);
            lb.AddLine(p000, p001);
            lb.AddLine(p100, p110);
            lb.AddLine(p100, p101);
            lb.AddLine(p010, p110);
            lb.AddLine(p010, p011);
            lb.AddLine(p001, p101);
            lb.AddLine(p001, p011);
            lb.AddLine(p110, p111);
            lb.AddLine(p101, p111);
            lb.AddLine(p011, p111);

            // Thickness 1.0 keeps the box outline thinner than the 2.5 axis arrows drawn over it.
            var model = new LineGeometryModel3D
            {
                Geometry = lb.ToLineGeometry3D(),
                Color = color,
                Thickness = 1.0,
                DepthBias = -90000,
                Tag = axisTag,
                IsHitTestVisible = false
            };
            view1.Items.Add(model);
            _localCoordinateModels.Add(model);
        }
    }
}

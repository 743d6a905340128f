/*
 * Keeps a static registry of display metadata for numbered data fields, with a separate table per
 * type prefix matched case-insensitively. The Register overloads create the prefix's table on
 * first use and overwrite the entry for a key. The lookup methods read entries back, falling back
 * to "V" plus the key for labels, empty strings, null or -1 when the prefix or key is absent. A
 * unit comes either from a literal string or from an index into the current user settings data. A
 * few prli/prnn keys instead build a compound unit from two fixed settings entries.
 */
using OBLELIX.Models;
using OBLELIX.Helpers;
using System;
using System.Collections.Generic;

namespace OBLELIX.Helpers
{
    /// <summary>
    /// Holds the per-type tables: Address[key] = key, Label[key] = label, QuantityKey[key] = quantity key,
    /// UnitKey[key] = index into the active user unit settings, Unit[key] = literal unit string,
    /// PrecisionOverride[key] = fixed precision.
    /// </summary>
    public sealed class TypeFieldMaps
    {
        /// <summary>
        /// Register always stores the key as its own address, so entries here map each key to
        /// itself.
        /// </summary>
        public Dictionary<int, int> Address { get; } = new Dictionary<int, int>();
        public Dictionary<int, string> Label { get; } = new Dictionary<int, string>();
        public Dictionary<int, string> QuantityKey { get; } = new Dictionary<int, string>();
        public Dictionary<int, int> UnitKey { get; } = new Dictionary<int, int>();
        public Dictionary<int, string> Unit { get; } = new Dictionary<int, string>();
        public Dictionary<int, int> PrecisionOverride { get; } = new Dictionary<int, int>();
    }

    /// <summary>
    /// GridCatalog stores PER-TYPE tables, so the same address key can mean different fields in different types.
    /// Use typePrefix (like "prli", "prnn") when registering and resolving.
    /// </summary>
    public static class GridCatalog
    {
        static readonly Dictionary<string, TypeFieldMaps> _byType =
            new Dictionary<string, TypeFieldMaps>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Precision form: the quantity key is set to an empty string, and any unit index from an
        /// earlier registration is removed. This makes a literal unit and a fixed precision the
        /// only unit and precision data for the key.
        /// </summary>
        public static void Register(string typePrefix, int addressKey, string label, int precisionOverride, string unit)
        {
            if (!_byType.TryGetValue(typePrefix, out var maps))
                _byType[typePrefix] = maps = new TypeFieldMaps();
            maps.Address[addressKey] = addressKey;
            // A null label falls back to "V" plus the key, the same text the lookups return for
            // unregistered keys.
            maps.Label[addressKey] = label ?? $"V{addressKey}";
            maps.QuantityKey[addressKey] = "";
            maps.Unit[addressKey] = unit ?? "";
            maps.UnitKey.Remove(addressKey);
            maps.PrecisionOverride[addressKey] = precisionOverride;
        }

        /// <summary>Quantity-form registration with a literal unit string.</summary>
        public static void Register(string typePrefix, int addressKey, string label, string quantityKey, string unit)
        {
            if (!_byType.TryGetValue(typePrefix, out var maps))
                _byType[typePrefix] = maps = new TypeFieldMaps();
            maps.Address[addressKey] = addressKey;
            maps.Label[addressKey] = label ?? $"V{addressKey}";
            maps.QuantityKey[addressKey] = quantityKey ?? "";
            maps.Unit[addressKey] = unit ?? "";
            // Each overload removes the entries belonging to the other forms, so re-registering a
            // key switches its form cleanly instead of mixing old and new data.
            maps.UnitKey.Remove(addressKey);
            maps.PrecisionOverride.Remove(addressKey);
        }

        /// <summary>Registration whose unit is looked up by index in the active user unit settings.</summary>
        public static void Register(string typePrefix, int addressKey, string label, string quantityKey, int unitKey)
        {
            if (!_byType.TryGetValue(typePrefix, out var maps))
                _byType[typePrefix] = maps = new TypeFieldMaps();
            maps.Address[addressKey] = addressKey;
            maps.Label[addressKey] = label ?? $"V{addressKey}";
            maps.QuantityKey[addressKey] = quantityKey ?? "";
            // The unit index and the literal unit are mutually exclusive, so UnitOf reads
            // whichever one this call left in place.
            maps.UnitKey[addressKey] = unitKey;
            maps.Unit.Remove(addressKey);
            maps.PrecisionOverride.Remove(addressKey);
        }

        /// <summary>
        /// Returns false only when the prefix has no table, and the outputs still hold their
        /// defaults in that case. A known prefix with an unregistered key returns true with the
        /// default label and empty quantity. The unit goes through UnitOf, so special pressure-drop
        /// keys can override a registered unit.
        /// </summary>
        public static bool TryResolve(string typePrefix, int addressKey, out int addr, out string label, out string quantity, out string unit)
        {
            addr = addressKey; label = $"V{addressKey}"; quantity = ""; unit = "";
            if (!_byType.TryGetValue(typePrefix, out var maps)) return false;
            if (maps.Address.TryGetValue(addressKey, out var a)) addr = a;
            if (maps.Label.TryGetValue(addressKey, out var l)) label = l;
            if (maps.QuantityKey.TryGetValue(addressKey, out var q)) quantity = q;
            unit = UnitOf(typePrefix, addressKey);
            return true;
        }

        public static string LabelOf(string typePrefix, int addressKey)
            => _byType.TryGetValue(typePrefix, out var maps) && maps.Label.TryGetValue(addressKey, out var l) ? l : $"V{addressKey}";

        public static string QuantityOf(string typePrefix, int addressKey)
            => _byType.TryGetValue(typePrefix, out var maps) && maps.QuantityKey.TryGetValue(addressKey, out var q) ? q : "";

        /// <summary>
        /// The pressure-drop check runs first and takes priority over any registered unit or unit
        /// index.
        /// </summary>
        public static string UnitOf(string typePrefix, int addressKey)
        {
            if (IsPressureDropPer100Length(typePrefix, addressKey))
            {
                var userProps = OBLELIX.Models.AppSettings.GlobalProjectData.UserSetItem?.Data;
                // The mass unit and length unit are read from fixed indexes 1002 and 1005 of the
                // user settings list. For example, "kg" and "m" produce "kg / 100 m"; if either is
                // blank, the result is empty.
                var massUnit = userProps?[1002] ?? "";
                var lengthUnit = userProps?[1005] ?? "";
                return string.IsNullOrWhiteSpace(massUnit) || string.IsNullOrWhiteSpace(lengthUnit)
                    ? ""
                    : massUnit + " / 100 " + lengthUnit;
            }
            if (_byType.TryGetValue(typePrefix, out var maps))
            {
                // The unit index is checked before the literal unit, and a missing user settings
                // item yields an empty string.
                if (maps.UnitKey.TryGetValue(addressKey, out var unitKey))
                    return OBLELIX.Models.AppSettings.GlobalProjectData.UserSetItem?.Data?[unitKey] ?? "";
                if (maps.Unit.TryGetValue(addressKey, out var u)) return u ?? "";
            }
            return "";
        }

        static bool IsPressureDropPer100Length(string typePrefix, int addressKey)
        {
            // Matches keys 33, 53 and 325 for prli, and only key 33 for prnn; every other prefix
            // returns false.
            if (string.Equals(typePrefix, "prli", StringComparison.OrdinalIgnoreCase))
            {
                return addressKey == 33 || addressKey == 53 || addressKey == 325;
            }
            if (string.Equals(typePrefix, "prnn", StringComparison.OrdinalIgnoreCase))
            {
                return addressKey == 33;
            }
            return false;
        }

        /// <summary>
        /// Returns a value only for keys registered through the precision overload, since the other
        /// overloads remove it.
        /// </summary>
        public static int? PrecisionOverrideOf(string typePrefix, int addressKey)
            => _byType.TryGetValue(typePrefix, out var maps) && maps.PrecisionOverride.TryGetValue(addressKey, out var p) ? p : (int?)null;

        /// <summary>
        /// Returns -1 when the prefix or key is unknown, or when the key was registered with a
        /// literal unit.
        /// </summary>
        public static int UnitKeyOf(string typePrefix, int addressKey)
            => _byType.TryGetValue(typePrefix, out var maps) && maps.UnitKey.TryGetValue(addressKey, out var k) ? k : -1;

    }
}

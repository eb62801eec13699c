/*
 * Turns a dictionary of named raw values into a lazy sequence of (path, number) pairs. Bit-packed
 * entries are split into single 0 or 1 values. Scalar entries pass through as doubles. Boolean
 * entries become 1 or 0. Indexed numeric entries keep their index on the output path. Keys missing
 * from the dictionary are skipped, and HasSpecialPrefix separately tests a name against five fixed
 * prefixes.
 */
using System;
using System.Collections.Generic;

namespace App {
    internal static class RegisterKeys {
        public static bool HasSpecialPrefix(string name) => name.StartsWith(Resources.Messages.OV()) || name.StartsWith(Resources.Messages.OU()) || name.StartsWith(Resources.Messages.OW()) || name.StartsWith(Resources.Messages.ol()) || name.StartsWith(Resources.Messages.oM());

        public static System.Collections.Generic.IEnumerable<(string Path, double Value)> EnumerateRegisterBits(Dictionary<string, object> sourceValues, bool useSecondBank, int registerLimit) {
            // There are two banks, and only the first is marked primary; that choice selects which
            // prefix, Zm or ZM, goes into every path the bank produces.
            var banks = new[] { (Resources.Messages.mI(), Resources.Messages.mJ(), true), (Resources.Messages.mi(), Resources.Messages.mj(), false) };
            for (int index = 0; index < banks.Length; index++) {
                var (valueKey, extraKey, isPrimary) = banks[index];
                if (sourceValues.TryGetValue(valueKey, out var raw)) {
                    ulong bits = (ulong)raw;
                    string prefix = isPrimary ? Resources.Messages.Zm() : Resources.Messages.ZM();
                    // Without the second-bank option, bits 0-7 go to Sp paths with indexes 0-7,
                    // and bits 8-15 go to ZN paths with indexes 0-7.
                    if (!useSecondBank) {
                        for (int bit = 0; bit < 8; bit++) yield return (Resources.Messages.Sp() + prefix + Resources.Messages.X() + bit, (bits >> bit) & 1UL);
                        for (int bit = 0; bit < 8; bit++) yield return (Resources.Messages.ZN() + prefix + Resources.Messages.X() + bit, (bits >> (8 + bit)) & 1UL);
                    } else if (sourceValues.TryGetValue(extraKey, out var extraRaw)) {
                        ulong extraBits = (ulong)extraRaw;
                        // When the extra key is present, all 16 low bits of the extra value fill
                        // ZN indexes 0-15, and the main value supplies only the Zn bits below.
                        for (int bit = 0; bit < 16; bit++) yield return (Resources.Messages.ZN() + prefix + Resources.Messages.X() + bit, (extraBits >> bit) & 1UL);
                    } else {
                        // With no extra value, the two bytes are swapped: for bits = 0x0102, ZN
                        // index 0 gets bit 8 (1) and ZN index 9 gets bit 1 (1).
                        for (int bit = 0; bit < 8; bit++) yield return (Resources.Messages.ZN() + prefix + Resources.Messages.X() + bit, (bits >> (8 + bit)) & 1UL);
                        for (int bit = 0; bit < 8; bit++) yield return (Resources.Messages.ZN() + prefix + Resources.Messages.X() + (8 + bit), (bits >> bit) & 1UL);
                    }
                    // In every branch, bits 16 and 17 of the main value become Zn indexes 0 and 1.
                    for (int bit = 0; bit < 2; bit++) yield return (Resources.Messages.Zn() + prefix + Resources.Messages.X() + bit, (bits >> (16 + bit)) & 1UL);
                }
            }

            var scalars = new[] { (Resources.Messages.mL(), Resources.Messages.ZO()), (Resources.Messages.ml(), Resources.Messages.Zo()), (Resources.Messages.mK(), Resources.Messages.ZP()), (Resources.Messages.mk(), Resources.Messages.Zp()), (Resources.Messages.mM(), Resources.Messages.ZQ()), (Resources.Messages.mm(), Resources.Messages.Zq()) };
            for (int index = 0; index < scalars.Length; index++) {
                var (key, path) = scalars[index];
                if (sourceValues.TryGetValue(key, out var raw)) yield return (path, (double)raw);
            }

            // Indexes start at 64: with registerLimit 3, keys ending 64, 65 and 66 are checked; a
            // limit of zero or less yields nothing here.
            for (int index = 0; index < registerLimit; index++)
                if (sourceValues.TryGetValue(Resources.Messages.mo() + (64 + index), out var raw)) yield return (Resources.Messages.ZR() + (64 + index), (bool)raw ? 1 : 0);
            for (int index = 0; index < registerLimit; index++)
                if (sourceValues.TryGetValue(Resources.Messages.mP() + (64 + index), out var raw)) yield return (Resources.Messages.Fi() + (64 + index), (bool)raw ? 1 : 0);

            for (int index = 0; index < 48; index++) {
                if (sourceValues.TryGetValue(Resources.Messages.jr() + index, out var raw)) yield return (Resources.Messages.Zr() + index, Convert.ToDouble(raw));
                if (sourceValues.TryGetValue(Resources.Messages.mp() + index, out raw)) yield return (Resources.Messages.ZS() + index, (double)raw);
                // Indexes 24-47 also read the jo and mQ keys, so those series never hold entries
                // 0-23.
                if (index >= 24) {
                    if (sourceValues.TryGetValue(Resources.Messages.jo() + index, out raw)) yield return (Resources.Messages.xG() + index, Convert.ToDouble(raw));
                    if (sourceValues.TryGetValue(Resources.Messages.mQ() + index, out raw)) yield return (Resources.Messages.Zs() + index, (double)raw);
                }
            }
        }
    }
}

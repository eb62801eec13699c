/*
 * Checks how RegisterKeys.EnumerateRegisterBits turns raw register values into (path, value)
 * pairs: unsigned integers are split into single bits under family paths, other values pass
 * through, numbered registers are cut off by the limit, and the second-bank flag changes which
 * value the bits come from and in what byte order.
 */
using App;
using Xunit;
using M = Resources.Messages;

public class RegisterKeysTests
{
    static Dictionary<(string, double), int> Bits(Dictionary<string, object> values, bool secondBank, int limit)
        => RegisterKeys.EnumerateRegisterBits(values, secondBank, limit).GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());

    [Fact]
    public void BankBitsSplitIntoTheirFamilies()
    {
        // 0x10102 has bits 1, 8 and 16 set; the assertions find bit 1 in the M.Sp() family, and
        // bits 8 and 16 each at index 0 of the M.ZN() and M.Zn() families.
        var values = new Dictionary<string, object> { [M.mI()] = 0x10102UL, [M.mL()] = 2.5, [M.mo() + 64] = true, [M.mo() + 66] = true, [M.jr() + 3] = 7 };
        var bits = RegisterKeys.EnumerateRegisterBits(values, false, 2).ToDictionary(x => x.Path, x => x.Value);
        Assert.Equal(1, bits[M.Sp() + M.Zm() + M.X() + 1]);
        Assert.Equal(0, bits[M.Sp() + M.Zm() + M.X() + 0]);
        Assert.Equal(1, bits[M.ZN() + M.Zm() + M.X() + 0]);
        Assert.Equal(1, bits[M.Zn() + M.Zm() + M.X() + 0]);
        Assert.Equal(2.5, bits[M.ZO()]);
        // Registers are numbered from 64, and the limit bounds them.
        Assert.Equal(1, bits[M.ZR() + 64]);
        // With a limit of 2, only registers 64 and 65 are kept, so 66 is left out even though it
        // is set.
        Assert.False(bits.ContainsKey(M.ZR() + 66));
        Assert.Equal(7, bits[M.Zr() + 3]);
    }

    [Fact]
    public void TheSecondBankSwapsTheBytesUnlessItsOwnValueIsThere()
    {
        var values = new Dictionary<string, object> { [M.mi()] = 0x0102UL };
        var swapped = RegisterKeys.EnumerateRegisterBits(values, true, 0).Where(x => x.Value == 1).Select(x => x.Path).ToList();
        // 0x0102 has bits 1 and 8 set but yields bits 0 and 9, because its two bytes are swapped
        // to 0x0201 first.
        Assert.Equal([M.ZN() + M.ZM() + M.X() + 0, M.ZN() + M.ZM() + M.X() + 9], swapped);

        // Once M.mj() has a value, that value is used unswapped and M.mi() is ignored: 0x8000
        // gives bit 15 alone.
        values[M.mj()] = 0x8000UL;
        var own = RegisterKeys.EnumerateRegisterBits(values, true, 0).Where(x => x.Value == 1).Select(x => x.Path).ToList();
        Assert.Equal([M.ZN() + M.ZM() + M.X() + 15], own);
    }
}

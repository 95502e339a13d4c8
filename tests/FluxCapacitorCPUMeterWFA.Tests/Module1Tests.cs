/*
 * Tests Module1's collation routines through helpers that pin a string or array and pass it as a
 * pair of begin and end pointers. With no _Collvec the tests expect plain ordinal order and byte
 * copies. With LCID 1033 and code page 1252 they expect culture order and sort keys. The transform
 * tests also check that the returned length is the full size needed even when the buffer is too
 * small, and that nothing is written then.
 */
using System.Text;
using Xunit;

public unsafe class Module1Tests
{
    private static int Wcscoll(string a, string b, _Collvec* ploc)
    {
        fixed (char* pa = a, pb = b)
        {
            // End pointers point one past the last char, so no terminator is passed.
            return Module1._Wcscoll(pa, pa + a.Length, pb, pb + b.Length, ploc);
        }
    }

    private static uint Strxfrm(byte[] dest, string source, _Collvec* ploc)
    {
        // ASCII encoding turns any non-ASCII char into '?'.
        byte[] bytes = Encoding.ASCII.GetBytes(source);
        fixed (byte* pd = dest, ps = bytes)
        {
            return Module1._Strxfrm((sbyte*)pd, (sbyte*)pd + dest.Length, (sbyte*)ps, (sbyte*)ps + bytes.Length, ploc);
        }
    }

    private static uint Wcsxfrm(char[] dest, string source, _Collvec* ploc)
    {
        fixed (char* pd = dest, ps = source)
        {
            return Module1._Wcsxfrm((ushort*)pd, (ushort*)(pd + dest.Length), (ushort*)ps, (ushort*)(ps + source.Length), ploc);
        }
    }

    [Fact]
    public void WcscollComparesOrdinallyInTheCLocaleAndByCultureInALocale()
    {
        _Collvec english = new _Collvec { _Hand = 1033, _Page = 1252 };
        // Ordinally 'a' (0x61) follows 'B' (0x42), giving 1; English culture order puts a first,
        // giving -1.
        Assert.Equal(1, Wcscoll("a", "B", null));
        Assert.Equal(-1, Wcscoll("ab", "abc", null));
        Assert.Equal(1, Wcscoll("abc", "ab", null));
        Assert.Equal(0, Wcscoll("abc", "abc", null));
        Assert.Equal(-1, Wcscoll("a", "B", &english));
        Assert.Equal(1, Wcscoll("b", "A", &english));
        Assert.Equal(0, Wcscoll("abc", "abc", &english));
    }

    [Fact]
    public void WcscollFailureSetsErrno()
    {
        _Collvec unknown = new _Collvec { _Hand = 0x7FFF };
        *Module1._errno() = 0;
        // 0x7FFF is not a known culture, so the call fails with int.MaxValue and errno 22
        // (EINVAL). Errno is zeroed first, so that value must come from this call.
        Assert.Equal(int.MaxValue, Wcscoll("a", "b", &unknown));
        Assert.Equal(22, *Module1._errno());
    }

    [Fact]
    public void StrxfrmCopiesInTheCLocaleOnlyWhenItFits()
    {
        byte[] dest = new byte[4];
        Assert.Equal(3u, Strxfrm(dest, "abc", null));
        Assert.Equal("abc\0", Encoding.ASCII.GetString(dest));
        byte[] small = new byte[2];
        // Returns the needed 3 even though only 2 bytes fit, and leaves the buffer zeroed.
        Assert.Equal(3u, Strxfrm(small, "xyz", null));
        Assert.Equal(new byte[2], small);
    }

    [Fact]
    public void StrxfrmWritesTheLocaleSortKeyOnlyWhenItFits()
    {
        _Collvec english = new _Collvec { _Hand = 1033, _Page = 1252 };
        byte[] a = new byte[64], b = new byte[64], small = new byte[1];
        uint lengthA = Strxfrm(a, "a", &english);
        uint lengthB = Strxfrm(b, "B", &english);
        Assert.InRange(lengthA, 2u, 64u);
        Assert.Equal(lengthA, Strxfrm(small, "a", &english));
        Assert.Equal(new byte[1], small);
        Assert.True(Ordinal(a, b) < 0);
        Assert.True(Ordinal(b, a) > 0);
    }

    [Fact]
    public void WcsxfrmCopiesInTheCLocaleAndWritesTheLocaleSortKey()
    {
        _Collvec english = new _Collvec { _Hand = 1033, _Page = 1252 };
        char[] copy = new char[4], small = new char[2], a = new char[64], b = new char[64];
        Assert.Equal(3u, Wcsxfrm(copy, "abc", null));
        Assert.Equal("abc\0", new string(copy));
        Assert.Equal(3u, Wcsxfrm(small, "abc", null));
        Assert.Equal(new char[2], small);
        Assert.InRange(Wcsxfrm(a, "a", &english), 2u, 64u);
        Assert.InRange(Wcsxfrm(b, "B", &english), 2u, 64u);
        Assert.True(string.CompareOrdinal(new string(a), new string(b)) < 0);
    }

    /// <summary>
    /// Returns the difference at the first byte that differs; y must be at least as long as x.
    /// </summary>
    private static int Ordinal(byte[] x, byte[] y)
    {
        for (int i = 0; i < x.Length; i++)
        {
            if (x[i] != y[i])
            {
                return x[i] - y[i];
            }
        }
        return 0;
    }
}

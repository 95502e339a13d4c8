// Stand-in for the C runtime that Module1 calls (its locale functions, errno and memcpy), and for
// the compiler's vc_attributes enums and the runtime's _Collvec record; none of them is on this
// machine. The program sets no locale, so the current one is the "C" locale: handles 0, collation
// code page 0. Compares and sort keys hand on to System.Globalization.CompareInfo; an unknown
// LCID answers 0, as the Windows calls do.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace vc_attributes
{
    internal enum YesNoMaybe { No, Maybe, Yes }

    internal enum AccessType { NoAccess, Read, Write, ReadWrite }
}

/// <summary>
/// A locale's collation: its handle (an LCID, 0 for the "C" locale) and its code page.
/// </summary>
internal struct _Collvec
{
    internal uint _Hand;
    internal uint _Page;
}

internal unsafe partial class Module1
{
    // One handle per locale category; [1] is collation.
    private static readonly uint* lcHandles = (uint*)GCHandle.Alloc(new uint[6], GCHandleType.Pinned).AddrOfPinnedObject();
    private static readonly int* errnoValue = (int*)GCHandle.Alloc(new int[1], GCHandleType.Pinned).AddrOfPinnedObject();

    internal static uint* ___lc_handle_func()
    {
        return lcHandles;
    }

    internal static uint ___lc_collate_cp_func()
    {
        return 0;
    }

    internal static int* _errno()
    {
        return errnoValue;
    }

    internal static void* memcpy(void* dest, void* src, uint count)
    {
        Buffer.MemoryCopy(src, dest, count, count);
        return dest;
    }

    /// <summary>
    /// Returns 1, 2 or 3 for less, equal or greater in the locale's order, 0 on failure.
    /// Flag 0x1000 sorts punctuation as other symbols (string sort).
    /// </summary>
    internal static int __crtCompareStringW(void* plocinfo, uint lcid, uint flags, char* s1, int n1, char* s2, int n2, int codePage)
    {
        CultureInfo culture = Culture(lcid);
        if (culture == null)
        {
            return 0;
        }
        return Math.Sign(culture.CompareInfo.Compare(new string(s1, 0, n1), new string(s2, 0, n2), Options(flags))) + 2;
    }

    /// <summary>
    /// Maps the source, read in the code page (0: the locale's ANSI code page), to its sort key
    /// (flag 0x400). With cchDest 0 returns only the key's length; otherwise writes the key and
    /// returns its length when it fits, else 0.
    /// </summary>
    internal static int __crtLCMapStringA(void* plocinfo, uint lcid, uint flags, sbyte* src, int cchSrc, sbyte* dest, int cchDest, int codePage, int bError)
    {
        CultureInfo culture = Culture(lcid);
        if (culture == null)
        {
            return 0;
        }
        Encoding encoding = Encoding.GetEncoding(codePage != 0 ? codePage : culture.TextInfo.ANSICodePage);
        byte[] key = culture.CompareInfo.GetSortKey(new string(src, 0, cchSrc, encoding), Options(flags)).KeyData;
        if (cchDest == 0 || key.Length > cchDest)
        {
            return cchDest == 0 ? key.Length : 0;
        }
        Marshal.Copy(key, 0, (IntPtr)dest, key.Length);
        return key.Length;
    }

    /// <summary>
    /// As __crtLCMapStringA for a wide source; the key is written one char per key byte, so two
    /// keys compare as chars in the order of their strings.
    /// </summary>
    internal static int __crtLCMapStringW(void* plocinfo, uint lcid, uint flags, char* src, int cchSrc, char* dest, int cchDest)
    {
        CultureInfo culture = Culture(lcid);
        if (culture == null)
        {
            return 0;
        }
        byte[] key = culture.CompareInfo.GetSortKey(new string(src, 0, cchSrc), Options(flags)).KeyData;
        if (cchDest == 0 || key.Length > cchDest)
        {
            return cchDest == 0 ? key.Length : 0;
        }
        for (int i = 0; i < key.Length; i++)
        {
            dest[i] = (char)key[i];
        }
        return key.Length;
    }

    private static CultureInfo Culture(uint lcid)
    {
        try
        {
            return CultureInfo.GetCultureInfo((int)lcid);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    private static CompareOptions Options(uint flags)
    {
        return (flags & 0x1000) != 0 ? CompareOptions.StringSort : CompareOptions.None;
    }
}

/*
 * Provides wide- and narrow-character collation helpers that compare strings and build sort keys
 * through a locale handle and code page. It also has a static constructor that fills twenty static
 * fields with YesNoMaybe and AccessType values. Each helper takes begin/end pointer pairs rather
 * than null-terminated strings. When no locale is passed, a helper reads the handle and code page
 * through ___lc_handle_func and ___lc_collate_cp_func. A zero handle (and, for the key builders,
 * also a zero code page) selects a plain ordinal path; otherwise the work goes to the __crt
 * comparison and mapping routines.
 */
using vc_attributes;
internal unsafe partial class Module1
{
	internal static YesNoMaybe dao, dam, day, dbd, dbb, dbm, dbr, dbp;
	internal static AccessType daf, dan, dae, dah, dau, dbc, dat, daw, dbi, dbq, dbh, dbk;

	/// <summary>
	/// Runs the constant initializers, as the module initializer does.
	/// </summary>
	static Module1()
	{
		// Each initializer writes only its own field, so the order of these calls does not change
		// the resulting values.
		InitializeDao(); InitializeDam(); InitializeDaf(); InitializeDan(); InitializeDae();
		InitializeDah(); InitializeDay(); InitializeDbd(); InitializeDbb(); InitializeDau();
		InitializeDbc(); InitializeDat(); InitializeDaw(); InitializeDbm(); InitializeDbr();
		InitializeDbp(); InitializeDbi(); InitializeDbq(); InitializeDbh(); InitializeDbk();
	}

	internal static void InitializeDao()
	{
		dao = YesNoMaybe.No;
	}

	internal static void InitializeDam()
	{
		dam = YesNoMaybe.Maybe;
	}

	internal static void InitializeDaf()
	{
		daf = AccessType.NoAccess;
	}

	internal static void InitializeDan()
	{
		dan = AccessType.Read;
	}

	internal static void InitializeDae()
	{
		dae = AccessType.Write;
	}

	internal static void InitializeDah()
	{
		dah = AccessType.ReadWrite;
	}

	/// <summary>
	/// Compares up to n chars by their unsigned 16-bit values and returns 1 or -1 at the first
	/// difference. It returns 0 when all n match or when n is zero or negative.
	/// </summary>
	internal static int CompareChars(char* s1, char* s2, int n)
	{
		while (0 < n)
		{
			if (*s1 != *s2)
			{
				return (*s1 >= *s2) ? 1 : (-1);
			}
			s1++;
			s2++;
			n--;
		}
		return 0;
	}

	internal static int _Wcscoll(char* _string1, char* _end1, char* _string2, char* _end2, _Collvec* ploc)
	{
		// End minus begin gives a byte count, and since subtraction binds tighter than the shift,
		// the shift halves it to a char count: 10 bytes give 5 chars.
		int length1 = (int)_end1 - (int)_string1 >> 1;
		int length2 = (int)_end2 - (int)_string2 >> 1;
		int result = 0;
		// A null locale takes the second entry of the array from ___lc_handle_func; otherwise the
		// handle is the first uint of the locale data.
		uint handle = ((ploc == null) ? (*(___lc_handle_func() + 1)) : (*(uint*)ploc));
		if (handle == 0)
		{
			// With no handle, compares the common prefix ordinally and, if it matches, ranks the
			// shorter string first, so "ab" against "abc" gives -1.
			int shorter = ((length1 >= length2) ? length2 : length1);
			int compared = CompareChars(_string1, _string2, shorter);
			result = ((compared == 0 && length1 != length2) ? ((length1 >= length2) ? 1 : (-1)) : compared);
		}
		else
		{
			result = __crtCompareStringW(null, handle, 4096u, _string1, length1, _string2, length2, (int)___lc_collate_cp_func());
			// On failure, errno is set and int.MaxValue is returned, which lies outside the -1..1
			// range of a normal result.
			if (0 == result)
			{
				*_errno() = 22;
				result = int.MaxValue;
			}
			else
			{
				// A nonzero result is lowered by 2, so 1, 2 and 3 become -1, 0 and 1.
				result -= 2;
			}
		}
		return result;
	}

	internal static int _Wcscoll(ushort* _string1, ushort* _end1, ushort* _string2, ushort* _end2, _Collvec* ploc)
	{
		// Both pointer types address 16-bit units, so the lengths and contents seen by the char
		// overload are the same.
		return _Wcscoll((char*)_string1, (char*)_end1, (char*)_string2, (char*)_end2, ploc);
	}

	internal static void InitializeDay()
	{
		day = YesNoMaybe.Yes;
	}

	internal static void InitializeDbd()
	{
		dbd = YesNoMaybe.No;
	}

	internal static void InitializeDbb()
	{
		dbb = YesNoMaybe.Maybe;
	}

	internal static void InitializeDau()
	{
		dau = AccessType.NoAccess;
	}

	internal static void InitializeDbc()
	{
		dbc = AccessType.Read;
	}

	internal static void InitializeDat()
	{
		dat = AccessType.Write;
	}

	internal static void InitializeDaw()
	{
		daw = AccessType.ReadWrite;
	}

	/// <summary>
	/// As _Strxfrm, with lengths in chars: returns the length the transformed source needs and
	/// writes into the destination only when that length fits.
	/// </summary>
	internal static uint _Wcsxfrm(char* _string1, char* _end1, char* _string2, char* _end2, _Collvec* ploc)
	{
		uint destLength = (uint)((int)_end1 - (int)_string1 >> 1);
		uint sourceLength = (uint)((int)_end2 - (int)_string2 >> 1);
		// uint.MaxValue is returned only when the locale mapping reports a zero key length.
		uint needed = uint.MaxValue;
		uint handle;
		uint codePage;
		if (ploc == null)
		{
			handle = *(___lc_handle_func() + 1);
			codePage = ___lc_collate_cp_func();
		}
		else
		{
			// A passed locale supplies the handle at byte offset 0 and the code page at byte
			// offset 4.
			handle = *(uint*)ploc;
			codePage = *(uint*)((byte*)ploc + 4);
		}

		// With neither a handle nor a code page, the key is the source itself. It is copied only
		// if it fits, but its length is returned either way so callers can size a buffer and
		// retry.
		if (handle == 0 && codePage == 0)
		{
			if (sourceLength <= destLength)
			{
				memcpy(_string1, _string2, sourceLength * 2);
			}

			needed = sourceLength;
		}

		else
		{
			// The first call passes a null buffer and zero length to learn the key size; the
			// second call writes the key only when that size fits the destination.
			int keyLength = __crtLCMapStringW(null, handle, 1024u, _string2, (int)sourceLength, null, 0);
			if (0 != keyLength)
			{
				needed = (uint)keyLength;
				if (keyLength <= (int)destLength)
				{
					__crtLCMapStringW(null, handle, 1024u, _string2, (int)sourceLength, _string1, (int)destLength);
				}
			}
		}

		return needed;
	}

	internal static uint _Wcsxfrm(ushort* _string1, ushort* _end1, ushort* _string2, ushort* _end2, _Collvec* ploc)
	{
		return _Wcsxfrm((char*)_string1, (char*)_end1, (char*)_string2, (char*)_end2, ploc);
	}

	internal static void InitializeDbm()
	{
		dbm = YesNoMaybe.Yes;
	}

	internal static void InitializeDbr()
	{
		dbr = YesNoMaybe.No;
	}

	internal static void InitializeDbp()
	{
		dbp = YesNoMaybe.Maybe;
	}

	internal static void InitializeDbi()
	{
		dbi = AccessType.NoAccess;
	}

	internal static void InitializeDbq()
	{
		dbq = AccessType.Read;
	}

	internal static void InitializeDbh()
	{
		dbh = AccessType.Write;
	}

	internal static void InitializeDbk()
	{
		dbk = AccessType.ReadWrite;
	}

	internal static uint _Strxfrm(sbyte* _string1, sbyte* _end1, sbyte* _string2, sbyte* _end2, _Collvec* ploc)
	{
		// The byte-string form of _Wcsxfrm: lengths are byte counts with no halving, and the code
		// page is also passed to __crtLCMapStringA.
		uint destLength = (uint)((int)_end1 - (int)_string1);
		uint sourceLength = (uint)((int)_end2 - (int)_string2);
		uint needed = uint.MaxValue;
		uint handle;
		uint codePage;
		if (ploc == null)
		{
			handle = *(___lc_handle_func() + 1);
			codePage = ___lc_collate_cp_func();
		}
		else
		{
			handle = *(uint*)ploc;
			codePage = *(uint*)((byte*)ploc + 4);
		}

		if (handle == 0 && codePage == 0)
		{
			if (sourceLength <= destLength)
			{
				memcpy(_string1, _string2, sourceLength);
			}

			needed = sourceLength;
		}

		else
		{
			int keyLength = __crtLCMapStringA(null, handle, 1024u, _string2, (int)sourceLength, null, 0, (int)codePage, 1);
			if (0 != keyLength)
			{
				needed = (uint)keyLength;
				if (keyLength <= (int)destLength)
				{
					__crtLCMapStringA(null, handle, 1024u, _string2, (int)sourceLength, _string1, (int)destLength, (int)codePage, 1);
				}
			}
		}

		return needed;
	}
}

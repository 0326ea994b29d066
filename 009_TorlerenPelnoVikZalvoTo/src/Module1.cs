/*
 * Declares Win32, C runtime and native-library entry points, and static helpers built on them and
 * on the registry, the file system and the current thread culture. The helpers parse an "r,g,b"
 * color string with a per-identifier fallback, read the machine's registered owner and
 * organization, copy native resource strings into managed strings, pick culture-specific identity
 * and term files, and show a message box above other windows. They keep no shared state.
 * GetIdentityXml and CreateTermFileDictionary both take their culture key from
 * GetCurrentCultureName, so both lookups use the same culture.
 */
#pragma warning disable 436, 162, 114, 108
using System;
using System.Collections.Generic;

using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using Torleren.PelnoVik.ZalvoTo;

internal partial class Module1 
{
	[DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe  extern static int DllGetBrandInfo(a.c* p0, a.c* p1);
	
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe extern static int strncpy_s(SByte* p0, uint p1, SByte* p2, uint p3);
	
	[DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe extern static HWND__* SetActiveWindow(HWND__* p0);
	
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe extern static uint GetModuleFileNameA(HINSTANCE__* p0, SByte* p1, uint p2);
	
	[DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe extern static HWND__* SetParent(HWND__* p0, HWND__* p1);
	
	/// <summary>
	/// Returns a pointer to a null-terminated ANSI string; GetLicenseState and GetLicenseType copy
	/// it with new string(sbyte*), which reads up to the terminator.
	/// </summary>
	[DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe extern static SByte* strRscLoad(uint p0);
	
	[DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe extern static int MessageBoxA(HWND__* p0, SByte* p1, SByte* p2, uint p3);
	
	[DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe extern static int GetWindowLongA(HWND__* p0, int p1);
	
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal extern static void Sleep(uint p0);
	
	[DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe extern static void DllGetVersionLabel(uint p0, uint p1, uint p2, uint p3, byte p4, byte p5, a.c* p6);
	
	[DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe extern static HWND__* GetActiveWindow();
	
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe extern static int strncmp(SByte* p0, SByte* p1, uint p2);
	
	[DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe extern static uint GetWindowThreadProcessId(HWND__* p0, uint* p1);

    /// <summary>
    /// Passes its arguments straight to the ANSI MessageBoxA, so text and caption must be
    /// null-terminated byte strings; the result is the button id that MessageBoxA returns.
    /// </summary>
    internal static unsafe int MessageBox(HWND__ *hWnd, sbyte *lpText, sbyte *lpCaption, uint uType)
    {
        int result = MessageBoxA(hWnd, lpText, lpCaption, uType);
        return result;
    }

	/// <summary>
	/// Returns a boxed Color. Input needs at least three comma-separated integers, and any parts
	/// after the third are ignored: "10,20,30" gives RGB(10,20,30). Null or empty input, fewer than
	/// three parts, a non-integer part, or a component outside 0–255 (Color.FromArgb throws
	/// ArgumentException, e.g. "300,0,0") all fall through to SetDefaultValueForColor.
	/// </summary>
	internal static ValueType ParseColor(string rgbStr, int colorIdentifier)
	{
		bool found;
		string[] rgbValues = null;
		ValueType currColor = null;

		found = true;
		try
		{
			if (string.IsNullOrEmpty(rgbStr))
			{
				throw new ArgumentException();
			}

			rgbValues = rgbStr.Split(new[] { ',' });
			if (rgbValues.Length < 3)
			{
				throw new ArgumentException();
			}

			int red;
			// The && chain stops parsing at the first failure, and found stays false so the
			// default is used.
			found = int.TryParse(rgbValues[0], out red);
			int green = 0;
			found = found && int.TryParse(rgbValues[1], out green);
			int blue = 0;
			found = found && int.TryParse(rgbValues[2], out blue);

			if (found)
			{
				currColor = Color.FromArgb(red, green, blue);
			}
		}
		catch (ArgumentException)
		{
			found = false;
		}

		if (!found)
		{
			currColor = SetDefaultValueForColor(colorIdentifier);
		}

		return currColor;
	}

	/// <summary>
	/// Registry.GetValue returns defaultValue when the value name is missing but null when the key
	/// itself is missing. The stored value must be a string for the cast to succeed.
	/// </summary>
	internal static string GetRegistryKeyValue(string root, string subKey, string valueName, string defaultValue)
	{
		string returnValue = null;

		returnValue = null;
		string localPath = root + @"\" + subKey;

		returnValue = (string)Microsoft.Win32.Registry.GetValue(localPath, valueName, defaultValue);

		return returnValue;
	}

	internal static string GetRegiteredUser(string defaultMsg)
	{
		string returnValue = null;

		returnValue = GetRegistryKeyValue("HKEY_LOCAL_MACHINE",
			@"Software\Microsoft\Windows NT\CurrentVersion",
			"RegisteredOwner", defaultMsg);

		return returnValue;
	}

	internal static string GetRegisteredOrg(string defaultMsg)
	{
		string returnValue = null;
		returnValue = GetRegistryKeyValue("HKEY_LOCAL_MACHINE",
			@"Software\Microsoft\Windows NT\CurrentVersion",
			"RegisteredOrganization", defaultMsg);

		return returnValue;
	}

	internal static unsafe string GetLicenseState()
	{
		string strLicState = null;

		// The resource ids are passed unchanged to the native library; the same lookup serves
		// GetLicenseType below.
		strLicState = new string(strRscLoad(1808));
		return strLicState;
	}

	internal static unsafe string GetLicenseType()
	{
		string strLicType = null;

		strLicType = new string(strRscLoad(1810));
		return strLicType;
	}

	/// <summary>
	/// Gives the two-letter code (for example "de") for most cultures, but the full name for
	/// Chinese (for example "zh-CN" or "zh-TW"), so the two Chinese variants get different resource
	/// files.
	/// </summary>
	internal static string GetCurrentCultureName()
	{
		string localCultureName = null;

		localCultureName = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
		if (localCultureName == "zh")
		{
			localCultureName = Thread.CurrentThread.CurrentCulture.Name;
		}
		return localCultureName;
	}

	/// <summary>
	/// Returns a relative path. For culture "fr" it returns res\Identity.fr.xml if that file exists
	/// under GetFullFilePath, otherwise res\Identity.xml.
	/// </summary>
	internal static string GetIdentityXml()
	{
		string xmlToUse;
		string identityXmlToUse = null;
		string cultureName;

		xmlToUse = null;
		identityXmlToUse = @"res\Identity.xml";
		cultureName = GetCurrentCultureName();
		xmlToUse = @"res\Identity." + cultureName + ".xml";

		if (File.Exists(GetFullFilePath(xmlToUse)))
		{
			identityXmlToUse = xmlToUse;
		}

		return identityXmlToUse;
	}

	internal static void CloseZallanexSplashScreen()
	{
		ZallanexStyleCET.SplashScreenZallanex.CloseForm();
	}

	internal static unsafe int TopMostMessageBox(SByte *message, SByte *title, int type)
	{
		Form msgBox = null;

		// Create a form that is topmost
		msgBox = new Form();
		msgBox.TopMost = true;

		// Display a messagebox that is parented by this form, as such it will also be topmost
		IntPtr hwnd = msgBox.Handle;
		int result = MessageBox((HWND__*)hwnd.ToPointer(), message, title, (uint)type);
		return result;
	}

	/// <summary>
	/// Maps each term name to the full path of its file, or to null if the file does not exist. Add
	/// throws ArgumentException when two entries share a _termName.
	/// </summary>
	internal static Dictionary<string, string> CreateTermFileDictionary(Dictionary<string, TermFileInfo> termFiles)
	{
		Dictionary<string, string> returnValue = null;
		string termLocation;
		string cultureName;

		// Put the required culture at the top of the termFileDictionary
		returnValue = new Dictionary<string, string>();

		cultureName = GetCurrentCultureName();

		termLocation = null;
		if (termFiles.ContainsKey(cultureName))
		{
			termLocation = GetFullFilePath(termFiles[cultureName]._location);

			returnValue.Add(termFiles[cultureName]._termName, 
				File.Exists(termLocation) ? termLocation : null);

			foreach (var termFile in termFiles)
			{
				// The current culture's entry was added above, so any key that equals the culture
				// name ignoring case is skipped here.
				if (!termFile.Key.Equals(cultureName, StringComparison.CurrentCultureIgnoreCase))
				{
					termLocation = GetFullFilePath(termFile.Value._location);
					returnValue.Add(termFile.Value._termName,
						File.Exists(termLocation) ? termLocation : null);
				}
			}
		}
		else
		{
			foreach (var termFile in termFiles)
			{
				termLocation = GetFullFilePath(termFile.Value._location);
				returnValue.Add(termFile.Value._termName,
					File.Exists(termLocation) ? termLocation : null);
			}
		}

		return returnValue;
	}

	/// <summary>
	/// Assumes _Dest has room for 256 bytes, because that fixed size is passed as the destination
	/// length. Like the msvcrt function it wraps, it returns 0 on success and an error code
	/// otherwise.
	/// </summary>
	internal unsafe static int strncpy_s(a.c* _Dest, SByte* _Source, uint _Count)
	{
		int returnValue = strncpy_s((SByte*)_Dest, 256u, _Source, _Count);
		return returnValue;
	}
}
namespace Torleren.PelnoVik.ZalvoTo
{
	/// <summary>
	/// Describes one term file: _termName becomes the key in CreateTermFileDictionary's result, and
	/// _location is a path that GetFullFilePath resolves.
	/// </summary>
	internal class TermFileInfo
	{
		public string _termName;
		public string _location;
	}
}

// Managed members of Module1 that the decompiled code calls and that were not carried over,
// written from their callers.
using System;
using System.Drawing;
using System.IO;

internal partial class Module1
{
    /// <summary>
    /// The library that holds this part's native half (the C++ code of the same image, which is not
    /// here): the brand and version labels and the string resources are imported from it.
    /// </summary>
    internal const string NativeLibrary = "zalvoto_native";

    /// <summary>
    /// The full path of a file given relative to the product's folder (the folder of this module),
    /// such as res\Identity.xml.
    /// </summary>
    internal static string GetFullFilePath(string relativePath)
    {
        string folder = Path.GetDirectoryName(typeof(Module1).Assembly.Location);
        return Path.Combine(folder, relativePath.Replace('\\', Path.DirectorySeparatorChar));
    }

    /// <summary>The default colour of a colour setting: the system colour its identifier names.</summary>
    internal static ValueType SetDefaultValueForColor(int colorIdentifier)
    {
        return Color.FromKnownColor((KnownColor)colorIdentifier);
    }
}

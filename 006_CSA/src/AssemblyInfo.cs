using System;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("CSAPSI")]

[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyProduct("Platform PSI Managed Wrapper (CSA Compatible)")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

[assembly: NeutralResourcesLanguage("en-US")]

[assembly: ComVisible(false)]
[assembly: Guid("E8C47F9A-78B4-4314-BF70-6BC9BF49EBD1")]

[assembly: AssemblyVersion("7.30.0.0")]

using System;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Wrapper class to hold string formatting info
    /// </summary>
    /// <remarks>
    /// This class encapsulates the ordered properties (provider, format, args) for the
    /// System.String.Format method.  The formatting is deferred until ToString() is
    /// called, and the result is cached.
    /// 
    /// There are static Create methods that provide two overloads that match
    /// the string.Format() methods and allow construction like "FormatHelper format =
    /// FormatHelper.Create("formatString", args)", for example.  They return null
    /// if either the format or the args are missing.
    /// 
    /// Note that if the instance does not hold both a format and a set of args,
    /// any call to ToString() will produce an empty string.
    /// </remarks>    
    public class FormatHelper
    {
        /// <summary>
        /// Holds the formatted text after the first ToString, so later changes to Provider are
        /// ignored once it is set.
        /// </summary>
        private string _cached;

        public IFormatProvider Provider { get; set; }
        public object[] Args { get; internal set; }
        public string Format { get; internal set; }

        public override String ToString()
        {
            // Formatting is deferred so that messages that are never written cost nothing.
            if (_cached == null)
            {
                if (Format != null && Args != null)
                {
                    _cached = (Provider != null) ?
                        String.Format(Provider, Format, Args) : String.Format(Format, Args);
                }
                else
                {
                    // A missing format or missing args gives an empty string, which WriteLog then
                    // skips.
                    _cached = String.Empty;
                }
            }

            return _cached;
        }

        private FormatHelper(String format, params object[] args)
        {
            this.Provider = null;
            this.Format = format;
            this.Args = args;
        }

        private FormatHelper(IFormatProvider provider, String format, params object[] args)
        {
            this.Provider = provider;
            this.Format = format;
            this.Args = args;
        }

        
        /// <summary>
        /// Returns null rather than throwing when the format or args are null, so call sites can
        /// pass the result straight to WriteLog.
        /// </summary>
        public static FormatHelper Create(String format, params object[] args)
        {
            return (format != null && args != null) ? new FormatHelper(format, args) : null;
        }

        /// <summary>
        /// Same null rule as the overload above; a null provider falls back to the current culture.
        /// </summary>
        public static FormatHelper Create(IFormatProvider provider, String format, params object[] args)
        {
            return (format != null && args != null) ? new FormatHelper(provider, format, args) : null;
        }
    }
}

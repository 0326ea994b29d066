/*
 * Writes one log message built from FormatHelper pieces, but only when a LoggingConstraint accepts
 * it.
 */
using System;
using Torleren.Platform.Logging;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public class LoggingHelper
    {
        public static void WriteLog(LoggingConstraint constraint, params FormatHelper[] args)
        {
            // Nothing is written if the argument array or the constraint is null, if the
            // constraint is not accepted, or if every piece is null or formats to empty.
            if (args != null && constraint != null && constraint.Accepted())
            {
                String contents = String.Empty;

                foreach (FormatHelper arg in args)
                    if (arg != null)
                        contents += arg.ToString();

                if (contents.Length > 0) 
                    Logger.Write(contents, constraint.Priority, constraint.Severity, constraint.Category);
            }
        }

        public static FormatHelper FormattedMethodName(String method)
        {
            // Left-aligns the name in a field at least 64 characters wide, so that the text after
            // it lines up.
            return FormatHelper.Create("{0,-64}", method);
        }
    }
}

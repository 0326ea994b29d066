/*
 * Finds and opens the compiled help file for the scheduler. LaunchHelp asks
 * GetDocumentFileNameForCurrentLanguage for a file name in the current culture's language and
 * resolves it with GetDocumentationFilePath; if that file is missing, it retries with the English
 * name. When neither file exists, no help is shown and no error is raised.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Globalization;

namespace JaldeMex.TimeSchedulerControls.DataModels
{
    internal class OnlineHelp
    {
        /// <summary>
        /// Visio export of Torleren Help Short Cuts
        /// </summary>
        public enum HelpPage
        {
            None = -1
        };

        /// <summary>
        /// Launch online help
        /// </summary>
        /// <param name="helpPage"></param>
        public static void LaunchHelp(HelpPage helpPage, bool designMode)
        {
            string chmFileLocation = GetDocumentationFilePath(GetDocumentFileNameForCurrentLanguage(designMode, false));

            // A null path means the localized file is in neither folder, so the English name is
            // tried next.
            if (chmFileLocation == null)
            {
                chmFileLocation = GetDocumentationFilePath(GetDocumentFileNameForCurrentLanguage(designMode, true));
            }

            if (chmFileLocation != null)
            {            
                string path = string.Format("file://{0}", chmFileLocation);                

                // None opens the file at its default page; any other value is passed as a numeric
                // topic id.
                if (helpPage == HelpPage.None)
                {
                    Help.ShowHelp(null, path);
                }
                else
                {
                    Help.ShowHelp(null, path, HelpNavigator.Topic, (int)helpPage);
                }
            }
        }

        static string GetDocumentationFilePath(string fileName)
        {
            // Look for documentation at same location as this assembly.
            string path = Path.Combine(Path.GetDirectoryName(typeof(OnlineHelp).Assembly.Location), fileName);
            if (!File.Exists(path))
            {
                // For backward compatibility, look in the same folder as the application executable.
                path = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), fileName);
                // Returns null instead of a path when the file is in neither the assembly folder
                // nor the executable folder.
                if (!File.Exists(path))
                    path = null;
            }
            return path;
        }

        static string GetDocumentFileNameForCurrentLanguage(bool designMode, bool useDefault)
        {
            StringBuilder fileName = new StringBuilder();

            // Prefix
            fileName.Append(designMode ? "PelnoVik" : "schedop");

            // Language
            string language = useDefault ? "en" : CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            // For example, designMode true in a German culture gives PelnoVik_de.chm, while an
            // English culture or useDefault gives PelnoVik.chm with no suffix.
            if (language != null && !language.Equals("en", StringComparison.InvariantCultureIgnoreCase))
            {
                // Help file localised, so don't use the English version.
                fileName.Append("_");
                fileName.Append(language);
            }

            // Extension
            string extension = ".chm";
            fileName.Append(extension);

            return fileName.ToString();
        }
    }
}

namespace RalriFen.Logging
{
    using System;
    using System.Globalization;
    using System.Text;
    using NLog;
    using NLog.Config;
    using NLog.Layouts;
    using NLog.Targets;
    using System.IO;

    /// <summary>
    /// NLog target that writes numbered files base_001.ext, base_002.ext and so on, rolling to the
    /// next number when the size limit is reached.
    /// </summary>
    public class LogFileTarget : TargetWithLayoutHeaderAndFooter
    {
        private string fileName;
        /// <summary>
        /// 10 * 1024 * 1024 = 10485760 bytes.
        /// </summary>
        private long maximumFileSize = 10 * 1024 * 1024;
        private int maximumCurrentFiles = 5;
        private int maximumOldGenerations = 2;

        /// <summary>
        /// currentFileIndex is the number of the open file and firstFileIndex the lowest number not
        /// yet deleted; the difference counts the files kept.
        /// </summary>
        private int currentFileIndex = 1;
        private int firstFileIndex = 1;
        private string currentFileName;

        // Cached filename parts
        private string directory;
        private string baseFileName;
        private string extension;

        private StreamWriter writer;

        /// <summary>
        /// Gets or sets the full path (including filename) for the log file.
        /// </summary>
        public string FileName
        {
            get
            {
                return this.fileName;
            }

            set
            {
                // Throw an exception if the value is an empty string
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                if (value.Length == 0)
                {
                    throw new ArgumentException(ExceptionMessages.Argument_ValueCannotBeEmpty, "value");
                }

                // Setting the same name again skips recomputing the cached parts.
                if (this.fileName == value)
                {
                    return;
                }

                // Otherwise, set filename
                this.fileName = value;

                // The directory, base name and extension are cached because every file name built
                // later is put together from them.
                this.directory = Path.GetDirectoryName(this.fileName);
                if (string.IsNullOrEmpty(this.directory))
                {
                    this.directory = ".";
                }
                this.baseFileName = Path.GetFileNameWithoutExtension(this.fileName);
                this.extension = Path.GetExtension(this.fileName);
            }
        }

        /// <summary>
        /// Gets or sets the maximum file size in bytes (default 10 megabytes, minimum 1 megabyte - 1024 * 1024 bytes)
        /// </summary>
        /// <remarks>
        /// File size is checked before each message is written, therefore a log file may be larger than the specified size if a larger message is written at a time when the log file is almost full.
        /// </remarks>
        public long MaximumFileSize
        {
            get
            {
                return this.maximumFileSize;
            }

            set
            {
                // 1024 * 1024 = 1048576 bytes, so the limit is at least 1 MB and the zero check in
                // CheckIfNewFileNeeded can never be true through this setter.
                if (value < 1024 * 1024)
                {
                    throw new ArgumentException(ExceptionMessages.Argument_MaximumFileSizeTooSmall, "value");
                }

                this.maximumFileSize = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of new log files to keep before deleting older ones.
        /// </summary>
        public int MaximumCurrentFiles
        {
            get
            {
                return this.maximumCurrentFiles;
            }

            set
            {
                // Zero is allowed and means files are never deleted during a run.
                if (value < 0)
                {
                    throw new ArgumentException(ExceptionMessages.Argument_ValueCannotBeNegative, "value");
                }

                this.maximumCurrentFiles = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of old generations to keep.
        /// </summary>
        /// <remarks>
        /// Old generations are renamed in an incremental sequence when the target starts, so log_001.txt becomes log_001.txt_2,
        /// log_001.txt_2 becomes log_001.txt_3, and so on. The default is 2. Setting this property to 0 deletes the previous
        /// log files when the target starts.
        /// </remarks>
        public int MaximumOldGenerations
        {
            get
            {
                return this.maximumOldGenerations;
            }

            set
            {
                if (value < 0)
                {
                    throw new ArgumentException(ExceptionMessages.Argument_ValueCannotBeNegative, "value");
                }

                this.maximumOldGenerations = value;
            }
        }

        protected override void InitializeTarget()
        {
            // Old generations must be renamed before the first file is opened, because OpenFile
            // uses FileMode.Create and would truncate base_001.ext.
            this.RenameOldGenerations();
            this.OpenFile();

            base.InitializeTarget();
        }

        protected override void CloseTarget()
        {
            // The footer is written before the base class closes the target.
            this.CloseFile();

            base.CloseTarget();
        }

        protected override void Write(NLog.LogEventInfo logEvent)
        {
            // Rolling over happens before the write, so one message can push a file past the
            // limit.
            this.CheckIfNewFileNeeded();

            if (this.writer == null)
            {
                this.OpenFile();
            }

            if (this.writer != null)
            {
                // Each event is flushed right away, so the file length checked on the next write
                // includes it and a crash loses at most the current line.
                var formattedEvent = this.Layout.Render(logEvent);

                this.writer.WriteLine(formattedEvent);
                this.writer.Flush();
            }
        }

        private static string FormatSize(long size)
        {
            // Binary units: 1536 gives "1.50 KB" and 10485760 gives "10.00 MB".
            if (size < 1024)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} B", size);
            }
            else if (size < 1024 * 1024)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:f2} KB", size / 1024.0);
            }
            else if (size < 1024 * 1024 * 1024)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:f2} MB", size / (1024.0 * 1024.0));
            }
            else
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:f2} GB", size / (1024.0 * 1024.0 * 1024.0));
            }
        }

        private static void DeleteFile(string path)
        {
            // Delete and move errors are ignored, so a locked or protected file does not stop
            // logging or startup.
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static void MoveFile(string sourceFileName, string destFileName)
        {
            try
            {
                File.Move(sourceFileName, destFileName);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private void OpenFile()
        {
            try
            {
                // The index is padded to three digits: base "log", index 7, ".txt" gives
                // log_007.txt; from index 1000 it grows to four digits.
                this.currentFileName = Path.Combine(this.directory, string.Format(CultureInfo.InvariantCulture, "{0}_{1:d3}{2}", this.baseFileName, this.currentFileIndex, this.extension));
                // FileShare.Read lets other processes read the log while it is being written.
                this.writer = new StreamWriter(new FileStream(this.currentFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read), Encoding.UTF8);

                if (this.Header != null)
                {
                    this.writer.WriteLine(this.Header.Render(LogEventInfo.CreateNullEvent()));
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private void CloseFile()
        {
            if (this.writer == null)
            {
                return;
            }

            // The footer is written to the old file before it is closed, so each rolled file ends
            // with a footer.
            if (this.Footer != null)
            {
                this.writer.WriteLine(this.Footer.Render(LogEventInfo.CreateNullEvent()));
            }

            this.writer.Close();
            this.writer = null;
        }

        private void CheckIfNewFileNeeded()
        {
            if (this.writer == null || this.MaximumFileSize == 0)
            {
                return;
            }

            if (this.writer.BaseStream.Length < this.MaximumFileSize)
            {
                return;
            }

            // This note goes into the full file, just before its footer.
            this.writer.WriteLine("Closing log file {0} - maximum file size ({1}) exceeded", this.currentFileName, FormatSize(this.MaximumFileSize));

            this.CloseFile();
            // The index is raised before DeleteOldFiles so the file about to be opened counts
            // toward the limit.
            ++this.currentFileIndex;

            // Only delete old files if there is a threshold defined - might be infinite
            if (this.MaximumCurrentFiles != 0)
            {
                this.DeleteOldFiles();
            }

            this.OpenFile();
        }

        private void DeleteOldFiles()
        {
            // With MaximumCurrentFiles 5 and index moving to 6, file 1 is deleted so 2 to 5
            // remain, plus the new 6 makes five.
            while (this.currentFileIndex - this.firstFileIndex >= this.MaximumCurrentFiles)
            {
                DeleteFile(Path.Combine(this.directory, string.Format(CultureInfo.InvariantCulture, "{0}_{1:d3}{2}", this.baseFileName, this.firstFileIndex, this.extension)));

                ++this.firstFileIndex;
            }
        }

        private void RenameOldGenerations()
        {
            // First delete the generation just beyond the maximum
            var allowed = this.MaximumOldGenerations == 0 ? this.extension : string.Format(CultureInfo.InvariantCulture, "{0}_{1}", this.extension, this.MaximumOldGenerations + 1);
            // With zero generations the pattern uses the bare extension, so every current file
            // from the last run is deleted.
            var files = Directory.GetFiles(this.directory, string.Format(CultureInfo.InvariantCulture, "{0}_*{1}", this.baseFileName, allowed));
            foreach (var path in files)
            {
                // GetFiles matches extensions loosely with wildcards, so the exact extension is
                // compared again before deleting.
                if (Path.GetExtension(path) == allowed)
                {
                    DeleteFile(path);
                }
            }

            // Now rename the other files up one generation
            for (int i = this.MaximumOldGenerations; i >= 1; i--)
            {
                // Generation 1 is the plain extension, so log_001.txt becomes log_001.txt_2.
                allowed = i == 1 ? this.extension : string.Format(CultureInfo.InvariantCulture, "{0}_{1}", this.extension, i);

                var newExtension = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", this.extension, i + 1);

                files = Directory.GetFiles(this.directory, string.Format(CultureInfo.InvariantCulture, "{0}_*{1}", this.baseFileName, allowed));
                foreach (var path in files)
                {
                    if (Path.GetExtension(path) == allowed)
                    {
                        MoveFile(path, Path.ChangeExtension(path, newExtension));
                    }
                }
            }

            // Delete the wrong numbered old generations
            files = Directory.GetFiles(this.directory, string.Format(CultureInfo.InvariantCulture, "{0}_*{1}_*", this.baseFileName, this.extension));
            foreach (var path in files)
            {
                // Check it has an extension (because we get all files starting with the base name above)
                var extension = Path.GetExtension(path);
                if (string.IsNullOrEmpty(extension))
                {
                    continue;
                }

                int result;

                // It should have a number directly after this definition
                if (int.TryParse(extension.Substring(this.extension.Length + 1), out result) && result > this.MaximumOldGenerations + 1)
                {
                    DeleteFile(path);
                }
            }
        }
    }
}

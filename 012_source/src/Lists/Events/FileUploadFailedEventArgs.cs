using System;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Provides data for the event that occurs when user action is
    /// required to continue process
    /// </summary>
    public class FileUploadFailedEventArgs : UserActionRequiredEventArgs
    {
        /// <summary>
        /// Initializes a new instance of <see cref="FileUploadFailedEventArgs"/> class.
        /// </summary>
        /// <param name="filename">Filename to which an error applies.</param>
        /// <param name="exception">Exception.</param>
        public FileUploadFailedEventArgs(string filename, Exception exception) : base(exception)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException(nameof(filename));
            }
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            this.Filename = filename;
            this.Result = FileCopyFailedDialogResult.SkipAll;
        }

        /// <summary>
        /// Gets filename, that failed to copy.
        /// </summary>
        public string Filename { get; protected set; }

        /// <summary>
        /// Gets or sets the control's user action result
        /// </summary>
        public FileCopyFailedDialogResult Result { get; set; }
    }
}

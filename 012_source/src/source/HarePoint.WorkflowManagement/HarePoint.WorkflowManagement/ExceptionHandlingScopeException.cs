using System;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// The exception that is thrown for a server error caught by an <see cref="ExceptionHandlingScope"/>.
    /// </summary>
    public class ExceptionHandlingScopeException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExceptionHandlingScopeException"/> class.
        /// </summary>
        /// <param name="scope">The scope that caught the error.</param>
        public ExceptionHandlingScopeException(ExceptionHandlingScope scope)
            : base(string.Format("{0} (code={1}, type={2})", scope.ErrorMessage, scope.ServerErrorCode, scope.ServerErrorTypeName))
        {
        }
    }
}

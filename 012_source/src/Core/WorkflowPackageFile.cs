using System.IO;

namespace HarePoint.WorkflowManagement
{
	/// <summary>
	/// Defines the operations for a workflow package file.
	/// </summary>
	public abstract class WorkflowPackageFile
	{
		/// <summary>
		/// Initializes a new instance of <see cref="WorkflowPackageFile"/>
		/// with the specified filename.
		/// </summary>
		/// <param name="filename">Name of the file.</param>
		public WorkflowPackageFile(string filename)
		{
			FileName = filename;
		}

		/// <summary>
		/// Gets the name of the file.
		/// </summary>
		public string FileName { get; protected set; }

		/// <summary>
		/// Gets the data of the file in a read-only stream.
		/// </summary>
		/// <returns>A read-only stream containing the file data.</returns>
		public abstract Stream GetReadStream();
	}
}

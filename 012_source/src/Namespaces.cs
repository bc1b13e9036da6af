// Namespaces that files of this library import with `using` but that hold none of the types the library uses
// (their types came from libraries of the product that are not part of this code). Declaring them lets those
// `using` directives compile; other files may add types to them.

namespace HarePoint.SharePoint
{
}

namespace HarePoint.SharePoint.Common.Base
{
}

namespace HarePoint.SharePoint.Common.Helpers
{
}

namespace HarePoint.SharePoint.Common.Logging
{
}

namespace HarePoint.SharePoint.Csom
{
}

namespace HarePoint.SharePoint.Exceptions
{
}

namespace HarePoint.SharePoint.SharePointWebServices
{
}

namespace HarePoint.SharePointClient.Client.SoapBased
{
}

namespace HarePoint.SharePointModel.DataContracts.Implement
{
}

namespace HarePoint.WorkflowMigrator.FilesUploadWizard
{
}

namespace HarePoint.WorkflowManagement.Common
{
}

namespace HarePoint.WorkflowManagement.Enumerations
{
}

namespace HarePoint.WorkflowManagement.Items
{
}

namespace HarePoint.WorkflowManagement.Modules
{
}

namespace HarePoint.WorkflowManagement.Output
{
}

namespace HarePoint.WorkflowManagement.Views
{
}

namespace HarePoint.WorkflowManagement.WebServiceWrappers
{
}

namespace HarePoint.WorkflowManagement.WinToolsAdapted
{
}

namespace FenmeBex.WorkflowMigrator.Common.Storage
{
}

// Stand-in for SharePoint's stsadm extension interface; the host's stsadm verb runs the commands. Not the real product.
using System.Collections.Specialized;

namespace Microsoft.SharePoint.StsAdmin
{
    public interface ISPStsadmCommand
    {
        string GetHelpMessage(string command);

        int Run(string command, StringDictionary keyValues, out string output);
    }
}

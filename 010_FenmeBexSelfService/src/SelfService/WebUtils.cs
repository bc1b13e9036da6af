using System.Net;

namespace HarePoint.SelfService
{
  internal static class WebUtils
  {
    /// <summary>The content at the URL, read with the process's own credentials.</summary>
    public static byte[] GetFileByUri(string uri)
    {
      using (var client = new WebClient { UseDefaultCredentials = true })
        return client.DownloadData(uri);
    }
  }
}

/*
 * Mutable struct of public fields about one server; a default instance has null strings and array
 * and zero ports.
 */
using System.DirectoryServices.ActiveDirectory;

namespace System.DirectoryServices.AccountManagement
{
  internal struct ServerProperties
  {
    public string dnsHostName;
    public DomainControllerMode OsVersion;
    public ContextType contextType;
    public string[] SupportCapabilities;
    public int portSSL;
    public int portLDAP;
  }
}

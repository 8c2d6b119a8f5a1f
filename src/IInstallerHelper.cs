/*
 * Declares the GUID-tagged contract for checking an account's license serial against a server.
 */
using System;
using System.Runtime.InteropServices;

namespace FenbeRex.RenmeRel
{
    [Guid("4661A3E0-5F39-4296-B52D-C9CBE7E9F104")]
    public interface IInstallerHelper
    {

        int check_serial(string AccountID, string Serial, string sURL, string ProxyURL, string ProxyPort);
    }
}

using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MisfireLauncher
{
    internal enum UpdateState { Checking, NoBuild, NotInstalled, UpdateAvail, Ready, Busy, Failed }
}

using System.Security.Cryptography;
using System.Text;

namespace FenbeTra.App.Services;

/// <summary>
/// A stable, anonymous id of this machine and user for the update check: the SHA-256 hex of the
/// machine and user names, so neither name leaves the machine.
/// </summary>
public static class MachineIdentifier
{
    public static string Get() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "\n" + Environment.UserName)));
}

using System.Security.Cryptography;
using System.Text;

namespace OptiLanguageMaster.Core.Utilities;

public static class TextHasher
{
    /// <summary>SHA-256 of the UTF-8 text as 64 lowercase hex characters.</summary>
    public static string Compute(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}

using System;
using System.Text;

namespace Polyfills;

/// <summary>
/// The .NET string members the code calls that the Polyfill package does not bring to .NET Framework.
/// </summary>
static partial class Polyfill
{
    public static string Replace(this string target, string oldValue, string newValue, StringComparison comparisonType)
    {
        if (comparisonType == StringComparison.Ordinal)
        {
            return target.Replace(oldValue, newValue);
        }

        var builder = new StringBuilder(target.Length);
        int start = 0;
        int index;
        while ((index = target.IndexOf(oldValue, start, comparisonType)) >= 0)
        {
            builder.Append(target, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }

        return builder.Append(target, start, target.Length - start).ToString();
    }
}

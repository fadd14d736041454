using System.Text.RegularExpressions;

// net48 has no regex source generator, so the attribute only keeps the declarations readable and
// the implementation parts below build each pattern once, with the same pattern and options.
namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
    }
}

namespace SanDesktop
{
    static partial class InputRules
    {
        private static readonly Regex hex32 = new(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
        private static readonly Regex amountPattern = new(@"\A[0-9]+(?:\.[0-9]{1,9})?\z", RegexOptions.CultureInvariant);
        private static partial Regex Hex32() => hex32;
        private static partial Regex AmountPattern() => amountPattern;
    }
}

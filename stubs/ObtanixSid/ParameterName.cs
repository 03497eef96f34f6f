// Replaces the maker's SID library: a parameter's full name, its parts joined with ".".
using System;

namespace Obtanix.Sid
{
    public class ParameterName : IEquatable<ParameterName>
    {
        public const string Delimiter = ".";

        public ParameterName(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public static implicit operator ParameterName(string text)
        {
            return new ParameterName(text);
        }

        public static string ConcatinateWithDelimiter(params string[] parts)
        {
            return string.Join(Delimiter, parts);
        }

        public bool Equals(ParameterName other)
        {
            return other != null && string.Equals(Text, other.Text);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ParameterName);
        }

        public override int GetHashCode()
        {
            return Text?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}

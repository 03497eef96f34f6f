// Replaces the maker's SID library: a parameter value held as text.
using System;

namespace Obtanix.Sid
{
    [Serializable]
    public class TextValue
    {
        public TextValue(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public override string ToString()
        {
            return Text;
        }
    }
}

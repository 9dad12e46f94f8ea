/*
 * Exposes code page 1251 as an Encoding subclass. Every conversion and size query is passed to the
 * framework encoding that the static constructor fetches once.
 */
using System.Text;

namespace LANDAVEL.Encoders
{
    /// <summary>
    /// Windows-1251 (Cyrillic), one byte per character, taken from the framework's code-page provider.
    /// </summary>
    public class Windows1251Encoding : Encoding
    {
        private static readonly Encoding cp;

        static Windows1251Encoding()
        {
            // The code-page provider must be registered before GetEncoding(1251) can return this
            // code page. The static constructor does this once, before any instance or override is
            // used.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            cp = Encoding.GetEncoding(1251);
        }

        public Windows1251Encoding() : base(1251) { }

        public override int GetByteCount(char[] chars, int index, int count) { return cp.GetByteCount(chars, index, count); }
        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex) { return cp.GetBytes(chars, charIndex, charCount, bytes, byteIndex); }
        public override int GetCharCount(byte[] bytes, int index, int count) { return cp.GetCharCount(bytes, index, count); }
        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex) { return cp.GetChars(bytes, byteIndex, byteCount, chars, charIndex); }
        public override int GetMaxByteCount(int charCount) { return cp.GetMaxByteCount(charCount); }
        public override int GetMaxCharCount(int byteCount) { return cp.GetMaxCharCount(byteCount); }
    }
}

using System;

namespace Galviren
{
    /// <summary>
    /// Print font of a line. FontAttDefNo numbers the combination: Bold 1, Underline 2, DoubleHeight 4, DoubleWidth 8, AlternativeFontType 16.
    /// </summary>
    public class FontAttribute : ICloneable
    {
        public FontAttribute()
        {
        }

        public FontAttribute(int fontAttDefNo)
        {
            Bold = (fontAttDefNo & 1) != 0;
            Underline = (fontAttDefNo & 2) != 0;
            DoubleHeight = (fontAttDefNo & 4) != 0;
            DoubleWidth = (fontAttDefNo & 8) != 0;
            AlternativeFontType = (fontAttDefNo & 16) != 0;
        }

        public static FontAttribute None => new FontAttribute();

        public bool Bold { get; set; }
        public bool Underline { get; set; }
        public bool DoubleHeight { get; set; }
        public bool DoubleWidth { get; set; }
        public bool AlternativeFontType { get; set; }

        public int FontAttDefNo => (Bold ? 1 : 0) | (Underline ? 2 : 0) | (DoubleHeight ? 4 : 0) | (DoubleWidth ? 8 : 0) | (AlternativeFontType ? 16 : 0);

        public static explicit operator int(FontAttribute fontAttribute) => fontAttribute?.FontAttDefNo ?? 0;

        public object Clone() => MemberwiseClone();

        /// <summary>
        /// Characters on a line in this font: the alternative font's length or the normal one, halved for double width.
        /// </summary>
        public static int GetLineLength(FontAttribute fontAttribute, int normalLineLength, int altLineLength, bool ignoreDoubleWidth)
        {
            var fa = fontAttribute ?? None;
            var length = fa.AlternativeFontType ? altLineLength : normalLineLength;
            return fa.DoubleWidth && !ignoreDoubleWidth ? length / 2 : length;
        }
    }
}

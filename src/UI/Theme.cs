using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace FeiTi.UI
{
    /// <summary>配色与字体。</summary>
    public static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(248, 250, 252);
        public static readonly Color Card = Color.White;
        public static readonly Color Text = Color.FromArgb(15, 23, 42);
        public static readonly Color Hint = Color.FromArgb(100, 116, 139);
        public static readonly Color Line = Color.FromArgb(226, 232, 240);
        public static readonly Color Blue = Color.FromArgb(37, 99, 235);
        public static readonly Color BlueLight = Color.FromArgb(96, 165, 250);
        public static readonly Color Green = Color.FromArgb(22, 163, 74);
        public static readonly Color GreenLight = Color.FromArgb(74, 222, 128);
        public static readonly Color Amber = Color.FromArgb(217, 119, 6);
        public static readonly Color AmberLight = Color.FromArgb(251, 191, 36);
        public static readonly Color Red = Color.FromArgb(220, 38, 38);
        public static readonly Color Gray = Color.FromArgb(148, 163, 184);

        private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        private static FontFamily family;

        /// <summary>Microsoft YaHei UI where installed, else the system's font; cached per size and style.</summary>
        public static Font F(float size, FontStyle style = FontStyle.Regular)
        {
            lock (fonts)
            {
                if (family == null)
                    family = FontFamily.Families.FirstOrDefault(f => f.Name == "Microsoft YaHei UI") ?? SystemFonts.DefaultFont.FontFamily;
                string key = size + "|" + style;
                if (!fonts.TryGetValue(key, out Font f)) fonts[key] = f = new Font(family, size, style);
                return f;
            }
        }
    }
}

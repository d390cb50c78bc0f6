// Stand-in for TextMeshPro (TMPro): font assets made from a font, and a text component that holds its
// font and style. It lays out no text.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
        public static TMP_FontAsset CreateFontAsset(Font font) => new() { name = font.name };
    }

    public enum FontStyles { Normal }

    public class TMP_Text : Behaviour
    {
        public TMP_FontAsset font;
        public FontStyles fontStyle;
    }
}

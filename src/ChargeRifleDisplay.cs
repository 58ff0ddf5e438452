/*
 * Renders a segmented charge gauge or a blinking RELOAD label into a small point-filtered texture,
 * which is assigned to the screen renderer's material instance. Callers drive it through
 * SetCharge, ShowReload or Clear. Each of these goes through Paint, which rebuilds the whole pixel
 * buffer from the background up, draws cells with FillRect and optionally text with DrawString,
 * then uploads the buffer. _lastLevel and _lastReload record what was last drawn, so SetCharge can
 * skip repaints that would change nothing.
 */
using UnityEngine;

namespace Dravirix
{
    /// <summary>
    /// Procedural segmented charge display.
    ///
    /// Built as a small low-res Texture2D (default 64x20), painted pixel-by-pixel into the
    /// screen renderer's material -- no font, no UI canvas. Gauge mode lights one cell per
    /// filled fraction of the charge, switching all lit cells to the full colour at full
    /// charge. Reload mode replaces the body with a blinking RELOAD label.
    /// </summary>
    public class ChargeRifleDisplay : MonoBehaviour
    {
        public MeshRenderer ScreenRenderer;

        /// <summary>
        /// Values below 1 are raised to 1 in Paint, which writes the corrected value back to this
        /// field.
        /// </summary>
        [Tooltip("Number of cells in the gauge. The gauge fills one cell at a time.")]
        public int Segments = 5;

        public int TexWidth = 64;
        public int TexHeight = 20;

        public Color BgColor = new Color(0.02f, 0.05f, 0.06f, 1f);
        public Color OffCellColor = new Color(0.06f, 0.16f, 0.18f, 1f);
        public Color OnCellColor = new Color(0.25f, 0.95f, 1f, 1f);
        public Color FullCellColor = new Color(1f, 0.92f, 0.55f, 1f);
        public Color ReloadColor = new Color(1f, 0.28f, 0.2f, 1f);

        [Tooltip("Blink period of the RELOAD warning, in seconds. 0 = solid.")]
        public float ReloadBlinkPeriod = 0.6f;

        [Tooltip("Skip repainting when nothing changed. Set to 0 to force a repaint every frame.")]
        public float MinRepaintInterval = 0f;

        /// <summary>
        /// _tex and _pixels are sized once in Build, and FillRect indexes with TexWidth, so
        /// TexWidth and TexHeight must stay fixed after Build.
        /// </summary>
        Texture2D _tex;
        Color32[] _pixels;
        /// <summary>
        /// -1 lies outside the clamped 0..1 range, so the first SetCharge call always repaints.
        /// </summary>
        float _lastLevel = -1f;
        bool _lastReload;
        float _nextRepaint;
        /// <summary>
        /// Holds the per-renderer material instance so OnDestroy can free it.
        /// </summary>
        Material _mat;

        void Awake()
        {
            Build();
        }

        void Build()
        {
            if (_tex == null)
            {
                _tex = new Texture2D(TexWidth, TexHeight, TextureFormat.RGBA32, false);
                _tex.filterMode = FilterMode.Point;
                _tex.wrapMode = TextureWrapMode.Clamp;
                _pixels = new Color32[TexWidth * TexHeight];
            }
            if (ScreenRenderer != null)
            {
                // Renderer.material returns a per-renderer instance, so the texture is not pushed
                // into the shared material. The instance is destroyed in OnDestroy.
                Material m = _mat = ScreenRenderer.material;
                if (m != null)
                {
                    if (m.HasProperty("_MainTex")) m.mainTexture = _tex;
                    if (m.HasProperty("_Color")) m.color = Color.white;
                }
            }
            // Paints the initial empty gauge through the normal SetCharge path.
            SetCharge(0f);
        }

        /// <summary>Fill fraction 0..1.</summary>
        public void SetCharge(float level01)
        {
            level01 = Mathf.Clamp01(level01);
            // Skips only when the change is below 0.0005 and the last paint was not the reload
            // view, so leaving reload always repaints.
            if (Mathf.Abs(level01 - _lastLevel) < 0.0005f && !_lastReload) return;
            _lastLevel = level01;
            _lastReload = false;
            Paint(level01, false);
        }

        /// <summary>Blinking RELOAD.</summary>
        public void ShowReload()
        {
            bool blinkOn = true;
            if (ReloadBlinkPeriod > 0.01f)
            {
                // Lit during the second half of each period: with 0.6 s, a Repeat value of 0.4
                // exceeds 0.3 and is lit, while 0.1 is dark. The phase comes from Time.time, so
                // this must be called every frame to blink.
                blinkOn = Mathf.Repeat(Time.time, ReloadBlinkPeriod) > (ReloadBlinkPeriod * 0.5f);
            }
            // Setting _lastLevel to -1 makes the next SetCharge repaint the gauge over the
            // warning.
            _lastLevel = -1f; _lastReload = true;
            // In the dark blink phase this shows the empty gauge with all cells off.
            Paint(0f, blinkOn);
        }

        public void Clear()
        {
            _lastLevel = 0f; _lastReload = false;
            Paint(0f, false);
        }

        // -------------------------------------------------------------- painting

        void Paint(float level01, bool reloadWarning)
        {
            // Lets Paint run before Awake, because Build then creates the buffers first.
            if (_pixels == null) Build();

            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = BgColor;

            if (Segments < 1) Segments = 1;

            int border = 2;
            int innerW = TexWidth - border * 2;
            int gap = 1;
            // With the defaults, innerW is 60 and cellW is (60 - 4) / 5 = 11. Cells start at x 2,
            // 14, 26, 38 and 50, and integer division leaves spare columns at the right edge.
            int cellW = (innerW - gap * (Segments - 1)) / Segments;
            if (cellW < 1) cellW = 1;
            int innerH = TexHeight - border * 2;

            // Rounds up so any partial cell lights, for example 0.3 * 5 = 1.5 gives 2 lit cells.
            int lit = Mathf.CeilToInt(level01 * Segments);
            if (level01 > 0f && lit < 1) lit = 1;

            for (int s = 0; s < Segments; s++)
            {
                int x0 = border + s * (cellW + gap);
                Color c = OffCellColor;
                if (s < lit)
                {
                    // The 0.999 threshold lets a nearly full float charge count as full, which
                    // recolours every lit cell.
                    c = (level01 >= 0.999f) ? FullCellColor : OnCellColor;
                }
                FillRect(x0, border, cellW, innerH, c);
            }

            if (reloadWarning)
            {
                DrawString("RELOAD", ReloadColor);
            }

            _tex.SetPixels32(_pixels);
            // Uploads the buffer to the GPU; false skips mipmap generation, matching the texture
            // created without mipmaps.
            _tex.Apply(false);
            _nextRepaint = Time.time + MinRepaintInterval;
        }

        void FillRect(int x0, int y0, int w, int h, Color c)
        {
            for (int y = y0; y < y0 + h; y++)
            {
                // Clips per pixel, so a rectangle partly off the texture draws only its visible
                // part.
                if (y < 0 || y >= TexHeight) continue;
                for (int x = x0; x < x0 + w; x++)
                {
                    if (x < 0 || x >= TexWidth) continue;
                    // Row-major index, with row 0 at the bottom of a Texture2D.
                    _pixels[y * TexWidth + x] = c;
                }
            }
        }

        // ---------------------------------------------------------- tiny font

        static readonly string[] GlyphR = { "11110", "10001", "10001", "11110", "10100", "10010", "10001" };
        static readonly string[] GlyphE = { "11111", "10000", "10000", "11110", "10000", "10000", "11111" };
        static readonly string[] GlyphL = { "10000", "10000", "10000", "10000", "10000", "10000", "11111" };
        static readonly string[] GlyphO = { "01110", "10001", "10001", "10001", "10001", "10001", "01110" };
        static readonly string[] GlyphA = { "01110", "10001", "10001", "11111", "10001", "10001", "10001" };
        static readonly string[] GlyphD = { "11110", "10001", "10001", "10001", "10001", "10001", "11110" };

        void DrawString(string text, Color c)
        {
            int scale = 1;
            int glyphW = 5 * scale;
            int glyphH = 7 * scale;
            int spacing = 1;
            // For RELOAD the width is 6 * 5 + 5 = 35 pixels, giving x = (64 - 35) / 2 = 14 and y =
            // (20 - 7) / 2 = 6 at the default size.
            int totalW = text.Length * glyphW + (text.Length - 1) * spacing;
            int x = (TexWidth - totalW) / 2;
            int y = (TexHeight - glyphH) / 2;

            // Clear the whole body so the warning has no stacked bars through it.
            FillRect(0, 0, TexWidth, TexHeight, BgColor);

            for (int i = 0; i < text.Length; i++)
            {
                string[] g = GlyphFor(text[i]);
                // A character without a glyph still advances x, which leaves a blank cell.
                if (g != null) DrawGlyph(g, x, y, scale, c);
                x += glyphW + spacing;
            }
        }

        void DrawGlyph(string[] g, int x0, int y0, int scale, Color c)
        {
            for (int row = 0; row < 7; row++)
            {
                string line = g[row];
                for (int col = 0; col < line.Length; col++)
                {
                    if (line[col] != '1') continue;
                    // Texture rows count up from the bottom, so glyph row 0 is placed at the top,
                    // y0 + 6.
                    FillRect(x0 + col * scale, y0 + (6 - row) * scale, scale, scale, c);
                }
            }
        }

        static string[] GlyphFor(char ch)
        {
            switch (ch)
            {
                case 'R': return GlyphR;
                case 'E': return GlyphE;
                case 'L': return GlyphL;
                case 'O': return GlyphO;
                case 'A': return GlyphA;
                case 'D': return GlyphD;
                // Only the letters of RELOAD have glyphs.
                default: return null;
            }
        }

        void OnDestroy()
        {
            // A texture or material instance created at runtime is not freed with the component,
            // so both are destroyed here.
            if (_tex != null) Object.Destroy(_tex);
            if (_mat != null) Object.Destroy(_mat);
        }
    }
}

/*
 * Turns text into a 64 × 32 chalk bitmap. Render passes the text through Capitals, which
 * upper-cases it and strips marks, and then through Wrap, which makes at most five lines of
 * sixteen. It then stamps each character's 3 × 5 pattern into the grid, centring the block of
 * lines and each line within it. Every call builds a fresh grid, and nothing is shared between
 * calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LycansMod.ChalkItem
{
    /// <summary>
    /// A 3 × 5 capital font for the written posters: 16 characters a line (4 px each, gap
    /// included), 5 lines of 6 px, words wrapped, every line centred. 40 characters always fit.
    /// </summary>
    internal static class PixelFont
    {
        private const int Width = 64;
        private const int Height = 32;
        private const int Advance = 4;
        private const int LineHeight = 6;
        /// <summary>
        /// PerLine is 64 / 4 = 16 characters and MaxLines is 32 / 6 = 5 lines, using integer
        /// division, so Wrap's limits follow from Width, Height, Advance and LineHeight.
        /// </summary>
        private const int PerLine = Width / Advance;
        private const int MaxLines = Height / LineHeight;

        /// <summary>Each glyph: 5 rows of 3 cells, top row first ('1' = chalk).</summary>
        private static readonly Dictionary<char, string> Glyphs = new Dictionary<char, string>
        {
            ['A'] = "010101111101101", ['B'] = "110101110101110", ['C'] = "011100100100011",
            ['D'] = "110101101101110", ['E'] = "111100110100111", ['F'] = "111100110100100",
            ['G'] = "011100101101011", ['H'] = "101101111101101", ['I'] = "111010010010111",
            ['J'] = "001001001101010", ['K'] = "101101110101101", ['L'] = "100100100100111",
            ['M'] = "101111111101101", ['N'] = "110101101101101", ['O'] = "010101101101010",
            ['P'] = "110101110100100", ['Q'] = "010101101110011", ['R'] = "110101110101101",
            ['S'] = "011100010001110", ['T'] = "111010010010010", ['U'] = "101101101101111",
            ['V'] = "101101101101010", ['W'] = "101101111111101", ['X'] = "101101010101101",
            ['Y'] = "101101010010010", ['Z'] = "111001010100111",
            ['0'] = "111101101101111", ['1'] = "010110010010111", ['2'] = "110001010100111",
            ['3'] = "110001010001110", ['4'] = "101101111001001", ['5'] = "111100110001110",
            ['6'] = "011100111101111", ['7'] = "111001010010010", ['8'] = "111101111101111",
            ['9'] = "111101111001110",
            ['.'] = "000000000000010", [','] = "000000000010100", ['!'] = "010010010000010",
            ['?'] = "110001010000010", ['\''] = "010010000000000", ['-'] = "000000111000000",
            [':'] = "000010000010000", ['+'] = "000010111010000", ['/'] = "001001010100100",
            ['('] = "010100100100010", [')'] = "010001001001010", ['='] = "000111000111000",
        };

        /// <summary>The text as a poster, [x, y] with y = 0 the top row.</summary>
        public static bool[,] Render(string text)
        {
            bool[,] bits = new bool[Width, Height];
            List<string> lines = Wrap(Capitals(text));
            // The block is lines × 6 − 1 pixels tall because the last line needs no gap below it.
            // Five lines give 29, so top = (32 − 29) / 2 = 1. One line gives 5, so top = 13.
            int top = (Height - (lines.Count * LineHeight - 1)) / 2;
            for (int l = 0; l < lines.Count; l++)
            {
                string line = lines[l];
                // A 16-character line is 63 pixels wide and starts at x = 0. A 5-character line is
                // 19 wide and starts at (64 − 19) / 2 = 22.
                int left = (Width - (line.Length * Advance - 1)) / 2;
                for (int c = 0; c < line.Length; c++)
                {
                    string glyph;
                    // A character without a glyph is skipped but still advances c, so it leaves a
                    // blank 4-pixel slot.
                    if (!Glyphs.TryGetValue(line[c], out glyph))
                    {
                        continue;
                    }
                    for (int i = 0; i < 15; i++)
                    {
                        if (glyph[i] == '1')
                        {
                            // Glyph index i maps to column i % 3 and row i / 3, so index 7 lands
                            // one column right of and two rows below the glyph's top-left corner.
                            bits[left + c * Advance + i % 3, top + l * LineHeight + i / 3] = true;
                        }
                    }
                }
            }
            return bits;
        }

        /// <summary>Upper case without accents (É → E); what has no glyph shows as a space.</summary>
        private static string Capitals(string text)
        {
            StringBuilder plain = new StringBuilder();
            // A null text is treated as empty. FormD splits each accented letter into its base
            // letter followed by combining marks, and the category test below drops those marks.
            foreach (char c in (text ?? "").ToUpperInvariant().Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    plain.Append(c);
                }
            }
            return plain.ToString();
        }

        /// <summary>Greedy word wrap; a word longer than a line is cut; at most 5 lines.</summary>
        private static List<string> Wrap(string text)
        {
            List<string> lines = new List<string>();
            string line = "";
            foreach (string word in text.Split(new[] { ' ', '\n', '\t' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string rest = word;
                while (rest.Length > 0)
                {
                    // A word that does not fit after the current line takes neither branch. The
                    // check below then flushes the line, and the next pass starts the word on an
                    // empty one.
                    if (line.Length > 0 && line.Length + 1 + rest.Length <= PerLine)
                    {
                        line += " " + rest;
                        rest = "";
                    }
                    else if (line.Length == 0)
                    {
                        // On an empty line a word takes at most 16 characters. A 20-character word
                        // gives a full 16-character line, which is flushed below, and a
                        // 4-character remainder that starts the next line.
                        int take = rest.Length < PerLine ? rest.Length : PerLine;
                        line = rest.Substring(0, take);
                        rest = rest.Substring(take);
                    }
                    if (rest.Length > 0 || line.Length == PerLine)
                    {
                        lines.Add(line);
                        line = "";
                    }
                }
            }
            if (line.Length > 0)
            {
                lines.Add(line);
            }
            if (lines.Count > MaxLines)
            {
                lines.RemoveRange(MaxLines, lines.Count - MaxLines);
            }
            return lines;
        }
    }
}

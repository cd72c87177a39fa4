using System;

namespace ZalraRia.Keel.Sailing
{
    public static class SkillHash
    {
        // The classic 32-bit string hash over UTF-16 code units, in two running halves;
        // the same text gives the same value on every run.
        public static int Of(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < text.Length && text[i] != 0; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ text[i];
                if (i == text.Length - 1 || text[i + 1] == 0) break;
                h2 = ((h2 << 5) + h2) ^ text[i + 1];
            }
            unchecked { return h1 + h2 * 1566083941; }
        }

        // The low 31 bits, so a type is never negative.
        public static int CustomType(string identity) => Of(identity) & int.MaxValue;
    }
}

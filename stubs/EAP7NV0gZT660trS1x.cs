// Stand-in for the obfuscator's hidden-string lookup, whose class is not in these sources: it
// decodes nothing and returns the index's own digits, so callers get a plain, stable string.
namespace EAP7NV0gZT660trS1x
{
    public static class pcnx81Bm4j3fu0jMkp
    {
        public static string uVuswSdLg(int index)
        {
            return index.ToString();
        }
    }
}

/*
 * Holds one public static flag shared process-wide; it reads false until set.
 */
namespace eeszt
{
    public static class globals
    {
        public static bool errorFileWriting;
    }
}

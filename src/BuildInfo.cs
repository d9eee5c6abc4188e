/*
 * Constant name, version and author strings that identify the mod build.
 */
namespace SandevistanFX
{
    public static class BuildInfo
    {
        public const string Name = "SandevistanFX";
        public const string Version = "1.5.0";
        public const string Author = "YourName";
    }
}

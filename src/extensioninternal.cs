/*
 * Adds a string extension that passes text to the config's translation callback and returns its
 * result.
 */
using static dalnefen.ScorpioPlayerNativeHandler.SetttingsGroup;

namespace dalnefen.Toolkit14
{
    internal static class extensioninternal
    {
        public static string Translate(this string str, NativeHandlerConfig config)
        {
            // The same string is used as both the lookup key and the display name.
            return config.TranslatableCallback(new Translatable { DisplayName = str, Key = str });
        }
    }
}

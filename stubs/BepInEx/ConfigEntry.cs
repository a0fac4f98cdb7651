// Stand-in for BepInEx's config entry: the value read from the file, or its default.

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        public T Value { get; }
    }
}

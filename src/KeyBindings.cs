/*
 * Two plain data classes of the same shape each hold a version number, a name and a
 * string-to-string binding map; they differ only in the default name.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using WpfKey = System.Windows.Input.Key;
using WpfMouseButton = System.Windows.Input.MouseButton;

namespace GlassVideoPlayer
{
    internal sealed class KeyBindingProfile
    {
        public int Version { get; set; } = 1;
        public string Name { get; set; } = "AldavelMedia bindings";
        /// <summary>
        /// Keys compare case-insensitively only in this default map, so keys differing just in
        /// letter case share one entry; a dictionary assigned through the setter keeps its own
        /// comparer.
        /// </summary>
        public Dictionary<string, string> Bindings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class StoredBindingPreset
    {
        public int Version { get; set; } = 1;
        public string Name { get; set; } = "Мой пресет";
        public Dictionary<string, string> Bindings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}

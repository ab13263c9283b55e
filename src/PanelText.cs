using BepInEx.Configuration;
using UnityEngine;

namespace BossGate
{
    // A text the settings panel shows: looked up by its key, with the English text as the fallback.
    internal struct PanelText
    {
        internal readonly string Key;
        internal readonly string English;

        internal PanelText(string key, string english)
        {
            Key = key;
            English = english;
        }

        /// <summary>
        /// Looked up again on every call; the struct itself caches nothing.
        /// </summary>
        internal string Get()
        {
            return BossGatePlugin.Text(Key, English);
        }
    }
}

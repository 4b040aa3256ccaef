/*
 * Implements the player-prefs port by forwarding every call unchanged to Unity's PlayerPrefs, so
 * stored values share Unity's key space and persistence. Getters return the supplied default for a
 * missing key, and Save writes pending changes to disk.
 */
using MinoNo.Engine;
using UnityEngine;

namespace MinoNo.Boot
{
    /// <summary>Implementacao concreta de IPlayerPrefs sobre a PlayerPrefs do Unity.</summary>
    public sealed class UnityPlayerPrefs : IPlayerPrefs
    {
        public bool HasKey(string key) => PlayerPrefs.HasKey(key);
        public int GetInt(string key, int defaultValue) => PlayerPrefs.GetInt(key, defaultValue);
        public void SetInt(string key, int value) => PlayerPrefs.SetInt(key, value);
        public float GetFloat(string key, float defaultValue) => PlayerPrefs.GetFloat(key, defaultValue);
        public void SetFloat(string key, float value) => PlayerPrefs.SetFloat(key, value);
        public string GetString(string key, string defaultValue) => PlayerPrefs.GetString(key, defaultValue);
        public void SetString(string key, string value) => PlayerPrefs.SetString(key, value);
        public void DeleteKey(string key) => PlayerPrefs.DeleteKey(key);
        public void Save() => PlayerPrefs.Save();
    }
}

// Stand-in for UnityEngine.Audio's mixer and mixer groups: groups by path and exposed parameters kept as values.
using System;
using System.Collections.Generic;
namespace UnityEngine.Audio
{
public class AudioMixerGroup : UnityEngine.Object
{
    public AudioMixer audioMixer { get; internal set; }
    public AudioMixerGroup parent { get; internal set; }
    public string path => parent == null ? name : parent.path + "/" + name;
}
public class AudioMixer : UnityEngine.Object
{
    public readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
    public readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
    public AudioMixerGroup outputAudioMixerGroup { get; set; }
    public AudioMixer() { }
    public AudioMixer(string name) { this.name = name; AddGroup("Master", null); }
    public AudioMixerGroup AddGroup(string groupName, AudioMixerGroup parentGroup)
    {
        var g = new AudioMixerGroup { name = groupName, audioMixer = this, parent = parentGroup ?? (groups.Count > 0 ? groups[0] : null) };
        groups.Add(g); return g;
    }
    // Unity matches the sub path against each group's path below the master group, ignoring case.
    public AudioMixerGroup[] FindMatchingGroups(string subPath)
    {
        var r = new List<AudioMixerGroup>();
        foreach (var g in groups) { string p = g.path; if (string.IsNullOrEmpty(subPath) || p.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0) r.Add(g); }
        return r.ToArray();
    }
    public bool SetFloat(string name, float value) { parameters[name] = value; return true; }
    public bool GetFloat(string name, out float value) => parameters.TryGetValue(name, out value);
}
}

/*
 * Checks that the plug-in's settings drive recipe flags and admin-only tags, both when set in code
 * and when the config file is rewritten on disk. All three tests share one started plug-in through
 * the "plugin" collection, so they run one at a time and each puts back any setting it changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Configs;
using Xunit;
using static AlbeRa.AlbeRaPlugin;

[Collection("plugin")]
public class ConfigTests(StartedPlugin started)
{
    [Fact]
    public void Recipe_toggles_follow_the_file_at_start_and_changes_while_running()
    {
        Assert.False(StartedPlugin.Recipe("ArmorMirrorHelmetEvtavel").Recipe.m_enabled);
        Recipe chest = StartedPlugin.Recipe("ArmorMirrorChestEvtavel").Recipe;
        Assert.True(chest.m_enabled);
        // Setting Value raises SettingChanged and saves the file. The same Recipe object flips, so
        // the handler updates the live flag in place rather than building a new recipe.
        started.Setting("ArmorMirrorChestEvtavel").Value = Toggle.Off;
        Assert.False(chest.m_enabled);
        started.Setting("ArmorMirrorChestEvtavel").Value = Toggle.On;
        Assert.True(chest.m_enabled);
    }

    [Fact]
    public void Saving_the_file_while_running_reloads_it_and_a_bad_value_changes_nothing()
    {
        // Replaces the first word after " = " that follows the section's header; Singleline lets
        // .*? run across lines, so "[Hardened Leather Grey] … Key = On" ends as "… Key = Off".
        static string Set(string file, string section, string value) =>
            Regex.Replace(file, $@"(\[{Regex.Escape(section)}\].*? = )\w+", "${1}" + value, RegexOptions.Singleline);

        GC.Collect();
        GC.WaitForPendingFinalizers();
        Recipe grey = StartedPlugin.Recipe("LeatherHardenedGrey_Evtavel").Recipe;
        // Writes the current values first, so both edits below start from a known file text in
        // which Grey is still On.
        started.Plugin.Config.Save();
        string saved = File.ReadAllText(started.ConfigFile);

        File.WriteAllText(started.ConfigFile, Set(saved, "Hardened Leather Grey", "Off"));
        // The change reaches the plug-in only when it notices the file write, so the test polls
        // the flag instead of asserting at once.
        StartedPlugin.WaitFor(() => !grey.m_enabled);

        // "Maybe" names no Toggle member. Reload parses every value before it sets any, so this
        // throw also drops this text's Grey = On: Grey stays Off and the lock stays On.
        File.WriteAllText(started.ConfigFile, Set(saved, "1 - General", "Maybe"));
        StartedPlugin.WaitFor(() => started.Log.Contains("[Error  :AlbeRa] Please check your config entries for spelling and format!"));
        Assert.Contains("[Error  :AlbeRa] There was an issue loading your Evtavel.AlbeRa.cfg", started.Log);
        Assert.False(grey.m_enabled);
        Assert.Equal(Toggle.On, started.Setting("1 - General", "Lock Configuration").Value);

        // Puts Grey back for the other tests; setting Value also saves the file.
        started.Setting("Hardened Leather Grey").Value = Toggle.On;
    }

    [Fact]
    public void The_lock_makes_every_synced_setting_admin_only()
    {
        Assert.Equal(38, started.Plugin.Config.Entries.Count);
        Assert.All(started.Plugin.Config.Entries, e => Assert.EndsWith("[Synced with Server]", e.Description.Description));
        var tags = started.Plugin.Config.Entries
            .Select(e => e.Description.Tags.OfType<ConfigurationManagerAttributes>().Single()).ToArray();
        Assert.All(tags, t => Assert.True(t.IsAdminOnly));

        // The tag objects were taken before the toggle, so these checks show the lock rewrites
        // IsAdminOnly on the same instances.
        started.Setting("1 - General", "Lock Configuration").Value = Toggle.Off;
        Assert.All(tags, t => Assert.False(t.IsAdminOnly));
        started.Setting("1 - General", "Lock Configuration").Value = Toggle.On;
        Assert.All(tags, t => Assert.True(t.IsAdminOnly));
    }
}

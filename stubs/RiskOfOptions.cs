// Stand-in for the RiskOfOptions mod, whose options menu needs the game to run. Written from the
// plugin's calls: it keeps each mod's description and options in order, for the host to list and
// set as a player would in the menu.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0")]
    public sealed class RiskOfOptionsPlugin : BaseUnityPlugin
    {
    }

    public sealed class ModOptions
    {
        public string Description { get; internal set; }
        public List<BaseOption> Options { get; } = new List<BaseOption>();
    }

    public static class ModSettingsManager
    {
        /// <summary>Each mod's page, by its GUID.</summary>
        public static Dictionary<string, ModOptions> Mods { get; } = new Dictionary<string, ModOptions>();

        public static void SetModDescription(string description, string modGuid, string modName)
        {
            Page(modGuid).Description = description;
        }

        public static void AddOption(BaseOption option, string modGuid, string modName)
        {
            Page(modGuid).Options.Add(option);
        }

        private static ModOptions Page(string modGuid)
        {
            if (!Mods.TryGetValue(modGuid, out ModOptions page))
                Mods[modGuid] = page = new ModOptions();
            return page;
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public string name;
        public string category;
        public string description;
    }

    public sealed class CheckBoxConfig : BaseOptionConfig
    {
    }

    public sealed class IntSliderConfig : BaseOptionConfig
    {
        public int min;
        public int max;
        public string formatString;
    }
}

namespace RiskOfOptions.Options
{
    /// <summary>One control on a mod's page: what it shows, and what a player's input writes.</summary>
    public abstract class BaseOption
    {
        protected BaseOption(BaseOptionConfig config)
        {
            Config = config;
        }

        public BaseOptionConfig Config { get; }
        public abstract string Shown { get; }
        public abstract void Set(string input);
    }

    public sealed class CheckBoxOption : BaseOption
    {
        private readonly ConfigEntry<bool> entry;

        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(config)
        {
            entry = configEntry;
        }

        public override string Shown => entry.Value ? "on" : "off";

        public override void Set(string input)
        {
            entry.Value = input == "on";
        }
    }

    public sealed class IntSliderOption : BaseOption
    {
        private readonly ConfigEntry<int> entry;
        private readonly IntSliderConfig config;

        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(config)
        {
            entry = configEntry;
            this.config = config;
        }

        public override string Shown => string.Format(config.formatString, entry.Value);

        // The slider cannot be dragged past its ends.
        public override void Set(string input)
        {
            entry.Value = Math.Clamp(int.Parse(input), config.min, config.max);
        }
    }
}

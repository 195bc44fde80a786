// The start: does the host's part (the game and BepInEx) and no more, then prints what the mod registered.
// With SLED_SELFTEST set it leaves the start screen to the mod's self test and runs the game until the test quits.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

class Program
{
    static void Main()
    {
        string dir = Path.Combine(Path.GetTempPath(), "sledding-example");
        Directory.CreateDirectory(dir);

        GameHost.Boot();
        Chainloader.LoadPlugin(typeof(Sledding.SleddingPlugin), dir);
        // Raised only after LoadPlugin, so any handlers the plug-in subscribed while loading are
        // already in place to receive it.
        PrefabManager.RaiseVanillaPrefabsAvailable();
        string report = Environment.GetEnvironmentVariable("SLED_SELFTEST");
        // The variable names the folder where the self test is expected to write report.txt. When
        // it is unset or empty, the run skips to the normal report below.
        if (!string.IsNullOrEmpty(report))
        {
            bool quit = false;
            // This captured flag is the loop's only exit: frames keep running until something
            // raises Application.quitting.
            Application.quitting += () => quit = true;
            while (!quit) Engine.Step();
            string file = Path.Combine(report, "report.txt");
            System.Console.WriteLine($"self test report: {file}");
            // Prints one of three things: the last line starting with RESULT, "no RESULT line"
            // when the file has none, or "no report" when the file is missing.
            System.Console.WriteLine(File.Exists(file) ? File.ReadLines(file).LastOrDefault(l => l.StartsWith("RESULT")) ?? "no RESULT line" : "no report");
            return;
        }
        Player player = GameHost.EnterGame(new Vector3(0f, 0f, 0f));
        // Three seconds of 0.02 s frames, about 150 Steps, let Start and the early updates run
        // before any state is read.
        Engine.Advance(3f);

        PieceTable hammer = GameHost.HammerTable;
        // Only pieces whose object names start with "sled" are counted, grouped by category. Each
        // label is found at the same index that the category has in m_categories.
        foreach (var tab in hammer.m_pieces.Select(p => p.GetComponent<Piece>())
                     .Where(p => p.name.StartsWith("sled"))
                     .GroupBy(p => p.m_category))
            System.Console.WriteLine($"hammer tab {Localization.instance.Localize(hammer.m_categoryLabels[hammer.m_categories.IndexOf(tab.Key)])}: {tab.Count()} pieces: {string.Join(" ", tab.Select(p => p.name))}");
        Skills.SkillType skill = Sledding.Gameplay.SleddingSkill.Type;
        System.Console.WriteLine($"skill: {Localization.instance.Localize("$sled_skill")} ({(int)skill}), level {player.GetSkills().GetSkillLevel(skill)}");
        var texts = LocalizationManager.Instance.GetLocalization();
        foreach (string language in texts.GetLanguages())
            System.Console.WriteLine($"texts in {language}: {texts.GetTranslations(language).Count}");

        // Log source lines have the form "[Error:Source] text", while Unity lines are matched by a
        // leading Error or Exception, so both logs feed one count.
        var errors = BepInEx.Logging.Logger.Lines.Where(l => l.StartsWith("[Error")).Concat(Debug.Lines.Where(l => l.StartsWith("Error") || l.StartsWith("Exception"))).ToList();
        System.Console.WriteLine($"errors logged: {errors.Count}");
        foreach (string e in errors) System.Console.WriteLine("  " + e);
    }
}

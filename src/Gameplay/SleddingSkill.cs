/*
 * Registers a custom skill with Jotunn's skill manager and gives the local player two helpers: a
 * 0-to-1 factor for skill bonuses and a gain method that scales points by configuration. Type
 * keeps its default until Register runs, and both helpers do nothing while Type is None.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Sledding.Gameplay
{
    /// <summary>
    /// The sledding skill, registered through Jotunn and shown in the normal character sheet.
    /// </summary>
    internal static class SleddingSkill
    {
        public const string Identifier = "zap.sledding.skill";
        public const string IconFile = "skill_sledding.png";

        public static Skills.SkillType Type { get; private set; }

        public static void Register()
        {
            Sprite icon = null;
            try
            {
                icon = AssetUtils.LoadSprite(SleddingPlugin.AssetPath(IconFile));
            }
            catch (Exception ex)
            {
                SleddingPlugin.Log.LogWarning("skill icon: " + ex.Message);
            }
            // A failed icon load is only logged, and the skill is still added with a null icon.
            if (icon == null)
            {
                SleddingPlugin.Log.LogWarning("skill icon " + IconFile + " not found, the skill shows the default icon");
            }

            Type = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = Identifier,
                Name = "$sled_skill",
                Description = "$sled_skill_desc",
                Icon = icon,
                IncreaseStep = 1f
            });
        }

        /// <summary>0 at skill level 0, 1 at 100. Local player only, every client reads its own sheet.</summary>
        public static float LocalFactor()
        {
            Player player = Player.m_localPlayer;
            if (player == null || Type == Skills.SkillType.None || !Cfg.SkillBonuses.Value)
            {
                return 0f;
            }
            return player.GetSkillFactor(Type);
        }

        /// <summary>Raises the skill in chunks of at most 0.5, at most 40 chunks.</summary>
        public static void Raise(float points)
        {
            Player player = Player.m_localPlayer;
            float total = points * Cfg.SkillGain.Value;
            // Gain is also skipped when the configured multiplier makes the total zero or
            // negative.
            if (player == null || Type == Skills.SkillType.None || total <= 0f)
            {
                return;
            }
            int guard = 0;
            // For example, 3 points at gain 1 give six calls of 0.5, while 25 points give 40 calls
            // totalling 20, and the guard drops the remaining 5.
            while (total > 0f && guard++ < 40)
            {
                float chunk = Mathf.Min(total, 0.5f);
                player.RaiseSkill(Type, chunk);
                total -= chunk;
            }
        }
    }
}

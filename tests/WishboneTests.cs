/*
 * Checks the wishbone tracker: toggling a trophy from the list, saving the tracked set and pinging
 * red toward the nearer matching wild creature in range. It also checks the red tint on particle
 * colours and the generated track icon.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using MinMaxGradient = UnityEngine.ParticleSystem.MinMaxGradient;

namespace TrophyAssister.Tests
{
    public class WishboneTests : WorldTest
    {
        /// <summary>
        /// The tint each ping part should carry at full alpha.
        /// </summary>
        const string Red = "RGBA(1.00, 0.12, 0.08, 1.00)";

        [Fact]
        public void ATrackedTrophyMakesTheWishbonePingRedTowardTheNearerCreature()
        {
            GameChance("Boar", 1f);
            Type("kill Boar", "trophies");
            Assert.Contains("[TopLeft] Tracking Boar with the wishbone", Type("track 1"));
            Assert.Contains("| track RGBA(1.00, 0.25, 0.20, 1.00) \"Stop tracking\"", Type("trophies"));
            // The tracked set is saved at once, one character|trophy per line.
            Assert.Equal(new[] { "101|TrophyBoar" }, File.ReadAllLines(Path.Combine(Paths.ConfigPath, "TrophyAssister_tracked.txt")));

            string pings = Type("spawn Boar 40", "spawn Boar -25", "wishbone", "wait 4");
            // With Boars at 40 and -25, the ping appears at -3, on the side of the nearer Boar.
            Assert.Contains($"[ping] PingNear(Clone) at (-3.00, 1.00, 0.00): particles {Red}, over lifetime {Red}, light {Red}, renderer {Red}", pings);
            // While a target is found, the wishbone status icon is tinted red.
            Assert.Contains("[status] Wishbone icon RGBA(1.00, 0.30, 0.25, 1.00)", Type("hud"));

            // The next search, within a second, drops the untracked target.
            Assert.Contains("[TopLeft] Stopped tracking Boar", Type("track 1", "wait 1.5"));
            Assert.DoesNotContain("[ping]", Type("wait 5"));
        }

        [Fact]
        public void TamedDeadAndOutOfRangeCreaturesAreNotFound()
        {
            TrackedStore.Toggle(Me, "TrophyBoar");
            TrackedStore.Toggle(Me, "TrophyWolf");
            // Boar and Wolf are tracked; the tame Wolf is not found, and the Boar at 25 is outside
            // a range of 20.
            TrophyAssisterPlugin.TrackerRange.Value = 20f;
            Assert.DoesNotContain("[ping]", Type("spawn Boar 25", "wishbone", "wait 6"));
            Assert.Contains("[status] Wishbone icon RGBA(1.00, 1.00, 1.00, 1.00)", Type("hud"));

            // A range of 0 sets no limit, so the Boar at 25 is found.
            TrophyAssisterPlugin.TrackerRange.Value = 0f;
            Assert.Contains("[ping] PingNear(Clone) at (3.00, 1.00, 0.00)", Type("wait 4"));
            // A dead Boar is no longer pinged.
            Assert.DoesNotContain("[ping]", Type("kill Boar", "wait 6"));
        }

        [Fact]
        public void RedTintKeepsEachGradientModeAndLeavesTheSourceAlone()
        {
            var blue = new Color(0f, 0.5f, 1f, 0.5f);
            var source = new Gradient();
            source.SetKeys(new[] { new GradientColorKey(blue, 0f) }, new[] { new GradientAlphaKey(1f, 0f) });
            var go = new GameObject("ping", typeof(ParticleSystem));
            ParticleSystem particles = go.GetComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.startColor = new MinMaxGradient(blue, Color.white);
            ParticleSystem.ColorOverLifetimeModule overLifetime = particles.colorOverLifetime;
            overLifetime.enabled = true;
            overLifetime.color = new MinMaxGradient(source) { mode = ParticleSystemGradientMode.RandomColor };

            RedTint.Apply(new[] { go });

            Assert.Equal(ParticleSystemGradientMode.TwoColors, main.startColor.mode);
            // Each colour becomes the red but keeps its own alpha: blue's 0.5 stays and white's 1
            // stays.
            Assert.Equal("RGBA(1.00, 0.12, 0.08, 0.50)", main.startColor.colorMin.ToString());
            Assert.Equal(Red, main.startColor.colorMax.ToString());
            // The gradient mode is kept, and the source gradient stays blue, so the tint goes into
            // a copy.
            Assert.Equal(ParticleSystemGradientMode.RandomColor, overLifetime.color.mode);
            Assert.Equal("RGBA(1.00, 0.12, 0.08, 0.50)", overLifetime.color.gradient.colorKeys[0].color.ToString());
            Assert.Equal(blue, source.colorKeys[0].color);

            overLifetime.color = new MinMaxGradient(source, source);
            RedTint.Apply(new[] { go });
            // With two gradients, the minimum one is tinted too.
            Assert.Equal("RGBA(1.00, 0.12, 0.08, 0.50)", overLifetime.color.gradientMin.colorKeys[0].color.ToString());
        }

        [Fact]
        public void TheWishboneIconIsTransparentOutsideAndShadedInside()
        {
            GameChance("Boar", 1f);
            Type("kill Boar", "trophies");
            // The first list row gets a track child whose image holds the generated wishbone
            // sprite.
            Sprite icon = InventoryGui.instance.m_trophieListRoot.Cast<Transform>().First().Find("TrophyAssister_track").GetComponent<Image>().sprite;
            Assert.Equal("TrophyAssister_Wishbone", icon.name);
            Assert.Equal(128, icon.texture.width);
            Assert.Equal(0f, icon.texture.GetPixel(0, 0).a);
            Color joint = icon.texture.GetPixel(100, 86);
            Assert.Equal(1f, joint.a);
            // The corner is fully transparent, while a pixel inside is opaque with red between 0.3
            // and 0.99, so it is shaded.
            Assert.InRange(joint.r, 0.3f, 0.99f);
        }
    }
}

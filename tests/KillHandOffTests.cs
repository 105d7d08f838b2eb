/*
 * Checks kills made by another player: they are sent by RPC to that player's game, which counts
 * the dry kill or takes the sender's drop as a hit.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace TrophyAssister.Tests
{
    public class KillHandOffTests : WorldTest
    {
        [Fact]
        public void AnotherPlayersKillIsSentToTheirGameWhichCountsIt()
        {
            // A chance of 0 makes the game's roll miss every time.
            GameChance("Boar", 0f);
            string output = Type("kill Boar by other");
            Assert.Contains("[rpc] TrophyAssister_Kill to peer 2", output);
            Assert.Equal(1, PityStore.Get(Me, "Boar"));
            Assert.Empty(World.Me.GetTrophies());
        }

        [Fact]
        public void ATrophyTheSendersRollDroppedIsAHitWithNoSecondRoll()
        {
            PityStore.Increment(Me, "Boar", 2);
            GameChance("Boar", 1f);
            string output = Type("kill Boar by other");
            Assert.Contains("[Center] Trophy dropped: Boar!  (after 2 dry kills)", output);
            // Exactly one TrophyBoar drop means the sender's drop is not rolled a second time.
            Assert.Single(Regex.Matches(output, @"\[drop\] TrophyBoar"));
            Assert.Equal(0, PityStore.Get(Me, "Boar"));
        }
    }
}

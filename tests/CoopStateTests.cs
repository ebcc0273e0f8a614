/*
 * Checks that CoopState's scope flags nest, that disposing a scope undoes only what that scope
 * set, and that ResetScopes clears every flag, so a scope opened before a reset, or a default
 * Scope, changes nothing when disposed.
 */
using AtomicropsOnline.Coop;
using Xunit;

namespace Tests
{
    public class CoopStateTests
    {
        [Fact]
        public void ScopesNestAndResetClearsThem()
        {
            // Clears any flags that an earlier test left open, so the assertions below start from
            // all false.
            CoopState.ResetScopes();
            using (CoopState.RemoteFarm())
            {
                using (CoopState.HostSoil())
                {
                    Assert.True(CoopState.IsApplyingRemote && CoopState.IsApplyingHostSoil);
                    Assert.True(CoopState.SuppressDrops && CoopState.SuppressSharedResources);
                }
                Assert.False(CoopState.IsApplyingHostSoil);
                Assert.True(CoopState.IsApplyingRemote);
            }
            Assert.False(CoopState.IsApplyingRemote || CoopState.SuppressDrops);

            // A plain Remote scope sets IsApplyingRemote and none of the suppress, loot or
            // local-action flags, and it stays set until the outer of the two nested scopes is
            // disposed.
            var outer = CoopState.Remote();
            var inner = CoopState.Remote();
            inner.Dispose();
            Assert.True(CoopState.IsApplyingRemote);
            Assert.False(CoopState.SuppressDrops || CoopState.IsHostLoot || CoopState.InLocalPlayerAction);
            outer.Dispose();
            Assert.False(CoopState.IsApplyingRemote);

            var leaked = CoopState.LocalAction();
            CoopState.ResetScopes();
            Assert.False(CoopState.InLocalPlayerAction);
            using (CoopState.LocalAction())
            {
                // A scope opened before the reset closes nothing after it.
                leaked.Dispose();
                Assert.True(CoopState.InLocalPlayerAction);
            }
            // Disposing a default Scope must not throw, and the flag is false afterwards because
            // the using block has already closed its own scope.
            default(CoopState.Scope).Dispose();
            Assert.False(CoopState.InLocalPlayerAction);
        }
    }
}

/*
 * Checks the material transfer helpers. CheckedTransfer runs steps while checking the state
 * against a list of expected snapshots, and Rules merges and compares recipe costs. Simple string
 * arrays and flags record which recovery path each failure takes.
 */
using System;
using System.Linq;
using Solrerix.RunicEnchantingCompatibility;
using Xunit;
using MaterialRules = Solrerix.RunicEnchantingCompatibility.Rules;

namespace Tests {
    public class TransferTests {
        /// <summary>
        /// Runs a two-step transfer: the first step reaches the second expected snapshot, and the
        /// caller supplies the second step. The run must throw, and the recover callback resets the
        /// state to the start.
        /// </summary>
        private static (AggregateException Error, string[] State, bool Recovered, bool Quarantined) Run(Action<Action<string>> second) {
            string[] state = { "start" };
            bool recovered = false, quarantined = false;
            var error = Assert.Throws<AggregateException>(() => CheckedTransfer.Run(
                new Action[] { () => state = new[] { "moved" }, () => second(s => state = new[] { s }) },
                new[] { new[] { "start" }, new[] { "moved" }, new[] { "done" } },
                () => state, () => { }, current => { recovered = true; state = new[] { "start" }; }, () => quarantined = true));
            return (error, state, recovered, quarantined);
        }

        [Fact]
        public void AFailedStepIsRolledBackAndAnUnrecognizedStateIsQuarantinedUntouched() {
            // The second step throws while the state is a known snapshot, so the transfer rolls it
            // back to the start.
            var failed = Run(_ => throw new InvalidOperationException("step failed"));
            Assert.StartsWith("Material transfer stopped; original inventories verified. No automatic retry.", failed.Error.Message);
            Assert.Equal(new[] { "start" }, failed.State);
            Assert.True(failed.Recovered);
            Assert.False(failed.Quarantined);

            // A state that matches no snapshot is left as found and quarantined rather than
            // recovered.
            var unknown = Run(set => set("elsewhere"));
            Assert.StartsWith("Material transfer stopped; recovery required. Unknown contents preserved. No automatic retry.", unknown.Error.Message);
            Assert.Equal(new[] { "elsewhere" }, unknown.State);
            Assert.False(unknown.Recovered);
            Assert.True(unknown.Quarantined);
        }

        [Fact]
        public void NormalizeMergesRowsByNameAndRefusesAmbiguousOrExcessiveCosts() {
            // Rows with the same name are summed (b: 2 + 3 = 5), and the result comes back in name
            // order.
            var merged = MaterialRules.Normalize(new[] { new Cost("b", "B", 2), new Cost("a", "A", 1), new Cost("b", "B", 3) });
            Assert.Equal(new[] { "a:A:1", "b:B:5" }, merged.Select(c => c.Name + ":" + c.Resource + ":" + c.Amount));
            // Each of these is refused: one name with two resources, a zero amount, a combined
            // amount of 100001, an empty name, a null row, and 33 rows even though they would
            // merge into one.
            foreach (Cost[] rows in new[] {
                new[] { new Cost("b", "B", 2), new Cost("b", "C", 1) },
                new[] { new Cost("a", "A", 0) },
                new[] { new Cost("a", "A", 60_000), new Cost("b", "B", 40_001) },
                new[] { new Cost("", "A", 1) },
                new Cost[] { null },
                Enumerable.Range(0, 33).Select(i => new Cost("a", "A", 1)).ToArray() })
                Assert.Throws<NotSupportedException>(() => MaterialRules.Normalize(rows));
        }

        [Fact]
        public void MissingCountsNegativeCarriedAsNoneAndDropsCoveredCosts() {
            var costs = new[] { new Cost("a", "A", 5), new Cost("b", "B", 5), new Cost("c", "C", 2) };
            var carried = new System.Collections.Generic.Dictionary<string, int> { ["a"] = 3, ["b"] = -4, ["c"] = 7 };
            // a needs 5 and carries 3, so 2 are missing. b's -4 counts as none, so all 5 are
            // missing. c carries 7 against a cost of 2 and is dropped.
            Assert.Equal(new[] { "a:2", "b:5" }, MaterialRules.Missing(costs, n => carried[n]).Select(c => c.Name + ":" + c.Amount));
        }
    }
}

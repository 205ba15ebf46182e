/*
 * Checks the transaction helpers and related utilities against the TestModel document.
 * ActionTransaction runs an action and returns a (success, message) pair. The action's own failure
 * passes through, and errors recorded in GlobalErrorRegistry during the run replace a success. A
 * thrown exception becomes its message. Commit problems go through RollbackOnErrors, which drops
 * warnings, resolves errors by deleting where a resolution is permitted, and otherwise rolls back.
 * The remaining tests cover the transaction group, system expansion in Replicator, partial
 * disconnection in Connections and unordered ElementPair equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PipingManager.Actions;
using PipingManager.Utils;
using Xunit;
using static PipingManager.Tests.TestModel;

namespace PipingManager.Tests
{
    /// <summary>
    /// Transactions, failure handling, replication, connections and element pairs.
    /// </summary>
    public class UtilsTests
    {
        private readonly TestModel _model = new TestModel();

        [Fact]
        public void ActionTransaction_ReturnsFailures_AndIgnoresEarlierErrors()
        {
            var doc = _model.Doc;
            var id = _model.Pipe(P(0, 0), P(10, 0)).Id;

            // The action's own failure is returned unchanged.
            Assert.Equal((false, "own"), Transactions.ActionTransaction(doc, "T", () => (false, "own")));

            // Errors registered during the run turn the returned success into a failure, with
            // their messages joined by "\n" in the order they were added.
            Assert.Equal((false, "first\nsecond"), Transactions.ActionTransaction(doc, "T", () =>
            {
                GlobalErrorRegistry.AddError(id, "first");
                GlobalErrorRegistry.AddError(id, "second");
                return (true, "done");
            }));

            // The exception is caught and only its message is returned.
            Assert.Equal((false, "boom"), Transactions.ActionTransaction(doc, "T", () => throw new InvalidOperationException("boom")));

            // The errors of the last run do not roll back the next one.
            GlobalErrorRegistry.AddError(id, "stale");
            Assert.Equal((true, "done"), Transactions.ActionTransaction(doc, "T", () => (true, "done")));
        }

        [Fact]
        public void RollbackOnErrors_DeletesWarnings_ResolvesByDeleting_ElseRollsBack()
        {
            var doc = _model.Doc;
            var deletable = _model.Pipe(P(0, 0), P(10, 0));
            var stuck = _model.Pipe(P(0, 5), P(10, 5));

            var committed = Transactions.ActionTransaction(doc, "Fix", () =>
            {
                // The warning is removed, and the error is resolved by deleting its failing
                // element, so the transaction commits and _deletable is gone.
                doc.PostFailure(new FailureMessage(FailureSeverity.Warning, "warning"));
                doc.PostFailure(new FailureMessage(FailureSeverity.Error, "overlap")
                    .SetFailingElements([deletable.Id]).PermitResolution(FailureResolutionType.DeleteElements));
                return (true, "done");
            });
            Assert.Equal((true, "done"), committed);
            Assert.Null(doc.GetElement(deletable.Id));

            var rolledBack = Transactions.ActionTransaction(doc, "Fix", () =>
            {
                // An error with no permitted resolution rolls the whole transaction back. The
                // message is built from the transaction name, and the stuck pipe survives.
                doc.PostFailure(new FailureMessage(FailureSeverity.Error, "stuck").SetFailingElements([stuck.Id]));
                return (true, "done");
            });
            Assert.Equal((false, "Fix cancelled due to critical errors."), rolledBack);
            Assert.NotNull(doc.GetElement(stuck.Id));

            // These failures are posted outside any transaction so that the handler can be called
            // directly through a FailuresAccessor.
            doc.PostFailure(new FailureMessage(FailureSeverity.Warning, "warning"));
            doc.PostFailure(new FailureMessage(FailureSeverity.Error, "stuck").SetFailingElements([stuck.Id]));
            var handler = new Transactions.RollbackOnErrors();
            var accessor = new FailuresAccessor(doc);
            // The handler asks for a rollback, records the failing ids, and has already deleted
            // the warning, so only errors remain.
            Assert.Equal(FailureProcessingResult.ProceedWithRollBack, handler.PreprocessFailures(accessor));
            Assert.Equal([stuck.Id], handler.FailedIds);
            Assert.All(accessor.GetFailureMessages(), f => Assert.Equal(FailureSeverity.Error, f.GetSeverity()));
        }

        [Fact]
        public void ActionTransactionGroup_ReturnsResultOnSuccess_AndErrorsOtherwise()
        {
            var id = _model.Pipe(P(0, 0), P(10, 0)).Id;

            Assert.Equal((true, "done"), Transactions.ActionTransactionGroup(_model.Doc, "G", () => (true, "done")));
            // The transaction group reports registered errors the same way a single transaction
            // does.
            Assert.Equal((false, "bad"), Transactions.ActionTransactionGroup(_model.Doc, "G", () =>
            {
                GlobalErrorRegistry.AddError(id, "bad");
                return (true, "done");
            }));
        }

        [Fact]
        public void Replicate_ExpandsSystems_DropsMissing_KeepsEachIdOnce()
        {
            var a = _model.Pipe(P(0, 0), P(10, 0));
            var b = _model.Pipe(P(10, 0), P(20, 0));
            var system = _model.System(_model.ColdWater, "CW 1", a, b);

            // The system id expands into its member pipes. The repeated a.Id is kept once, and the
            // id that resolves to no element is dropped.
            var ids = Replicator.Replicate(_model.Doc, [system.Id, a.Id, a.Id, new ElementId(999999)]);

            Assert.Equal(new HashSet<ElementId> { a.Id, b.Id }, ids);
        }

        [Fact]
        public void DisconnectElement_KeepsLinksInsideTheSet()
        {
            var a = _model.Pipe(P(0, 0), P(10, 0));
            var b = _model.Pipe(P(10, 0), P(20, 0));
            var c = _model.Pipe(P(20, 0), P(30, 0));
            Connectors(a)[1].ConnectTo(Connectors(b)[0]);
            Connectors(b)[1].ConnectTo(Connectors(c)[0]);

            // Links between members of the set (a and b) stay intact. The link to c, which is
            // outside the set, is broken on both ends.
            Connections.DisconnectElement(b, [a.Id, b.Id]);

            Assert.True(Connectors(b)[0].IsConnected);
            Assert.False(Connectors(b)[1].IsConnected);
            Assert.False(Connectors(c)[0].IsConnected);
        }

        [Fact]
        public void ElementPair_IsUnordered()
        {
            var pair = new ElementPair(new ElementId(7), new ElementId(3));

            // Equality ignores order, and the hash codes must match too so that pairs behave
            // consistently as keys in hash sets and dictionaries.
            Assert.Equal(new ElementPair(new ElementId(3), new ElementId(7)), pair);
            Assert.Equal(new ElementPair(new ElementId(3), new ElementId(7)).GetHashCode(), pair.GetHashCode());
            Assert.NotEqual(new ElementPair(new ElementId(3), new ElementId(8)), pair);
        }
    }
}

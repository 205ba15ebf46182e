using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PipingManager.Utils
{
    /// <summary>
    /// Managing transactions
    /// </summary>
    internal class Transactions
    {
        /// <summary>
        /// Performs a Revit action within a transaction, ensuring rollback on failure
        /// </summary>
        /// <param name="doc">The Revit document in which to perform the transaction.</param>
        /// <param name="header">The header or description of the transaction.</param>
        /// <param name="action">The action to be executed within the transaction.</param>
        /// <returns>True if the transaction and action succeed; otherwise, false.</returns>
        public static (bool, string) ActionTransaction(Document doc, string header, Func<(bool, string)> action)
        {
            // One preprocessor per call; its FailedIds list is separate from GlobalErrorRegistry.
            RollbackOnErrors handler = new RollbackOnErrors();

            using (Transaction tr = new Transaction(doc, header))
            {
                tr.Start();
                // Cleared after Start so leftovers from an earlier run cannot trigger a rollback.
                GlobalErrorRegistry.Clear();

                // The preprocessor must be attached before Commit, since Revit runs it during
                // commit.
                FailureHandlingOptions failOptions = tr.GetFailureHandlingOptions();
                failOptions.SetFailuresPreprocessor(handler);
                tr.SetFailureHandlingOptions(failOptions);

                try
                {
                    var result = action();
                    // A failed action rolls back and its own message is returned unchanged.
                    if (!result.Item1)
                    {
                        tr.RollBack();
                        return result;
                    }

                    // Errors recorded by the action roll back everything even though it reported
                    // success; the messages are joined one per line.
                    if (GlobalErrorRegistry.HasErrors)
                    {
                        tr.RollBack();

                        // Об'єднуємо всі помилки в один рядок, щоб показати їх користувачеві
                        string allErrors = string.Join("\n", GlobalErrorRegistry.ErrorMessages);

                        return (false, allErrors);
                    }

                    TransactionStatus status = tr.Commit();

                    // Commit reports RolledBack when the preprocessor returned ProceedWithRollBack
                    // for an unresolved error.
                    if (status == TransactionStatus.RolledBack)
                    {
                        return (false, $"{header} cancelled due to critical errors.");
                    }
                    else
                    {
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // Rollback only while still started; after Commit or RollBack another call
                    // would throw.
                    if (tr.GetStatus() == TransactionStatus.Started)
                        tr.RollBack();

                    return (false, ex.Message);
                }
            }
        }

        /// <summary>
        /// Performs a Revit action within a transaction, ensuring rollback on failure
        /// </summary>
        /// <param name="doc">The Revit document in which to perform the transaction.</param>
        /// <param name="header">The header or description of the transaction.</param>
        /// <param name="action">The action to be executed within the transaction.</param>
        /// <returns>True if the transaction and action succeed; otherwise, false.</returns>
        public static (bool, string) ActionTransactionGroup(Document doc, string header, Func<(bool, string)> action)
        {
            using (TransactionGroup tg = new TransactionGroup(doc, header))
            {
                tg.Start();
                GlobalErrorRegistry.Clear();

                try
                {
                    var result = action();
                    if (!result.Item1)
                    {
                        tg.RollBack();
                        return result;
                    }

                    if (GlobalErrorRegistry.HasErrors)
                    {
                        tg.RollBack();
                        string allErrors = string.Join("\n", GlobalErrorRegistry.ErrorMessages);
                        return (false, allErrors);
                    }

                    // Assimilate merges inner transactions into one undo step named by header.
                    TransactionStatus status = tg.Assimilate();

                    if (status == TransactionStatus.RolledBack)
                    {
                        return (false, $"{header} cancelled due to critical errors.");
                    }
                    else
                    {
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // Only a group still in the started state can be rolled back.
                    if (tg.GetStatus() == TransactionStatus.Started)
                        tg.RollBack();

                    return (false, ex.Message);
                }
            }
        }

        /// <summary> Handler </summary>
        public class HideAllWarnings : IFailuresPreprocessor
        {
            /// <summary>
            /// Removes every warning so none is shown; errors are left for Revit's default
            /// handling.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                var failures = accessor.GetFailureMessages();
                foreach (FailureMessageAccessor failure in failures)
                {
                    if (failure.GetSeverity() == FailureSeverity.Warning)
                    {
                        accessor.DeleteWarning(failure);
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Class for error handling
        /// </summary>
        public class RollbackOnErrors : IFailuresPreprocessor
        {
            // FailedIds — это список ID-шников "проблемных" элементов.
            public List<ElementId> FailedIds { get; private set; } = new List<ElementId>();
            /// <summary>
            /// Warnings are deleted; the first error decides the result, so later failures in the
            /// list are not visited.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                IList<FailureMessageAccessor> failures = accessor.GetFailureMessages();
                // Nothing to handle, so the transaction goes on as is.
                if (failures.Count == 0) return FailureProcessingResult.Continue;
                foreach (FailureMessageAccessor failure in failures)
                {
                    FailureSeverity severity = failure.GetSeverity();
                    if (severity == FailureSeverity.Warning)
                    {
                        accessor.DeleteWarning(failure);
                    }
                    else if (severity == FailureSeverity.Error)
                    {
                        // --- УНІВЕРСАЛЬНИЙ ФІКС ---
                        // Питаємо: "Чи дозволяєте ви видалення елементів для виправлення цієї помилки?"
                        // Enum.DeleteElements - це універсальна команда "Видалити те, що заважає"
                        if (accessor.IsFailureResolutionPermitted(failure, FailureResolutionType.DeleteElements))
                        {
                            // Встановлюємо цю дію як поточну
                            failure.SetCurrentResolutionType(FailureResolutionType.DeleteElements);

                            // Виконуємо виправлення (видаляємо накладені/проблемні елементи)
                            accessor.ResolveFailure(failure);

                            // Повідомляємо Ревіт, що ми виправили помилку і можна зберігати
                            return FailureProcessingResult.ProceedWithCommit;
                        }                        
                        // When deletion is not allowed, the failing ids are recorded before the
                        // whole transaction is rolled back.
                        foreach (ElementId id in failure.GetFailingElementIds())
                        {
                            if (!FailedIds.Contains(id))
                                FailedIds.Add(id);
                        }
                        return FailureProcessingResult.ProceedWithRollBack;
                    }
                }
                return FailureProcessingResult.Continue;

            }
        }
    }
}

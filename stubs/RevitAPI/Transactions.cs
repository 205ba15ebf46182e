// Stand-in for the Revit API (RevitAPI.dll): in-memory, no rendering, no undo.
// Transactions and failure handling: RollBack only sets the status, nothing is undone.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }
public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }
public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit, WaitForUserInput }
public enum FailureResolutionType { Invalid, Default, MoveElements, DeleteElements, FixElements, DetachElements, SetValue, Others }

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public class FailureHandlingOptions
{
    IFailuresPreprocessor preprocessor;
    internal FailureHandlingOptions() { }
    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor failuresPreprocessor) { preprocessor = failuresPreprocessor; return this; }
    public IFailuresPreprocessor GetFailuresPreprocessor() => preprocessor;
}

public class Transaction : IDisposable
{
    readonly Document doc;
    readonly string name;
    TransactionStatus status = TransactionStatus.Uninitialized;
    FailureHandlingOptions options = new();

    public Transaction(Document document, string name) { doc = document; this.name = name; }

    public string GetName() => name;
    public TransactionStatus GetStatus() => status;
    public FailureHandlingOptions GetFailureHandlingOptions() => options;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => this.options = options;

    /// <summary>
    /// No state check here: Start clears the posted failures and reports Started even when this or
    /// another transaction is already open, and Commit also runs unstarted, where Revit throws in
    /// both cases.
    /// </summary>
    public TransactionStatus Start() { doc.failures.Clear(); return status = TransactionStatus.Started; }

    // Failures posted since Start go to the preprocessor; ProceedWithRollBack rolls back. Without a
    // preprocessor an unresolved error rolls back. The posted failures are cleared either way.
    public TransactionStatus Commit()
    {
        bool rollBack = false;
        if (doc.failures.Count > 0)
        {
            var preprocessor = options.GetFailuresPreprocessor();
            if (preprocessor != null)
                rollBack = preprocessor.PreprocessFailures(new FailuresAccessor(doc)) == FailureProcessingResult.ProceedWithRollBack;
            else
                rollBack = doc.failures.Any(f => f.severity >= FailureSeverity.Error);
        }
        return End(rollBack ? TransactionStatus.RolledBack : TransactionStatus.Committed);
    }

    // Sets the status only: changes made in the transaction stay.
    public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

    TransactionStatus End(TransactionStatus result) { doc.failures.Clear(); return status = result; }
    public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
}

public class TransactionGroup : IDisposable
{
    readonly string name;
    TransactionStatus status = TransactionStatus.Uninitialized;

    public TransactionGroup(Document document, string name) { this.name = name; }
    public string GetName() => name;
    public TransactionStatus GetStatus() => status;
    public TransactionStatus Start() => status = TransactionStatus.Started;
    public TransactionStatus Assimilate() => status = TransactionStatus.Committed;
    public TransactionStatus Commit() => status = TransactionStatus.Committed;
    /// <summary>
    /// Group calls only set this status and never touch the transactions inside, whereas Revit's
    /// TransactionGroup.RollBack undoes every transaction committed in the group and Assimilate
    /// merges them into one undo item.
    /// </summary>
    public TransactionStatus RollBack() => status = TransactionStatus.RolledBack;
    public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
}

public class FailureMessageKey
{
    internal FailureMessageKey() { }
}

public class FailureMessage
{
    internal readonly FailureSeverity severity;
    internal readonly string description;
    internal readonly List<FailureResolutionType> permitted = new();
    internal List<ElementId> failing = new();
    internal FailureResolutionType current = FailureResolutionType.Invalid;

    // Stand-in: Revit builds messages from registered failure definitions.
    public FailureMessage(FailureSeverity severity, string description) => (this.severity, this.description) = (severity, description);
    public FailureMessage SetFailingElements(ICollection<ElementId> idsToMark) { failing = idsToMark.ToList(); return this; }

    // Stand-in: allows a resolution; the first one allowed becomes the current one.
    public FailureMessage PermitResolution(FailureResolutionType type)
    {
        if (!permitted.Contains(type)) permitted.Add(type);
        if (current == FailureResolutionType.Invalid) current = type;
        return this;
    }
}

public class FailureMessageAccessor
{
    internal readonly FailureMessage message;
    internal FailureMessageAccessor(FailureMessage message) { this.message = message; }

    public FailureSeverity GetSeverity() => message.severity;
    public string GetDescriptionText() => message.description;
    public ICollection<ElementId> GetFailingElementIds() => message.failing.ToList();
    public FailureResolutionType GetCurrentResolutionType() => message.current;
    public void SetCurrentResolutionType(FailureResolutionType resolutionType) => message.current = resolutionType;
}

// Works on the failures posted to the document and not yet handled.
public class FailuresAccessor
{
    readonly Document doc;

    // Stand-in: Revit hands the accessor to the preprocessor itself.
    public FailuresAccessor(Document document) { doc = document; }

    public Document GetDocument() => doc;
    public IList<FailureMessageAccessor> GetFailureMessages() => doc.failures.Select(f => new FailureMessageAccessor(f)).ToList();
    /// <summary>
    /// Any failure is removed here, whatever its severity, whereas Revit's DeleteWarning accepts
    /// only warnings and throws for errors.
    /// </summary>
    public void DeleteWarning(FailureMessageAccessor failure) => doc.failures.Remove(failure.message);
    public bool IsFailureResolutionPermitted(FailureMessageAccessor failure, FailureResolutionType resolutionType) =>
        failure.message.permitted.Contains(resolutionType);

    // Applies the current resolution (DeleteElements deletes the failing elements); the failure is then resolved.
    public void ResolveFailure(FailureMessageAccessor failure)
    {
        if (failure.GetCurrentResolutionType() == FailureResolutionType.DeleteElements)
            foreach (var id in failure.message.failing) doc.Delete(id);
        doc.failures.Remove(failure.message);
    }
}

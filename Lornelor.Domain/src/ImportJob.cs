using System;

namespace Lornelor.Domain.Entities;

/// <summary>
/// One import run, done in the background. The screen starts a run and reads
/// this row back for progress and the result.
/// </summary>
public sealed class ImportJob : BaseEntity
{
    /// <summary>
    /// Status is a plain string drawn from these constants, and IsRunning recognises only Running.
    /// </summary>
    public const string Running = "running";
    public const string Finished = "finished";
    public const string Failed = "failed";

    /// <summary>
    /// The work has stopped to put a choice to the person who started it.
    /// </summary>
    public const string Asking = "asking";

    /// <summary>
    /// The work stopped before it finished; the rows that were saved are there.
    /// </summary>
    public const string Interrupted = "interrupted";

    private ImportJob() { }

    public ImportJob(Guid id, Guid companyId, string kind, string startedBy, Guid? startedByUserId, DateTime startedAt)
    {
        Id = id;
        CompanyId = companyId;
        Kind = kind;
        Status = Running;
        // Names longer than 200 characters are cut to 200, not rejected.
        StartedBy = startedBy.Length > 200 ? startedBy.Substring(0, 200) : startedBy;
        StartedByUserId = startedByUserId;
        StartedAt = startedAt;
    }

    public Guid CompanyId { get; private set; }

    public string Kind { get; private set; } = string.Empty;
    public string Status { get; private set; } = Running;
    public string StartedBy { get; private set; } = string.Empty;
    public Guid? StartedByUserId { get; private set; }

    public DateTime StartedAt { get; private set; }
    public DateTime? FinishedAt { get; private set; }

    /// <summary>things done so far</summary>
    public int Done { get; private set; }

    /// <summary>things to do</summary>
    public int Total { get; private set; }

    /// <summary>a summary line of what has been saved so far</summary>
    public string? SavedRows { get; private set; }

    public int Added { get; private set; }
    public int Updated { get; private set; }
    public int Skipped { get; private set; }
    public int LeftOut { get; private set; }
    public int FailedRows { get; private set; }

    /// <summary>the whole result, serialised</summary>
    public string? ResultJson { get; private set; }
    public string? Error { get; private set; }

    /// <summary>
    /// The heading of an <see cref="Asking"/> question; null where there is none.
    /// </summary>
    public string? QuestionTitle { get; private set; }

    /// <summary>
    /// The choice the person is being asked.
    /// </summary>
    public string? Question { get; private set; }

    public bool IsRunning => Status == Running;

    /// <summary>
    /// Each call overwrites the counts, so callers pass running totals, not increments.
    /// </summary>
    public void Progress(int done, int total, string savedRows)
    {
        Done = done;
        Total = total;
        SavedRows = savedRows;
    }

    /// <summary>
    /// Any argument left out is set to null, so a later Finish wipes an earlier error or question.
    /// </summary>
    public void Finish(
        string status, DateTime finishedAt, string? error = null,
        string? questionTitle = null, string? question = null)
    {
        Status = status;
        FinishedAt = finishedAt;
        Error = error;
        QuestionTitle = questionTitle;
        Question = question;
    }

    /// <summary>
    /// Counts overwrite rather than add, and are set apart from Finish, so a job can carry a status
    /// without a result or the other way round.
    /// </summary>
    public void SetResult(int added, int updated, int skipped, int leftOut, int failedRows, string resultJson)
    {
        Added = added;
        Updated = updated;
        Skipped = skipped;
        LeftOut = leftOut;
        FailedRows = failedRows;
        ResultJson = resultJson;
    }
}

namespace Lornelor.Application.Common.Exceptions;

/// <summary>
/// Stops a request before anything is written because the operator has to agree first: the
/// client shows <see cref="Title"/> and the question, and resends the request confirmed.
/// </summary>
public sealed class ConfirmationRequiredException : Exception
{
    public ConfirmationRequiredException(string code, string title, string question)
        : base(question)
    {
        Code = code;
        Title = title;
    }

    /// <summary>Which confirmation is asked for (e.g. "import-look-alikes").</summary>
    public string Code { get; }

    public string Title { get; }
}

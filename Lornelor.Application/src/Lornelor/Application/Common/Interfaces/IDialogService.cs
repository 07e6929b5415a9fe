namespace Lornelor.Application.Common.Interfaces;

public interface IDialogService
{
    Task ShowAlertAsync(string title, string message, string button = "OK");
    Task<bool> ShowConfirmationAsync(string title, string message, string accept = "Yes", string cancel = "No");
    Task<string?> ShowPromptAsync(string title, string message, string? initialValue = null, string accept = "OK", string cancel = "Cancel");
    Task<string?> ShowActionSheetAsync(string title, string cancel, string? destruction, params string[] buttons);
    Task ShowToastAsync(string message);

    /// <summary>
    /// Like a confirmation, but offering the user a choice between more than two
    /// answers, using whatever shape that takes on the platform.
    ///
    /// A dialogue offering two buttons becomes an action sheet offering two rows, which
    /// on a phone is the same two rows plus a "cancel" that reads like a third choice. A
    /// sheet offering "Continue" and a "Cancel" record of its own doesn't have that shape.
    /// </summary>
    /// <returns>
    /// The choice, or null when the user backed out. Choosing cancel and backing out
    /// mean the same thing, and what's chosen is what the platform prompt returns.
    /// </returns>
    public async Task<string?> ShowChoiceAsync(string title, string message, params string[] choices)
    {
        // "Cancel" is passed as the sheet's own cancel button, with no destructive row.
        var chosen = await ShowActionSheetAsync(title, "Cancel", null, choices);
        // A chosen "Cancel" maps to null only when the caller didn't offer "Cancel" itself. With
        // choices "Continue" and "Cancel", "Cancel" comes back as a real choice, because the two
        // can't be told apart.
        return chosen == "Cancel" && !choices.Contains("Cancel") ? null : chosen;
    }
}

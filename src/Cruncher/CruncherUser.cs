namespace DetectiveRoutine.Cruncher;

// Whose account a cruncher is logged in on. The division apps show the player's own queue, shifts
// and searches only to the player's own account; StationLogin puts that account on the office
// terminals.
public static class CruncherUser
{
    /// <summary>The citizen logged in on this computer; null when nobody is.</summary>
    public static Human Current(ComputerController controller) => controller?.loggedInAs;

    /// <summary>The account logged in on this computer is the player's own.</summary>
    public static bool IsPlayer(ComputerController controller) => Current(controller)?.isPlayer == true;

    /// <summary>
    /// The sentence another login is shown, such as "Logged in as J. Smith.".
    /// </summary>
    public static string LoggedInAs(ComputerController controller)
    {
        var human = Current(controller);
        // The initialled name, as the login list writes the accounts.
        return human == null ? "Not logged in." : $"Logged in as {human.GetInitialledName()}.";
    }
}

namespace DortaRa.WGApp.Command
{
    /// <summary>
    /// What RunAppCommand does with a program: start it again, bring its matching window to the
    /// front, or send keys while it runs.
    /// </summary>
    public enum AppActivation
    {
        RunAgain,
        ActivateWindows,
        SendKeys,
    }
}

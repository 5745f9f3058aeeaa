namespace DortaRa.WGCore
{
    /// <summary>
    /// What a command does with a key pressed after it ran: Primary lets the key through to the
    /// gesture; Secondary and Tertiary keep it for the command.
    /// </summary>
    enum ShellRegion
    {
        Primary,
        Secondary,
        Tertiary
    }
}
